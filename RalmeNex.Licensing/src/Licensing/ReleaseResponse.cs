using System;

namespace RalmeNex.Licensing
{
	/// <summary>
	/// Transitional response to a lease release; it crosses remoting between the licensing client
	/// and the key manager.
	/// </summary>
	[Serializable]
	public class ReleaseResponse
	{
	}
}
