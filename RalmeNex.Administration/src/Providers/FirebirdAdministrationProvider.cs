using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

using Firebird		= FirebirdSql.Data.FirebirdClient;

using RalmeNex.Administration.Model;
using RalmeNex.Auditing;
using RalmeNex.Logic;
using RalmeNex.Providers;

namespace RalmeNex.Administration.Providers
{
	/// <summary>
	/// Firebird implementation of the administration data provider.
	/// </summary>
	public class FirebirdAdministrationProvider : AdministrationDataProvider
	{
		/// <summary>
		/// Builds the statement for adding an agent.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="agent">The agent to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, Agent agent)
		{
			// Every EXECUTE BLOCK built here declares its inputs as "name TYPE = ?", and those
			// markers are bound by position. The AddParameter calls below must therefore follow
			// the order of the declaration list exactly; the ":" names only label them.
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder setPropsBuilder = new StringBuilder();
			StringBuilder varBuilder = new StringBuilder();

			int counter = 0;

			// This first pass over the property keys writes the SQL text. For each property it
			// declares one name input and one value input and adds one INSERT into AGENTPROPERTY.
			// With two properties the block gains "prop0, val0, prop1, val1" and two INSERT lines.
			foreach(string key in agent.Properties.Keys)
			{
				// The leading comma joins the generated inputs onto the fixed list, so nothing
				// needs trimming. With no properties this adds nothing and the block inserts only
				// the agent row.
				varBuilder.AppendFormat(", prop{0} {1} = ?,val{0} {2} = ?", counter, "VARCHAR(128)", "VARCHAR(1024)");
				setPropsBuilder.AppendFormat("INSERT INTO AGENTPROPERTY (AGENTID,NAME,PROPERTYVALUE) VALUES (:id,:prop{0},:val{0});", counter);
				counter++;
				setPropsBuilder.AppendLine();
			}

			// GEN_ID takes the next key before the insert, so the property INSERTs can refer to
			// :id in the same block. RETURNS plus SUSPEND makes the block hand back one row
			// holding the new ID.
			cmd.CommandText = string.Format(
				@"EXECUTE BLOCK (uid CHAR(16) = ?, name VARCHAR(256) = ?, descr VARCHAR(512) = ?, created TIMESTAMP = ?, 
                                netAddr VARCHAR(256) = ?, localId VARCHAR(128) = ?, lasthb TIMESTAMP = ?, hbfreq BIGINT = ?, locId SMALLINT = ?,
                                lastPatch TIMESTAMP = ?, pkhash VARCHAR(16) = ?{0}) 
                                RETURNS (id BIGINT) AS
                                BEGIN
                                id = GEN_ID(AGENTID, 1);
                                INSERT INTO AGENT (ID,UNIVERSALID,NAME,DESCRIPTION,CREATIONDATE,NETWORKADDRESS,LOCALID,LASTHEARTBEAT,HEARTBEATFREQUENCY,LOCATIONID,LASTPATCHDATE,PUBLICKEYHASH) VALUES 
                                (:id,:uid,:name,:descr,:created,:netAddr,:localId,:lasthb,:hbfreq,:locId,:lastPatch,:pkHash);
                                {1}
                                SUSPEND;
                                END", varBuilder.ToString(), setPropsBuilder.ToString());

			// FirebirdClient reads a CHAR(16) OCTETS column back as a Guid in RFC 4122 byte order (the
			// order of its hex digits), so the universal id goes in in that order.
			AddParameter(cmd, ":uid", System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(agent.UniversalId.ToString("N")).Value, DbType.Guid);
			AddParameter(cmd, ":name", agent.Name, DbType.AnsiString);
			AddParameter(cmd, ":descr", agent.Description, DbType.AnsiString);
			AddParameter(cmd, ":created", agent.CreationDate, DbType.DateTime);
			AddParameter(cmd, ":netAddr", agent.NetworkAddress, DbType.AnsiString);
			AddParameter(cmd, ":localId", agent.LocalId, DbType.AnsiString);
			AddParameter(cmd, ":lasthb", agent.LastHeartbeat, DbType.DateTime);
			// The frequency is stored as TimeSpan ticks. The heartbeat query divides by 10000 to
			// get milliseconds, so both places must keep the same unit.
			AddParameter(cmd, ":hbfreq", agent.HeartbeatFrequency.Ticks, DbType.Int64);
			// A location of zero or less is stored as NULL instead of as a number.
			object locId = DBNull.Value;
			if (agent.LocationId > 0)
				locId = agent.LocationId;
			AddParameter(cmd, ":locId", locId, DbType.Int16);
			AddParameter(cmd, ":lastPatch", agent.LastPatchDate, DbType.DateTime);
			AddParameter(cmd, ":pkHash", agent.PublicKeyHash, DbType.AnsiString);

			// The second pass must walk the keys in the same order as the first pass. This way
			// ":propN" and ":valN" here bind to the Nth pair declared in the SQL.
			counter = 0;

			foreach(string key in agent.Properties.Keys)
			{
				AddParameter(cmd, string.Format(":prop{0}", counter), key, DbType.AnsiString);
				AddParameter(cmd, string.Format(":val{0}", counter), agent.Properties[key], DbType.AnsiString);
				counter++;
			}

			return cmd;
		}

