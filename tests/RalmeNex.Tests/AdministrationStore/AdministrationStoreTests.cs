using System;
using System.IO;
using System.Linq;
using RalmeNex.Administration;
using RalmeNex.Administration.Model;
using RalmeNex.Logic;
using Xunit;

namespace RalmeNex.Tests.AdministrationStore
{
    /// <summary>
    /// The administration data store (003) as a caller gets it: StaticAdministrationProviderFactory
    /// with a Firebird mode in jaguar.modes, against the server and database that .ci/run sets up.
    /// </summary>
    public class AdministrationStoreTests
    {
        /// <summary>
        /// The connection string .ci/run exports; without it (a developer's machine with the server)
        /// it is built the same way from Debian's SYSDBA password file, and fails when that is missing.
        /// </summary>
        static string Config()
        {
            string db = Environment.GetEnvironmentVariable("RALMENEX_ADMIN_DB");
            if (string.IsNullOrEmpty(db))
            {
                string password = File.ReadAllLines("/etc/firebird/3.0/SYSDBA.password")
                    .First(l => l.StartsWith("ISC_PASSWORD=")).Substring("ISC_PASSWORD=".Length).Trim('"');
                db = "database=localhost:/var/lib/firebird/3.0/data/ralmenex-admin.fdb;user=SYSDBA;password=" + password + ";charset=ISO8859_1;application name=RalmeNex.Administration";
            }
            return "<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"jaguar.modes\" type=\"RalmeNex.Configuration.SystemModeConfigurationSection, RalmeNex.Core\"/></configSections>" +
                "<jaguar.modes defaultMode=\"admin\"><systemModes><systemMode name=\"admin\" mode=\"Firebird\" itemsLocation=\"AdminDB\" " +
                "administrationLocation=\"AdminDB\" imagesLocation=\"AdminDB\" onlineStoreLocation=\"AdminDB\" cfgLocation=\"AdminDB\" " +
                "auditLocation=\"AdminDB\" securityLocation=\"AdminDB\"/></systemModes></jaguar.modes>" +
                "<connectionStrings><add name=\"AdminDB\" providerName=\"FirebirdSql.Data.FirebirdClient\" connectionString=\"" +
                System.Security.SecurityElement.Escape(db) + "\"/></connectionStrings>" +
                "<system.data><DbProviderFactories><add name=\"FirebirdClient\" invariant=\"FirebirdSql.Data.FirebirdClient\" description=\"Firebird\" " +
                "type=\"FirebirdSql.Data.FirebirdClient.FirebirdClientFactory, FirebirdSql.Data.FirebirdClient\"/></DbProviderFactories></system.data>" +
                "</configuration>";
        }

        /// <summary>
        /// Runs the step on the factory's store in a domain with that config (its file, which holds
        /// the password, is removed afterwards). A store error comes back as a plain exception with
        /// its text: an FbException thrown out of the domain brings Mono down when the domain unloads.
        /// </summary>
        static string Run(Func<IAdministrationDataProvider, string> step)
        {
            string dir = ConfigDomain.NewTempDir();
            try { return ConfigDomain.Run(Config(), new Step { Body = step }.Run, dir); }
            finally { Directory.Delete(dir, true); }
        }

        [Serializable]
        class Step
        {
            public Func<IAdministrationDataProvider, string> Body;

            public void Run()
            {
                try { ConfigDomain.Return(Body(new StaticAdministrationProviderFactory().GetAdministrationProvider())); }
                catch (Exception e) { throw new InvalidOperationException(e.ToString()); }
            }
        }

        static PredicateSet NameBeginsWith(string prefix)
        {
            return new PredicateSet(new PredicateExpression("NAME", PredicateOperators.BeginsIn, prefix, TypeOfData.AlphaNumeric));
        }

        [Fact]
        public void AgentIsCreatedReadUpdatedAndDeleted()
        {
            string result = Run(store =>
            {
                var agent = new Agent("atm-" + Guid.NewGuid().ToString("N"), "lobby", "127.0.0.1")
                {
                    CreationDate = new DateTime(2024, 1, 2, 3, 4, 5), LastHeartbeat = new DateTime(2024, 1, 2, 3, 5, 0),
                    HeartbeatFrequency = TimeSpan.FromMinutes(5), LocalId = "branch-1", LocationId = 7,
                };
                agent.Properties.Add("model", "SelfServ");
                store.Create(agent);

                Agent read = store.GetAgent(agent.Id);
                string created = string.Join(",", read.UniversalId == agent.UniversalId, read.Name == agent.Name, read.Description,
                    read.NetworkAddress, read.LocalId, read.LocationId, read.CreationDate.ToString("s"), read.LastHeartbeat.ToString("s"),
                    read.HeartbeatFrequency, string.Join(";", read.Properties.Select(p => p.Key + "=" + p.Value)));

                read.Description = "vestibule";
                read.LocationId = 0;
                read.Properties.Remove("model");
                read.Properties.Add("site", "B");
                store.Update(read);
                Agent updated = store.GetAgent(agent.Id);
                string changed = string.Join(",", updated.Description, updated.LocationId,
                    string.Join(";", updated.Properties.Select(p => p.Key + "=" + p.Value)));

                store.Delete(updated);
                return created + "|" + changed + "|" + (store.GetAgent(agent.Id) == null);
            });

            Assert.Equal("True,True,lobby,127.0.0.1,branch-1,7,2024-01-02T03:04:05,2024-01-02T03:05:00,00:05:00,model=SelfServ|vestibule,-1,site=B|True", result);
        }

