using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using ProtoBuf.Meta;
using System.Numerics;

namespace Remoting
{
	public class Serializer
	{
		public delegate void BeforeSerialization();

		public int Version = 0;
		RuntimeTypeModel _model;
		Dictionary<Type, Type> _constructToInterfaceMap;
		Dictionary<string, Type> _registerdTypes;
		Dictionary<Type, Type> _surrogateCheckMap = new Dictionary<Type, Type>();
		static Dictionary<Type, SerializeFunc> _customSerializers = new Dictionary<Type, SerializeFunc>();
		static Dictionary<Type, DeserializeFunc> _customDeserializers = new Dictionary<Type, DeserializeFunc>();
		/// <summary>
		/// A map of simple type names, to types that may be used in serialization!
		/// </summary>
		static Dictionary<string, Type> _typeNameMap = new Dictionary<string, Type>();

		public BeforeSerialization OnBeforeSerialization;

		public Serializer(VersionInfo versionInfo, Dictionary<Type, Type> subTypes, Dictionary<string, Type> registerdTypes, IEnumerable<Type> surrogateTypes)
		{
			_registerdTypes = registerdTypes;
			_model = TypeModel.Create();
			_model.AllowParseableTypes = true;
			_constructToInterfaceMap = new Dictionary<Type, Type>();
			Version = versionInfo.Version;
			foreach (var type in versionInfo.Types)
			{
				// find the meta types for this version
				var meta = _model.Add(type, true);
				ApplySurrogate(type, meta);
				var before = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(BeforeSerialize), false));
				meta.Callbacks.BeforeSerialize = before;
				var after = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(AfterDeserialize), false));
				meta.Callbacks.AfterDeserialize = after;

				// Does this type need a sub-type?
				Type subType = null;
				subTypes.TryGetValue(type, out subType);
				if (subType != null)
				{
					meta.AddSubType(1000, subType);
					// There may only ever be one inheriting type from any base type (for now?)
					_constructToInterfaceMap.Add(subType, type);
				}
				else
				{
					if (type.GetTypeInfo().IsInterface)
					{
						throw new Exception("Interface <" + type.Name + "> is missing contruct type");
					}
				}

				foreach (PropertyInfo propertyInfo in type.GetTypeInfo().GetProperties().Where(prop => prop.IsDefined(typeof(Member), false)))
				{
					Member attr = propertyInfo.GetCustomAttribute<Member>();
					//just to ensure that the contract always contains the same objects 
					//even if the versions are changed
					//Docu says that if no order is specified, the deserealizator should ignore unknown values
					//but thats not true
					//For new versions also new ids are needed, when propertys were added
					meta.Add(attr.MemberID, propertyInfo.Name);
				}
			}
			if (surrogateTypes != null)
			{
				foreach (var type in surrogateTypes)
				{
					if (!_model.IsDefined(type))
					{
						var meta = _model.Add(type, false);
						// We don't want to do conversion for this, but we do want to do some serialization customization
						ApplySurrogate(type, meta);
					}
				}
			}
		}

		void ApplySurrogate(Type type, MetaType metaType)
		{
			var hasSurrogate = type.GetTypeInfo().GetCustomAttribute<HasSurrogateType>();
			if (hasSurrogate == null)
			{
				return;
			}
			if (!_model.IsDefined(hasSurrogate.SurrogateType))
			{
				_model.Add(hasSurrogate.SurrogateType, true);
			}
			metaType.SetSurrogate(hasSurrogate.SurrogateType);
			_surrogateCheckMap.Add(type, hasSurrogate.SurrogateType);
		}

		/// <summary>
		/// Locate the exact version type, given a verion, and a simplified version type name
		/// </summary>
		public Type GetVersionType(string typeName, int version)
		{
			// Check for array suffix: "[]" and remove it so we can better name our types!
			int arrayIdx = typeName.IndexOf("[]");
			if (arrayIdx > 0)
			{
				typeName = typeName.Replace("[]", "");
			}

			string key = version + "_" + typeName;
			Type result = null;
			_registerdTypes?.TryGetValue(key, out result);
			if (arrayIdx > 0 && result != null)
			{
				// Return an array version of the type
				result = Array.CreateInstance(result, 0).GetType();
			}
			return result;
		}

		public Type TryGetContractType(Type objType)
		{
			var interfaces = objType.GetTypeInfo().GetInterfaces().Where(t => t.GetTypeInfo().IsDefined(typeof(Contract), false));
			foreach (var iface in interfaces)
			{
				_constructToInterfaceMap[objType] = iface;
				return iface;
			}
			return null;
		}

		public byte[] Serialize(object obj, out string typeName)
		{
			OnBeforeSerialization?.Invoke();
			typeName = string.Empty;
			if (obj != null)
			{
				var type = obj.GetType();
				Type surrogateType;
				if (_surrogateCheckMap.TryGetValue(type, out surrogateType))
				{
					// Serialize as surrogate type
					type = surrogateType;
				}
				// Get a base type, if we can
				Type ifaceType = null;
				if (_constructToInterfaceMap.TryGetValue(type, out ifaceType))
				{
					typeName = ifaceType.Name;
				}
				// Get the version specific type name
				else if (GetVersionType(type.Name, Version) == type)
				{
					typeName = type.Name;
				}
				else
				{
					typeName = type.FullName;
				}
				SerializeFunc serialize = null;
				if (_customSerializers.TryGetValue(type, out serialize))
				{
					return serialize(obj);
				}
				byte[] bytes;
				using (var output = new MemoryStream())
				{
					_model.Serialize(output, obj);
					// Grab the serialized data
					bytes = output.ToArray();
				}
				return bytes;
			}
			else
			{
				return null;
			}
		}

		public byte[] Serialize(object obj)
		{
			string typeName = string.Empty;
			return Serialize(obj, out typeName);
		}

		public object Deserialize(string typeName, byte[] bytes)
		{
			// Figure out the type based on type name and version!
			var type = GetVersionType(typeName, Version);
			// Locate actual type or use it as is?
			if (type == null)
			{
				type = Type.GetType(typeName);
				if (type == null)
				{
					_typeNameMap.TryGetValue(typeName, out type);
				}
			}
			if (type != null)
			{
				return Deserialize(type, bytes);
			}
			else
			{
				throw new TypeDeserializationException(typeName);
			}
		}

		public object Deserialize(Type type, byte[] bytes)
		{
			if (type == null || bytes == null) return null;
			// Deserialize and return the object
			DeserializeFunc deserialize = null;
			if (_customDeserializers.TryGetValue(type, out deserialize))
			{
				return deserialize(type, bytes);
			}
			using (var stream = new MemoryStream(bytes))
			{
				return _model.Deserialize(stream, null, type);
			}
		}

		static Serializer()
		{
			RegisterCustomSerializer<IPAddress>(obj => (obj as IPAddress).GetAddressBytes(), (t,bytes) => new IPAddress(bytes));
			RegisterCustomSerializer<Uri>(obj => Encoding.UTF8.GetBytes((obj as Uri).ToString()), (t, bytes) => new Uri(Encoding.UTF8.GetString(bytes)));
		}

		public static void RegisterCustomSerializer<T>(SerializeFunc serialize, DeserializeFunc deserialize)
		{
			RegisterCustomSerializer(typeof(T), serialize, deserialize);
		}

		public static void RegisterCustomSerializer(Type type, SerializeFunc serialize, DeserializeFunc deserialize)
		{
			_customSerializers.Add(type, serialize);
			_customDeserializers.Add(type, deserialize);
			// register the simple type name
			_typeNameMap.Add(type.FullName, type);
		}

		static byte[] ToStringParser(object obj)
		{
			return Encoding.UTF8.GetBytes(obj.ToString());
		}

		static object ParseDeserializer(Type type, byte[] bytes)
		{
			var str = Encoding.UTF8.GetString(bytes);
			return type.GetTypeInfo().GetMethod("Parse").Invoke(null, new object[] { str });
		}
	}
}
