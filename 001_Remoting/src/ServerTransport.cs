namespace Remoting
{
	public class ServerTransport
	{
		#region Protected methods

		public APIInfo APIInfo;

		protected HandshakeResponse NegotiateHandshake(HandshakeRequest handshake)
		{
			var response = new HandshakeResponse();
			response.NegotiatedAPI = 0;
			// Remoting version check must pass first!
			if (handshake.RemotingVersion == 1)
			{
				// Client API Version
				int remoteVersion = handshake.APIVersion;
				// Client's lowest API version
				int lowestRemoteVersion = handshake.LowestAPIVersion;
				if (remoteVersion == APIInfo.APIVersion)
				{
					// exact match client to server
					response.NegotiatedAPI = APIInfo.APIVersion;
				}
				else if (remoteVersion > APIInfo.APIVersion)
				{
					// Client is a newer version than server
					if (APIInfo.APIVersion >= lowestRemoteVersion)
					{
						// Client is newer, but still compatible with the server's version
						response.NegotiatedAPI = APIInfo.APIVersion;
					}
					else
					{
						// Client is not compatible with us, not enough info here to tell them
					}
				}
				else if (remoteVersion < APIInfo.APIVersion)
				{
					// Client is an older version than server
					if (remoteVersion >= APIInfo.LowestAPIVersion)
					{
						// Client is too old, but is compatible with us
						response.NegotiatedAPI = remoteVersion;
					}
					else
					{
						// Client is not compatible with us and they are too old
					}
				}
			}
			if (response.NegotiatedAPI == 0)
			{
				response.Error = "Client/Server versions are incompatible";
			}
			return response;
		}
		#endregion
	}
}
