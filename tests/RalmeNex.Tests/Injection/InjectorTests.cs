using System.IO;
using RalmeNex.Injection;
using Xunit;

namespace RalmeNex.Tests.Injection
{
    public class InjectorTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InitializeCompilesTheScriptsAndGetReferenceReturnsTheScriptedType(bool isolatedAppDomain)
        {
            string dir = ConfigDomain.NewTempDir();
            Directory.CreateDirectory(Path.Combine(dir, "scripts"));
            // Greeter pulls in Shared.cs through its //import: line. Both compile, so ScriptCount
            // is 2.
            File.WriteAllText(Path.Combine(dir, "scripts", "Greeter.cs"),
                "//import:Shared.cs\nnamespace Scripted { public class Greeter : RalmeNex.Injection.Script { public override string ToString() { return Shared.Text + \" \" + GetType().FullName; } } }\n");
            File.WriteAllText(Path.Combine(dir, "scripts", "Shared.cs"),
                "namespace Scripted { public static class Shared { public const string Text = \"hello from\"; } }\n");
            // The flag is passed through a file, so the lambda captures no local and reads it back
            // from ConfigDomain.Dir.
            File.WriteAllText(Path.Combine(dir, "isolated"), isolatedAppDomain.ToString());

            string result = ConfigDomain.Run(ConfigDomain.AppSettings(), () =>
            {
                bool isolated = bool.Parse(File.ReadAllText(Path.Combine(ConfigDomain.Dir, "isolated")));
                Injector.Initialize(Path.Combine(ConfigDomain.Dir, "scripts"), new string[0], false, true, isolated);
                Script greeter = Injector.GetReference<Script>("Scripted.Greeter");
                ConfigDomain.Return(greeter + "|" + Injector.ScriptCount);
            }, dir);

            // Greeter's ToString gives the shared text followed by its full type name.
            Assert.Equal("hello from Scripted.Greeter|2", result);
        }
    }
}
