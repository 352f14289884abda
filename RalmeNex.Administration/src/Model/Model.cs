using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeNex.Administration.Model
{
    #region Service
    public class AdministrationServiceInformation
    {
        public string ServicesPath { get; set; }
        public string ServicesBackupPath { get; set; }
        public string ServicesPatchesPath { get; set; }
        public string[] AvailableBackups { get; set; }
        public string CurrentManifest { get; set; }
        public DateTime LastCycleTime { get; set; }
    }
    #endregion Service

    #region Agent
    public class Agent
    {
        public Agent()
        {
            this.Properties = new Dictionary<string, string>();
            this.Id = DefaultId;
            this.UniversalId = Guid.NewGuid();
            // CreationDate and other timestamps in this model use local time.
            this.CreationDate = DateTime.Now;
            // -1 marks an agent with no location assigned.
            this.LocationId = -1;
            this.MissedHeartbeatThreshold = 3; // Default 3 missed hearbeats in a row results in being 'unreachable'
        }
        public Agent(string name, string description, string networkAddress)
            : this()
        {
            this.Name = name;
            this.Description = description;
            this.NetworkAddress = networkAddress;
        }

        /// <summary>
        /// -1 marks an agent not yet stored; storage is expected to assign the real Id.
        /// </summary>
        public static readonly int DefaultId = -1;
        public Int64 Id { get; set; }
        public Guid UniversalId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreationDate { get; set; }
        public string NetworkAddress { get; set; }
        public string LocalId { get; set; }
        public DateTime LastHeartbeat { get; set; }
        public TimeSpan HeartbeatFrequency { get; set; }
        public Int16 LocationId { get; set; }
        public DateTime LastPatchDate { get; set; }
        public DateTime LastRebootDate { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public string PublicKeyHash { get; set; }
        public int MissedHeartbeatThreshold { get; set; }
    }
    #endregion Agent

    #region Package
    /// <summary>
    /// Represents a software or even bucket of commands and files to deploy
    /// </summary>
    public class Package
    {
        public Package()
        {
            this.Actions = new List<PackageAction>();
            this.Variables = new List<Variable>();
            this.Id = DefaultId;
            this.CreationDate = DateTime.Now;
        }
        public Package(string name, string description)
            : this()
        {
            this.Name = name;
            this.Description = description;
        }

        public static readonly int DefaultId = -1;

        public Int64 Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreationDate { get; set; }
        public List<PackageAction> Actions { get; set; }
        public List<Variable> Variables { get; set; }
        public bool IsTemplate { get; set; }
        public Int64 TemplateId { get; set; }
        public string CreatedBy { get; set; }
    }
    /// <summary>
    /// A single step within a Software Deployment Package
    /// </summary>
    public class PackageAction
    {
        public PackageAction()
        {
            this.Id = DefaultId;
            this.PackageId = Package.DefaultId;
            this.Inputs = new Dictionary<string, Input>();
            this.CreationDate = DateTime.Now;
        }

        public static readonly Int64 DefaultId = -1;

        public Int64 Id { get; set; }
        public Int64 PackageId { get; set; }
        /// <summary>
        /// Position of this step within its package.
        /// </summary>
        public short Sequence { get; set; }
        public string ActionTypeId { get; set; }
        public string Name { get; set; }
        public Dictionary<string, Input> Inputs { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreationDate { get; set; }

        public class Input
        {
            public Input(string configuredValue)
            {
                this.ConfiguredValue = configuredValue;
            }
            public string ConfiguredValue { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Add an input to our input list
        /// </summary>
        /// <param name="name">The name of the input</param>
        /// <param name="configuredValue">The value of the input</param>
        public void AddInput(string name, string configuredValue)
        {
            // Dictionary.Add throws on a duplicate input name.
            this.Inputs.Add(name, new Input(configuredValue));
        }
        /// <summary>
        /// Static method that creates, expands, and returns a new <see cref="Input"/>
        /// </summary>
        /// <param name="configuredValue">The configured value</param>
        /// <param name="pkg"><see cref="Package"/> to use for variable replacement, if any</param>
        /// <param name="agent"><see cref="Agent"/> to use for variable replacement, if any</param>
        /// <param name="deployment"><see cref="PackageDeployment"/> to use for variable replacement, if any</param>
        /// <param name="globalVars">List of global <see cref="Variable"/> to use for variable replacement, if any</param>
        /// <returns>Expanded input</returns>
        public static Input CreateAndExpandInput(string configuredValue, Package pkg, Agent agent, PackageDeployment deployment, IDictionary<string, Variable> globalVars)
        {
            Input i = new Input(configuredValue);
            ExpandInput(i, pkg, agent, deployment, globalVars);
            return i;
        }
        /// <summary>
        /// Loop through (if any) input variables and perform general replacement for data/time, 
        /// deployment, agent, and package variables
        /// </summary>
        /// <param name="pkg"><see cref="Package"/> to use for variable replacement, if any</param>
        /// <param name="agent"><see cref="Agent"/> to use for variable replacement, if any</param>
        /// <param name="deployment"><see cref="PackageDeployment"/> to use for variable replacement, if any</param>
        /// <param name="globalVars">List of global <see cref="Variable"/> to use for variable replacement, if any</param>
        public void ExpandInputs(Package pkg, Agent agent, PackageDeployment deployment, IDictionary<string, Variable> globalVars)
        {
            // Each input is expanded in place; the dictionary is only read, so modifying values
            // during the loop is allowed.
            foreach (string key in this.Inputs.Keys)
            { // Expand all our inputs
                ExpandInput(this.Inputs[key], pkg, agent, deployment, globalVars);
            }
        }
        /// <summary>
        /// Perform general replacment, including <see cref="DateTime"/> and variables
        /// </summary>
        /// <param name="input">The input to expand</param>
        /// <param name="pkg"><see cref="Package"/> to use for variable replacement, if any</param>
        /// <param name="agent"><see cref="Agent"/> to use for variable replacement, if any</param>
        /// <param name="deployment"><see cref="PackageDeployment"/> to use for variable replacement, if any</param>
        /// <param name="globalVars">List of global <see cref="Variable"/> to use for variable replacement, if any</param>
        public static void ExpandInput(Input input, Package pkg, Agent agent, PackageDeployment deployment, IDictionary<string, Variable> globalVars)
        {
            // Value is rebuilt from ConfiguredValue on every call, so expanding the same input
            // twice never compounds replacements.
            input.Value = input.ConfiguredValue;
            // Do variable replacement
            if (globalVars != null)
            {
                // Global variables are replaced first, so a global and a package variable with the
                // same name resolve to the global value; the package one never sees its
                // placeholder.
                foreach (string key in globalVars.Keys)
                {
                    // Placeholders are the key wrapped in square brackets, e.g. key "env" replaces
                    // every "[env]". Matching is case-sensitive.
                    input.Value = input.Value.Replace(String.Format("[{0}]", key), globalVars[key].Value);
                }
            }
            if (pkg != null)
            {
                // A package variable whose Value is itself a placeholder can still be expanded by
                // later steps, since replacement runs in sequence on the same string.
                foreach (Variable var in pkg.Variables)
                {
                    input.Value = input.Value.Replace(String.Format("[{0}]", var.Name), var.Value);
                }
                input.Value = input.Value.Replace("[pkg.id]", pkg.Id.ToString());
                input.Value = input.Value.Replace("[pkg.name]", pkg.Name);
            }
            if (deployment != null)
            {
                input.Value = input.Value.Replace("[dep.id]", deployment.Id.ToString());
            }
            if (agent != null)
            {
                input.Value = input.Value.Replace("[agent.id]", agent.Id.ToString());
                // LocalId and Name are dereferenced here, so an agent with a null LocalId or Name
                // throws rather than leaving the placeholder in place.
                input.Value = input.Value.Replace("[agent.localid]", agent.LocalId.ToString());
                input.Value = input.Value.Replace("[agent.universalid]", agent.UniversalId.ToString());
                input.Value = input.Value.Replace("[agent.name]", agent.Name.ToString());
                input.Value = input.Value.Replace("[agent.locationid]", agent.LocationId.ToString());
            }
            // Do timestamp expansion
            string s = input.Value;
            // Only the first "[timestamp" token is located; its full text is then replaced
            // everywhere, so other timestamp tokens with a different format stay unexpanded.
            int tsStart = s.IndexOf("[timestamp", StringComparison.OrdinalIgnoreCase);
            if (tsStart >= 0)
            {
                const string defaultFmt = "yyyyMMddHHmmss";
                string fmt = defaultFmt;
                // A '(' found after the token's closing ']' belongs to other text, not to this
                // token's format.
                int tsFmtStart = s.IndexOf('(', tsStart);
                int tsClose = s.IndexOf(']', tsStart);
                if (tsClose >= 0 && tsFmtStart > tsClose)
                    tsFmtStart = -1;
                // Without a format the ']' search starts at the token itself, e.g. "[timestamp]"
                // becomes "20240102030405" in the default format.
                int tsFmtEnd = tsStart;
                if (tsFmtStart >= 0)
                {
                    tsFmtEnd = s.IndexOf(')', tsFmtStart);
                    if (tsFmtEnd > tsFmtStart)
                        fmt = s.Substring(tsFmtStart + 1, tsFmtEnd - tsFmtStart - 1);
                    else
                        tsFmtEnd = tsStart;
                }
                // If no ']' follows, tsEnd is -1 and the Substring below throws.
                int tsEnd = s.IndexOf(']', tsFmtEnd);
                string timestamp = s.Substring(tsStart, tsEnd - tsStart + 1);
                // An unusable format falls back to the default instead of emitting a malformed
                // date.
                if (!isValidDateTimeFormat(fmt))
                    fmt = defaultFmt;

                // DateTime.Now uses local time and the current culture for the output.
                input.Value = input.Value.Replace(timestamp, DateTime.Now.ToString(fmt));
            }
        }

        /// <summary>
        /// A format is accepted only if formatting the current time and parsing it back with the
        /// same format succeeds under the invariant culture.
        /// </summary>
        private static bool isValidDateTimeFormat(string fmt)
        {
            bool b = false;

            // Check for single character format strings first
            if (fmt.Length == 1)
            {
                if (!validSingleChars.Contains(fmt.ToCharArray()[0])) return false;
            }
            string s = DateTime.Now.ToString(fmt);
            DateTime dt;
            b = DateTime.TryParseExact(s, fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
            return b;
        }

        /// <summary>
        /// Standard DateTime format specifiers allowed as a one-character format.
        /// </summary>
        private static readonly char[] validSingleChars = new char[] { 'd', 'D', 'f', 'F', 'g', 'G', 'm', 'M', 'o', 'O', 'r', 'R', 's', 'T', 'u', 'U', 'y', 'Y' };
    }
    public enum ActionStatus
    {
        Unknown = 0,
        InProgress = 1,
        Succeeded = 2,
        Failed = 3,
        Aborted = 4
    }
    public class PackageActionStatus
    {
        /// <summary>
        /// Create, then attach to the given package
        /// </summary>
        /// <param name="deployment">Deployment status is to be attched to</param>
        /// <param name="action">Action the status is to be attched to</param>
        /// <param name="status">The status</param>
        /// <returns>The newly created status</returns>
        public static PackageActionStatus Create(PackageDeployment deployment, PackageAction action, ActionStatus status, string report)
        {
            PackageActionStatus pas = new PackageActionStatus();
            pas.DeploymentId = deployment.Id;
            pas.PackageActionId = action.Id;
            pas.Status = status;
            pas.Report = report;
            deployment.Status.Add(pas);
            return pas;
        }

        public PackageActionStatus()
        {
            this.Id = DefaultId;
            this.DeploymentId = PackageDeployment.DefaultId;
            this.PackageActionId = PackageAction.DefaultId;
            this.Status = RalmeNex.Administration.Model.ActionStatus.Unknown;
            this.StatusDate = DateTime.Now;
        }

        public Int64 Id { get; set; }
        public Int64 DeploymentId { get; set; }
        public Int64 PackageActionId { get; set; }
        public ActionStatus Status { get; set; }
        public string Report { get; set; }
        public DateTime StatusDate { get; set; }

        public static readonly int DefaultId = -1;
    }
    public class PackageDeployment
    {
        public PackageDeployment()
        {
            this.Status = new List<PackageActionStatus>();
            this.Id = DefaultId;
        }
        public PackageDeployment(long agentId, long pkgId, DateTime creationDate, DateTime scheduledDate)
            : this()
        {
            this.AgentId = agentId;
            this.PackageId = pkgId;
            this.CreationDate = creationDate;
            this.ScheduledDate = scheduledDate;
        }

        public static readonly int DefaultId = -1;

        public Int64 Id { get; set; }
        public Int64 PackageId { get; set; }
        public Int64 AgentId { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ScheduledDate { get; set; }
        public DateTime ExecutionDate { get; set; }
        public DateTime CompletedDate { get; set; }
        public List<PackageActionStatus> Status { get; set; }
        public string CreatedBy { get; set; }
    }
    #endregion Package

    #region Variables
    public class Variable
    {
        public Variable()
        {
            this.Id = DefaultId;
        }

        public static readonly int DefaultId = -1;

        public Int64 Id { get; set; }
        public Int64 PackageId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
    #endregion Variables

    internal class NamespaceDoc
    {
    }
}
