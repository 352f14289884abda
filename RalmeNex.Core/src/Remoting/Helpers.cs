using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

namespace RalmeNex.Remoting
{
    /// <summary>
    /// Server-side remoting helpers: publishes an object on the registered channels.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Publishes the object under a URI named after its type, unless it is already published.
        /// </summary>
        public static void InitializeRemotingSpecificObject(MarshalByRefObject obj)
        {
            if (RemotingServices.GetObjectUri(obj) == null)
                RemotingServices.Marshal(obj, obj.GetType().FullName);
        }

        /// <summary>
        /// The URLs the object is reachable at, one per registered channel.
        /// </summary>
        public static string[] GetRemotingUrls(MarshalByRefObject obj)
        {
            return ChannelServices.GetUrlsForObject(obj);
        }
    }
}
