namespace RalmeNex.Administration.Dto
{
    using System;
    using RalmeNex.Rpc;
    using ServiceStack.ServiceHost;

    /// <summary>
    /// Sent to the master every heartbeatFrequency by AppHostHandle, and by the crypto monitor for a
    /// peer it watches: who the agent is, where it listens and how often it will call again.
    /// </summary>
    [Route("/heartbeat", "POST")]
    public class Heartbeat : AuditableRequest, IReturn<HeartbeatResponse>
    {
        public bool Restarted { get; set; }
        public TimeSpan HeartbeatFrequency { get; set; }
        public string NetworkAddress { get; set; }
        public string LocalId { get; set; }
        public string PublicKeyHash { get; set; }
    }

    public class HeartbeatResponse : Response
    {
        public static HeartbeatResponse Create(CallContext context) => new HeartbeatResponse(context);

        public HeartbeatResponse(CallContext context) : base(context) { }

        public HeartbeatResponse() : this((CallContext)null) { }

        public HeartbeatResponse(string requestId) : base(requestId) { }
    }
}
