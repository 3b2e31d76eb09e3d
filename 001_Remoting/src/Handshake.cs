using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Remoting
{
	/// <summary>
	/// The handshake is exchanged before an API version is agreed, so it is JSON and not part of the versioned model
	/// </summary>
	public class HandshakeRequest
	{
		public int RemotingVersion { get; set; }
		public int APIVersion { get; set; }
		public int LowestAPIVersion { get; set; }

		public byte[] Serialize()
		{
			return HandshakeJson.Serialize(this);
		}

		public static HandshakeRequest Deserialize(byte[] bytes)
		{
			return HandshakeJson.Deserialize<HandshakeRequest>(bytes);
		}
	}

	public class HandshakeResponse
	{
		public int NegotiatedAPI { get; set; }
		public string Error { get; set; }
		public string AppVersion { get; set; }
		public int ClientID { get; set; }
		public Dictionary<string, string> ServiceSingletons { get; set; }

		public byte[] Serialize()
		{
			return HandshakeJson.Serialize(this);
		}

		public static HandshakeResponse Deserialize(byte[] bytes)
		{
			return HandshakeJson.Deserialize<HandshakeResponse>(bytes);
		}
	}

	static class HandshakeJson
	{
		public static byte[] Serialize(object handshake)
		{
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(handshake));
		}

		/// <summary>
		/// Returns null for bytes that are not such a handshake
		/// </summary>
		public static T Deserialize<T>(byte[] bytes) where T : class
		{
			try
			{
				return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
			}
			catch (JsonException)
			{
				return null;
			}
		}
	}
}
