using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Remoting
{
	public delegate string FormatExceptionToJSON(Exception ex);

	/// <summary>
	/// Delegate that returns an exception from its JSON serialized form
	/// </summary>
	/// <param name="json">The JSON serialized representation of the exception</param>
	/// <returns>The exception that was represented by the JSON string</returns>
	public delegate Exception FormatJsonToException(string json);

	public abstract class Remotable : RemotableBase
	{
		IClientTransport _transport;

		public event EventHandler<Exception> ContextExceptionEvent;
		public IClientTransport Transport { get { return _transport; } }

		public Remotable() { }

		public Remotable(string contractID, IClientTransport transport)
		{
			ContractID = contractID;
			SetTransport(transport);
		}


		public virtual void SetTransport(IClientTransport transport)
		{
			_transport = transport;
			// Register this remotable so the transport can send us messages
			_transport.RegisterRemotable(this);
			// When the connection changes
			_transport.ConnectionChangedEvent += OnConnectionChanged;
		}

		void ProcessMessage(Message message)
		{
			try
			{
				if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
				{
					object returnValue = null;
					// Response message
					// Only the functions of the remotable's own interfaces, its contract
					MethodInfo method = GetType().GetInterfaces().Except(typeof(Remotable).GetInterfaces())
						.Select(i => i.GetMethod(message.FunctionName)).FirstOrDefault(m => m != null);
					if (method != null)
					{
						returnValue = method.Invoke(this, message.Args);
					}
					else
					{
						returnValue = new RemoteError(new Exception("Method ["+message.FunctionName+"]: could not be found."));
					}
					var response = Message.CreateResponse(message, returnValue);
					_transport.SendMessageAsync(response);
				}
				else if (message.Type == MessageType.InvokeEvent)
				{
					// Find all methods and invoke them
					_eventHandlers.Invoke(message.FunctionName, message.Args);
				}
			}
			catch (Exception ex)
			{
				if (ContextExceptionEvent != null)
				{
					ContextExceptionEvent(this, ex);
				}
				if (message.Type == MessageType.InvokeFunction)
				{
					// Answer the caller, who would else wait for ever
					_transport.SendMessageAsync(Message.CreateResponse(message, new RemoteError(ex is TargetInvocationException ? ex.InnerException : ex)));
				}
			}
		}

		protected void DoRemoteFunction(string functionName, params object[] args)
		{
			CheckUsable();
			try
			{
				DoRemoteFunctionAsync<object>(functionName, args).GetAwaiter().GetResult();
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException;
			}
		}

		/// <summary>
		/// Synchronous remote function call with a return type
		/// </summary>
		protected T DoRemoteFunction<T>(string functionName, params object[] args)
		{
			CheckUsable();
			var task = DoRemoteFunctionAsync<T>(functionName, args);
			try
			{
				var awaiter = task.GetAwaiter();
				return awaiter.GetResult();
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException;
			}
		}

		protected void DoRemoteFunctionNoWait(string functionName, params object[] args)
		{
			CheckUsable();
			DoRemoteFunctionAsync<object>(functionName, args);
		}

		protected Task DoRemoteFunctionAsync(string functionName, params object[] args)
		{
			CheckUsable();
			return DoRemoteFunctionAsync<object>(functionName, args);
		}

		protected Task<T> DoRemoteFunctionAsync<T>(string functionName, params object[] args)
		{
			CheckUsable();
			var msgOut = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
			var waitable = new WaitableMessage<T>(msgOut.MessageID);
			if (!(_waitableMessages?.TryAdd(msgOut.MessageID, waitable) ?? false))
			{
				waitable.SetCancelled();
			}
			else
			{
				_transport.SendMessageAsync(msgOut);
			}
			return waitable.TaskCompletionSource.Task;
		}

		public bool IsWaitingForMessage(Message message)
		{
			return _waitableMessages.ContainsKey(message.MessageID);
		}

		public void ReceivedMessage(Message message)
		{
			CheckUsable();
			if (message.Type == MessageType.InvokeFunction || message.Type == MessageType.InvokeEvent)
			{
				_transport.DispatchAction(() => ProcessMessage(message));
			}
			else if (message.Type == MessageType.Response)
			{
				WaitableMessageBase taskItem = null;
				if (_waitableMessages?.TryRemove(message.MessageID, out taskItem) ?? false)
				{
					if (message.Error != null)
					{
						taskItem.SetException(message.Error.GetException());
					}
					else
					{
						var returnValue = message.GetSingleResult();
						// Unbox the remotable and set transport
						if (returnValue is Remotable)
						{
							((Remotable) returnValue).SetTransport(Transport);
						}
						Task.Run(() => taskItem.SetResult(returnValue));
					}
				}
				else
				{
					HandleMissingRemoteMessage(message); 
				}
			}
		}

		protected virtual void HandleMissingRemoteMessage(Message message)
		{
			if (!IsDisposed)
			{
				if (message.Error != null)
				{
					throw new Exception("Exception from service in response to '" + message.FunctionName + "' on '" + message.Contract + "'", message.Error.GetException());
				}
				else
				{
					throw new Exception(string.Format("Could not find waitable message of ID {0}, message function {1}, contract {2}",
						message.MessageID, message.FunctionName, message.Contract));
				}
			}
		}

		void OnConnectionChanged(IClientTransport transport, ConnectionState state)
		{
			if (transport.IsConnected)
			{
				ResubscribeEvents();
			}
			else if (state == ConnectionState.ForcefullyDisconnected)
			{
				Dispose();
			}
		}

		/// <summary>
		/// Reintroduces the subscriptions to our events,
		/// whenever we lose connection to the host
		/// </summary>
		public void ResubscribeEvents()
		{
			CheckUsable();
			foreach (var pair in _eventHandlers)
			{
				var message = new Message(MessageType.EventSubscribe, ContractID, pair.Key);
				_transport.SendMessageAsync(message);
			}
		}

		public void SubscribeEventFirstCalled(string eventName, Delegate callback)
		{
			CheckUsable();
			_eventHandlers.SetFirstCalled(eventName, callback);
		}

		public void SubscribeEvent(Delegate callback, [System.Runtime.CompilerServices.CallerMemberName] string eventName = null)
		{
			CheckUsable();
			_eventHandlers.Add(eventName, callback);
			if (_eventHandlers.GetCount(eventName) == 1)
			{
				var message = new Message(MessageType.EventSubscribe, ContractID, eventName);
				_transport.SendMessageAsync(message);
			}
		}

		protected bool CheckUsable(bool throwExIfUnusable = true)
		{
			if (IsDisposed)
			{
				if (throwExIfUnusable)
				{
					throw new OperationCanceledException(GetType().FullName + " remotable service is disposed");
				}
				else
				{
					return false;
				}
			}
			if (!Transport.IsConnected)
			{
				if (throwExIfUnusable)
				{
					throw new OperationCanceledException(GetType().FullName + " remotable service's transport is not connected");
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		public void UnsubscribeEvent(Delegate callback, [System.Runtime.CompilerServices.CallerMemberName] string eventName = null)
		{
			if (!CheckUsable(false))
			{
				_eventHandlers.Remove(eventName, callback); // Else subscribed again on reconnect
				return;
			}
			if (_eventHandlers.ContainsKey(eventName))
			{
				_eventHandlers.Remove(eventName, callback);
				if (_eventHandlers.GetCount(eventName) == 0)
				{
					var message = new Message(MessageType.EventUnscubscribe, ContractID, eventName);
					_transport.SendMessageAsync(message);
				}
			}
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
