using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Remoting
{
	public class ClientSubscription
	{
		public int ClientID { get; private set; }

		public ClientSubscription(int clientID)
		{
			ClientID = clientID;
		}
	}

	/// <summary>
	/// The clients subscribed to one event of a service
	/// </summary>
	public class ClientSubscriptions
	{
		readonly ConcurrentDictionary<int, ClientSubscription> _subscriptions = new ConcurrentDictionary<int, ClientSubscription>();

		public string EventName { get; private set; }

		public ClientSubscriptions(string eventName)
		{
			EventName = eventName;
		}

		public void Add(int clientID)
		{
			_subscriptions.TryAdd(clientID, new ClientSubscription(clientID));
		}

		public void Remove(int clientID)
		{
			ClientSubscription subscription;
			_subscriptions.TryRemove(clientID, out subscription);
		}

		/// <summary>
		/// The subscriptions to send the event with these arguments to
		/// </summary>
		public IEnumerable<ClientSubscription> GetInvokeList(object[] args)
		{
			return _subscriptions.Values.ToArray();
		}
	}
}
