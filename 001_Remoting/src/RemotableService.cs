using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Remoting
{
	public class RemotableService : RemotableBase
	{
		IServerTransport _transport;
		ConcurrentDictionary<string, ClientSubscriptions> _eventSubscriptions = new ConcurrentDictionary<string, ClientSubscriptions>();
		ClientInfo _lastInvoker = null;

		public IServerTransport Transport { get { return _transport; } }

		public RemotableService(IServerTransport transport, string serviceContractTypeName, bool isSingletonService = false)
		{
			ContractID = serviceContractTypeName + "-" + Guid.NewGuid().ToBase62();
			_transport = transport;
			if (transport != null)
			{
				if (isSingletonService)
				{
					transport.RegisterAsServiceSingleton(serviceContractTypeName, this);
				}
				transport.RegisterRemotable(this);
				_transport.ClientDisconnectedEvent += OnClientDisconnect;
				InjectEventHandlers(FireEvent);
			}
		}

		protected TaskCompletionSource<T> DoRemoteFunctionAsync<T>(int clientID, string functionName, params object[] args)
		{
			var msgOut = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
			msgOut.Contract = ContractID;
			WaitableMessage<T> waitableMessage = new WaitableMessage<T>(msgOut.MessageID);
			if (!(_waitableMessages?.TryAdd(msgOut.MessageID, waitableMessage) ?? false))
			{
				waitableMessage.SetCancelled();
			}
			else
			{
				_transport.SendMessageAsync(clientID, msgOut);
			}
			return waitableMessage.TaskCompletionSource;
		}

		protected void FireEvent(string eventName, params object[] args)
		{
			ClientSubscriptions subscriptions;
			if (_eventSubscriptions.TryGetValue(eventName, out subscriptions))
			{
				var clientSubscribers = subscriptions.GetInvokeList(args);

				var msgOut = new Message(MessageType.InvokeEvent, ContractID, eventName, args);
				msgOut.Contract = ContractID;
				msgOut.Type = MessageType.InvokeEvent;

				foreach (var client in clientSubscribers)
				{
					_transport.SendMessageAsync(client.ClientID, msgOut);
				}
			}
		}

		private void OnClientDisconnect(ClientInfo client)
		{
			// Clean-up subscriptions on behalf of the disconnected client
			foreach (var eventName in _eventSubscriptions.Keys.ToArray())
			{
				ClientSubscriptions subscribers;
				if (_eventSubscriptions.TryGetValue(eventName, out subscribers))
				{
					subscribers.Remove(client.ID);
				}
			}
		}

		public ClientInfo LastInvoker { get { return _lastInvoker; } }
		public int LastInvokerID { get { return _lastInvoker == null ? 0 : _lastInvoker.ID; } }

		public void OnMessageReceived(ClientInfo client, Message message)
		{
			if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
			{
				object returnValue = null;
				// Response message
				var classType = GetType();
				try
				{
					// Only the functions of the service's own interfaces, its contract
					MethodInfo method = classType.GetTypeInfo().GetInterfaces().Except(typeof(RemotableService).GetTypeInfo().GetInterfaces())
						.Select(i => i.GetTypeInfo().GetMethod(message.FunctionName)).FirstOrDefault(m => m != null);
					if (method != null)
					{
						_lastInvoker = client;
						if (method.ReturnType.GetTypeInfo().IsSubclassOf(typeof(Task)))
						{
							// This is a 'task' calling function, so invoke it and await the result
							var task = (Task)method.Invoke(this, message.Args);
							task.Wait();
							returnValue = task.GetResult();
						}
						else if (method.ReturnType == typeof(Task))
						{
							// This is a 'void' task calling function, so invoke it and await the result
							var task = (Task)method.Invoke(this, message.Args);
							task.Wait();
						}
						else
						{
							returnValue = method.Invoke(this, message.Args);
						}
					}
					else
					{
						throw new Exception("Method ["+message.FunctionName+"]: could not be found.");
					}
				}
				catch (Exception ex)
				{
					if (ex is AggregateException || ex is TargetInvocationException)
					{
						ex = ex.InnerException;
					}
					returnValue = new RemoteError(ex);
				}
				var response = Message.CreateResponse(message, returnValue);
				_transport.SendMessageAsync(client.ID, response);
			}
			else if (message.Type == MessageType.InvokeEvent)
			{
				// Find all methods and invoke them
				_eventHandlers.Invoke(message.FunctionName, message.Args);
			}
			else if (message.Type == MessageType.Response)
			{
				WaitableMessageBase taskItem = null;
				if (_waitableMessages?.TryRemove(message.MessageID, out taskItem) ?? false)
				{
					if (message.Error != null)
						taskItem.SetException(message.Error.GetException());
					else
						taskItem.SetResult(message.GetSingleResult());
				}
			}
			else if (message.Type == MessageType.EventSubscribe)
			{
				// Add event to our subscription list
				SubscribeClient(message.FunctionName, client.ID);
			}
			else if (message.Type == MessageType.EventUnscubscribe)
			{
				UnsubscribeEvent(message.FunctionName, client.ID);
			}
		}

		void UnsubscribeEvent(string eventName, int clientID)
		{
			ClientSubscriptions subscriptions;
			if (_eventSubscriptions.TryGetValue(eventName, out subscriptions))
			{
				subscriptions.Remove(clientID);
			}
		}

		protected void SubscribeClient(string eventName, int clientID)
		{
			var subscriptions = _eventSubscriptions.GetOrAdd(eventName, s => new ClientSubscriptions(eventName));
			if (subscriptions == null)
			{
				throw new Exception(string.Format("null subscriptions for {0}, {1}", eventName, clientID));
			}
			subscriptions?.Add(clientID);
		}

		public override void Dispose()
		{
			if (!IsDisposed)
			{
				_transport?.UnregisterRemotable(this);
			}
			base.Dispose();
		}
	}
}