        /// <summary>
        /// Update keeps the action it is given with its inputs rewritten, deletes the action and the
        /// variable it is no longer given and stores the new ones in the package; delete takes the
        /// actions with the package.
        /// </summary>
        [Fact]
        public void PackageWithAnActionIsCreatedReadUpdatedAndDeleted()
        {
            string result = Run(store =>
            {
                var package = new Package("pkg-" + Guid.NewGuid().ToString("N"), "patch") { CreatedBy = "tests" };
                var action = new PackageAction { Sequence = 1, ActionTypeId = "RunProcess", Name = "run", CreatedBy = "tests" };
                action.AddInput("FileName", "[pkg.name].exe");
                package.Actions.Add(action);
                package.Actions.Add(new PackageAction { Sequence = 2, ActionTypeId = "DeleteFile", Name = "cleanup", CreatedBy = "tests" });
                package.Variables.Add(new Variable { Name = "dir", Value = "/tmp" });
                package.Variables.Add(new Variable { Name = "old", Value = "1" });
                store.Create(package);
                Func<Package, string> show = p => string.Join(",", p.Description,
                    string.Join(";", p.Actions.Select(a => a.Sequence + ":" + a.Name + ":" + a.ActionTypeId + ":" + string.Join("", a.Inputs.Select(i => i.Key + "=" + i.Value.ConfiguredValue)))),
                    string.Join(";", p.Variables.OrderBy(v => v.Id).Select(v => v.Name + "=" + v.Value)));

                Package read = store.GetPackage(package.Id);
                string created = (read.Name == package.Name) + "," + read.CreatedBy + "," + (read.Actions[0].Id == action.Id) + "," + show(read);

                read.Description = "hotfix";
                read.Actions[0].Inputs["FileName"].ConfiguredValue = "setup.exe";
                long removed = read.Actions[1].Id;
                read.Actions.RemoveAt(1);
                read.Actions.Add(new PackageAction { Sequence = 3, ActionTypeId = "Reboot", Name = "reboot", CreatedBy = "tests" });
                read.Variables.RemoveAt(1);
                read.Variables.Add(new Variable { Name = "site", Value = "B" });
                store.Update(read);
                Package updated = store.GetPackage(package.Id);
                string changed = show(updated) + "," + (store.GetPackageAction(removed) == null);

                store.Delete(updated);
                var actions = store.GetPackageActions(new PredicateSet(
                    new PredicateExpression("PKGID", PredicateOperators.EqualTo, package.Id.ToString(), TypeOfData.Numeric)));
                return created + "|" + changed + "|" + (store.GetPackage(package.Id) == null) + "," + actions.Count;
            });

            Assert.Equal("True,tests,True,patch,1:run:RunProcess:FileName=[pkg.name].exe;2:cleanup:DeleteFile:,dir=/tmp;old=1" +
                "|hotfix,1:run:RunProcess:FileName=setup.exe;3:reboot:Reboot:,dir=/tmp;site=B,True|True,0", result);
        }

        /// <summary>
        /// Update stores the variable changes of a package that has no actions: a changed value,
        /// a removed variable and a new one.
        /// </summary>
        [Fact]
        public void PackageWithoutActionsKeepsItsVariableChangesOnUpdate()
        {
            string result = Run(store =>
            {
                var package = new Package("pkg-" + Guid.NewGuid().ToString("N"), "vars") { CreatedBy = "tests" };
                package.Variables.Add(new Variable { Name = "dir", Value = "/tmp" });
                package.Variables.Add(new Variable { Name = "old", Value = "1" });
                store.Create(package);

                Package read = store.GetPackage(package.Id);
                read.Variables[0].Value = "/srv";
                read.Variables.RemoveAt(1);
                read.Variables.Add(new Variable { Name = "site", Value = "B" });
                store.Update(read);
                Package updated = store.GetPackage(package.Id);

                store.Delete(updated);
                return string.Join(";", updated.Variables.OrderBy(v => v.Id).Select(v => v.Name + "=" + v.Value));
            });

            Assert.Equal("dir=/srv;site=B", result);
        }

