using System;

namespace RalmeNex.RemoteDepositService
{
    /// <summary>
    /// The remote deposit file server object, published as the well-known "RDFS" by the
    /// system.runtime.remoting section of RemoteDepositFileServer.exe.config.
    /// </summary>
    public interface IRDFS
    {
    }

    /// <summary>
    /// The object behind the well-known "RDFS" URI.
    /// </summary>
    public class RDFS : MarshalByRefObject, IRDFS
    {
    }
}
