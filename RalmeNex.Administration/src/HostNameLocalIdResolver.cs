/*
 * Returns the machine's NetBIOS name as this agent's local identifier.
 */
using System;

namespace RalmeNex.Administration
{
    public class HostNameLocalIdResolver : IAdministrationIdResolver
    {
        public string DetermineLocalId()
        {
            return Environment.MachineName;
        }
    }
}
