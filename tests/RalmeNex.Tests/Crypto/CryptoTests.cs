using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalmeNex.Crypto;
using RalmeNex.Crypto.Clients;
using RalmeNex.Crypto.Registrators;
using RalmeNex.Tests.Web;
using RalmeNex.Web.Services.Common;
using Xunit;
using V2 = RalmeNex.CryptoV2.Dto;

namespace RalmeNex.Tests.Crypto
{
    using ServiceLocator = RalmeNex.Crypto.ServiceLocator;

    /// <summary>
    /// The crypto services on 016's host, set up as the file listener (015) sets them up: the
    /// protobuf model of the V1 and V2 services, and a crypto host per registration context whose
    /// registrator comes from its configured type name ("*" admits everyone, "refused" nobody).
    /// </summary>
    public class CryptoHostFixture : IDisposable
    {
        public CryptoHostFixture()
        {
            RalmeNex.Crypto.Dto.CryptoHostService.SetupProtobufSerializers(false);
            RalmeNex.Crypto.Dto.EncryptionService.SetupProtobufSerializers(false);
            V2.CryptoHostService.SetupProtobufSerializers(false);
            V2.EncryptionService.SetupProtobufSerializers(true);

            Host = new CryptoHost(StaticCryptoProvider.GetRegistrationProvider(typeof(AlwaysTrueRegistrator).AssemblyQualifiedName));
            ServiceLocator.AddCryptoHost("*", Host);
            ServiceLocator.AddCryptoHost("refused", new CryptoHost(new RefusingRegistrator()));

            BaseUrl = string.Format("http://127.0.0.1:{0}/", WebHostFixture.FreePort());
            Listener = DynamicLongRunningAppHostHttpListener.Create("crypto", false, new[] { typeof(V2.CryptoHostService).Assembly });
            Listener.Start(BaseUrl);
        }

        public CryptoHost Host { get; private set; }

        public string BaseUrl { get; private set; }

        public DynamicLongRunningAppHostHttpListener Listener { get; private set; }

        public void Dispose()
        {
            Listener.Stop();
        }

        private class RefusingRegistrator : RegistratorBase
        {
            protected override bool OnRegister(RegistrationRequest registration, string source)
            {
                return false;
            }
        }
    }

    public class CryptoTests : IClassFixture<CryptoHostFixture>
    {
        private readonly CryptoHostFixture _fixture;

        public CryptoTests(CryptoHostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ClientRegistersOverProtobufAndBothSidesKnowThePeer()
        {
            var events = new List<RegistrationEventArgs>();
            EventHandler<RegistrationEventArgs> record = (sender, e) => events.Add(e);
            _fixture.Host.RegisteredEvent += record;
            _fixture.Host.UnRegisteredEvent += record;
            try
            {
                var client = new AsyncProtobufCryptoClient(_fixture.BaseUrl);
                bool registered = await client.Register("atm-7", "atm7.local", TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1));

                Assert.True(registered);
                Assert.Equal(RegistrationStates.Registered, client.RegistrationState);
                PeerCommunicationState server = ServiceLocator.KeySet.PeerKeys[ServiceLocator.KeySet.PublicKeyHash];
                Assert.Equal(ServiceLocator.KeySet.PublicKeyXML, server.PublicKeyXML);
                RegistrationEventArgs registration = Assert.Single(events);
                Assert.True(registration.Registered);
                Assert.Equal("atm-7", registration.RegistrationContext);
                Assert.Equal("atm7.local", registration.PeerCommunicationState.HostName);
                Assert.Equal("127.0.0.1", registration.PeerCommunicationState.IPAddress.ToString());
                Assert.Equal(TimeSpan.FromMinutes(5), registration.PeerCommunicationState.RegistrationFrequency);

                Assert.True(await client.Unregister("atm-7"));
                Assert.Equal(RegistrationStates.Unregsitered, client.RegistrationState);
                Assert.False(events[1].Registered);
                Assert.False(ServiceLocator.KeySet.PeerKeys.ContainsKey(ServiceLocator.KeySet.PublicKeyHash));
            }
            finally
            {
                _fixture.Host.RegisteredEvent -= record;
                _fixture.Host.UnRegisteredEvent -= record;
            }
        }

        [Fact]
        public async Task RegistrationThatTheRegistratorRefusesFailsAtTheClient()
        {
            var client = new AsyncProtobufCryptoClient(_fixture.BaseUrl);

            Assert.False(await client.Register("refused", "atm8.local", TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1)));
            Assert.Equal(RegistrationStates.Failed, client.RegistrationState);
        }

