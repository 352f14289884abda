/*
 * Abstract base for RPC requests that carries a CallContext, serialized as protobuf member 1;
 * AuditableRequest is serialized as a protobuf subtype under tag 100.
 */
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace RalmeNex.Rpc
{
    [Serializable]
    [ProtoContract]
    [ProtoInclude(100, typeof(AuditableRequest))]
    public abstract class Request : INotifyPropertyChanged
    {
        public Request() : this(Guid.NewGuid().ToString("D"))
        {
        }

        /// <summary>
        /// The context first gets its own GUID, then the given id replaces it; its connection id
        /// stays empty.
        /// </summary>
        public Request(string id)
        {
            CallingContext = new CallContext();
            CallingContext.Id = id;
        }

        public Request(string id, string connectionId)
        {
            CallingContext = new CallContext(id, connectionId);
        }
        [ProtoMember(1)]
        public CallContext CallingContext { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
