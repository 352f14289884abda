/*
 * Maps the administration model (agents with their properties, packages with their actions, action
 * inputs and variables, deployments with their action statuses, and global variables) to a
 * database. The SQL itself comes from subclasses. Public methods open a fresh connection per call,
 * run one or more built commands, and turn reader rows into model objects through the private
 * hydrate methods. Child collections are then filled through follow-up queries on the same open
 * connection once the parent reader is closed. Inserts copy the key returned by ExecuteScalar back
 * onto the object, and when a package or deployment is created its child rows are written only
 * after it has a positive id. A static helper runs a SQL script file against a Firebird
 * administration database.
 */
namespace RalmeNex.Administration.Providers
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text;
    using log4net;
    using RalmeNex.Administration.Model;
    using RalmeNex.Auditing;
    using RalmeNex.Logic;
    using RalmeNex.Providers;
    using FirebirdSql.Data.FirebirdClient;
    /// <summary>
    /// Abstract base where the data access runs here and subclasses supply the SQL. Every Build*Cmd
    /// returns a command bound to the connection it is given, and the methods below execute it and
    /// hydrate the rows. Two connection properties from the DBProvider base are used:
    /// DataConnection for most reads, and AdministrationConnection for every instance write and for
    /// GetAgent, GetPackageDeployments and GetScheduledPackageDeployments. Each command is disposed
    /// right after use, and each connection at the end of its using block.
    /// </summary>
    public abstract class AdministrationDataProvider : DBProvider, IAdministrationDataProvider, IJSDProvider
    {
        #region Protected methods
        /// <summary>
        /// Create builders are run with ExecuteScalar, and a non-null scalar becomes the object's
        /// new Id. An implementation therefore has to return the generated key as its single result
        /// value. If it returns nothing, the object keeps its old Id.
        /// </summary>
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, Agent agent);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, Package package);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, PackageAction packageAction);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, PackageDeployment deployment);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, PackageActionStatus actionStatus);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, AuditInfo entry);
        protected abstract DbCommand BuildCreateCmd(DbConnection conn, Variable variable);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, Agent agent);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, Package package);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, PackageAction packageAction);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, PackageDeployment deployment);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, PackageActionStatus actionStatus);
        protected abstract DbCommand BuildDeleteCmd(DbConnection conn, Variable variable);
        /// <summary>
        /// deleteDeployments arrives unchanged from Delete(Agent, bool) and is false when
        /// Delete(Agent) is used. What happens to the agent's deployment rows in either case is up
        /// to the implementation.
        /// </summary>
        protected abstract DbCommand BuildDeleteAgentCmd(DbConnection conn, long id, bool deleteDeployments);
        protected abstract DbCommand BuildDeletePackageCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildDeletePackageActionCmd(DbConnection conn, long id);
        /// <summary>
        /// Used only by Update(Package). The predicate starts with PkgId equal to the package id
        /// and may add an Id IsNotOneOf term with a comma list. The command must honour both terms
        /// together, so that it removes only that package's dropped actions.
        /// </summary>
        protected abstract DbCommand BuildDeletePackageActionsCmd(DbConnection conn, PredicateSet predicate);
        protected abstract DbCommand BuildDeletePackageDeploymentCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildDeletePackageActionStatusCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildDeleteVariableCmd(DbConnection conn, long id);
        /// <summary>
        /// Gets the same predicate shape from Update(Package), rebuilt for variable rows: PkgId
        /// equality, optionally joined by Id IsNotOneOf.
        /// </summary>
        protected abstract DbCommand BuildDeleteVariablesCmd(DbConnection conn, PredicateSet predicate);
        /// <summary>
        /// Update builders are run with ExecuteNonQuery. The affected-row count is stored in a
        /// local and never compared, so an update that matches no row raises no error here.
        /// </summary>
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, Agent agent);
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, Package package);
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, PackageAction packageAction);
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, PackageDeployment deployment);
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, PackageActionStatus actionStatus);
        protected abstract DbCommand BuildUpdateCmd(DbConnection conn, Variable variable);
        /// <summary>
        /// Single-row getters: callers read only the first row, so any further rows are ignored. An
        /// empty result makes the public getter return null.
        /// </summary>
        protected abstract DbCommand BuildGetAgentCmd(DbConnection conn, long id);
        /// <summary>
        /// Must yield one row per property with NAME and PROPERTYVALUE columns, which
        /// hydrateAgentProp reads by name.
        /// </summary>
        protected abstract DbCommand BuildGetAgentPropsCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildGetPackageCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildGetPackageActionCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildGetPackageDeploymentCmd(DbConnection conn, long id);
        protected abstract DbCommand BuildGetPackageActionStatusCmd(DbConnection conn, long id);
        /// <summary>
        /// propsPredicate is null when GetAgents(predicate) is used. Rows must carry every column
        /// hydrateAgent reads, since a missing column name makes the reader indexer throw.
        /// </summary>
        protected abstract DbCommand BuildGetAgentsCmd(DbConnection conn, PredicateSet predicate, PredicateSet propsPredicate);
        /// <summary>
        /// Its rows are hydrated with hydrateAgent, so it needs the same columns as the other agent
        /// queries. Which agents count as dead is decided by this command and its predicate.
        /// </summary>
        protected abstract DbCommand BuildCheckAgentHeartbeatsCmd(DbConnection conn, PredicateSet predicate);
        protected abstract DbCommand BuildGetAgentsPropsCmd(DbConnection conn, PredicateSet predicate);
        protected abstract DbCommand BuildGetPackagesCmd(DbConnection conn, PredicateSet predicate);
        protected abstract DbCommand BuildGetPackageActionsCmd(DbConnection conn, PredicateSet predicate);
        /// <summary>
        /// Receives a PKGACTIONID IsOneOf predicate and must return PKGACTIONID, INPUTNAME and
        /// INPUTVALUE columns for getPackageActionInputs.
        /// </summary>
        protected abstract DbCommand BuildGetPackageActionsInputsCmd(DbConnection conn, PredicateSet predicate);
        protected abstract DbCommand BuildGetPackageDeploymentsCmd(DbConnection conn, PredicateSet predicate);
        /// <summary>
        /// Rows between the two bounds are hydrated as deployments. Whether the bounds are
        /// inclusive is left to the implementation.
        /// </summary>
        protected abstract DbCommand BuildGetScheduledPackageDeploymentsCmd(DbConnection conn, DateTime windowStart, DateTime windowEnd);
        /// <summary>
        /// Receives the ids of all deployments just read by GetScheduledPackageDeployments. It is
        /// never given an empty list, because the caller skips it when nothing was found.
        /// </summary>
        protected abstract DbCommand BuildMarkPackageDeploymentsExecutedCmd(DbConnection conn, List<long> ids);
        /// <summary>
        /// Called directly with a caller's predicate and by getActionStatuses with a
        /// PKGDEPLOYMENTID equality predicate. Rows must carry the columns hydrateActionStatus
        /// reads.
        /// </summary>
        protected abstract DbCommand BuildGetPackageActionStatusesCmd(DbConnection conn, PredicateSet predicate);
        /// <summary>
        /// Called with PKGID IsEmpty for global variables or with PKGID equal to a package id. Rows
        /// need ID, PKGID, NAME and VAL.
        /// </summary>
        protected abstract DbCommand BuildGetVariablesCmd(DbConnection conn, PredicateSet predicate);
        #endregion

        #region IAdministrationDataProvider Members
        #region Package CRUD
        /// <summary>
        /// Reads one package row and, only if it exists, loads its actions with their inputs and
        /// then its variables on the same connection. The reader is disposed before those follow-up
        /// commands run, since many ADO.NET providers allow only one open reader per connection. An
        /// unknown id returns null after a single query.
        /// </summary>
        public Package GetPackage(long id)
        {
            Package package = null;

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageCmd(conn, id))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) package = hydratePackage(reader);
                    }
                }

                if (package != null)
                {
                    this.getPackageActions(conn, package);
                    package.Variables = this.getPackageVariables(conn, package.Id);
                }
            }

            return package;
        }
        /// <summary>
        /// Reads all matching packages first, then loads each one's children: an action query, an
        /// input query when the package has actions, and a variable query. For example, 10 packages
        /// cost up to 1 + 3 × 10 = 31 commands. No match returns an empty list, not null.
        /// </summary>
        public List<Package> GetPackages(PredicateSet predicate)
        {
            List<Package> packages = new List<Package>();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackagesCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) packages.Add(hydratePackage(reader));
                    }
                }

                foreach (Package package in packages)
                {
                    this.getPackageActions(conn, package);
                    package.Variables = this.getPackageVariables(conn, package.Id);
                }
            }

            return packages;
        }
        /// <summary>
        /// This function stores the package to the database.  This should
        /// only be called for new packages (that do not have an ID). Use
        /// Update to change an existing package in the database.
        /// </summary>
        /// <param name="package"></param>
        public void Create(Package package)
        {
            // Inserts the package row first, because its generated key is needed as the PackageId
            // of every action and variable written after it.
            if (package == null) throw new ArgumentNullException("package");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildCreateCmd(conn, package))
                {
                    // When the scalar is null, package.Id keeps its previous value. The child
                    // inserts below run only if the id is positive at that point, so a missing key
                    // leaves the actions and variables unsaved without an error.
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        package.Id = Convert.ToInt64(id);
                    }
                }
                // create the actions
                if (package.Id > 0)
                {
                    // Each action is given the new package id before its insert, so the builder
                    // links it to this package. Its generated key is then copied into action.Id.
                    foreach (PackageAction action in package.Actions)
                    {
                        // make sure to set the correct package id
                        action.PackageId = package.Id;
                        // issue the command
                        using (DbCommand cmd = this.BuildCreateCmd(conn, action))
                        {
                            object id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                action.Id = Convert.ToInt64(id);
                            }
                        }
                    }
                    // next, create the variables, if any
                    foreach (Variable variable in package.Variables)
                    {
                        // Variables get the same treatment: stamped with the package id, inserted
                        // one command each, and given their generated key when one is returned.
                        variable.PackageId = package.Id;
                        using (DbCommand cmd = this.BuildCreateCmd(conn, variable))
                        {
                            object id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                variable.Id = Convert.ToInt64(id);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// There is a bit of work to be done here.  First, we must ensure
        /// we have an update on the package.  Then, we look at the actions.
        /// We let the model keep track of what is new and what is not through
        /// a simple ID number associated with each unique action.  We delete
        /// actions that are no longer present, add any new actions, and 
        /// update any actions that have not been removed.  Note that this
        /// function drops the PackageActionInputs table and re-adds it (it
        /// does this by cascading the deletion of the corresponding PackageAction record
        /// in the PackageActions table).
        /// </summary>
        /// <param name="package"></param>
        public void Update(Package package)
        {
            if (package == null) throw new ArgumentNullException("package");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // The package row is updated first. Its affected-row count is not checked, so the
                // action and variable steps below run even if no package row matched.
                using (DbCommand cmd = this.BuildUpdateCmd(conn, package))
                {
                    int count = cmd.ExecuteNonQuery();
                }

                // build the predicate used to update the records
                var expr = new PredicateExpression("PkgId", PredicateOperators.EqualTo, package.Id.ToString(), TypeOfData.Numeric);
                // expr is kept in its own variable because the variable step rebuilds the
                // predicate from it after the action step has appended a second term.
                PredicateSet predicate = new PredicateSet(expr);
                // Collects the ids that already exist in the database (Id > 0) as a comma list. It
                // is used first for actions and, after clearing, for variables.
                StringBuilder sb = new StringBuilder();

                // if there are no actions, delete all existing ones
                if (package.Actions.Count == 0)
                {
                    // With no actions in memory, the predicate holds only PkgId equal to the
                    // package id, so every stored action of the package is removed.
                    using (DbCommand cmd = this.BuildDeletePackageActionsCmd(conn, predicate))
                    {
                        int count = cmd.ExecuteNonQuery();
                    }
                }
                // else, delete only the actions that are no longer present
                else
                {
                    // Generate a list of action ids to be kept
                    foreach (PackageAction action in package.Actions)
                    {
                        if (action.Id > 0)
                        {
                            // A comma is written only once sb has content. Actions with ids 5, 0
                            // and 9 give "5,9", and the new action (0) is skipped.
                            sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, action.Id);
                        }
                    }
                    // Only keep records that have an ID (ignore actions that do not have an ID because
                    // they are new actions that have not yet been persisted); with none, all are deleted
                    // Add the AND to the predicate
                    if (sb.Length > 0) predicate.And(new PredicateExpression("Id", PredicateOperators.IsNotOneOf, sb.ToString(), TypeOfData.Numeric));

                    // Example: package 12 holding actions 5, 0 and 9 deletes rows where PkgId = 12
                    // and Id is not one of 5,9, so a stored action 7 is removed. Deleting before
                    // the insert loop ensures the just-created rows are never candidates.
                    using (DbCommand cmd = this.BuildDeletePackageActionsCmd(conn, predicate))
                    {
                        int count = cmd.ExecuteNonQuery();
                    }

                    // update any existing actions, and create new actions if there are any
                    foreach (PackageAction action in package.Actions)
                    {
                        // Existing actions are updated and the others inserted. After this loop
                        // the in-memory list is sorted by Sequence. That sort happens only when
                        // the package has actions, and List.Sort is not stable, so actions with
                        // equal Sequence may change places.
                        if (action.Id > 0)
                        {
                            using (DbCommand cmd = this.BuildUpdateCmd(conn, action))
                            {
                                int count = cmd.ExecuteNonQuery();
                            }
                        }
                        else // this is a new action
                        {
                            // New actions are stamped with the package id and receive their
                            // generated key, so a later Update call treats them as existing and
                            // lists them among the ids to keep.
                            action.PackageId = package.Id;
                            using (DbCommand cmd = this.BuildCreateCmd(conn, action))
                            {
                                object id = cmd.ExecuteScalar();
                                if (id != null)
                                {
                                    action.Id = Convert.ToInt64(id);
                                }
                            }
                        }
                    }
                    // sort the list based on sequence
                    package.Actions.Sort(delegate(PackageAction lhs, PackageAction rhs) { return (lhs.Sequence.CompareTo(rhs.Sequence)); });
                }

                // delete any removed variables
                sb.Clear();
                foreach (Variable variable in package.Variables)
                {
                    if (variable.Id > 0)
                    {
                        sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, variable.Id);
                    }
                }
                // Only keep records that have an ID (ignore variables that do not have an ID because
                // they are new variables that have not yet been persisted); with none, all are deleted
                // rebuild the query
                predicate.Clear();
                // predicate still carries the action step's IsNotOneOf term, so it is cleared and
                // restarted from the saved PkgId expression. Without this, the variable delete
                // would also filter on action ids.
                predicate.First(expr);
                if (sb.Length > 0) predicate.And(new PredicateExpression("Id", PredicateOperators.IsNotOneOf, sb.ToString(), TypeOfData.Numeric));

                // Example: package 12 holding variables 3 and a new one deletes its stored
                // variables other than 3. Variable 3 is then updated and the new one inserted.
                using (DbCommand cmd = this.BuildDeleteVariablesCmd(conn, predicate))
                {
                    int count = cmd.ExecuteNonQuery();
                }

                // update any existing variables, and create new variables if there are any
                foreach (Variable variable in package.Variables)
                {
                    if (variable.Id > 0)
                    {
                        using (DbCommand cmd = this.BuildUpdateCmd(conn, variable))
                        {
                            int count = cmd.ExecuteNonQuery();
                        }
                    }
                    else // this is a new variable
                    {
                        // New variables are stamped with the package id before insert, as in
                        // Create(Package).
                        variable.PackageId = package.Id;
                        using (DbCommand cmd = this.BuildCreateCmd(conn, variable))
                        {
                            object id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                variable.Id = Convert.ToInt64(id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes by id only. What happens to the package's actions, variables and deployments
        /// depends on the command, and the in-memory object, including its Id, is left unchanged.
        /// </summary>
        public void Delete(Package package)
        {
            if (package == null) throw new ArgumentNullException("package");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildDeletePackageCmd(conn, package.Id))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #region PackageAction CRUD
        /// <summary>
        /// Returns the action without its inputs; no input query runs here, unlike
        /// GetPackageActions and the package loaders. A missing id yields null.
        /// </summary>
        public PackageAction GetPackageAction(long id)
        {
            PackageAction packageAction = null;

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageActionCmd(conn, id))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) packageAction = hydratePackageAction(reader);
                    }
                }
            }

            return packageAction;
        }

        /// <summary>
        /// Collects each action's id into a comma list while reading. After the reader closes, it
        /// fetches the inputs of all those actions in one query, then sorts the result by Sequence.
        /// Example: actions 4 and 11 produce "4,11" and a single input query for PKGACTIONID one of
        /// 4,11.
        /// </summary>
        public List<PackageAction> GetPackageActions(PredicateSet predicate)
        {
            List<PackageAction> packageActions = new List<PackageAction>();
            StringBuilder idsList = new StringBuilder();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageActionsCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PackageAction action = hydratePackageAction(reader);
                            idsList.AppendFormat("{0}{1}", idsList.Length > 0 ? "," : string.Empty, action.Id);
                            packageActions.Add(action);
                        }
                    }
                }

                // now, get the action inputs
                this.getPackageActionInputs(conn, packageActions, idsList.ToString());
            }

            packageActions.Sort(delegate(PackageAction lhs, PackageAction rhs) { return (lhs.Sequence.CompareTo(rhs.Sequence)); });
            return packageActions;
        }

        /// <summary>
        /// This creates a package action. A package action cannot exist without an existing Package, so sure to
        /// associate a package to the action before using this function.  If the package has already been deployed,
        /// creating a package action will not be automatically until it has been deployed again.
        /// </summary>
        /// <param name="packageAction"></param>
        public void Create(PackageAction packageAction)
        {
            // Runs one insert and copies the returned key into Id. PackageId must already be set
            // by the caller, because nothing here stamps it, and no separate input commands are
            // issued.
            if (packageAction == null) throw new ArgumentNullException("packageAction");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();
                using (DbCommand cmd = this.BuildCreateCmd(conn, packageAction))
                {
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        packageAction.Id = Convert.ToInt64(id);
                    }
                }
            }
        }

        public void Update(PackageAction packageAction)
        {
            if (packageAction == null) throw new ArgumentNullException("packageAction");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // Issues the single update command for the action row; nothing else is written
                // here.
                using (DbCommand cmd = this.BuildUpdateCmd(conn, packageAction))
                {
                    int rows = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses the object-based delete builder, which receives the whole action rather than only
        /// its id.
        /// </summary>
        public void Delete(PackageAction packageAction)
        {
            if (packageAction == null) throw new ArgumentNullException("packageAction");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildDeleteCmd(conn, packageAction))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #region PackageDeployment CRUD
        /// <summary>
        /// A found deployment gets its action statuses appended to its Status list. A missing id
        /// returns null without a status query.
        /// </summary>
        public PackageDeployment GetPackageDeployment(long id)
        {
            PackageDeployment deployment = null;

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageDeploymentCmd(conn, id))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) deployment = hydrateDeployment(reader);
                    }
                }

                if (deployment != null)
                {
                    // eager fetch the action statuses because we won't be calling this all the time
                    this.getActionStatuses(conn, deployment);
                }
            }

            return deployment;
        }

        /// <summary>
        /// Note that all of the other GetPackageDeployment* functions omit
        /// the status array, but for legacy reasons the GPD function will
        /// return the deployment with the action statuses (otherwise a second
        /// query would need to be implemented). This function also does not
        /// return any global or local variables.
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public List<PackageDeployment> GetPackageDeployments(PredicateSet predicate)
        {
            // Runs on AdministrationConnection. After all rows are read, one status query per
            // deployment appends that deployment's statuses, so N deployments cost N + 1 commands.
            List<PackageDeployment> deployments = new List<PackageDeployment>();

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageDeploymentsCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            deployments.Add(hydrateDeployment(reader));
                        }
                    }
                }
                // eager fetch the action statuses because we won't be calling this all the time
                foreach (PackageDeployment deployment in deployments)
                {
                    this.getActionStatuses(conn, deployment);
                }
            }

            return deployments;
        }
        /// <summary>
        /// Get the scheduled package deployments for a given time frame (start/end).
        /// </summary>
        /// <param name="windowStart"></param>
        /// <param name="windowEnd"></param>
        /// <returns></returns>
        public List<PackageDeployment> GetScheduledPackageDeployments(DateTime windowStart, DateTime windowEnd)
        {
            // Reading here has a side effect: every deployment found in the window is then marked
            // executed by one batch command. Statuses are loaded for each deployment, and its id
            // is gathered in the same loop. The returned objects were hydrated before the mark, so
            // they hold the values read before it. An empty window skips both the status queries
            // and the mark.
            List<PackageDeployment> deployments = new List<PackageDeployment>();

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetScheduledPackageDeploymentsCmd(conn, windowStart, windowEnd))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            deployments.Add(hydrateDeployment(reader));
                        }
                    }
                }
                if (deployments.Count > 0)
                {
                    List<long> ids = new List<long>();
                    foreach (PackageDeployment deployment in deployments)
                    {
                        ids.Add(deployment.Id);
                        // eager fetch the action statuses because we won't be calling this all the time
                        this.getActionStatuses(conn, deployment);
                    }
                    // One command marks all gathered ids; for example, deployments 7 and 8 pass
                    // the list [7, 8]. It runs after the status loop on the same connection.
                    using (DbCommand cmd = this.BuildMarkPackageDeploymentsExecutedCmd(conn, ids))
                    {
                        int rows = cmd.ExecuteNonQuery();
                    }
                }
            }

            return deployments;
        }
        /// <summary>
        /// This sets the package deployment.  Note that this should only be used for new
        /// deployments.  This should not be used to "set" the deployment status before
        /// sending a package to be deployed.  If the NextExecuteDate is set to a time
        /// in the past, deployment may have already started while this function is executing
        /// causing accessibility issues in the database (some records locked, etc.). Instead,
        /// use Update
        /// </summary>
        /// <param name="packageDeployment"></param>
        public void Create(PackageDeployment packageDeployment)
        {
            if (packageDeployment == null) throw new ArgumentNullException("packageDeployment");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildCreateCmd(conn, packageDeployment))
                {
                    // The returned key, when not null, becomes the deployment id that links the
                    // status rows below.
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        packageDeployment.Id = Convert.ToInt64(id);
                    }
                }

                // Status rows are written only if the deployment now has a positive id. Each is
                // stamped with that id before its insert, and a null scalar on a new deployment
                // leaves all statuses unsaved without an error.
                if (packageDeployment.Id > 0)
                {
                    foreach (PackageActionStatus status in packageDeployment.Status)
                    {
                        status.DeploymentId = packageDeployment.Id;
                        using (DbCommand cmd = this.BuildCreateCmd(conn, status))
                        {
                            object id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                status.Id = Convert.ToInt64(id);
                            }
                        }
                    }
                }
            }
        }

        public void Update(PackageDeployment packageDeployment)
        {
            if (packageDeployment == null) throw new ArgumentNullException("packageDeployment");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();
                using (DbCommand cmd = this.BuildUpdateCmd(conn, packageDeployment))
                {
                    // The deployment row is updated before its statuses. The row count is not
                    // checked, so statuses are processed even if no deployment row matched.
                    int result = cmd.ExecuteNonQuery();
                }
                // update/create the corresponding action status'
                foreach (PackageActionStatus status in packageDeployment.Status)
                {
                    // Statuses with a positive id are updated and the rest inserted. New statuses
                    // are not stamped with the deployment id here, so their DeploymentId must
                    // already be set. Statuses missing from the list are not deleted.
                    if (status.Id > 0)
                    {
                        using (DbCommand cmd = this.BuildUpdateCmd(conn, status))
                        {
                            int result = cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (DbCommand cmd = this.BuildCreateCmd(conn, status))
                        {
                            object id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                status.Id = Convert.ToInt64(id);
                            }
                        }
                    }
                }
            }
        }

        public void Delete(PackageDeployment packageDeployment)
        {
            if (packageDeployment == null) throw new ArgumentNullException("packageDeployment");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // Deletes by id only; what happens to the deployment's status rows depends on the
                // command.
                using (DbCommand cmd = this.BuildDeletePackageDeploymentCmd(conn, packageDeployment.Id))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion
        #region PackageActionStatus CRUD
        /// <summary>
        /// Reads a single status row by id; a missing id returns null.
        /// </summary>
        public PackageActionStatus GetPackageActionStatus(long id)
        {
            PackageActionStatus status = null;

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageActionStatusCmd(conn, id))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) status = hydrateActionStatus(reader);
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Returns flat status rows for any predicate, with no child queries; no match gives an
        /// empty list.
        /// </summary>
        public List<PackageActionStatus> GetPackageActionStatuses(PredicateSet predicate)
        {
            List<PackageActionStatus> results = new List<PackageActionStatus>();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetPackageActionStatusesCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) results.Add(hydrateActionStatus(reader));
                    }
                }
            }

            return results;
        }

        public void Create(PackageActionStatus packageActionStatus)
        {
            if (packageActionStatus == null) throw new ArgumentNullException("packageActionStatus");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // The caller must set DeploymentId beforehand. A non-null key from the insert is
                // converted with Convert.ToInt64 into Id.
                using (DbCommand cmd = this.BuildCreateCmd(conn, packageActionStatus))
                {
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        packageActionStatus.Id = Convert.ToInt64(id);
                    }
                }
            }
        }

        public void Update(PackageActionStatus packageActionStatus)
        {
            if (packageActionStatus == null) throw new ArgumentNullException("packageActionStatus");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildUpdateCmd(conn, packageActionStatus))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }

        public void Delete(PackageActionStatus packageActionStatus)
        {
            if (packageActionStatus == null) throw new ArgumentNullException("packageActionStatus");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // Deletes by the status id alone; the object itself is left unchanged.
                using (DbCommand cmd = this.BuildDeletePackageActionStatusCmd(conn, packageActionStatus.Id))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #region Agent CRUD
        /// <summary>
        /// Runs on AdministrationConnection, reads one agent, and loads its properties only if it
        /// was found; a missing id returns null.
        /// </summary>
        public Agent GetAgent(long id)
        {
            Agent agent = null;

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetAgentCmd(conn, id))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) agent = hydrateAgent(reader);
                    }
                }

                if (agent != null)
                {
                    this.getAgentProperties(conn, agent);
                }
            }

            return agent;
        }
        /// <summary>
        /// This function queries the Agents table and fetches each agent's properties.  Note
        /// that this eager fetching of properties is a potentially expensive call.  This
        /// returned collection should be cached.
        /// </summary>
        /// <returns></returns>
        public List<Agent> GetAgents(PredicateSet predicate)
        {
            // Passes a null props predicate, so only the agent predicate reaches the builder.
            // Properties are still loaded for every returned agent.
            return this.GetAgents(predicate, null);
        }
        public List<Agent> GetAgents(PredicateSet predicate, PredicateSet propsPredicate)
        {
            // One query for the agents, then one property query per agent after the reader closes,
            // so 50 agents cost 51 commands. propsPredicate goes only to the agent query; the
            // property loading below takes just the agent id and loads all of each agent's
            // properties.
            List<Agent> agents = new List<Agent>();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetAgentsCmd(conn, predicate, propsPredicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) agents.Add(hydrateAgent(reader));
                    }
                }

                // now, fetch the properties associated with each agent
                foreach (Agent agent in agents)
                {
                    this.getAgentProperties(conn, agent);
                }
            }

            return agents;
        }

        /// <summary>
        /// This gets a list of agents that have not checked in within the 
        /// specified time span (so it is really looking for a list of dead
        /// agents - agents whose last heartbeat was beyond the "minimumTimeSpan").
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public List<Agent> CheckAgentHeartbeats(PredicateSet predicate)
        {
            // Rows from the heartbeat command are hydrated and given their properties exactly as
            // in GetAgents. No time comparison happens here; the predicate and builder decide
            // which agents are returned.
            List<Agent> deadAgents = new List<Agent>();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildCheckAgentHeartbeatsCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) deadAgents.Add(hydrateAgent(reader));
                    }
                }

                // now, fetch the properties associated with each agent
                foreach (Agent agent in deadAgents)
                {
                    this.getAgentProperties(conn, agent);
                }
            }

            return deadAgents;
        }

        public void Create(Agent agent)
        {
            if (agent == null) throw new ArgumentNullException("agent");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildCreateCmd(conn, agent))
                {
                    // The scalar is unboxed straight to long, so the command must return a boxed
                    // Int64; any other numeric type raises InvalidCastException.
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        agent.Id = (long)id;
                    }
                }
            }
        }

        public void Update(Agent agent)
        {
            if (agent == null) throw new ArgumentNullException("agent");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildUpdateCmd(conn, agent))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }

        public void Delete(Agent agent)
        {
            // Passes false for deleteDeployments.
            this.Delete(agent, false);
        }

        public void Delete(Agent agent, bool deleteDeployments)
        {
            if (agent == null) throw new ArgumentNullException("agent");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // Deletes by agent.Id; the flag is handed to the builder unchanged.
                using (DbCommand cmd = this.BuildDeleteAgentCmd(conn, agent.Id, deleteDeployments))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #region Variable CRUD
        public List<Variable> GetGlobalVariables()
        {
            List<Variable> variables = new List<Variable>();
            // Global variables are those whose PKGID is empty, selected with an IsEmpty expression
            // that carries a null value.
            PredicateExpression expr = new PredicateExpression("PKGID", PredicateOperators.IsEmpty, null, TypeOfData.Numeric);
            PredicateSet predicate = new PredicateSet(expr);

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildGetVariablesCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) variables.Add(hydrateVariable(reader));
                    }
                }

            }

            return variables;
        }

        public List<Variable> GetPackageVariables(long pkgId)
        {
            List<Variable> variables = new List<Variable>();

            using (DbConnection conn = this.DataConnection)
            {
                conn.Open();

                // Delegates to getPackageVariables on the freshly opened read connection. The
                // empty list created above is replaced by that method's result, which is never
                // null.
                variables = this.getPackageVariables(conn, pkgId);
            }

            return variables;
        }

        public void Create(Variable variable)
        {
            if (variable == null) throw new ArgumentNullException("variable");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildCreateCmd(conn, variable))
                {
                    object id = cmd.ExecuteScalar();
                    if (id != null)
                    {
                        // As with agents, the key is unboxed directly to long, so the insert must
                        // return a boxed Int64.
                        variable.Id = (long)id;
                    }
                }
            }
        }

        public void Update(Variable variable)
        {
            if (variable == null) throw new ArgumentNullException("variable");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                using (DbCommand cmd = this.BuildUpdateCmd(conn, variable))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }

        public void Delete(Variable variable)
        {
            if (variable == null) throw new ArgumentNullException("variable");

            using (DbConnection conn = this.AdministrationConnection)
            {
                conn.Open();

                // Deletes by variable id alone, whether the variable is global or belongs to a
                // package.
                using (DbCommand cmd = this.BuildDeleteVariableCmd(conn, variable.Id))
                {
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #endregion

        #region Private methods
        /// <summary>
        /// Appends to deployment.Status rather than replacing it, so running it twice on one object
        /// duplicates the entries. It needs the caller's connection open with no reader active.
        /// </summary>
        private void getActionStatuses(DbConnection conn, PackageDeployment deployment)
        {
            PredicateExpression expr = new PredicateExpression("PKGDEPLOYMENTID", PredicateOperators.EqualTo, deployment.Id.ToString(), TypeOfData.Numeric);
            PredicateSet predicate = new PredicateSet(expr);
            using (DbCommand cmd = this.BuildGetPackageActionStatusesCmd(conn, predicate))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        deployment.Status.Add(hydrateActionStatus(reader));
                    }
                }
            }
        }

        /// <summary>
        /// Feeds every property row to hydrateAgentProp, which keeps the first value seen for each
        /// name and skips rows without a name.
        /// </summary>
        private void getAgentProperties(DbConnection conn, Agent agent)
        {
            using (DbCommand cmd = this.BuildGetAgentPropsCmd(conn, agent.Id))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        hydrateAgentProp(agent, reader);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the caller's open connection and returns a new list, empty when the package has
        /// no variables.
        /// </summary>
        private List<Variable> getPackageVariables(DbConnection conn, long pkgId)
        {
            List<Variable> variables = new List<Variable>();
            PredicateExpression expr = new PredicateExpression("PKGID", PredicateOperators.EqualTo, pkgId.ToString(), TypeOfData.AlphaNumeric);
            PredicateSet predicate = new PredicateSet(expr);

            using (DbCommand cmd = this.BuildGetVariablesCmd(conn, predicate))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) variables.Add(hydrateVariable(reader));
                }
            }

            return variables;
        }

        /// <summary>
        /// Appends the package's actions to pkg.Actions, then loads all their inputs in one extra
        /// query using the gathered id list, and finally sorts the list by Sequence. The input
        /// query runs after the action reader is disposed, so only one reader is open at a time on
        /// the connection.
        /// </summary>
        private void getPackageActions(DbConnection conn, Package pkg)
        {
            PredicateExpression expr = new PredicateExpression("PKGID", PredicateOperators.EqualTo, pkg.Id.ToString(), TypeOfData.Numeric);
            PredicateSet predicate = new PredicateSet(expr);
            StringBuilder idsList = new StringBuilder();

            using (DbCommand cmd = this.BuildGetPackageActionsCmd(conn, predicate))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PackageAction action = hydratePackageAction(reader);
                        // Builds a comma list as rows arrive; actions 4, 11 and 12 give "4,11,12".
                        idsList.AppendFormat("{0}{1}", idsList.Length > 0 ? "," : string.Empty, action.Id);
                        pkg.Actions.Add(action);
                    }
                }

                this.getPackageActionInputs(conn, pkg.Actions, idsList.ToString());
            }

            pkg.Actions.Sort(delegate(PackageAction lhs, PackageAction rhs) { return (lhs.Sequence.CompareTo(rhs.Sequence)); });
        }

        private void getPackageActionInputs(DbConnection conn, List<PackageAction> actions, string idsCommaSep)
        {
            // Nothing runs when the action list is null or empty or the id text is empty, so a
            // package without actions costs no input query.
            if (actions != null && actions.Count > 0 && !Utilities.IsNullOrEmpty(idsCommaSep))
            {
                PredicateExpression expr = new PredicateExpression("PKGACTIONID", PredicateOperators.IsOneOf, idsCommaSep, TypeOfData.Numeric);
                PredicateSet predicate = new PredicateSet(expr);

                using (DbCommand cmd = this.BuildGetPackageActionsInputsCmd(conn, predicate))
                {
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL PKGACTIONID becomes -1 and normally matches no action.
                            long pkgActionId = Utilities.CastDBNullTo<long>(reader["PKGACTIONID"], -1);
                            // Linear search by Id for each input row, so n actions and m inputs
                            // cost about n × m comparisons. Find returns the first action with a
                            // matching id.
                            PackageAction action = actions.Find(delegate(PackageAction candidate) { return (candidate.Id == pkgActionId); });

                            if (action != null)
                            {
                                string name = Utilities.CastDBNullTo<string>(reader["INPUTNAME"], null);
                                string value = Utilities.CastDBNullTo<string>(reader["INPUTVALUE"], null);

                                // Inputs with a null name are dropped. Repeated names are passed
                                // to AddInput as they come, so its handling decides which value
                                // survives.
                                if (name == null) continue;
                                action.AddInput(name, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function converts the data in the reader to an Agent object.  Properties for the
        /// Agent must be fetched manually.  Do not call this method until after all other actions
        /// have been completed on the DataReader, otherwise DataReader.Read will return null.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private Agent hydrateAgent(DbDataReader reader)
        {
            // NULL columns fall back to defaults: Agent.DefaultId for the id, Guid.Empty for
            // UNIVERSALID, DateTime.MinValue for dates, -1 for LocationId, and null for text.
            var agent = new Agent();
            agent.Id = Utilities.CastDBNullTo<long>(reader["ID"], Agent.DefaultId);
            agent.UniversalId = Utilities.CastDBNullTo<Guid>(reader["UNIVERSALID"], Guid.Empty);
            agent.Name = Utilities.CastDBNullTo<string>(reader["NAME"], null);
            agent.Description = Utilities.CastDBNullTo<string>(reader["DESCRIPTION"], null);
            agent.CreationDate = Utilities.CastDBNullTo<DateTime>(reader["CREATIONDATE"], DateTime.MinValue);
            agent.NetworkAddress = Utilities.CastDBNullTo<string>(reader["NETWORKADDRESS"], null);
            agent.LocalId = Utilities.CastDBNullTo<string>(reader["LOCALID"], null);
            agent.LastHeartbeat = Utilities.CastDBNullTo<DateTime>(reader["LASTHEARTBEAT"], DateTime.MinValue);
            // HEARTBEATFREQUENCY is stored as ticks of 100 ns, so 300000000 becomes 30 seconds.
            // NULL becomes TimeSpan.Zero.
            agent.HeartbeatFrequency = TimeSpan.FromTicks(Utilities.CastDBNullTo<long>(reader["HEARTBEATFREQUENCY"], 0));
            agent.LocationId = Utilities.CastDBNullTo<short>(reader["LOCATIONID"], -1);
            agent.LastPatchDate = Utilities.CastDBNullTo<DateTime>(reader["LASTPATCHDATE"], DateTime.MinValue);
            agent.LastRebootDate = Utilities.CastDBNullTo<DateTime>(reader["LASTREBOOTDATE"], DateTime.MinValue);
            return agent;
        }

        /// <summary>
        /// Populates the agent with the props. This will take the values stored and add them to the
        /// Properties of the Agent.  If properties have been added to the Agent and set on the
        /// Agent manually, those properties will be kept and the stored values with a matching
        /// name are ignored.
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="reader"></param>
        private void hydrateAgentProp(Agent agent, DbDataReader reader)
        {
            // Rows with a null or empty NAME are skipped. Because an existing key wins, when the
            // query returns two rows named X, the value read first is kept.
            string key = Utilities.CastDBNullTo<string>(reader["NAME"], null);
            string value = Utilities.CastDBNullTo<string>(reader["PROPERTYVALUE"], null);

            if (string.IsNullOrEmpty(key)) return;

            if (agent.Properties.ContainsKey(key)) return;

            agent.Properties.Add(key, value);
        }

        private Package hydratePackage(DbDataReader reader)
        {
            // NULL ID and TEMPLATEID become -1, a NULL CREATIONDATE becomes DateTime.MinValue, and
            // a NULL CREATEDBY becomes an empty string.
            var package = new Package();

            package.Id = Utilities.CastDBNullTo<long>(reader["ID"], -1);
            package.Name = Utilities.CastDBNullTo<string>(reader["NAME"], null);
            package.Description = Utilities.CastDBNullTo<string>(reader["DESCRIPTION"], null);
            package.CreationDate = Utilities.CastDBNullTo<DateTime>(reader["CREATIONDATE"], DateTime.MinValue);
            // ISTEMPLATE is read as a short flag: 1, or any nonzero value, gives true, and 0 or
            // NULL gives false.
            short tmp = Utilities.CastDBNullTo<short>(reader["ISTEMPLATE"], (short)0);
            package.IsTemplate = (tmp != 0) ? true : false;
            package.TemplateId = Utilities.CastDBNullTo<long>(reader["TEMPLATEID"], -1);
            package.CreatedBy = Utilities.CastDBNullTo<string>(reader["CREATEDBY"], String.Empty);

            return package;
        }

        private PackageAction hydratePackageAction(DbDataReader reader)
        {
            PackageAction action = new PackageAction();

            action.Id = Utilities.CastDBNullTo<long>(reader["ID"], -1);
            action.PackageId = Utilities.CastDBNullTo<long>(reader["PKGID"], -1);
            // A NULL SEQUENCE becomes -1, which sorts such actions ahead of every action whose
            // sequence is 0 or more.
            action.Sequence = Utilities.CastDBNullTo<short>(reader["SEQUENCE"], -1);
            action.ActionTypeId = Utilities.CastDBNullTo<string>(reader["ACTIONTYPE"], null);
            action.Name = Utilities.CastDBNullTo<string>(reader["NAME"], null);
            action.CreationDate = Utilities.CastDBNullTo<DateTime>(reader["CREATIONDATE"], DateTime.MinValue);
            action.CreatedBy = Utilities.CastDBNullTo<string>(reader["CREATEDBY"], String.Empty);

            return action;
        }

        private void hydratePackageActionInputs(PackageAction action, DbDataReader reader)
        {
            string key = Utilities.CastDBNullTo<string>(reader["INPUTNAME"], null);
            string value = Utilities.CastDBNullTo<string>(reader["INPUTVALUE"], null);

            if (string.IsNullOrEmpty(key)) return;

            if (action.Inputs.ContainsKey(key)) return;

            action.AddInput(key, value);
        }

        private PackageDeployment hydrateDeployment(DbDataReader reader)
        {
            PackageDeployment deployment = new PackageDeployment();

            deployment.Id = Utilities.CastDBNullTo<long>(reader["ID"], PackageDeployment.DefaultId);
            deployment.PackageId = Utilities.CastDBNullTo<long>(reader["PKGID"], Package.DefaultId);
            deployment.AgentId = Utilities.CastDBNullTo<long>(reader["AGENTID"], Agent.DefaultId);
            deployment.CreationDate = Utilities.CastDBNullTo<DateTime>(reader["CREATIONDATE"], DateTime.MinValue);
            deployment.ScheduledDate = Utilities.CastDBNullTo<DateTime>(reader["SCHEDULEDDATE"], DateTime.MinValue);
            // NULL dates become DateTime.MinValue, so an unset ExecutionDate or CompletedDate
            // reads as MinValue rather than null.
            deployment.ExecutionDate = Utilities.CastDBNullTo<DateTime>(reader["EXECUTIONDATE"], DateTime.MinValue);
            deployment.CompletedDate = Utilities.CastDBNullTo<DateTime>(reader["COMPLETEDDATE"], DateTime.MinValue);
            deployment.CreatedBy = Utilities.CastDBNullTo<string>(reader["CREATEDBY"], String.Empty);

            return deployment;
        }

        private PackageActionStatus hydrateActionStatus(DbDataReader reader)
        {
            PackageActionStatus status = new PackageActionStatus();
            status.Id = Utilities.CastDBNullTo<long>(reader["ID"], PackageActionStatus.DefaultId);
            status.DeploymentId = Utilities.CastDBNullTo<long>(reader["PKGDEPLOYMENTID"], PackageDeployment.DefaultId);
            status.PackageActionId = Utilities.CastDBNullTo<long>(reader["PKGACTIONID"], PackageDeployment.DefaultId);
            // STATUS is converted into the ActionStatus enum, and a NULL becomes
            // ActionStatus.Unknown.
            status.Status = Utilities.CastDBNullTo<ActionStatus>(reader["STATUS"], ActionStatus.Unknown);
            status.Report = Utilities.CastDBNullTo<string>(reader["REPORT"], String.Empty);
            status.StatusDate = Utilities.CastDBNullTo<DateTime>(reader["STATUSDATE"], DateTime.MinValue);
            return status;
        }

        private Variable hydrateVariable(DbDataReader reader)
        {
            Variable variable = new Variable();

            variable.Id = Utilities.CastDBNullTo<long>(reader["ID"], Variable.DefaultId);
            variable.PackageId = Utilities.CastDBNullTo<long>(reader["PKGID"], Package.DefaultId);
            // Name falls back to an empty string but Value to null, so a NULL value stays
            // distinguishable from an empty one.
            variable.Name = Utilities.CastDBNullTo<string>(reader["NAME"], String.Empty);
            variable.Value = Utilities.CastDBNullTo<string>(reader["VAL"], null);

            return variable;
        }
        #endregion

        /// <summary>
        /// This executes a script
        /// </summary>
        /// <param name="scriptPath"></param>
        public static void ExecuteScript(string scriptPath)
        {
            // The path is checked first, and a missing file throws FileNotFoundException before
            // any connection is made. The whole file is then read into memory and run against the
            // administration connection built from null settings. Only an FbConnection is
            // accepted; any other connection type throws InvalidOperationException after it has
            // been opened.
            if (!File.Exists(scriptPath)) throw new FileNotFoundException("Script not found", scriptPath);

            FileInfo script = new FileInfo(scriptPath);
            string contents = script.OpenText().ReadToEnd();

            using (DbConnection conn = ProvidersCommon.GetAdministrationConnection((System.Collections.Specialized.NameValueCollection)null))
            {
                conn.Open();

                if (conn is FbConnection)
                {
                    ExecuteScript(conn as FbConnection, contents);
                }
                else
                {
                    throw new InvalidOperationException("Database updates are only supported on Firebird at this time.");
                }
            }
        }

        private static void ExecuteScript(SqlConnection conn, string scriptContents)
        {
        }

        private static void ExecuteScript(FbConnection myConnection, string scriptContents)
        {
            // FbScript splits the script text into separate statements. All of them are appended
            // to one batch and executed in order on the already open connection.
            FirebirdSql.Data.Isql.FbScript script = new FirebirdSql.Data.Isql.FbScript(scriptContents);
            script.Parse();
            FirebirdSql.Data.Isql.FbBatchExecution fbe = new FirebirdSql.Data.Isql.FbBatchExecution(myConnection);
            fbe.AppendSqlStatements(script);
            fbe.Execute(true);
        }
    }
}
