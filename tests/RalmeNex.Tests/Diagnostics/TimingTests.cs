using System.IO;
using RalmeNex.Diagnostics.Timing;
using Xunit;

namespace RalmeNex.Tests.Diagnostics
{
    public class TimingTests
    {
        [Fact]
        public void OutermostScopeWritesItsRecordToTheXmlFile()
        {
            string dir = ConfigDomain.NewTempDir();
            // These settings turn on the XML writer and point its path at dir. The outer scope
            // must close before the file is read.
            ConfigDomain.Run(ConfigDomain.AppSettings("jaguar.timings.usexmlwriter", "true", "jaguar.timings.path", dir), () =>
            {
                using (var outer = TimingScope.Create("outer-scope"))
                {
                    outer.SetMark("first-mark");
                    using (TimingScope.Create("inner-scope")) { }
                }
            }, dir);
            // The first file matching "*-timings.xml" is taken. Inner scope and mark show up
            // inside the outer scope's record.
            string xml = File.ReadAllText(Directory.GetFiles(dir, "*-timings.xml")[0]);
            Assert.Contains("outer-scope", xml);
            Assert.Contains("inner-scope", xml);
            Assert.Contains("first-mark", xml);
        }
    }
}
