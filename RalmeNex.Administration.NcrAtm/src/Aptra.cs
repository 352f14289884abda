namespace RalmeNex.Administration.NcrAtm
{
    /// <summary>
    ///     Definition of the Aptra events that we can generate.
    /// </summary>
    public enum AptraEventType
    {
        /// <summary>
        /// Unknown is the zero value, so a field of this type holds it until it is set.
        /// </summary>
        Unknown,

        Heartbeat,

        StateChange,
    };

    /// <summary>
    ///     Definition of the Aptra states.
    /// </summary>
    public enum AptraState
    {
        /// <summary>
        ///     No Aptra state.  (Invalid)
        /// </summary>
        None = 0,

        /// <summary>
        ///     Aptra InService state.
        /// </summary>
        InService = 1,

        /// <summary>
        ///     Aptra Starting state.
        /// </summary>
        Starting = 2,

        /// <summary>
        ///     Aptra Supervisor state.
        /// </summary>
        SupervisorMode = 3,

        /// <summary>
        ///     Aptra Checking state.
        /// </summary>
        Checking = 4,

        /// <summary>
        ///     Aptra SOD state.
        /// </summary>
        SOD = 6
    };
}
