using System;

namespace RalmeNex.Injection
{
	/// <summary>
	/// Base class for type that is compiled from text file
	/// </summary>
	public class Script : MarshalByRefObject
	{
		/// <summary>
		/// Other domains hold proxies to scripts, so no lifetime lease is issued.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null; // this means that your proxy will never expire due to timeout.
		}
	}
}
