using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Remoting
{
	/// <summary>
	/// Event name to the callbacks subscribed to it
	/// </summary>
	public class EventCallbackMap : IEnumerable<KeyValuePair<string, List<Delegate>>>
	{
		readonly Dictionary<string, List<Delegate>> _callbacks = new Dictionary<string, List<Delegate>>();
		readonly Dictionary<string, Delegate> _firstCalled = new Dictionary<string, Delegate>();

		public void Add(string eventName, Delegate callback)
		{
			lock (_callbacks)
			{
				List<Delegate> callbacks;
				if (!_callbacks.TryGetValue(eventName, out callbacks))
				{
					callbacks = _callbacks[eventName] = new List<Delegate>();
				}
				callbacks.Add(callback);
			}
		}

		public void Remove(string eventName, Delegate callback)
		{
			lock (_callbacks)
			{
				List<Delegate> callbacks;
				if (_callbacks.TryGetValue(eventName, out callbacks) && callbacks.Remove(callback) && callbacks.Count == 0)
				{
					_callbacks.Remove(eventName);
				}
			}
		}

		/// <summary>
		/// The callback invoked before the others of this event
		/// </summary>
		public void SetFirstCalled(string eventName, Delegate callback)
		{
			lock (_callbacks)
			{
				_firstCalled[eventName] = callback;
			}
		}

		public int GetCount(string eventName)
		{
			lock (_callbacks)
			{
				List<Delegate> callbacks;
				return _callbacks.TryGetValue(eventName, out callbacks) ? callbacks.Count : 0;
			}
		}

		public bool ContainsKey(string eventName)
		{
			lock (_callbacks)
			{
				return _callbacks.ContainsKey(eventName);
			}
		}

		public void Invoke(string eventName, object[] args)
		{
			var invokeList = new List<Delegate>();
			lock (_callbacks)
			{
				Delegate first;
				if (_firstCalled.TryGetValue(eventName, out first))
				{
					invokeList.Add(first);
				}
				List<Delegate> callbacks;
				if (_callbacks.TryGetValue(eventName, out callbacks))
				{
					invokeList.AddRange(callbacks);
				}
			}
			foreach (var callback in invokeList)
			{
				callback.DynamicInvoke(args);
			}
		}

		public void Clear()
		{
			lock (_callbacks)
			{
				_callbacks.Clear();
				_firstCalled.Clear();
			}
		}

		public IEnumerator<KeyValuePair<string, List<Delegate>>> GetEnumerator()
		{
			lock (_callbacks)
			{
				return _callbacks.ToList().GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Turns an event's invocation into a call of the callback with the event name and its arguments.
	/// RemotableBase.InjectEventHandlers picks the Args method by the event's parameter count.
	/// </summary>
	public class EventCallbackHelper
	{
		readonly string _eventName;
		readonly EventCallbackHandler _callback;

		public EventCallbackHelper(string eventName, EventCallbackHandler callback)
		{
			_eventName = eventName;
			_callback = callback;
		}

		public void Args0()
		{
			_callback(_eventName, new object[0]);
		}

		public void Args1(object arg1)
		{
			_callback(_eventName, new[] { arg1 });
		}

		public void Args2(object arg1, object arg2)
		{
			_callback(_eventName, new[] { arg1, arg2 });
		}

		public void Args3(object arg1, object arg2, object arg3)
		{
			_callback(_eventName, new[] { arg1, arg2, arg3 });
		}

		public void Args4(object arg1, object arg2, object arg3, object arg4)
		{
			_callback(_eventName, new[] { arg1, arg2, arg3, arg4 });
		}
	}
}
