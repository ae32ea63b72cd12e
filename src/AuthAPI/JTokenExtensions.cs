using Newtonsoft.Json.Linq;
using System;

namespace GARVANEX
{
	public static class JTokenExtensions
	{
		/// <summary>
		/// A missing key, a JSON null, an empty string and an empty array or object count as
		/// empty; false and 0 do not.
		/// </summary>
		public static bool IsNullOrEmpty(this JToken token)
		{
			return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined ||
				(token.Type == JTokenType.String && (string)token == "") ||
				((token.Type == JTokenType.Array || token.Type == JTokenType.Object) && !token.HasValues);
		}

		/// <summary>
		/// Reads a date or a date string; any other value (for example a boolean) throws.
		/// </summary>
		public static DateTime GetDateTime(this JToken token)
		{
			return (DateTime)token;
		}
	}
}
