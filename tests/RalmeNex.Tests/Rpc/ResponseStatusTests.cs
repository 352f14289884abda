using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ProtoBuf.Meta;
using RalmeNex.Rpc;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;
using Xunit;

namespace RalmeNex.Tests.Rpc
{
    public class ResponseStatusTests
    {
        // The host's protobuf format is protobuf-net with CallStatus as subtype 400 of ResponseStatus,
        // as the programs set up the default model (016 Utilities, 007 CryptoV2); a model of its own
        // here leaves the default model open to the services' set-ups in the other tests.
        private static readonly RuntimeTypeModel _model = protobufModel();

        private static RuntimeTypeModel protobufModel()
        {
            // A model of its own, so AddSubType does not fix the default model before other tests
            // set it up.
            RuntimeTypeModel model = TypeModel.Create();
            // Subtype number 400 must match the host's model, or a CallStatus does not round-trip.
            model[typeof(ResponseStatus)].AddSubType(400, typeof(CallStatus));
            return model;
        }

        private static Response overProtobuf(Response response)
        {
            var stream = new MemoryStream();
            _model.Serialize(stream, response);
            // Rewinds to the start so Deserialize reads what was just written.
            stream.Position = 0;
            return (Response)_model.Deserialize(stream, null, typeof(Response));
        }

        private static Response overJson(Response response)
        {
            var stream = new MemoryStream();
            // Serializes with the runtime type so members of a derived response are written.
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

            // The request's CallingContext carries over into the response, as the check on okBack
            // shows.
            Response ok = Response.Start(request, context => new Response());
            ok.End();
            Response failed = Response.Start(request, context => new Response());
            failed.End(7, "seven failed");

            // Success is error code "0" before the wire as well as after it.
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

        [Fact]
        public async Task AuditsOfOneContextAtOnceAreAllWritten()
        {
            // A fresh context per run gives a new audit file, so the line count is exactly this
            // run's.
            var request = new AuditableRequest { Context = "audit-" + Guid.NewGuid().ToString("N"), ActionId = "act" };
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audits", request.Context);
            try
            {
                // 20 concurrent audits of one context must all land. Exactly 20 lines shows none
                // was lost or merged.
                await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() => AuditableRequest.AuditActivityAsync(request, "entry " + i))));

                Assert.Equal(20, File.ReadAllLines(file).Length);
            }
            finally
            {
                // The audit file is removed even if the count fails.
                File.Delete(file);
            }
        }
    }
}
