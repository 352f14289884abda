using System;
using System.IO;
using RalmeNex.Configuration;
using RalmeNex.FileHandler.Fileset.Configuration;
using RalmeNex.Text;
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
    }
}
