/*
 * Declares the data-access contract for packages, package actions, deployments, action statuses,
 * agents and variables, on top of the members inherited from IJSDProvider. Each entity has a
 * get-by-Int64-id method, list queries filtered by a PredicateSet, and overloaded Create, Update
 * and Delete methods. The interface sets no order of calls and holds no state; both are left to
 * each implementation.
 */
using System;
using System.Collections.Generic;
using RalmeNex.Administration.Model;
using RalmeNex.Providers;
using RalmeNex.Logic;

namespace RalmeNex.Administration
{
    /// <summary>
    /// Represents a data-provider to be used for the plugin package system
    /// </summary>
    public interface IAdministrationDataProvider : IJSDProvider
    {
        // Package-related functions
        Package GetPackage(Int64 id);
        List<Package> GetPackages(PredicateSet predicate);
        /// <summary>
        /// The Create, Update and Delete overloads are chosen at compile time by the static type of
        /// the argument.
        /// </summary>
        void Create(Package package);
        void Update(Package package);
        void Delete(Package package);
        PackageAction GetPackageAction(Int64 id);
        List<PackageAction> GetPackageActions(PredicateSet predicate);
        void Create(PackageAction packageAction);
        void Update(PackageAction packageAction);
        void Delete(PackageAction packageAction);
        PackageDeployment GetPackageDeployment(Int64 id);
        List<PackageDeployment> GetPackageDeployments(PredicateSet predicate);
        /// <summary>
        /// Unlike the other list queries, this one filters by a start and end DateTime rather than
        /// a PredicateSet.
        /// </summary>
        List<PackageDeployment> GetScheduledPackageDeployments(DateTime windowStart, DateTime windowEnd);
        void Create(PackageDeployment packageDeployment);
        void Update(PackageDeployment packageDeployment);
        void Delete(PackageDeployment packageDeployment);
        PackageActionStatus GetPackageActionStatus(Int64 id);
        List<PackageActionStatus> GetPackageActionStatuses(PredicateSet predicate);
        void Create(PackageActionStatus packageActionStatus);
        void Update(PackageActionStatus packageActionStatus);
        void Delete(PackageActionStatus packageActionStatus);
        
        // Agent-related functions
        Agent GetAgent(Int64 id);
        List<Agent> GetAgents(PredicateSet predicate);
        /// <summary>
        /// Takes a second, separate PredicateSet named propsPredicate alongside the main filter.
        /// </summary>
        List<Agent> GetAgents(PredicateSet predicate, PredicateSet propsPredicate);
        List<Agent> CheckAgentHeartbeats(PredicateSet predicate);
        void Create(Agent agent);
        void Update(Agent agent);
        void Delete(Agent agent);
        /// <summary>
        /// Adds a bool deleteDeployments flag to the one-argument Delete overload.
        /// </summary>
        void Delete(Agent agent, bool deleteDeployments);

        // Global Variable functions
        List<Variable> GetGlobalVariables();
        /// <summary>
        /// Filters by a package Int64 id, while GetGlobalVariables takes no filter at all.
        /// </summary>
        List<Variable> GetPackageVariables(Int64 pkgId);
        void Create(Variable variable);
        void Update(Variable variable);
        void Delete(Variable variable);
   }
}
