using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Remoting
{
	public abstract class RemotableBase : IDisposable
	{
		protected EventCallbackMap _eventHandlers;
		protected ConcurrentDictionary<int, WaitableMessageBase> _waitableMessages;

		public static FormatExceptionToJSON ServerExceptionFormatter { get; set; }
		public static FormatJsonToException ServerExceptionUnformatter { get; set; }
		public string ContractID { get; set; }
		public bool IsDisposed { get; private set; }

		public RemotableBase()
		{
			_eventHandlers = new EventCallbackMap();
			_waitableMessages = new ConcurrentDictionary<int, WaitableMessageBase>();
		}

		public string GetMemberName([CallerMemberName] string memberName = null)
		{
			return memberName;
		}

		~RemotableBase()
		{
			Dispose();
		}

		public virtual void Dispose()
		{
			if (!IsDisposed)
			{
				IsDisposed = true;
				_eventHandlers.Clear();
				foreach (var pair in _waitableMessages.ToArray())
				{

					WaitableMessageBase waitable;
					if (_waitableMessages.TryGetValue(pair.Key, out waitable) && !waitable.IsComplete)
					{
						waitable.SetCancelled();
					}
				}
			}
		}

		/// <summary>
		/// Hook up event handlers to event invocation method
		/// </summary>
		/// <param name="eventCallback"></param>
		protected void InjectEventHandlers(EventCallbackHandler eventCallback)
		{
			// get all the events from implemented interfaces
			var events = GetType().GetInterfaces().SelectMany(t => t.GetEvents()).ToArray();
			foreach (var eventInfo in events)
			{
				// Get the parameter list of the event, so we can build our lambda to pass to AddEventHandler!
				var invokeMethod = eventInfo.EventHandlerType.GetMethod("Invoke");
				var parameters = invokeMethod.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();

				// Create instance of the callback helper
				var helper = new EventCallbackHelper(eventInfo.Name, eventCallback);

				// get the method for dealing with the number of event arguments on the helper
				var sendNotificationMethod = helper.GetType().GetMethods().FirstOrDefault(mi => mi.Name.StartsWith("Args", StringComparison.Ordinal) && mi.GetParameters().Length == parameters.Length);
				if (sendNotificationMethod == null)
				{
					throw new Exception("Add a delegate that supports " + parameters.Length + " parameters!");
				}
				// Create the lambda expression that handles the event and calls our helper with the correct number of arguments
				var lambda = Expression.Lambda(eventInfo.EventHandlerType, Expression.Call(Expression.Constant(helper), sendNotificationMethod, parameters), parameters).Compile();

				// Add the event handler to the event
				eventInfo.AddEventHandler(this, lambda);
			}
		}
	}
}
