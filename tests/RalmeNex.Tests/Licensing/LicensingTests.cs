using System;
using RalmeNex.Licensing;
using RalmeNex.Licensing.Features;
using Xunit;

namespace RalmeNex.Tests.Licensing
{
    public class LicensingTests
    {
        [Fact]
        public void ClientWithoutManagerUrlUsesTheInProcessKeyManagerWhichRefuses()
        {
            // The client is built inside ConfigDomain.Run from plain app settings. The expected
            // string shows its KeyManager is a KeyManager that grants nothing: no license, expiry
            // left at DateTime.MinValue, no lease and a lock count of 0.
            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                using (LicensingClient client = LicensingClient.CreateLicensingClient())
                {
                    string[] nodes = { "10.0.0.5" };
                    DateTime expires;
                    bool licensed = client.IsFeatureLicensed("ctx", nodes, typeof(IdaWebService).AssemblyQualifiedName, out expires);
                    AcquisitionResponse lease = client.RequestLock("ctx", nodes, LicensedFeatures.IDAWebService);
                    FeatureResponse feature = lease.GetResponse(LicensedFeatures.IDAWebService);
                    ConfigDomain.Return(string.Join("|", client.KeyManager is KeyManager, licensed, expires == DateTime.MinValue,
                        lease.SuccessfulResponses, lease.AllSuccessful, feature.KeyAcquired,
                        client.RequestLockCount("ctx", nodes, LicensedFeatures.IDAWebService)));
                }
            });

            // Fields in order: KeyManager type check, licensed, expiry unset, successful
            // responses, all successful, key acquired, lock count.
            Assert.Equal("True|False|True|0|False|False|0", result);
        }

        [Fact]
        public void RequestNodeIdsMatchWholeIgnoringCaseOrByWildcardSuffix()
        {
            AcquisitionRequest request = new AcquisitionRequest("ctx", new[] { "HOST01", "branch-7" });

            // Whole ids match without regard to case.
            Assert.True(request.ContainsNodeId("host01"));
            Assert.False(request.ContainsNodeId("host0"));
            // ContainsNodeId treats "*" as a plain character, so "*01" matches nothing here.
            Assert.False(request.ContainsNodeId("*01"));

            // ContainsPartialNodeId treats a leading "*" as "any prefix", and a lone "*" matches
            // every id.
            Assert.True(request.ContainsPartialNodeId("*01"));
            Assert.True(request.ContainsPartialNodeId("*-7"));
            Assert.True(request.ContainsPartialNodeId("*"));
            Assert.False(request.ContainsPartialNodeId("*02"));
            // A trailing "*" gives no prefix match.
            Assert.False(request.ContainsPartialNodeId("host*"));
        }

        [Fact]
        public void TranslateGivesTheFeatureClassOfEachLicensedFeature()
        {
            Assert.Equal(typeof(IdaServerPages).AssemblyQualifiedName, new FeatureRequest(LicensedFeatures.IDAServerPages, 1).TypeName);
            Assert.Equal(typeof(IdaWebService).AssemblyQualifiedName, new FeatureRequest(LicensedFeatures.IDAWebService, 1).TypeName);
            Assert.Equal(typeof(IdaClient).AssemblyQualifiedName, new FeatureRequest(LicensedFeatures.IDAClient, 1).TypeName);
            Assert.Equal(typeof(MitekXmlParser).AssemblyQualifiedName, new FeatureRequest(LicensedFeatures.MitekXmlParser, 1).TypeName);

            AvailableFeature client = AvailableFeature.Translate(LicensedFeatures.IDAClient);
            Assert.Equal("IDA Client", client.Name);
            Assert.Equal("Internet Deposit Application Client", client.Description);

            // A value outside LicensedFeatures throws rather than giving an empty feature.
            Assert.Throws<ArgumentOutOfRangeException>(() => AvailableFeature.Translate((LicensedFeatures)99));
        }
    }
}
