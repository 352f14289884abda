using System;

namespace RalmeNex.Providers
{
	/// <summary>
	/// The abstract TaskProvider class defines the public and
	/// protected interface for task providers.
	/// </summary>
	/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/TaskProviderAbstractClass/*' />
	/// <seealso cref="Tasks"/>
	/// <seealso cref="WELROZOProviderBase"/>
	
	public abstract class TaskProvider : WELROZOProviderBase, ITaskProvider
	{
		/// <summary>
		/// Create a new task.
		/// </summary>
		/// <param name="task">The name of the task.</param>
		/// <param name="description">A description of the task.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/CreateTaskMember[@name="CreateTask(System.String, System.String)"]/*' />
		public abstract void CreateTask(string task, string description);

        /// <summary>
        /// Create a new task.  If a task with the same name already exists, an exception will be thrown.
        /// </summary>
        /// <param name="task">The name of the task.</param>
        /// <param name="description">A description of the task.</param>
        /// <param name="throwOnExisting">Whether or not an exception should be thrown if a task with the same name already exists.</param>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/CreateTaskMember[@name="CreateTask(System.String, System.String, System.Boolean)"]/*' />
		public abstract void CreateTask(string task, string description, bool throwOnExisting);

        /// <summary>
        /// Create a new task.  If a task with the same name already exists, an exception will be thrown.
        /// </summary>
        /// <param name="task">The name of the task.</param>
        /// <param name="description">A description of the task.</param>
        /// <param name="category">The task category.</param>
        /// <param name="throwOnExisting">Whether or not an exception should be thrown if a task with the same name already exists.</param>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/CreateTaskMember[@name="CreateTask(System.String, System.String, RalmeNex.Providers.TaskCategories, System.Boolean)"]/*' />
		public abstract void CreateTask(string task, string description, TaskCategories category, bool throwOnExisting);

		/// <summary>
		/// Remove a task.
		/// </summary>
		/// <param name="task">The task to remove.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/RemoveTaskMember[@name="RemoveTask"]/*' />
		public abstract void DeleteTask(string task);

		/// <summary>
		/// Add a task to a role.
		/// </summary>
		/// <param name="task">The task to add.</param>
		/// <param name="role">The role to add the task to.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/AddTaskWithDetailsMember[@name="AddTaskToRole"]/*' />
		public abstract void AddTaskToRole(string task, string role);

		/// <summary>
		/// Add a task to multiple roles.
		/// </summary>
		/// <param name="task">The task to add.</param>
		/// <param name="roles">The roles to add the task to.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/AddTaskToRolesMember1[@name="AddTaskToRoles"]/*' />
		public abstract void AddTaskToRoles(string task, string[] roles);

		/// <summary>
		/// Add multiple tasks to multiple roles.
		/// </summary>
		/// <param name="tasks">The tasks to add.</param>
		/// <param name="roles">The roles to add the tasks to.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/AddTaskToRolesMember2[@name="AddTaskToRoles"]/*' />
		public abstract void AddTasksToRoles(string[] tasks, string[] roles);

		/// <summary>
		/// Add multiple tasks to a single role.
		/// </summary>
		/// <param name="task">The tasks to add.</param>
		/// <param name="role">The role to add the tasks to.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/AddTaskToRolesMember3[@name="AddTasksToRole"]/*' />
		public abstract void AddTasksToRole(string[] task, string role);

		/// <summary>
		/// Return a list of all tasks defined for a role.
		/// </summary>
		/// <returns>A string array with the names of the tasks defined in the role.</returns>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/GetAllTasksMember[@name="GetAllTasks"]/*' />
		public abstract string[] GetAllTasks();

        /// <summary>
        /// Return a list of all tasks defined for a role with additional details.
        /// </summary>
        /// <returns>A string array with the names of the tasks defined in the role.</returns>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/GetAllTasksWithDetailsMember[@name="GetAllTasksWithDetails"]/*' />
		public abstract Task[] GetAllTasksWithDetails();

		/// <summary>
		/// Return a list of all of the tasks a role has defined.
		/// </summary>
		/// <param name="role">The role to retrive the tasks for.</param>
		/// <returns>A list of all of the task names specified in the role.</returns>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/GetTasksInRoleMember[@name="GetTasksInRole"]/*' />
		public abstract string[] GetTasksInRole(string role);

        /// <summary>
        /// Return a list of all of the tasks a role has defined including the tasks detailed information.
        /// </summary>
        /// <param name="role">The role to retrive the tasks for.</param>
        /// <returns>A list of all of the task names specified in the role.</returns>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/GetTasksInRolesWithDetailsMember[@name="GetTasksInRoleWithDetails"]/*' />
		public abstract Task[] GetTasksInRoleWithDetails(string role);

		/// <summary>
		/// Check to see whether a task has already been defined in the role.
		/// </summary>
		/// <param name="task">The task to be checked in the role.</param>
		/// <returns>A bool value indicating whether the specified task has been defined.</returns>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/TaskExistsMember[@name="TaskExists"]/*' />
		public abstract bool TaskExists(string task);

		/// <summary>
		/// Check to see if a task is currently in a specified role.
		/// </summary>
		/// <param name="task">The name of the task to check for.</param>
		/// <param name="role">The name of the role in which to look for the task.</param>
		/// <returns>A bool indicating whether a specified task has already been added to a role.</returns>
        /// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/IsTaskInRoleMember[@name="IsTaskInRole"]/*' />
		public abstract bool IsTaskInRole(string task, string role);

		/// <summary>
		/// Remove a task from a role.
		/// </summary>
		/// <param name="task">The task to remove.</param>
		/// <param name="role">The role to remove the task from.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/RemoveTaskFromRoleMember[@name="RemoveTaskFromRole"]/*' />
		public abstract void RemoveTaskFromRole(string task, string role);

		/// <summary>
		/// Remove multiple tasks from a role.
		/// </summary>
		/// <param name="tasks">The tasks to remove.</param>
		/// <param name="role">The role to remove the tasks from.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/RemoveTaskFromRolesMember1[@name="RemoveTasksFromRole"]/*' />
		public abstract void RemoveTasksFromRole(string[] tasks, string role);

		/// <summary>
		/// Remove a task from multiple roles.
		/// </summary>
		/// <param name="task">The task to remove.</param>
		/// <param name="role">The roles to remove the task from.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/RemoveTaskFromRolesMember2[@name="RemoveTaskFromRoles"]/*' />
		public abstract void RemoveTaskFromRoles(string task, string[] role);

		/// <summary>
		/// Remove multiple tasks from multiple roles.
		/// </summary>
		/// <param name="tasks">The tasks to remove.</param>
		/// <param name="roles">The roles to remove the tasks from.</param>
		/// <include file='Provider\XMLDocumentation\TaskProvider.xml' path='TaskDocumentation/RemoveTaskFromRolesMember3[@name="RemoveTasksFromRoles"]/*' />
		public abstract void RemoveTasksFromRoles(string[] tasks, string[] roles);
	
	}
}
