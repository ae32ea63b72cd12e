using System;

namespace Brimeto.AuthAPI
{
	public static class DateHelper
	{
		/// <summary>
		/// Seconds since 1970-01-01 UTC, the unit of a JWT's exp, iat and nbf.
		/// </summary>
		public static long CurrentTimestamp()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}
}