        [Fact]
        public async Task UnregisteringStopsThePeriodicRegistrationUntilItIsStartedAgain()
        {
            var client = new AsyncProtobufCryptoClient(_fixture.BaseUrl);
            Func<RegistrationStates, Task> waitFor = async state =>
            {
                for (int i = 0; i < 100 && client.RegistrationState != state; i++) await Task.Delay(100);
            };

            client.Register("atm-6", TimeSpan.FromSeconds(1.5), "atm6.local", TimeSpan.FromMinutes(1));
            await waitFor(RegistrationStates.Registered);
            Assert.True(await client.Unregister("atm-6"));
            await Task.Delay(2500);
            Assert.Equal(RegistrationStates.Unregsitered, client.RegistrationState);

            client.Register("atm-6", TimeSpan.FromSeconds(1.5), "atm6.local", TimeSpan.FromMinutes(1));
            await waitFor(RegistrationStates.Registered);
            Assert.True(client.UnregisterBlocking("atm-6"));
            await Task.Delay(2500);
            Assert.NotEqual(RegistrationStates.Registered, client.RegistrationState);
        }

        [Fact]
        public void ProtectedRequestForARegisteredPeerDecryptsBackAndATamperedOneIsRefused()
        {
            // This process is its own peer: it registers its own public key.
            _fixture.Host.Register(new RegistrationRequest("1.0")
            {
                RegistrationContext = "self",
                PublicKeyXML = ServiceLocator.KeySet.PublicKeyXML,
                RemoteIp = "127.0.0.1",
            });
            var request = new V2.Registration("2.1") { RegistrationContext = "atm-9", HostName = "atm9.local", PublicKeyHash = "abc", Context = "audit-ctx" };

            V2.EncryptedRequest secured = RalmeNex.CryptoV2.RequestProtector.SecureRequest(request, ServiceLocator.KeySet.PublicKeyHash);
            var back = (V2.Registration)RalmeNex.CryptoV2.RequestProtector.InterpretRequest(secured);

            Assert.Equal(typeof(V2.Registration).AssemblyQualifiedName, secured.Type);
            Assert.Equal(new[] { "atm-9", "atm9.local", "abc", "2.1", "audit-ctx", request.CallingContext.Id },
                new[] { back.RegistrationContext, back.HostName, back.PublicKeyHash, back.Version, back.Context, back.CallingContext.Id });

            secured.EncryptedBody[secured.EncryptedBody.Length / 2] ^= 0x01;
            Assert.Null(RalmeNex.CryptoV2.RequestProtector.InterpretRequest(secured));

            V2.EncryptedRequest unknownSender = RalmeNex.CryptoV2.RequestProtector.SecureRequest(request, ServiceLocator.KeySet.PublicKeyHash);
            unknownSender.PublicKeyHash = "0000";
            Assert.Null(RalmeNex.CryptoV2.RequestProtector.InterpretRequest(unknownSender));
        }

        [Fact]
        public void RekeyedSetIsVerifiedUnderTheHashItGives()
        {
            KeySet signer = KeySet.Initiate();
            signer.Rekey();
            var verifier = new KeySet(new byte[0], null, new[] { new PeerCommunicationState(signer.PublicKeyXML, 0) });
            byte[] data = System.Text.Encoding.UTF8.GetBytes("file list");

            Assert.True(verifier.Verify(data, signer.Authenticate(data), signer.PublicKeyHash));
        }

        [Fact]
        public void TextSignedByAuthenticateIsVerified()
        {
            KeySet ks = KeySet.Initiate();
            ks.PeerKeys.TryAdd(ks.PublicKeyHash, new PeerCommunicationState(ks.PublicKeyXML, 0));

            Assert.True(ks.Verify("file list", ks.Authenticate("file list"), ks.PublicKeyHash));
        }

        [Fact]
        public void SigningWithAMissingKeyFileGivesNoSignedFile()
        {
            string file = System.IO.Path.GetTempFileName();
            try
            {
                Assert.Null(new PGP().SignFile(file, "Sha256", file + ".missing-key", "secret"));
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void SignedRequestGivesBackTheSignedDtoOfItsNamespace()
        {
            KeySet ks = KeySet.Initiate();
            ks.PeerKeys.TryAdd(ks.PublicKeyHash, new PeerCommunicationState(ks.PublicKeyXML, 0));
            byte[] v1Body = System.Text.Encoding.UTF8.GetBytes(ServiceStack.Text.JsonSerializer.SerializeToString(new RalmeNex.Crypto.Dto.PublicKey { Context = "atm-1" }));
            byte[] v2Body = System.Text.Encoding.UTF8.GetBytes(ServiceStack.Text.JsonSerializer.SerializeToString(new V2.PublicKey { Context = "atm-2" }));

            var v1 = new RalmeNex.Crypto.Dto.SignedRequest { Type = typeof(RalmeNex.Crypto.Dto.PublicKey), Body = Convert.ToBase64String(v1Body),
                Signature = Convert.ToBase64String(ks.Authenticate(v1Body)), PublicKeyHash = ks.PublicKeyHash };
            var v2 = new V2.SignedRequest { Type = typeof(V2.PublicKey), Body = Convert.ToBase64String(v2Body),
                Signature = Convert.ToBase64String(ks.Authenticate(v2Body)), PublicKeyHash = ks.PublicKeyHash };

            Assert.Equal("atm-1", ((RalmeNex.Crypto.Dto.PublicKey)v1.ToRequestDto(ks)).Context);
            Assert.Equal("atm-2", ((V2.PublicKey)v2.ToRequestDto(ks)).Context);
        }
    }
}
