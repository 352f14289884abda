/*
 * Declarative security attribute that collects principal criteria (name, role, task, operation and
 * whether authentication is required) from attribute syntax on classes or methods and turns them
 * into a WELROZOPrincipalPermission through CreatePermission. Several instances may be stacked on
 * one target, and each yields its own permission.
 */
using System;
using System.Security.Permissions;

namespace RalmeNex.Security.Permissions
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class WELROZOPrincipalPermissionAttribute : CodeAccessSecurityAttribute
    {
        private bool _authenticated;
        private string _name;
        private string _role;
        private string _task;
        private string _operation;

        public WELROZOPrincipalPermissionAttribute(SecurityAction action) : base(action)
        {
            // Authentication defaults to required, so an attribute that only sets Name or Role
            // still demands an authenticated principal unless Authenticated is explicitly set to
            // false.
            this._authenticated = true;
        }

        public bool Authenticated
        {
            get { return this._authenticated; }
            set { this._authenticated = value; }
        }

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public string Role
        {
            get { return this._role; }
            set { this._role = value; }
        }

        public string Task
        {
            get { return this._task; }
            set { this._task = value; }
        }

        public string Operation
        {
            get { return this._operation; }
            set { this._operation = value; }
        }

        public override System.Security.IPermission CreatePermission()
        {
            WELROZOPrincipalPermission result = null;

            // Unrestricted is inherited from the base attribute; when set, every criterion
            // gathered here is ignored.
            if(this.Unrestricted)
            {
                result = new WELROZOPrincipalPermission(PermissionState.Unrestricted);
            }
            else
            {
                // Properties never assigned reach the permission as null.
                result = new WELROZOPrincipalPermission(this._name, this._role, this._task, this._operation, this._authenticated);
            }

            return result;
        }
    }
}
