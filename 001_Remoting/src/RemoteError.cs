using System;
using ProtoBuf;

namespace Remoting
{
	/// <summary>
	/// An exception carried back to the remote side
	/// </summary>
	[ProtoContract]
	public class RemoteError
	{
		[ProtoMember(1)]
		public string Message;

		/// <summary>
		/// The exception formatted by RemotableBase.ServerExceptionFormatter, when it is set
		/// </summary>
		[ProtoMember(2)]
		public string FormattedException;

		public RemoteError()
		{
		}

		public RemoteError(Exception ex)
		{
			Message = ex.Message;
			FormattedException = RemotableBase.ServerExceptionFormatter?.Invoke(ex);
		}

		public Exception GetException()
		{
			if (FormattedException != null && RemotableBase.ServerExceptionUnformatter != null)
			{
				return RemotableBase.ServerExceptionUnformatter(FormattedException);
			}
			return new RemoteException(Message);
		}
	}
}
