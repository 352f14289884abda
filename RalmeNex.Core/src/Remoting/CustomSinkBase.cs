using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using log4net;

namespace RalmeNex.Remoting
{
    /// <summary>
    /// Base of a custom server channel sink: each request passes through ProcessRequest, which
    /// may inspect it or refuse it by throwing, before it goes on to the next sink.
    /// </summary>
    public abstract class CustomSinkBase : BaseChannelSinkWithProperties, IServerChannelSink
    {
        private ILog _log;

        protected CustomSinkBase()
        {
            _log = LogManager.GetLogger(GetType());
        }

        protected ILog Log
        {
            get { return _log; }
        }

        public IServerChannelSink NextChannelSink { get; internal set; }

        /// <summary>
        /// Called with each request before it is passed on.
        /// </summary>
        protected virtual void ProcessRequest(IMessage message, ITransportHeaders headers, ref Stream stream, ref object state)
        {
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            object state = null;
            ProcessRequest(requestMsg, requestHeaders, ref requestStream, ref state);
            return NextChannelSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
                out responseMsg, out responseHeaders, out responseStream);
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(msg, headers, stream);
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }

    /// <summary>
    /// What a custom sink is built from: the provider's configuration, its attributes in Properties.
    /// </summary>
    public class SinkCreationData
    {
        public SinkCreationData(SinkProviderData configurationData)
        {
            ConfigurationData = configurationData;
        }

        public SinkProviderData ConfigurationData { get; private set; }
    }

    /// <summary>
    /// Raised by a custom sink; it travels back to the remoting client.
    /// </summary>
    [Serializable]
    public class CustomSinkException : System.Runtime.Remoting.RemotingException
    {
        public CustomSinkException(string message) : base(message) { }
        protected CustomSinkException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Server sink provider for the remoting configuration: its customSinkType attribute names the
    /// CustomSinkBase type to build, and the attributes of its customData child reach that sink, e.g.
    /// &lt;provider type="RalmeNex.Remoting.CustomServerSinkProvider, RalmeNex.Core"
    /// customSinkType="RalmeNex.Remoting.IPRestrictionServerSink, RalmeNex.Core"&gt;
    /// &lt;customData AllowedIPAddresses="127.0.0.1" /&gt;&lt;/provider&gt; placed before the formatter.
    /// </summary>
    public class CustomServerSinkProvider : IServerChannelSinkProvider
    {
        private SinkProviderData _data = new SinkProviderData("provider");
        private Type _sinkType;

        public CustomServerSinkProvider(IDictionary properties, ICollection providerData)
        {
            foreach (DictionaryEntry entry in properties)
                _data.Properties[entry.Key] = entry.Value;
            foreach (SinkProviderData child in providerData)
                if (child.Name == "customData")
                    foreach (DictionaryEntry entry in child.Properties)
                        _data.Properties[entry.Key] = entry.Value;
            _sinkType = Type.GetType((string)properties["customSinkType"], true);
        }

        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            CustomSinkBase sink = (CustomSinkBase)Activator.CreateInstance(_sinkType, new SinkCreationData(_data));
            sink.NextChannelSink = Next == null ? null : Next.CreateSink(channel);
            return sink;
        }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }
    }
}
