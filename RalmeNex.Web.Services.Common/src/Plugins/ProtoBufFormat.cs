using ProtoBuf.Meta;
using ServiceStack.WebHost.Endpoints;

namespace RalmeNex.Web.Services.Common.Plugins
{
    /// <summary>
    /// The protobuf body format (application/x-protobuf) on protobuf-net's default model, the model
    /// to which <see cref="Utilities.SetupProtobufSerializers"/> and the services' own set-ups add
    /// their request and response subtypes.
    /// </summary>
    public class ProtoBufFormat : IPlugin
    {
        public const string ContentType = "application/x-protobuf";

        public void Register(IAppHost appHost)
        {
            appHost.ContentTypeFilters.Register(ContentType,
                (requestContext, dto, stream) => RuntimeTypeModel.Default.Serialize(stream, dto),
                (type, stream) => RuntimeTypeModel.Default.Deserialize(stream, null, type));
        }
    }
}
