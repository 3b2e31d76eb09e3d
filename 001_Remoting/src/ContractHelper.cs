using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Remoting
{
	/// <summary>
	/// Builds and keeps one serializer per API version for one side of the connection
	/// </summary>
	public class ContractHelper
	{
		public static readonly Dictionary<ConstructType, ContractHelper> Helpers = new Dictionary<ConstructType, ContractHelper>
		{
			{ ConstructType.Client, new ContractHelper(ConstructType.Client) },
			{ ConstructType.Server, new ContractHelper(ConstructType.Server) },
		};

		readonly Type _constructBase;
		readonly ConcurrentDictionary<int, Lazy<Serializer>> _serializers = new ConcurrentDictionary<int, Lazy<Serializer>>();

		ContractHelper(ConstructType constructType)
		{
			_constructBase = constructType == ConstructType.Client ? typeof(Remotable) : typeof(RemotableService);
		}

		public Serializer GetSerializer(int version)
		{
			return _serializers.GetOrAdd(version, v => new Lazy<Serializer>(() => CreateSerializer(v))).Value;
		}

		Serializer CreateSerializer(int version)
		{
			var remoting = typeof(ContractHelper).GetTypeInfo().Assembly;
			var allTypes = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a == remoting || a.GetReferencedAssemblies().Any(n => n.Name == remoting.GetName().Name))
				.SelectMany(a => a.GetTypes())
				.ToArray();
			var types = allTypes.Where(t => t.GetTypeInfo().GetCustomAttribute<Contract>()?.Versions.Contains(version) ?? false).ToArray();

			var registeredTypes = new Dictionary<string, Type>();
			var subTypes = new Dictionary<Type, Type>();
			foreach (var type in types)
			{
				registeredTypes[version + "_" + type.Name] = type;
				if (type.GetTypeInfo().IsInterface)
				{
					var implementers = allTypes.Where(t => t.GetTypeInfo().IsClass && !t.GetTypeInfo().IsAbstract && type.GetTypeInfo().IsAssignableFrom(t.GetTypeInfo())).ToArray();
					// The construct type on this side, or for a plain data interface the class that is neither remotable nor service
					var constructType = implementers.FirstOrDefault(t => t.GetTypeInfo().IsSubclassOf(_constructBase))
						?? implementers.FirstOrDefault(t => !t.GetTypeInfo().IsSubclassOf(typeof(RemotableBase)));
					if (constructType != null)
					{
						subTypes[type] = constructType;
					}
				}
			}
			var surrogateTypes = allTypes.Where(t => t.GetTypeInfo().IsDefined(typeof(HasSurrogateType), false));
			return new Serializer(new VersionInfo { Version = version, Types = types }, subTypes, registeredTypes, surrogateTypes);
		}
	}
}
