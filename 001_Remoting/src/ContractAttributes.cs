using System;
using System.Collections.Generic;

namespace Remoting
{
	/// <summary>
	/// Marks a contract interface or class, naming the API versions it belongs to
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
	public class Contract : Attribute
	{
		public int[] Versions { get; private set; }

		public Contract(params int[] versions)
		{
			Versions = versions;
		}
	}

	/// <summary>
	/// A serialized member of a contract, with its field number
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class Member : Attribute
	{
		public int MemberID { get; private set; }

		public Member(int memberID)
		{
			MemberID = memberID;
		}
	}

	/// <summary>
	/// The type is serialized as its surrogate type
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
	public class HasSurrogateType : Attribute
	{
		public Type SurrogateType { get; private set; }

		public HasSurrogateType(Type surrogateType)
		{
			SurrogateType = surrogateType;
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class BeforeSerialize : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class AfterDeserialize : Attribute
	{
	}

	/// <summary>
	/// The contract types of one API version
	/// </summary>
	public class VersionInfo
	{
		public int Version { get; set; }
		public IEnumerable<Type> Types { get; set; }
	}
}
