using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProtoBuf;

namespace Remoting
{
	[ProtoContract]
	public class Message
	{
		private static int NextMessageID = 1;

		/// <summary>
		/// ID of this message.
		/// Response messages should have the same ID as the inbound request message.
		/// </summary>
		[ProtoMember(2)]
		public int MessageID;

		/// <summary>
		/// Message type, does the message call a function, is it a response message, etc...
		/// </summary>
		[ProtoMember(3, IsRequired = true)]
		public MessageType Type;

		/// <summary>
		/// Contract ID of the service being accessed. Looked up on the server side to find a service instance
		/// </summary>
		[ProtoMember(4)]
		public string Contract;

		/// <summary>
		/// Function name being invoked. Used on the service side to find the function.
		/// </summary>
		[ProtoMember(5)]
		public string FunctionName;

		/// <summary>
		/// The messages arguments.
		/// Since the arguments are the generic type 'object', they can be literally anything, meaning we need to serialize the values ourselves before sending.
		/// In this way ProtoBuf-net was only able to see that it was serializing bytes.
		/// </summary>
		[ProtoMember(6)]
		private List<SerializedArg> SerializedArgs;

		[ProtoMember(7)]
		public RemoteError Error;

		/// <summary>
		/// Function arguments, or result value if a response
		/// </summary>
		public object[] Args;

		public string GetTraceDescription()
		{
			string argsDesc = SerializedArgs == null ? "" : string.Join(", ", SerializedArgs.Select(s => string.Format("[type:{0}, size:{1}]", s.TypeName, s.Bytes?.Length ?? 0)));
			return string.Format("MsgID: {0}; Type: {1}; Contract: {2}; FunctionName: {3}; Args: {4}", MessageID, Type, Contract, FunctionName, argsDesc);
		}

		public Message(MessageType type, string contract, string functionName, params object[] args)
		{
			Type = type;
			Contract = contract;
			FunctionName = functionName;
			MessageID = Interlocked.Increment(ref NextMessageID);
			if (args != null)
			{
				Args = args;
				SerializedArgs = new List<SerializedArg>();
				foreach (var arg in args)
				{
					SerializedArgs.Add(new SerializedArg(arg));
				}
			}
		}

		/// <summary>
		/// Protobuf-net needs a parameterless constructor to use 'Deserialize'
		/// </summary>
		public Message()
		{
			SerializedArgs = new List<SerializedArg>();
		}

		/// <summary>
		/// Get the first and only result value
		/// </summary>
		public object GetSingleResult()
		{
			if (Args.Length == 1)
			{
				return Args[0];
			}
			return null;
		}

		/// <summary>
		/// Get the first and only result value
		/// </summary>
		public T GetSingleResult<T>()
		{
			if (Args.Length >= 1)
			{
				return (T) Args[0];
			}
			return default(T);
		}

		/// <summary>
		/// Finalize and serialize this message so it's ready to be transported
		/// </summary>
		public byte[] Serialize(Serializer serializer)
		{
			// Each arg needs to be serialized as well before the message is finalized!
			if (SerializedArgs != null)
			{
				foreach (var serializedArg in SerializedArgs)
				{
					serializedArg.Serialize(serializer);
				}
			}
			return serializer.Serialize(this);
		}

		public static Message Deserialize(Serializer serializer, byte[] bytes)
		{
			var msg = (Message) serializer.Deserialize(typeof (Message), bytes);
			var args = new List<object>();
			try
			{
				foreach (var serializedArg in msg.SerializedArgs)
				{
					args.Add(serializedArg.Deserialize(serializer));
				}
			}
			catch (TypeDeserializationException ex)
			{
				msg.Error = new RemoteError(ex);
			}
			msg.Args = args.ToArray();
			return msg;
		}

		public static Message CreateResponse(Message origMessage, object returnValue = null)
		{
			var response = new Message();
			response.Contract = origMessage.Contract;
			response.FunctionName = origMessage.FunctionName;
			response.Args = new[] { returnValue };
			response.MessageID = origMessage.MessageID;
			response.Type = MessageType.Response;
			if (returnValue is RemoteError)
			{
				response.Error = (RemoteError)returnValue;
			}
			else
			{
				response.SerializedArgs.Add(new SerializedArg(returnValue));
			}
			return response;
		}

	}

	[ProtoContract]
	public class SerializedArg
	{
		public object Arg;

		[ProtoMember(1)]
		public string TypeName;

		[ProtoMember(2)]
		public byte[] Bytes;

		public object Deserialize(Serializer serializer)
		{
			object val = null;
			// Get the value from Arg if possible (not by value pass), otherwise deserialize
			if (Arg != null)
			{
				val = Arg;
			}
			else if (Bytes != null)
			{
				val = serializer.Deserialize(TypeName, Bytes);
			}
			return val;
		}

		public void Serialize(Serializer serializer)
		{
			Bytes = serializer.Serialize(Arg, out TypeName);
		}

		/// <summary>
		/// Keep a reference to the original object
		/// It will be sent serialized to the local process, but not serialized, so things
		/// like pass by reference work effectively!
		/// </summary>
		/// <param name="arg"></param>
		public SerializedArg(object arg)
		{
			Arg = arg;
		}

		/// <summary>
		/// Default for network deserialization
		/// Protobuf-net needs a parameterless constructor to use 'Deserialize'
		/// </summary>
		public SerializedArg()
		{
		}
	}
}
