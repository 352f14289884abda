/*
 * Contract for a component that is begun with Start and released through Dispose.
 */
namespace RalmeNex.Administration
{
    using System;

    public interface IStatefulAgentComponent : IDisposable
    {
        void Start();
    }
}
