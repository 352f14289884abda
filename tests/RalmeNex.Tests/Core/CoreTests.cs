using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using RalmeNex.Configuration;
using RalmeNex.FileHandler.Fileset.Configuration;
using RalmeNex.IO.Compression;
using RalmeNex.Logic;
using RalmeNex.Messaging;
using RalmeNex.Messaging.Handlers;
using RalmeNex.Messaging.Messages;
using RalmeNex.Providers;
using RalmeNex.Security.Permissions;
using RalmeNex.Text;
using RalmeNex.Text.Formulas;
using RalmeNex.Validation;
using Xunit;

namespace RalmeNex.Tests.Core
{
    public class CoreTests
    {
        [Fact]
        public void TokenTemplateGivesAPathFromTheDateAndTheHostName()
        {
            string path = new ReplacementExpression(@"C:\Pushed\[env(hostname)]\[Date(yyyyMMdd)]").Process(new object());
            Assert.Equal(@"C:\Pushed\" + Environment.MachineName + @"\" + DateTime.Now.ToString("yyyyMMdd"), path);
        }

        [Fact]
        public void RelativePathResolvesBesideTheAssembly()
        {
            string coreDir = Path.GetDirectoryName(typeof(RalmeNex.Utilities).Assembly.Location);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(coreDir), "PushedFiles"), RalmeNex.Utilities.ResolveRelativePath(@"..\PushedFiles"));
            Assert.Equal("/abs/x", RalmeNex.Utilities.ResolveRelativePath("/abs/x"));
        }