		/// <summary>
		/// Builds the statement for adding a package.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="package">The package to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, Package package)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// The block returns the generated package ID as a single row, the same way as the
			// agent insert.
			cmd.CommandText =
				@"EXECUTE BLOCK (name VARCHAR(256) = ?, descr VARCHAR(512) = ?, created TIMESTAMP = ?, 
                                istmp SMALLINT = ?, tmpid BIGINT = ?, createdby VARCHAR(50) = ?) 
                                RETURNS (id BIGINT)
                                AS
                                BEGIN
                                id = GEN_ID(PKGID, 1);
                                INSERT INTO PKG (ID,NAME,DESCRIPTION,CREATIONDATE,ISTEMPLATE,TEMPLATEID,CREATEDBY) 
                                VALUES 
                                (:id,:name,:descr,:created,:istmp,:tmpid,:createdby);
                                SUSPEND;
                                END";

			AddParameter(cmd, ":name", package.Name, DbType.AnsiString);
			AddParameter(cmd, ":descr", package.Description, DbType.AnsiString);
			AddParameter(cmd, ":created", package.CreationDate, DbType.DateTime);
			// The boolean is stored as 1 or 0 in a SMALLINT column.
			AddParameter(cmd, ":istmp", package.IsTemplate ? 1 : 0, DbType.Int16);
			AddParameter(cmd, ":tmpid", package.TemplateId, DbType.Int64);
			AddParameter(cmd, ":createdby", package.CreatedBy, DbType.AnsiString);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for adding a package action.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="packageAction">The package action to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, PackageAction packageAction)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder setInputsBuilder = new StringBuilder();
			StringBuilder inputsBuilder = new StringBuilder();

			int counter = 0;

			// This builds the same two-pass input list as the agent properties. Input N is
			// declared and inserted here, and it is bound in the same key order further down.
			foreach(string key in packageAction.Inputs.Keys)
			{
				inputsBuilder.AppendFormat(", input{0} {1} = ?,val{0} {2} = ?", counter, "VARCHAR(128)", "VARCHAR(1024)");
				setInputsBuilder.AppendFormat("INSERT INTO PKGACTIONINPUT (PKGACTIONID,INPUTNAME,INPUTVALUE) VALUES (:id,:input{0},:val{0});", counter);
				counter++;
				setInputsBuilder.AppendLine();
			}

			cmd.CommandText =
				string.Format(
				@"EXECUTE BLOCK (pkgid BIGINT = ?, seq SMALLINT = ?, acttype VARCHAR(512) = ?,
                                name VARCHAR(128) = ?,createdate TIMESTAMP = ?,createdby VARCHAR(50) = ?{0}) 
                                RETURNS (id BIGINT) AS
                                BEGIN
                                id = GEN_ID(PKGACTIONID, 1);
                                INSERT INTO PKGACTION (ID,PKGID,SEQUENCE,ACTIONTYPE,NAME,CREATIONDATE,CREATEDBY) VALUES 
                                (:id,:pkgid,:seq,:acttype,:name,:createdate,:createdby);
                                {1}
                                SUSPEND;
                                END", inputsBuilder.ToString(), setInputsBuilder.ToString());

			// A package ID of zero or less is passed as null, so the action is not tied to any
			// package.
			long? pkgId = null;

			if (packageAction.PackageId > 0)
				pkgId = packageAction.PackageId;

			AddParameter(cmd, ":pkgid", pkgId, DbType.Int64);
			AddParameter(cmd, ":seq", packageAction.Sequence, DbType.Int16);
			AddParameter(cmd, ":acttype", packageAction.ActionTypeId, DbType.AnsiString);
			AddParameter(cmd, ":name", packageAction.Name, DbType.AnsiString);
			AddParameter(cmd, ":createdate", packageAction.CreationDate, DbType.DateTime);
			AddParameter(cmd, ":createdby", packageAction.CreatedBy, DbType.AnsiString);

			counter = 0;

			foreach(string key in packageAction.Inputs.Keys)
			{
				AddParameter(cmd, string.Format(":input{0}", counter), key, DbType.AnsiString);
				// Only the configured value of each input is stored; the key supplies the input
				// name.
				AddParameter(cmd, string.Format(":val{0}", counter), packageAction.Inputs[key].ConfiguredValue, DbType.AnsiString);
				counter++;
			}

			return cmd;
		}

		/// <summary>
		/// Builds the statement for adding a package deployment.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="deployment">The package deployment to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, PackageDeployment deployment)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"EXECUTE BLOCK (packageid BIGINT = ?, agentid BIGINT = ?, created TIMESTAMP = ?,
                                scheduled TIMESTAMP = ?, execution TIMESTAMP =?, completed TIMESTAMP = ?, createdby VARCHAR(50) = ?) 
                                RETURNS (id BIGINT)
                                AS
                                BEGIN
                                id = GEN_ID(PKGDEPLOYMENTID, 1);
                                INSERT INTO PKGDEPLOYMENT (ID,PKGID,AGENTID,CREATIONDATE,SCHEDULEDDATE,EXECUTIONDATE,COMPLETEDDATE,CREATEDBY) 
                                VALUES (:id,:packageid,:agentid,:created,:scheduled,:execution,:completed,:createdby);
                                SUSPEND;
                                END";

			AddParameter(cmd, ":packageid", deployment.PackageId, DbType.Int64);
			AddParameter(cmd, ":agentid", deployment.AgentId, DbType.Int64);
			AddParameter(cmd, ":created", deployment.CreationDate, DbType.DateTime);
			AddParameter(cmd, ":scheduled", deployment.ScheduledDate, DbType.DateTime);
			// DateTime.MinValue marks a deployment that has not yet run or finished. The
			// scheduled-deployments query selects rows whose two dates still hold this value.
			AddParameter(cmd, ":execution", DateTime.MinValue, DbType.DateTime);
			AddParameter(cmd, ":completed", DateTime.MinValue, DbType.DateTime);
			AddParameter(cmd, ":createdby", deployment.CreatedBy, DbType.AnsiString);

			// The in-memory object is given the same placeholder dates that are written to the
			// row, so it matches the stored state.
			deployment.ExecutionDate = DateTime.MinValue;
			deployment.CompletedDate = DateTime.MinValue;

			return cmd;
		}

		/// <summary>
		/// Builds the statement for adding a package deployment action status.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="actionStatus">The package deployment action status to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, PackageActionStatus actionStatus)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"EXECUTE BLOCK (depid BIGINT = ?, actionid BIGINT = ?, status INT = ?, report VARCHAR(512) = ?,
                                created TIMESTAMP = ?) 
                                RETURNS (id BIGINT)
                                AS
                                BEGIN
                                id = GEN_ID(PKGACTIONSTATUSID, 1);
                                INSERT INTO PKGACTIONSTATUS (ID,PKGDEPLOYMENTID,PKGACTIONID,STATUS,REPORT,STATUSDATE) VALUES (:id,:depid,:actionid,:status,:report,:created);
                                SUSPEND;
                                END";

			AddParameter(cmd, ":depid", actionStatus.DeploymentId, DbType.Int64);
			AddParameter(cmd, ":actionid", actionStatus.PackageActionId, DbType.Int64);
			AddParameter(cmd, ":status", actionStatus.Status, DbType.Int32);
			AddParameter(cmd, ":report", actionStatus.Report, DbType.AnsiString);
			AddParameter(cmd, ":created", actionStatus.StatusDate, DbType.DateTime);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for adding an audit entry.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="entry">The audit entry to be inserted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, AuditInfo entry)
		{
			// This provider has no audit table, so every request for an audit insert fails here.
			throw(new NotSupportedException("Audit entries are not supported by this provider."));
		}

		/// <summary>
		/// Builds the statement for deleting an agent
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="agent">The agent to be deleted</param>
		/// <returns>The command built</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, Agent agent)
		{
			// Deleting through the entity leaves the agent's deployments and their statuses in
			// place.
			return(BuildDeleteAgentCmd(conn, agent.Id, false));
		}

		/// <summary>
		/// Builds the statement for deleting an agent.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="id">The ID of the agent to be deleted.</param>
		/// <param name="deleteDeployments">True to additionally delete the agent deployment audits, otherwise false.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteAgentCmd(DbConnection conn, long id, bool deleteDeployments)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// Child rows are deleted before their parents. When deployments are included, the
			// statuses go first, then the deployments, then the properties, and the agent last.
			cmd.CommandText = string.Format(
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                {0}
                                DELETE FROM AGENTPROPERTY WHERE AGENTID = :id;
                                DELETE FROM AGENT WHERE ID = :id;
                                END", (deleteDeployments ? @"DELETE FROM PKGACTIONSTATUS WHERE PKGDEPLOYMENTID IN (SELECT ID FROM PKGDEPLOYMENT WHERE AGENTID = :id);
                                    DELETE FROM PKGDEPLOYMENT WHERE AGENTID = :id;" : string.Empty));

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting a package.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="package">The package to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, Package package)
		{
			return(BuildDeletePackageCmd(conn, package.Id));
		}

		/// <summary>
		/// Builds the statement for deleting a package.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeletePackageCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// Inputs are removed through their actions first, then the actions, the variables and
			// finally the package row. Deployments that point at the package are not touched.
			cmd.CommandText = 
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                DELETE FROM PKGACTIONINPUT WHERE PKGACTIONID IN (SELECT ID FROM PKGACTION WHERE PKGID = :id);
                                DELETE FROM PKGACTION WHERE PKGID = :id;
                                DELETE FROM PKGVARIABLE WHERE PKGID = :id;
                                DELETE FROM PKG WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting a package action.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="packageAction">The package action to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, PackageAction packageAction)
		{
			return(BuildDeletePackageActionCmd(conn, packageAction.Id));
		}

		/// <summary>
		/// Builds the statement for deleting a package action.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package action to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeletePackageActionCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText = 
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                DELETE FROM PKGACTIONINPUT WHERE PKGACTIONID IN (SELECT ID FROM PKGACTION WHERE ID = :id);
                                DELETE FROM PKGACTION WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting package actions.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow deletion of actions.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeletePackageActionsCmd(DbConnection conn, PredicateSet predicate)
		{
			// A null predicate is refused, so this call can never produce a delete that covers
			// every action.
			if (predicate == null)
				throw(new ArgumentNullException("predicate", "Must qualify deleting of actions with a predicate."));

			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// get the where statement, trashing out the qualifier
			string whereStmt = DBProvider.TranslatePredicateSet(predicate, cmd, string.Empty, true).Replace("@", ":");

			StringBuilder varBuilder = new StringBuilder();

			// Each parameter the translation added to the command becomes a block input declared
			// with its Firebird type name. They are declared in the order the parameters were
			// added, which keeps the positional binding aligned.
			foreach (DbParameter param in cmd.Parameters)
			{
				param.ParameterName = param.ParameterName.Replace("@", ":");
				varBuilder.AppendFormat("{0}{1} {2} = ?", varBuilder.Length > 0 ? ", " : string.Empty, param.ParameterName.Replace(":", string.Empty), ((Firebird.FbParameter)param).FbDbType.ToString());
			}

			// The same condition is used twice. It picks the inputs of the matching actions first
			// and then the actions themselves, so no input is left pointing at a deleted action.
			cmd.CommandText =
				string.Format(
				@"EXECUTE BLOCK ({0}) 
                                AS 
                                BEGIN
                                DELETE FROM PKGACTIONINPUT WHERE PKGACTIONID IN (SELECT ID FROM PKGACTION WHERE {1});
                                DELETE FROM PKGACTION WHERE {1};
                                END", varBuilder.ToString(), whereStmt);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting a package deployment.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="deployment">The package deployment to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, PackageDeployment deployment)
		{
			return(BuildDeletePackageDeploymentCmd(conn, deployment.Id));
		}

		/// <summary>
		/// Builds the statement for deleting a package deployment.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package deployment to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeletePackageDeploymentCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// The statuses must be removed before their deployment row.
			cmd.CommandText = 
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                DELETE FROM PKGACTIONSTATUS WHERE PKGDEPLOYMENTID = :id;
                                DELETE FROM PKGDEPLOYMENT WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting a package deployment action status.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="actionStatus">The package deployment action status to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, PackageActionStatus actionStatus)
		{
			return(BuildDeletePackageActionStatusCmd(conn, actionStatus.Id));
		}

		/// <summary>
		/// Builds the statement for deleting a package deployment action status.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package deployment action status to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeletePackageActionStatusCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText = 
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                DELETE FROM PKGACTIONSTATUS WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating an agent.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="agent">The agent to be updated.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, Agent agent)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder setPropsBuilder = new StringBuilder();
			StringBuilder varBuilder = new StringBuilder();

			int counter = 0;

			foreach(string key in agent.Properties.Keys)
			{
				varBuilder.AppendFormat(", prop{0} {1} = ?,val{0} {2} = ?", counter, "VARCHAR(128)", "VARCHAR(1024)");
				setPropsBuilder.AppendFormat("INSERT INTO AGENTPROPERTY (AGENTID,NAME,PROPERTYVALUE) VALUES (:id,:prop{0},:val{0});", counter);
				counter++;
				setPropsBuilder.AppendLine();
			}
			// Updating replaces the agent's whole property set. All existing properties are
			// deleted and the current dictionary is inserted again, so a key missing from the
			// dictionary is gone after the update.
			cmd.CommandText = string.Format(
				@"EXECUTE BLOCK (id BIGINT = ?, name VARCHAR(256) = ?, descr VARCHAR(512) = ?, 
                                netAddr VARCHAR(256) = ?, localId VARCHAR(128) = ?, lasthb TIMESTAMP = ?, hbfreq BIGINT = ?,
                                locId SMALLINT = ?, lastPatch TIMESTAMP = ?, pkHash VARCHAR(16) = ?{0}) 
                                AS
                                BEGIN
                                    UPDATE AGENT SET NAME = :name, DESCRIPTION = :descr, NETWORKADDRESS = :netAddr,
                                    LOCALID = :localId, LASTHEARTBEAT = :lasthb, HEARTBEATFREQUENCY = :hbfreq, 
                                    LOCATIONID = :locId, LASTPATCHDATE = :lastPatch, PUBLICKEYHASH = :pkHash WHERE ID = :id;
                                    DELETE FROM AGENTPROPERTY WHERE AGENTID = :id;
                                    {1}
                                END", varBuilder.ToString(), setPropsBuilder.ToString());

			AddParameter(cmd, ":id", agent.Id, DbType.Int64);
			AddParameter(cmd, ":name", agent.Name, DbType.AnsiString);
			AddParameter(cmd, ":descr", agent.Description, DbType.AnsiString);
			AddParameter(cmd, ":netAddr", agent.NetworkAddress, DbType.AnsiString);
			AddParameter(cmd, ":localId", agent.LocalId, DbType.AnsiString);
			AddParameter(cmd, ":lasthb", agent.LastHeartbeat, DbType.DateTime);
			AddParameter(cmd, ":hbfreq", agent.HeartbeatFrequency.Ticks, DbType.Int64);
			// As on create, a location of zero or less is written as NULL.
			object locId = DBNull.Value;
			if (agent.LocationId > 0)
				locId = agent.LocationId;
			AddParameter(cmd, ":locId", locId, DbType.Int16);
			AddParameter(cmd, ":lastPatch", agent.LastPatchDate, DbType.DateTime);
			AddParameter(cmd, ":pkHash", agent.PublicKeyHash, DbType.AnsiString);

			// The keys are enumerated again in the same order as when the SQL text was built.
			counter = 0;

			foreach(string key in agent.Properties.Keys)
			{
				AddParameter(cmd, string.Format(":prop{0}", counter), key, DbType.AnsiString);
				AddParameter(cmd, string.Format(":val{0}", counter), agent.Properties[key], DbType.AnsiString);
				counter++;
			}

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating a package.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="package">The package to be updated.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, Package package)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// Creation date, creator and the template flag are not changed by an update.
			cmd.CommandText =
				@"EXECUTE BLOCK (id BIGINT = ?, name VARCHAR(256) = ?, descr VARCHAR(512) = ?, tmpid BIGINT = ?) 
                                AS
                                BEGIN
                                    UPDATE PKG SET NAME = :name, DESCRIPTION = :descr, TEMPLATEID = :tmpid WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", package.Id, DbType.Int64);
			AddParameter(cmd, ":name", package.Name, DbType.AnsiString);
			AddParameter(cmd, ":descr", package.Description, DbType.AnsiString);
			AddParameter(cmd, ":tmpid", package.TemplateId, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating a package action.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="packageAction">The package action to be updated.</param>
		/// <returns>The command built</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, PackageAction packageAction)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder setInputsBuilder = new StringBuilder();
			StringBuilder inputsBuilder = new StringBuilder();

			int counter = 0;

			foreach(string key in packageAction.Inputs.Keys)
			{
				inputsBuilder.AppendFormat(", input{0} {1} = ?,val{0} {2} = ?", counter, "VARCHAR(128)", "VARCHAR(1024)");
				setInputsBuilder.AppendFormat("INSERT INTO PKGACTIONINPUT (PKGACTIONID,INPUTNAME,INPUTVALUE) VALUES (:id,:input{0},:val{0});", counter);
				counter++;
				setInputsBuilder.AppendLine();
			}

			// As with agents, all inputs of the action are deleted and rewritten from the current
			// dictionary. Creation date, creator and package ID stay unchanged.
			cmd.CommandText =
				string.Format(
				@"EXECUTE BLOCK (id BIGINT = ?, seq SMALLINT = ?, acttype VARCHAR(512) = ?,
                                name VARCHAR(128) =?{0}) 
                                AS
                                BEGIN
                                    UPDATE PKGACTION SET SEQUENCE = :seq, ACTIONTYPE = :acttype, NAME = :name WHERE ID = :id;
                                    DELETE FROM PKGACTIONINPUT WHERE PKGACTIONID = :id;
                                    {1}
                                END", inputsBuilder.ToString(), setInputsBuilder.ToString());

			AddParameter(cmd, ":id", packageAction.Id, DbType.Int64);
			AddParameter(cmd, ":seq", packageAction.Sequence, DbType.Int16);
			AddParameter(cmd, ":acttype", packageAction.ActionTypeId, DbType.AnsiString);
			AddParameter(cmd, ":name", packageAction.Name, DbType.AnsiString);

			counter = 0;

			foreach(string key in packageAction.Inputs.Keys)
			{
				AddParameter(cmd, string.Format(":input{0}", counter), key, DbType.AnsiString);
				AddParameter(cmd, string.Format(":val{0}", counter), packageAction.Inputs[key].ConfiguredValue, DbType.AnsiString);
				counter++;
			}

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating a package deployment.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="deployment">The package deployment to be updated.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, PackageDeployment deployment)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// The execution date is left alone here; only BuildMarkPackageDeploymentsExecutedCmd
			// sets it.
			cmd.CommandText =
				@"EXECUTE BLOCK (id BIGINT = ?, pkgid BIGINT = ?, agentid BIGINT = ?,  
                                    scheduled TIMESTAMP = ?, completed TIMESTAMP = ?) 
                                AS
                                BEGIN
                                    UPDATE PKGDEPLOYMENT SET PKGID = :pkgid, AGENTID = :agentid, SCHEDULEDDATE = :scheduled,
                                        COMPLETEDDATE = :completed WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", deployment.Id, DbType.Int64);
			AddParameter(cmd, ":pkgid", deployment.PackageId, DbType.Int64);
			AddParameter(cmd, ":agentid", deployment.AgentId, DbType.Int64);
			AddParameter(cmd, ":scheduled", deployment.ScheduledDate, DbType.DateTime);
			AddParameter(cmd, ":completed", deployment.CompletedDate, DbType.DateTime);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating a package deployment action status.
		/// </summary>
		/// <param name="conn">The connection to build the command from.</param>
		/// <param name="actionStatus">The package deployment action status to be updated.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, PackageActionStatus actionStatus)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"EXECUTE BLOCK (id BIGINT = ?, depid BIGINT = ?, actionid BIGINT = ?, status INT = ?, 
                                    statusdate TIMESTAMP = ?, report VARCHAR(512) = ?) 
                                AS
                                BEGIN
                                    UPDATE PKGACTIONSTATUS SET PKGDEPLOYMENTID = :depid, PKGACTIONID = :actionid, STATUS = :status,
                                        STATUSDATE = :statusdate, REPORT = :report WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", actionStatus.Id, DbType.Int64);
			AddParameter(cmd, ":depid", actionStatus.DeploymentId, DbType.Int64);
			AddParameter(cmd, ":actionid", actionStatus.PackageActionId, DbType.Int64);
			AddParameter(cmd, ":status", actionStatus.Status, DbType.Int32);
			AddParameter(cmd, ":statusdate", actionStatus.StatusDate, DbType.DateTime);
			AddParameter(cmd, ":report", actionStatus.Report, DbType.AnsiString);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying agents.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the agent in the data store to lookup.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetAgentCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// Plain SELECTs are not wrapped in a block, so they keep the "@" parameter form.
			cmd.CommandText = 
                @"SELECT ID, UNIVERSALID, NAME, DESCRIPTION, CREATIONDATE, NETWORKADDRESS, LOCALID, 
                                LASTHEARTBEAT, HEARTBEATFREQUENCY, LOCATIONID, LASTPATCHDATE, LASTREBOOTDATE, PUBLICKEYHASH
                                FROM AGENT WHERE ID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying agent properties.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the agent whose properties are to be queried from the data store.</param>
		/// <returns>The statement built.</returns>
		protected override DbCommand BuildGetAgentPropsCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"SELECT NAME, PROPERTYVALUE FROM AGENTPROPERTY WHERE AGENTID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying packages.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package to be queried from the data store.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText = 
				@"SELECT ID, NAME, DESCRIPTION, CREATIONDATE, CREATEDBY, ISTEMPLATE, TEMPLATEID FROM PKG WHERE ID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package actions.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package to be queried from the data store.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageActionCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"SELECT ID, PKGID, SEQUENCE, ACTIONTYPE, NAME, CREATIONDATE, CREATEDBY FROM PKGACTION WHERE ID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package deployments.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package deployment.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageDeploymentCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"SELECT ID, PKGID, AGENTID, CREATIONDATE, SCHEDULEDDATE, EXECUTIONDATE, COMPLETEDDATE, CREATEDBY FROM PKGDEPLOYMENT WHERE ID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package deployment action statuses.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the package deployment action status.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageActionStatusCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
                @"SELECT ID, PKGDEPLOYMENTID, PKGACTIONID, STATUS, REPORT, STATUSDATE FROM PKGACTIONSTATUS WHERE ID = @id;";

			AddParameter(cmd, "@id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying agents.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <param name="propsPredicate">The set of criteria that must be met to allow inclusion of the returned set in terms of agent properties.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetAgentsCmd(DbConnection conn, PredicateSet predicate, PredicateSet propsPredicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();
			bool predGiven = false;

			// The agent condition is qualified with alias "a" so its columns cannot be confused
			// with the joined property table.
			if ((predicate != null) && (predicate.Count > 0))
			{
				predGiven = true;
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "a", true));
			}

			if ((propsPredicate != null) && (propsPredicate.Count > 0))
			{
				if (predGiven)
				{
					whereBuilder.Append(" AND ");
				}
				else
				{
					whereBuilder.Append(" WHERE ");
				}

				// Property conditions use alias "ap". The join is added only when such conditions
				// exist.
				whereBuilder.Append(DBProvider.TranslatePredicateSet(propsPredicate, cmd, "ap", true));

				// The join is inserted at the very start so that it comes before the WHERE already
				// built. The join returns one row per matching property, so an agent can appear
				// more than once.
				whereBuilder.Insert(0, " JOIN AGENTPROPERTY ap on a.Id = ap.AgentId");
			}

			cmd.CommandText =
				string.Format(
                @"SELECT a.ID, a.UNIVERSALID, a.NAME, a.DESCRIPTION, a.CREATIONDATE, a.NETWORKADDRESS, a.LOCALID, 
                                        a.LASTHEARTBEAT, a.HEARTBEATFREQUENCY, a.LOCATIONID, a.LASTPATCHDATE, a.LASTREBOOTDATE FROM AGENT a{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for checking agent heartbeats.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildCheckAgentHeartbeatsCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				// The fixed query already has a WHERE clause, so extra conditions are appended
				// with AND.
				whereBuilder.Append(" AND ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			// The frequency in ticks is divided by 10000 to give milliseconds before it is added
			// to the last heartbeat. For example, 5 minutes is 3,000,000,000 ticks, which gives
			// 300,000 ms. An agent is returned once the current time has passed that point.
			cmd.CommandText =
				string.Format(
                @"SELECT ID, UNIVERSALID, NAME, DESCRIPTION, CREATIONDATE, NETWORKADDRESS, LOCALID, 
                                        LASTHEARTBEAT, HEARTBEATFREQUENCY, LOCATIONID, LASTPATCHDATE, LASTREBOOTDATE FROM AGENT WHERE 
                                        CURRENT_TIMESTAMP > DATEADD(HEARTBEATFREQUENCY/10000 MILLISECOND TO LASTHEARTBEAT){0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying agent properties.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetAgentsPropsCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT AGENTID, NAME, PROPERTYVALUE FROM AGENTPROPERTY{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying packages.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>the command built.</returns>
		protected override DbCommand BuildGetPackagesCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT ID, NAME, DESCRIPTION, CREATIONDATE, CREATEDBY, ISTEMPLATE, TEMPLATEID FROM PKG{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package actions.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageActionsCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT ID, PKGID, SEQUENCE, ACTIONTYPE, NAME, CREATIONDATE, CREATEDBY FROM PKGACTION{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package action inputs.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageActionsInputsCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT PKGACTIONID, INPUTNAME, INPUTVALUE FROM PKGACTIONINPUT{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package deployments.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageDeploymentsCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format(
                    @"SELECT ID, PKGID, AGENTID, CREATIONDATE, SCHEDULEDDATE, EXECUTIONDATE, COMPLETEDDATE, 
                    CREATEDBY FROM PKGDEPLOYMENT{0};", whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying scheduled package deployments.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="windowStart">The start of the scheduled window.</param>
		/// <param name="windowEnd">The end of the scheduled window.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetScheduledPackageDeploymentsCmd(DbConnection conn, DateTime windowStart, DateTime windowEnd)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			// A deployment is due when it is neither executed nor completed, which both dates show
			// through the MinValue marker. Its scheduled date must also fall inside the window,
			// and both window ends count.
			cmd.CommandText =
				@"SELECT ID, PKGID, AGENTID, CREATIONDATE, SCHEDULEDDATE, EXECUTIONDATE, COMPLETEDDATE, CREATEDBY FROM PKGDEPLOYMENT
                                    WHERE COMPLETEDDATE = @zero AND EXECUTIONDATE = @zero AND SCHEDULEDDATE >= @windowStart AND
                                    SCHEDULEDDATE <= @windowEnd;";
			AddParameter(cmd, "@zero", DateTime.MinValue, DbType.DateTime);
			AddParameter(cmd, "@windowStart", windowStart, DbType.DateTime);
			AddParameter(cmd, "@windowEnd", windowEnd, DbType.DateTime);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for marking package deployments as executed.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="ids">The IDs of the package deployments to be marked as executed.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildMarkPackageDeploymentsExecutedCmd(DbConnection conn, List<long> ids)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder idsBuilder = new StringBuilder();

			// The IDs are longs, so they are written straight into the IN list as numbers. For
			// example, 4, 9 and 12 become "IN (4,9,12)".
			foreach (long id in ids)
			{
				idsBuilder.AppendFormat("{0}{1}", idsBuilder.Length > 0 ? "," : string.Empty, id);
			}

			cmd.CommandText = string.Format("UPDATE PKGDEPLOYMENT SET EXECUTIONDATE = @now WHERE ID IN ({0});", idsBuilder);

			// The execution time is the local clock of the process that builds the command.
			AddParameter(cmd, "@now", DateTime.Now, DbType.DateTime);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package deployment action statuses.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetPackageActionStatusesCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT ID, PKGDEPLOYMENTID, PKGACTIONID, STATUS, REPORT, STATUSDATE FROM PKGACTIONSTATUS{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for querying package variables.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria that must be met to allow inclusion in the returned set.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildGetVariablesCmd(DbConnection conn, PredicateSet predicate)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder whereBuilder = new StringBuilder();

			if ((predicate != null) && (predicate.Count > 0))
			{
				whereBuilder.Append(" WHERE ");
				whereBuilder.Append(DBProvider.TranslatePredicateSet(predicate, cmd, "", true));
			}

			cmd.CommandText =
				string.Format("SELECT ID, PKGID, NAME, VAL FROM PKGVARIABLE{0};",
				whereBuilder.ToString());

			return cmd;
		}

		/// <summary>
		/// Builds the statement for inserting a variable.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="variable">The variable to be inserted.</param>
		/// <returns>The statement built</returns>
		protected override DbCommand BuildCreateCmd(DbConnection conn, Variable variable)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"EXECUTE BLOCK (pkgid BIGINT = ?, name VARCHAR(128) = ?, val VARCHAR(1024) = ?) 
                                RETURNS (id BIGINT)
                                AS
                                BEGIN
                                id = GEN_ID(PKGVARID, 1);
                                INSERT INTO PKGVARIABLE (ID,PKGID,NAME,VAL) 
                                VALUES (:id,:pkgid,:name,:val);
                                SUSPEND;
                                END";

			// A package ID of zero or less is passed as null.
			object pkgid = null;
			if (variable.PackageId > 0)
				pkgid = variable.PackageId;

			AddParameter(cmd, ":packageid", pkgid, DbType.Int64);
			AddParameter(cmd, ":name", variable.Name, DbType.AnsiString);
			AddParameter(cmd, ":val", variable.Value, DbType.AnsiString);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting a variable.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="variable">The variable to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteCmd(DbConnection conn, Variable variable)
		{
			return(BuildDeleteVariableCmd(conn, variable.Id));
		}

		/// <summary>
		/// Builds the statement for deleting a variable by its ID.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="id">The ID of the variable to be deleted.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteVariableCmd(DbConnection conn, long id)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText = 
				@"EXECUTE BLOCK (id BIGINT = ?) 
                                AS 
                                BEGIN
                                DELETE FROM PKGVARIABLE WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", id, DbType.Int64);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for updating a variable.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="variable">The variable to be updated.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildUpdateCmd(DbConnection conn, Variable variable)
		{
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			cmd.CommandText =
				@"EXECUTE BLOCK (id BIGINT = ?, pkgid BIGINT = ?, name VARCHAR(128) = ?,  
                                    val VARCHAR(1024) = ?) 
                                AS
                                BEGIN
                                    UPDATE PKGVARIABLE SET PKGID = :pkgid, NAME = :name, VAL = :val
                                        WHERE ID = :id;
                                END";

			AddParameter(cmd, ":id", variable.Id, DbType.Int64);

			// A package ID of zero or less is written as NULL, which detaches the variable from
			// any package.
			object pkgid = null;
			if (variable.PackageId > 0)
				pkgid = variable.PackageId;

			AddParameter(cmd, ":pkgid", pkgid, DbType.Int64);
			AddParameter(cmd, ":name", variable.Name, DbType.AnsiString);
			AddParameter(cmd, ":val", variable.Value, DbType.AnsiString);

			return cmd;
		}

		/// <summary>
		/// Builds the statement for deleting package variables.
		/// </summary>
		/// <param name="conn">The connection to build from.</param>
		/// <param name="predicate">The set of criteria to determine which variables are removed.</param>
		/// <returns>The command built.</returns>
		protected override DbCommand BuildDeleteVariablesCmd(DbConnection conn, PredicateSet predicate)
		{
			// A null predicate is refused, so the delete can never remove every variable.
			if (predicate == null)
				throw(new ArgumentNullException("predicate", "Must qualify deleting of variables with a predicate."));

			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			StringBuilder varBuilder = new StringBuilder();

			// get the where statement, trashing out the qualifier
			string whereStmt = DBProvider.TranslatePredicateSet(predicate, cmd, string.Empty, true).Replace("@", ":");

			// Every parameter the translation added is declared as a typed block input, in the
			// order it was added to the command.
			foreach (DbParameter param in cmd.Parameters)
			{
				param.ParameterName = param.ParameterName.Replace("@", ":");
				varBuilder.AppendFormat("{0}{1} {2} = ?", varBuilder.Length > 0 ? ", " : string.Empty, param.ParameterName.Replace(":", string.Empty), ((Firebird.FbParameter)param).FbDbType.ToString());
			}

			cmd.CommandText =
				string.Format(
				@"EXECUTE BLOCK ({0}) 
                                AS 
                                BEGIN
                                DELETE FROM PKGVARIABLE WHERE {1};
                                END", varBuilder.ToString(), whereStmt);

			return cmd;
		}

		/// <summary>
		/// The type of provider this class handles.
		/// </summary>
		protected override SystemConfigurationMode SupportedModeType
		{
			get
			{
				// This provider is the one chosen when the system is configured for Firebird.
				return(SystemConfigurationMode.Firebird);
			}
		}
	}
}
