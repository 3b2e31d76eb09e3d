using System.Collections.Concurrent;

namespace Remoting
{
	class OutboxItem
	{
		public TransportDirective Directive;
		public byte[] Bytes;

		public OutboxItem(byte[] bytes, TransportDirective directive = TransportDirective.Message)
		{
			Directive = directive;
			Bytes = bytes;
		}
	}

	class InboxItem
	{
		public byte[] Bytes;
	}
}
