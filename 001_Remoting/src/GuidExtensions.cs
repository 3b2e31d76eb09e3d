using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Remoting
{
	public static class GuidExtensions
	{
		const string Base62Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

		/// <summary>
		/// The guid's 16 bytes written in base 62
		/// </summary>
		public static string ToBase62(this Guid guid)
		{
			// A trailing zero byte keeps the value positive
			var value = new BigInteger(guid.ToByteArray().Concat(new byte[] { 0 }).ToArray());
			var result = new StringBuilder();
			do
			{
				result.Insert(0, Base62Digits[(int)(value % 62)]);
				value /= 62;
			}
			while (value > 0);
			return result.ToString();
		}
	}
}
