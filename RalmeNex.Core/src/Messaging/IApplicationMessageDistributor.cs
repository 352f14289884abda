/*
 * Contract that keeps a list of remote URL strings registered for each message Type, reports
 * register and unregister outcomes as WhyBool, and offers Shutdown.
 */
using System;
using System.Collections.Generic;

using RalmeNex.Logic;
using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging
{
	public interface IApplicationMessageDistributor
	{
		WhyBool Register(Type messageType, string remoteUrl);

		WhyBool Unregister(Type messageType, string remoteUrl);

		Dictionary<Type, List<string>> GetRegistrations();

		List<string> GetRegistrations(Type t);

		void Shutdown();
	}
}