        /// <summary>
        /// Update of a package whose actions and variables are all new ones deletes the stored
        /// ones, and so does an update whose variables were all removed.
        /// </summary>
        [Fact]
        public void PackageUpdateWithNoStoredActionOrVariableKeptDeletesThem()
        {
            string result = Run(store =>
            {
                var package = new Package("pkg-" + Guid.NewGuid().ToString("N"), "swap") { CreatedBy = "tests" };
                package.Actions.Add(new PackageAction { Sequence = 1, ActionTypeId = "RunProcess", Name = "run", CreatedBy = "tests" });
                package.Variables.Add(new Variable { Name = "dir", Value = "/tmp" });
                store.Create(package);
                Func<Package, string> show = p => string.Join(";", p.Actions.Select(a => a.Name)) + "," +
                    string.Join(";", p.Variables.Select(v => v.Name + "=" + v.Value));

                Package read = store.GetPackage(package.Id);
                read.Actions.Clear();
                read.Actions.Add(new PackageAction { Sequence = 1, ActionTypeId = "Reboot", Name = "reboot", CreatedBy = "tests" });
                read.Variables.Clear();
                read.Variables.Add(new Variable { Name = "site", Value = "B" });
                store.Update(read);
                Package replaced = store.GetPackage(package.Id);
                string swapped = show(replaced);

                replaced.Variables.Clear();
                store.Update(replaced);
                Package emptied = store.GetPackage(package.Id);

                store.Delete(emptied);
                return swapped + "|" + show(emptied);
            });

            Assert.Equal("reboot,site=B|reboot,", result);
        }

        /// <summary>Two conditions, one on a column given twice, joined with AND.</summary>
        [Fact]
        public void GetAgentsKeepsTheAgentsThePredicateSetSelects()
        {
            string result = Run(store =>
            {
                string prefix = "sel-" + Guid.NewGuid().ToString("N");
                var agents = new[] { "a", "b", "c" }.Select(n => new Agent(prefix + n, "lobby", "127.0.0.1") { LocalId = n == "c" ? "other" : "branch-1" }).ToList();
                agents.ForEach(store.Create);

                PredicateSet predicate = NameBeginsWith(prefix);
                predicate.And(new PredicateExpression("NAME", PredicateOperators.NotEqualTo, prefix + "b", TypeOfData.AlphaNumeric));
                predicate.And(new PredicateExpression("LOCALID", PredicateOperators.EqualTo, "branch-1", TypeOfData.AlphaNumeric));
                var found = store.GetAgents(predicate);

                agents.ForEach(store.Delete);
                return string.Join(",", found.Select(a => a.Name.Substring(prefix.Length)));
            });

            Assert.Equal("a", result);
        }

        [Fact]
        public void CheckAgentHeartbeatsReportsTheAgentWhoseHeartbeatIsOverdue()
        {
            string result = Run(store =>
            {
                string prefix = "hb-" + Guid.NewGuid().ToString("N");
                var late = new Agent(prefix + "late", "lobby", "127.0.0.1") { LastHeartbeat = DateTime.Now.AddMinutes(-10), HeartbeatFrequency = TimeSpan.FromMinutes(1) };
                var alive = new Agent(prefix + "alive", "lobby", "127.0.0.1") { LastHeartbeat = DateTime.Now, HeartbeatFrequency = TimeSpan.FromMinutes(5) };
                store.Create(late);
                store.Create(alive);

                var overdue = store.CheckAgentHeartbeats(NameBeginsWith(prefix));

                store.Delete(late);
                store.Delete(alive);
                return string.Join(",", overdue.Select(a => a.Name.Substring(prefix.Length)));
            });

            Assert.Equal("late", result);
        }

        [Fact]
        public void GlobalVariableIsCreatedReadUpdatedAndDeleted()
        {
            string result = Run(store =>
            {
                var variable = new Variable { Name = "var-" + Guid.NewGuid().ToString("N"), Value = "/srv/a" };
                store.Create(variable);
                Variable read = store.GetGlobalVariables().SingleOrDefault(v => v.Id == variable.Id);
                string created = (read.Name == variable.Name) + "," + read.Value;

                read.Value = "/srv/b";
                store.Update(read);
                Variable updated = store.GetGlobalVariables().SingleOrDefault(v => v.Id == variable.Id);

                store.Delete(updated);
                return string.Join(",", created, updated.Value, store.GetGlobalVariables().Any(v => v.Id == variable.Id));
            });

            Assert.Equal("True,/srv/a,/srv/b,False", result);
        }
    }
}
