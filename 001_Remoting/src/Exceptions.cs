using System;

namespace Remoting
{
	/// <summary>
	/// Service contract object type does not exist on remote side.
	/// Checking the Contract type name in the message of such an exception my be a way to avoid throwing it
	/// </summary>
	public class ServiceNotFoundException : Exception
	{
		public ServiceNotFoundException(Message message) :
			base(string.Format("Attempted to \"{0}: {1}\" on a missing contract {2}", 
				message.Type, message.FunctionName, message.Contract))
		{
		}
	}

	public class RemoteException : Exception
	{
		public RemoteException(string message) : base(message)
		{
			
		}
	}

	public class TypeDeserializationException : Exception
	{
		public string UnknownTypeName { get; private set; }

		/// <summary>
		/// Facilitate a remote exception that doesn't relay the original exception type!
		/// </summary>
		/// <param name="typeName"></param>
		public TypeDeserializationException(string typeName)
			: base("Could not deserialize into unknown type " + typeName)
		{
			UnknownTypeName = typeName;
		}
	}
}
