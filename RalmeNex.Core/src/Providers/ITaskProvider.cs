/*
 * Defines task categories and a contract for managing named tasks. Tasks are created with a
 * description and optionally a category and a throw-on-existing flag, then deleted, linked to or
 * removed from roles, and listed either as names or as Task details.
 */
using System.Web.Security;

namespace RalmeNex.Providers
{
    /// <summary>
    /// Category numbers for tasks, with Hidden as 0 and so the default value.
    /// </summary>
    public enum TaskCategories
    {
        Hidden = 0,
        AdministrativePermissions = 1,
        DepositPermissions = 2,
        ReportPermissions = 3,
        MiscellaneousPermissions = 4
    }

    public interface ITaskProvider
    {
                
        void CreateTask(string task, string description);
        void CreateTask(string task, string description, bool throwOnExisting);
        void CreateTask(string task, string description, TaskCategories category, bool throwOnExisting);        
        void DeleteTask(string task);
        void AddTaskToRole(string task, string role);
        void AddTaskToRoles(string task, string[] roles);
        /// <summary>
        /// Each add and remove operation has forms for one or many tasks and one or many roles.
        /// </summary>
        void AddTasksToRoles(string[] tasks, string[] roles);
        void AddTasksToRole(string[] task, string role);
        string[] GetAllTasks();
        /// <summary>
        /// Task here is not System.Threading.Tasks.Task, because that namespace is not imported in
        /// this file.
        /// </summary>
        Task[] GetAllTasksWithDetails();
        string[] GetTasksInRole(string role);
        Task[] GetTasksInRoleWithDetails(string role);
        bool TaskExists(string task);
        bool IsTaskInRole(string task, string role);
        void RemoveTaskFromRole(string task, string role);
        void RemoveTasksFromRole(string[] tasks, string role);
        void RemoveTaskFromRoles(string task, string[] role);
        void RemoveTasksFromRoles(string[] tasks, string[] roles);
    }
}
