using System;
using System.IO;
using ProtoBuf.Meta;
using RalmeNex.Rpc;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;
using Xunit;

namespace RalmeNex.Tests.Rpc
{
    public class ResponseStatusTests
    {
        static ResponseStatusTests()
        {
            // As the programs set up protobuf (007 CryptoV2, 016 Utilities): CallStatus is subtype 400 of ResponseStatus.
            MetaType status = RuntimeTypeModel.Default[typeof(ResponseStatus)];
            if (status.GetSubtypes().Length == 0)
                status.AddSubType(400, typeof(CallStatus));
        }

        // The host's two body formats: protobuf-net's default model and ServiceStack.Text JSON.
        private static Response overProtobuf(Response response)
        {
            var stream = new MemoryStream();
            RuntimeTypeModel.Default.Serialize(stream, response);
            stream.Position = 0;
            return (Response)RuntimeTypeModel.Default.Deserialize(stream, null, typeof(Response));
        }

        private static Response overJson(Response response)
        {
            var stream = new MemoryStream();
            JsonSerializer.SerializeToStream(response, response.GetType(), stream);
            stream.Position = 0;
            return (Response)JsonSerializer.DeserializeFromStream(typeof(Response), stream);
        }

        [Theory]
        [InlineData("protobuf")]
        [InlineData("json")]
        public void ResponseKeepsItsSuccessAndItsErrorAcrossTheWire(string format)
        {
            Func<Response, Response> wire = format == "json" ? (Func<Response, Response>)overJson : overProtobuf;
            var request = new AuditableRequest { Context = "ctx", ActionId = "act" };

            Response ok = Response.Start(request, context => new Response());
            ok.End();
            Response failed = Response.Start(request, context => new Response());
            failed.End(7, "seven failed");

            Assert.Equal("0", ok.ResponseStatus.ErrorCode);
            Response okBack = wire(ok);
            Assert.True(okBack.IsSuccessful);
            Assert.Equal(0, okBack.ProcessStatus.Code);
            Assert.Equal("0", okBack.ResponseStatus.ErrorCode);
            Assert.Equal(request.CallingContext.Id, okBack.CallingContext.Id);

            Response failedBack = wire(failed);
            Assert.False(failedBack.IsSuccessful);
            Assert.Equal(7, failedBack.ProcessStatus.Code);
            Assert.Equal("7", failedBack.ResponseStatus.ErrorCode);
            Assert.Equal("seven failed", failedBack.ResponseStatus.Message);
        }
    }
}