        [Fact]
        public void ValidationRejectsAnEmptySettingName()
        {
            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                var setting = new ConfigurationSetting();
                setting.Name = "";
                string invalid = setting.IsValid + ":" + setting.BrokenRules.Count;
                setting.Name = "PollInterval";
                ConfigDomain.Return(invalid + "|" + setting.IsValid + ":" + setting.BrokenRules.Count);
            });
            Assert.Equal("False:1|True:0", result);
        }

        [Fact]
        public void UniversalDateTimeNullAndComparisons()
        {
            var day = new UniversalDateTime(new DateTime(2024, 5, 1));
            Assert.True(UniversalDateTime.Null.IsNull);
            Assert.True(UniversalDateTime.Null == new UniversalDateTime(System.Data.SqlTypes.SqlDateTime.Null));
            Assert.True(day != UniversalDateTime.Null);
            Assert.True(day == new UniversalDateTime(new DateTime(2024, 5, 1)));
            Assert.True(UniversalDateTime.Null.CompareTo(day) < 0);
            Assert.True(day.CompareTo(new DateTime(2024, 4, 30)) > 0);
            Assert.Throws<InvalidOperationException>(() => UniversalDateTime.Null.Value);
            Assert.Throws<ArgumentOutOfRangeException>(() => new DateRange(day, new DateTime(2024, 4, 30)));
        }

        [Fact]
        public void FilesetV1SectionUpgradesToV2()
        {
            string config = "<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"ralmenex.FileSet\" type=\"RalmeNex.FileHandler.Fileset.Configuration.FilesetConfigurationSection, RalmeNex.Core\"/></configSections>" +
                "<ralmenex.FileSet><fileSetConfig setName=\"reports\" sourceDir=\"C:\\out\" fileInterval=\"00:05:00\">" +
                "<includes><qualifier name=\"pdf\" qualifierType=\"FileExtension\"/><qualifier name=\"daily\" qualifierType=\"FileName\"/></includes>" +
                "<excludes><qualifier name=\"tmp\" qualifierType=\"FileExtension\"/></excludes>" +
                "</fileSetConfig></ralmenex.FileSet></configuration>";
            string result = ConfigDomain.Run(config, () =>
            {
                FilesetV2ConfigurationElement v2 = FilesetV2ConfigurationElement.Upgrade(FilesetConfigurationSection.GetSection().FilesetConfig);
                string includes = "";
                foreach (QualifierV2ConfigurationElement q in v2.Includes) includes += q.Name + ";";
                string excludes = "";
                foreach (QualifierV2ConfigurationElement q in v2.Excludes) excludes += q.Name + ";";
                ConfigDomain.Return(string.Join("|", v2.SetName, v2.FileInterval, includes, excludes));
            });
            Assert.Equal("reports|00:05:00|*.pdf;|*.tmp;", result);
        }
    

        #region Caches, business schedule and config elements

        // Each call takes the next letter of its plan, the last one repeating: for loads
        // t = loaded, f = not loaded, x = throws; for stamps x = throws, any other = one fixed stamp.
        class PlanCache : Cache<int>
        {
            public string Loads = "t", Stamps = "o";
            public int LoadCount, StampCount;
            public override CacheName Name { get { return CacheName.ItemType; } }
            protected override WhyBool OnLoad(List<int> listToFill) { listToFill.Add(++LoadCount); return Next(Loads, LoadCount); }
            protected override long OnGetCacheStamp() { return Stamp(Stamps, ++StampCount); }
            protected override void OnReload(NameValueCollection config) { }
            internal static WhyBool Next(string plan, int call)
            {
                char c = plan[Math.Min(call, plan.Length) - 1];
                if (c == 'x') throw new IOException("store down");
                return c == 't';
            }
            internal static long Stamp(string plan, int call)
            {
                if (plan[Math.Min(call, plan.Length) - 1] == 'x') throw new IOException("store down");
                return new DateTime(2024, 1, 1).ToBinary();
            }
        }

        class PlanKeyedCache : KeyedCache<int, int>
        {
            public string Loads = "t", Stamps = "o";
            public int LoadCount, StampCount;
            public override CacheName Name { get { return CacheName.ItemType; } }
            public Dictionary<int, int> Index { get { return NumericIndex; } }
            protected override int OnGetId(int cachedItem) { return cachedItem; }
            protected override string OnGetKey(int cachedItem) { return cachedItem.ToString(); }
            protected override WhyBool OnLoad(List<int> listToFill) { listToFill.Add(++LoadCount); return PlanCache.Next(Loads, LoadCount); }
            protected override long OnGetCacheStamp() { return PlanCache.Stamp(Stamps, ++StampCount); }
            protected override void OnReload(NameValueCollection config) { }
        }

        [Fact]
        public void FailedCacheLoadWaitsForTheRetryIntervalAndStaysFailed()
        {
            var thrown = new PlanCache { Loads = "x" };
            Assert.Throws<InvalidOperationException>(() => thrown.ReadOnlyItems);
            Assert.Throws<InvalidOperationException>(() => thrown.ReadOnlyItems);
            Assert.Equal(1, thrown.LoadCount);

            var failed = new PlanCache { Loads = "f" };
            Assert.Throws<InvalidOperationException>(() => failed.ReadOnlyItems);
            failed.IsReloadRequired();
            Assert.False(failed.IsLoaded.Value);
        }

        [Fact]
        public void CachesRetryAFailedLoadWhenTheStampHasNotMoved()
        {
            string result = ConfigDomain.Run(ConfigDomain.AppSettings("jaguar.cache.checkinterval", "0", "jaguar.cache.retryinterval", "0"), () =>
            {
                // The first read polls through the index, before anything made the logger.
                int indexed = new PlanKeyedCache().Index.Count;

                var cache = new PlanCache { Loads = "ft" };
                Assert.Throws<InvalidOperationException>(() => cache.ReadOnlyItems);
                int retried = cache.ReadOnlyItems[0];

                var keyed = new PlanKeyedCache { Stamps = "oxo" };
                int first = keyed.ReadOnlyItems[0];
                Record.Exception(() => keyed.ReadOnlyItems);
                ConfigDomain.Return(indexed + "|" + retried + "|" + first + ":" + keyed.ReadOnlyItems.Count);
            });
            Assert.Equal("1|2|1:1", result);
        }

        [Fact]
        public void BusinessDaysHonourEasterMondayDatedHolidaysAndSundayStarts()
        {
            var schedule = new BusinessSchedule("Monday,Tuesday,Wednesday,Thursday,Friday", "EasterDay,12/24/2024", TimeSpan.Zero);
            Assert.True(schedule.IsABusinessDay(new DateTime(2024, 4, 1, 10, 0, 0)));
            Assert.False(schedule.IsABusinessDay(new DateTime(2024, 12, 24)));
            Assert.Equal(new DateTime(2024, 6, 3), schedule.GetBusinessDayFrom(new DateTime(2024, 6, 2)));
        }

        [Fact]
        public void MessagingElementsReadEmptyContainersAndPgpReadsWhatItWrites()
        {
            XmlReader reader = XmlReader.Create(new StringReader(
                "<a><MessageConfig><MessageType>SystemStatus</MessageType><ProtocolRefs/></MessageConfig>" +
                "<QueueConfig><Name>q</Name><MessageConfigs/></QueueConfig><b/></a>"));
            reader.ReadStartElement("a");
            new MessageConfigElement().ReadXml(reader);
            new QueueConfigElement().ReadXml(reader);
            Assert.Equal("b", reader.Name);

            var written = new System.Text.StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(written))
            {
                writer.WriteStartElement("pgp");
                new PGPConfigElement { Encrypt = true, KeyFile = "k", Password = "p" }.WriteXml(writer);
                writer.WriteEndElement();
            }
            var pgp = new PGPConfigElement();
            pgp.ReadXml(XmlReader.Create(new StringReader(written.ToString())));
            Assert.True(pgp.Encrypt);
        }

        [Fact]
        public void ConfigCollectionsRemoveByNameAndAppendByIndex()
        {
            var modes = new SystemModeConfigurationElements();
            modes.Add(new SystemModeConfigurationElement { Name = "Live" });
            modes["Live"] = null;
            var messages = new MessageConfigElements();
            messages["SystemStatus"] = new MessageConfigElement { MessageType = "SystemStatus" };
            messages["SystemStatus"] = null;
            var refs = new MessagingAddressRefElements();
            refs["ops"] = new MessagingAddressRefElement { Name = "ops" };
            refs[1] = new MessagingAddressRefElement { Name = "audit" };
            Assert.Equal("0|0|2", modes.Count + "|" + messages.Count + "|" + refs.Count);
        }

        [Fact]
        public void CategoriesAreReplacedByNameAndReportTheirOwnBrokenRules()
        {
            var categories = new ApplicationCategories(null);
            categories.Add(new ApplicationCategory("App", "Cat"));
            var replacement = new ApplicationCategory("App", "Cat");
            categories["App", "Cat"] = replacement;
            Assert.Same(replacement, categories["App", "Cat"]);

            var unnamed = new ApplicationCategory("App", "");
            Assert.False(unnamed.IsValid);
            Assert.NotEmpty(unnamed.BrokenRules);
            Assert.NotNull(ApplicationCategories.Copy(categories, null));
        }

        #endregion

        [Fact]
        public void ZippingAFolderIntoAnArchiveInsideItLeavesTheArchiveOut()
        {
            string dir = ConfigDomain.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            string zip = Path.Combine(dir, "out.zip");
            zip.AddFiles(dir, "*.*", false);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "a.txt" }, archive.Entries.Select(e => e.FullName));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AttributeStatesTrackThePreviousValueAndForgetARemovedDirtyMember()
        {
            var states = new WELROZOAttributeStates();
            states.Add("Qty", 5);
            states["Qty"].Value = 7;
            Assert.Equal(5, states["Qty"].PreviousValue);
            Assert.True(states.IsDirty);
            states.Remove("Qty");
            Assert.False(states.IsDirty);
        }

        [Fact]
        public void AttributeStatesReadBackTimeSpansAndNumbersUnderAnyCulture()
        {
            var written = new WELROZOAttributeStates();
            written.Add("Wait", TimeSpan.FromMinutes(90));
            written.Add("Rate", 1.5);
            var xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml)) written.WriteXml(writer);
            var read = new WELROZOAttributeStates();
            read.Add("Wait", TimeSpan.Zero);
            read.Add("Rate", 0.0);
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
                {
                    reader.MoveToContent();
                    read.ReadXml(reader);
                }
            }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(TimeSpan.FromMinutes(90), read["Wait"].Value);
            Assert.Equal(1.5, read["Rate"].Value);
        }

        [Fact]
        public void SettingStillValidatesAfterABinaryRoundTrip()
        {
            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                var setting = new ConfigurationSetting();
                setting.Name = "PollInterval";
                var formatter = new BinaryFormatter();
                var stream = new MemoryStream();
                formatter.Serialize(stream, setting);
                stream.Position = 0;
                var copy = (ConfigurationSetting)formatter.Deserialize(stream);
                ConfigDomain.Return(copy.Name + ":" + copy.IsValid);
            });
            Assert.Equal("PollInterval:True", result);
        }

        [Fact]
        public void WhyBoolComparesByValueWithAnyObjectAndNull()
        {
            WhyBool none = null;
            Assert.False(new WhyBool(true).Equals("True"));
            Assert.Single(new HashSet<WhyBool> { new WhyBool(true, "a"), new WhyBool(true, "b") });
            Assert.True(none == null);
            Assert.True(none != new WhyBool(false));
        }

        [Fact]
        public void OrFirstSetKeepsTheAndBeforeAFoldedOr()
        {
            var set = new BooleanExpressionSet(BooleanExpressionSet.EvaluationPrecedent.OrFirst);
            set.AddExpression(true);
            set.And(new BooleanExpression(false));
            set.Or(new BooleanExpression(false));
            Assert.False(set.Value);
        }

        [Fact]
        public void RemovingTheFirstMemberOfAGroupKeepsTheGroupOpen()
        {
            var a = new PredicateExpression("A", PredicateOperators.EqualTo, "1", TypeOfData.AlphaNumeric);
            var b = new PredicateExpression("B", PredicateOperators.EqualTo, "2", TypeOfData.AlphaNumeric);
            var c = new PredicateExpression("C", PredicateOperators.EqualTo, "3", TypeOfData.AlphaNumeric);
            var set = new PredicateSet(a);
            set.BeginPrecedence(PredicateSet.PredicateConnective.And, b);
            set.Or(c);
            set.EndPrecedence();
            set.Remove(b);
            Assert.Equal(5, set.Count);
            Assert.Same(PredicateExpression.BeginPrecedence, set[2]);
            Assert.Same(c, set[3]);
        }

        [Fact]
        public void NumericCounterStepsFromANegativeStartAndRestartsInANewMonth()
        {
            var counter = (NumericFormula)ReplacementFormula.Create("num(3,0,N,1,-5)");
            Assert.Equal("-5", counter.Evaluate());
            Assert.Equal("-4", counter.Evaluate());
            var monthly = (NumericFormula)ReplacementFormula.Create("num(3,0,N,1,1,100,M)");
            DateTime next = DateTime.Now.AddMonths(1);
            Assert.True(monthly.ShouldTimeRollover(new DateTime(next.Year, next.Month, 15)));
        }

        [Fact]
        public void DateTokenWithASpaceIsReplacedOnce()
        {
            Assert.Equal(DateTime.Now.ToString("yyyy"), new ReplacementExpression("[Date (yyyy)]").Process(new object()));
        }

        [Fact]
        public void BalancedAndFileCreatedMessagesGiveTheirEnumsAndSerialize()
        {
            var balanced = new BalancedMessage("app", "joe", "teller", "host", ObjectClasses.Batch, "42", false);
            var created = new FileCreatedMessage("app", "joe", "teller", "host", FileTypes.COF, "a.cof", @"C:\out", DateTime.Now, ObjectClasses.Run, "7");
            Assert.Equal(ObjectClasses.Batch, balanced.ObjectClass);
            Assert.Equal(FileTypes.COF, created.Filetype);
            Assert.Equal(ObjectClasses.Run, created.ObjectClass);

            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, balanced);
            stream.Position = 0;
            Assert.Equal("42", ((BalancedMessage)new BinaryFormatter().Deserialize(stream)).ObjectId);
        }

        class Unserializable { }

        [Fact]
        public void MessagesLeaveOutThePropertiesTheirSerializerCannotWrite()
        {
            var message = new Message("q", MessageType.Application, "s", "b", "p", "u");
            message.AddProperty("kept", "yes");
            message.AddProperty("handle", new Unserializable());
            message.AddProperty("map", new Dictionary<string, string> { { "a", "1" } });

            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, message);
            stream.Position = 0;
            var copy = (Message)new BinaryFormatter().Deserialize(stream);
            Assert.Equal("yes", copy.GetProperty("kept"));
            Assert.Null(copy.GetProperty("handle"));

            var xml = new StringWriter();
            new XmlSerializer(typeof(Message)).Serialize(xml, message);
            var read = (Message)new XmlSerializer(typeof(Message)).Deserialize(new StringReader(xml.ToString()));
            Assert.Equal("yes", read.GetProperty("kept"));
            Assert.Null(read.GetProperty("map"));
        }

        [Fact]
        public void AQueuedApplicationMessageGoesOnlyToItsFailedRecipients()
        {
            var distributor = new ApplicationMessageDistributor { Controller = new MessageController() };
            foreach (string url in new[] { "none://a/mc", "none://b/mc", "none://c/mc" })
                distributor.Register(typeof(BalancedMessage), url);
            var message = new BalancedMessage("app", "joe", "teller", "host", ObjectClasses.Batch, "42", false);
            message.FailedRecipients.Add("none://b/mc");

            ((IMessageHandler)distributor).Deliver(message, null, null);
            for (int i = 0; i < 50 && message.DeliveryHistory.Count == 0; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            Assert.Equal(new[] { "none://b/mc" }, message.FailedRecipients.Distinct());
        }

        [Fact]
        public void AStoppedMessageControllerStartsAgainAsTheSameInstance()
        {
            string dir = ConfigDomain.NewTempDir();
            string result = ConfigDomain.Run("<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"jaguar.messaging\" type=\"RalmeNex.Configuration.MessageControllerConfigSection, RalmeNex.Core\"/></configSections>" +
                "<jaguar.messaging enabled=\"true\" rootPath=\"" + dir + "\"><queues><queue name=\"system\"><messageConfigs><message messageType=\"SystemStatus\"><protocolRefs><ref protocol=\"app\"/></protocolRefs></message></messageConfigs></queue></queues>" +
                "<protocols><protocol name=\"app\" protocol=\"Application\" handlerType=\"RalmeNex.Messaging.Handlers.ApplicationMessageSink, RalmeNex.Core\"/></protocols>" +
                "</jaguar.messaging></configuration>", () =>
            {
                MessageController controller = MessageController.Instance;
                controller.Start();
                controller.Stop();
                controller.Start();
                ConfigDomain.Return((MessageController.Instance == controller) + "|" + (MessageController.Instance.ApplicationMessageHandler as MessageHandler).Controller.Equals(controller));
                controller.Stop();
            }, dir);
            Assert.Equal("True|True", result);
        }

        class Item : WELROZOAutoKeyedBase
        {
            public Item Transaction { get; set; }
            public Item TxnCredit { get; set; }
            public Item TxnDebit { get; set; }
            public string Side { get; set; }
            public override string[] AttributeNames { get { return new[] { "ID" }; } }
            public override string KeyColumn { get { return "ID"; } }
            protected override void AddValidationRules() { }
            protected override WELROZOClassBase OnClone(bool pristineCopy) { return this; }
        }

        [Fact]
        public void DebitTokensOfAnItemReadTheDebitSideOfItsTransaction()
        {
            var transaction = new Item { TxnCredit = new Item { Side = "credit" }, TxnDebit = new Item { Side = "debit" } };
            Assert.Equal("credit/debit", ReplacementExpression.ProcessExpression("[TxnCredit.Side]/[TxnDebit.Side]", new Item { Transaction = transaction }));
        }

        public class RuledBase { public string Name { get; set; } }
        public class RuledDerived : RuledBase { }
        static bool NeverValid(object target, ValidationArgs args) { return false; }

        [Fact]
        public void ARuleForADerivedTypeLeavesTheBaseTypesRulesAlone()
        {
            Validator.AddValidationRule(typeof(RuledBase), CommonValidation.IsNotNullOrEmptyString, new ValidationArgs("Name"));
            Validator.AddValidationRule(typeof(RuledDerived), NeverValid, new ValidationArgs("Name"));
            Assert.Equal(1, new Validator(new RuledBase()).TotalRuleCount);
            Assert.Equal(2, new Validator(new RuledDerived()).TotalRuleCount);
        }

        [Fact]
        public void PrincipalPermissionCopyAndIntersectionKeepTheirRequirements()
        {
            IPrincipal before = Thread.CurrentPrincipal;
            try
            {
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("joe"), new[] { "Clerk" });
                var approve = new WELROZOPrincipalPermission(null, "Clerk", "Approve", null);
                Assert.Throws<SecurityException>(() => approve.Copy().Demand());

                var alice = new WELROZOPrincipalPermission("alice", "Clerk", null, null);
                Assert.Null(alice.Intersect(new WELROZOPrincipalPermission("bob", "Clerk", null, null)));
            }
            finally
            {
                Thread.CurrentPrincipal = before;
            }
        }

        [Fact]
        public void TwoOneOfPredicatesOnOneColumnGetTheirOwnParameters()
        {
            var set = new PredicateSet(new PredicateExpression("STATUS", PredicateOperators.IsOneOf, "1,2", TypeOfData.Numeric));
            set.Or(new PredicateExpression("STATUS", PredicateOperators.IsOneOf, "3", TypeOfData.Numeric));
            var cmd = new SqlCommand();
            DBProvider.TranslatePredicateSet(set, cmd, "", true);
            Assert.Equal(3, cmd.Parameters.Cast<DbParameter>().Select(p => p.ParameterName).Distinct().Count());
        }

        [Serializable]
        class Reading
        {
            public int Count = 2;
            public string Place { get; set; }
        }

        [Fact]
        public void XmlFormatterWritesAPlainObjectAsOneDocument()
        {
            var stream = new MemoryStream();
            new RalmeNex.Serialization.XMLFormatter().Serialize(stream, new Reading { Place = "lobby" });
            var doc = new XmlDocument();
            doc.Load(new MemoryStream(stream.ToArray()));
            Assert.Equal("Reading", doc.DocumentElement.Name);
            Assert.Equal(new[] { "Count=2", "<Place>k__BackingField=lobby" },
                doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => XmlConvert.DecodeName(n.Name) + "=" + n.InnerText));
        }
    }
}
