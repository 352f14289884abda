using System;

using ProtoBuf;

namespace RalmeNex.Transfer
{
    /// <summary>
    /// Names the listener context a V2 request is for (its key in the listener's contexts) and the
    /// major and minor parts of the path context the listener builds paths from.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class TransferContext
    {
        [ProtoMember(1)]
        public String Context { get; set; }

        [ProtoMember(2)]
        public String Major { get; set; }

        [ProtoMember(3)]
        public String Minor { get; set; }
    }
}
