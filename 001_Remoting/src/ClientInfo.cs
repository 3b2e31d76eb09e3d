using System.Net;
using System.Threading;

namespace Remoting
{
	/// <summary>
	/// A client connected to a server transport
	/// </summary>
	public class ClientInfo
	{
		static int NextClientID = 0;

		public int ID { get; } = Interlocked.Increment(ref NextClientID);
		public EndPoint EndPoint { get; set; }
		/// <summary>
		/// API version agreed in the handshake, 0 until then
		/// </summary>
		public int NegotiatedAPI { get; set; }
	}

	/// <summary>
	/// The API version a side speaks, and the lowest version it is still compatible with
	/// </summary>
	public class APIInfo
	{
		public int APIVersion { get; set; }
		public int LowestAPIVersion { get; set; }
	}
}
