using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RalmeNex.Security.Permissions
{
    // The idea here is that Unrestricted means any Principal (incl. WELROZOPrincipal)
    // If we are not unrestricted then we check the type of principal.
    // If we are supplied a WELROZOPrincipal object, then we perform a check with
    // the user information supplied.  If we are not supplied a WELROZOPrincipal object, 
    // then we do a standard System.Security.Principal check

    /// <summary>
    ///  Allows SecureDeclarative checks against role, action(task), and resource(operation)	
    ///  Similar to <see
    ///  cref="RolePrincipalPermission" />.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public sealed class WELROZOPrincipalPermission : IPermission, ISecurityEncodable, IUnrestrictedPermission, IBuiltInPermission
    {
        private const int version = 1;

        private List<PrincipalInfo> principals;

        private bool _isEnhanced = false;

        internal class PrincipalInfo
        {
            #region constructor(s) and member(s)

            public PrincipalInfo(string name, string role, string task, string operation, bool isAuthenticated)
            {
                _name = name;
                _role = role;
                _task = task;
                _operation = operation;
                _isAuthenticated = isAuthenticated;
                if (!string.IsNullOrEmpty(task) && !string.IsNullOrWhiteSpace(task) || 
                    !string.IsNullOrEmpty(operation) && !string.IsNullOrWhiteSpace(operation))
                {
                    _isEnhanced = true;
                }
            }

            #endregion constructor(s) and member(s)

            #region public properties

            public string Name
            {
                get { return _name; }
            }

            public string Role
            {
                get { return _role; }
            }

            public string Task
            {
                get { return _task; }
            }

            public string Operation
            {
                get { return _operation; }
            }

            public bool IsAuthenticated
            {
                get { return _isAuthenticated; }
            }

            public bool IsEnhanced
            {
                get { return _isEnhanced; }
            }

            #endregion public properties

            #region private fields

            private string _name;
            private string _role;
            private string _task;
            private string _operation;
            private bool _isAuthenticated;
            private bool _isEnhanced = false;

            #endregion private fields

        } //end class PrincipalInfo

        /// <summary>
        ///  Initializes a new instance of the WELROZOPrincipalPermission class with
        ///  one of the two possible PermissionState values.
        /// </summary>
        /// <param name="state">
        ///  One of the enum PermissionState values.
        /// </param>
        public WELROZOPrincipalPermission(PermissionState state)
        {
            this.principals = new List<PrincipalInfo>();

            if (CheckPermissionState(state, true) == PermissionState.Unrestricted)
            {
                PrincipalInfo pri = new PrincipalInfo(null, null, null, null, true);
                this.principals.Add(pri);
            }
        }

        // One principal per instance
        // Tried to mimic constructor seen in several other classes

        /// <summary>
        ///  Initializes a new instance of the WELROZOPrincipalPermission class given
        ///  a name and a role.
        /// </summary>
        /// <param name="name">
        ///  The principal's name that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="role">
        ///  The principal's role membership that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="task">
        ///  The principal's task that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="operation">
        ///  The principal's operation that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        public WELROZOPrincipalPermission(string name, string role, string task, string operation)
            : this(name, role, task, operation, true)
        {
        }

        /// <summary>
        ///  Initializes a new instance of the WELROZOPrincipalPermission class given
        ///  a name and a role.
        /// </summary>
        /// <param name="name">
        ///  The principal's name that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="role">
        ///  The principal's role membership that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="task">
        ///  The principal's task that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="operation">
        ///  The principal's operation that you want to test, can be Empty if NULL, Empty if NULL
        /// </param>
        /// <param name="isAuthenticated">
        ///  True if the principal's identity should be authenticated, or false
        ///  otherwise.
        /// </param>
        public WELROZOPrincipalPermission(string name, string role, string task, string operation, bool isAuthenticated)
        {
            this.principals = new List<PrincipalInfo>();

            PrincipalInfo pri = new PrincipalInfo(name, role, task, operation, isAuthenticated);
            this.principals.Add(pri);
            _isEnhanced = pri.IsEnhanced;
        }

        internal WELROZOPrincipalPermission(List<PrincipalInfo> principals)
        {
            this.principals = new List<PrincipalInfo>(principals);
            foreach (PrincipalInfo pri in principals)
                if (pri.IsEnhanced)
                    _isEnhanced = true;
        }

        //
        // IPermission implementation
        //
        /// <summary>
        ///  Creates and returns an identical copy of the current permission.
        /// </summary>
        /// <returns>
        ///  A copy of the current permission.
        /// </returns>
        public IPermission Copy()
        {
            return new WELROZOPrincipalPermission(this.principals);
        }

        /// <summary>
        ///  Determines whether the current permission grants access to the user
        ///  of the current thread.
        /// </summary>
        public void Demand()
        {
            IPrincipal currentPrincipal = System.Threading.Thread.CurrentPrincipal;
            if (currentPrincipal == null)
                throw new SecurityException("no Principal");
            
            IJSDPrincipal welrozoPrincipal = null;
            if(_isEnhanced)
                if (System.Threading.Thread.CurrentPrincipal is IJSDPrincipal)
                    welrozoPrincipal = (IJSDPrincipal)System.Threading.Thread.CurrentPrincipal;
                else
                    throw new SecurityException("Invalid principal object supplied, it must implement IJSDPrincipal");

            // may be true when using Activation Constraints
            if (this.principals.Count > 0)
            {
                // one or more principal(s) - need to find a match to pass
                bool found = false;
                foreach (PrincipalInfo pri in this.principals)
                {
                    if (_isEnhanced) // enhanced check against IJSDPrincipal
                    {
                        //NOTE: welrozoPrincipal.CanPerformTask and welrozoPrincipal.CanPerformOperation throw a SecurityException
                        // if the welrozoPrincipal is not authenticated
                        if ((pri.Name == null || pri.Name == currentPrincipal.Identity.Name) &&
                            (pri.Role == null || currentPrincipal.IsInRole(pri.Role)) &&
                            (pri.Task == null || welrozoPrincipal.CanPerformTask(pri.Task, null)) &&
                            (pri.Operation == null || welrozoPrincipal.CanPerformOperation(pri.Operation, null)) &&
                            (!pri.IsAuthenticated || currentPrincipal.Identity.IsAuthenticated || !pri.IsAuthenticated))
                        {
                            found = true;
                            break; // stop cycling through RolePermission entries inside this PolicyPermission instance
                        }
                    }
                    else // stanard IPrincipal check, call the base method
                    {
                        if ((pri.Name == null || pri.Name == currentPrincipal.Identity.Name) &&
                            (pri.Role == null || currentPrincipal.IsInRole(pri.Role)) &&
                            (!pri.IsAuthenticated || currentPrincipal.Identity.IsAuthenticated || !pri.IsAuthenticated))
                        {
                            found = true;
                            break; // stop cycling through RolePermission entries inside this PolicyPermission instance
                        }
                    }
                }
                if (!found)
                    throw new System.Security.SecurityException("Demand for principal refused.");
            }
        }

        /// <summary>
        ///  Reconstructs a permission with a specified state from a
        ///  previously encoded permission object.
        /// </summary>
        /// <param name="esd">
        ///  The SecurityElement containing the encoded object and its state.
        /// </param>
        public void FromXml(SecurityElement esd)
        {
            CheckSecurityElement(esd, "esd", version, version);

            // General idea: 
            // * Unrestricted == no children == RolePermission.all not set
            // * otherwise create a new PrincipalPermission for each child present
            principals.Clear(); // can be called multiple times (even if unlikely)
            _isEnhanced = false;

            if (esd.Children != null)
            {
                foreach (SecurityElement se in esd.Children)
                {
                    // Only one <Identity></Identity> per child
                    if (se.Tag != "Identity")
                        throw new ArgumentException("not IPermission/Identity");

                    string name = se.Attribute("ID");
                    string role = se.Attribute("Role");
                    string task = se.Attribute("Task");
                    string operation = se.Attribute("Operation");
                    string auth = se.Attribute("Authenticated");
                    bool authenticated = false;
                    if (auth != null)
                    {
                        try
                        {
                            authenticated = bool.Parse(auth);
                        }
                        catch { }
                    }

                    PrincipalInfo pri = new PrincipalInfo(name, role, task, operation, authenticated);
                    principals.Add(pri);
                    if (pri.IsEnhanced)
                        _isEnhanced = true;
                }
            }
        }

        /// <summary>
        ///  Creates a new permission that is the intersection of the current
        ///  permission and the specified permission.
        /// </summary>
        /// <param name="target">
        ///  A permission to intersect with the current permission. It must be of
        ///  the same type as the current permission.
        /// </param>
        /// <returns>
        ///  A new permission that represents the intersection of the current permission
        ///  and the specified permission. This new permission is null if the intersection 
        ///  is empty.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///  The target is not null, and is not of type <see cref="WELROZOPrincipalPermission" />.
        /// </exception>
        /// <remarks>
        ///  See MSDN for the full <see cref="IPermission.Intersect" /> documentation.
        /// </remarks>
        public IPermission Intersect(IPermission target)
        {
            WELROZOPrincipalPermission jpp = Cast(target);
            if (jpp == null)
                return null;
            if (this.IsUnrestricted())
                return jpp.Copy();
            if (jpp.IsUnrestricted())
                return this.Copy();

            WELROZOPrincipalPermission newPrincPerm = new WELROZOPrincipalPermission(PermissionState.None);
            foreach (PrincipalInfo pri1 in this.principals)
            {
                foreach (PrincipalInfo pri2 in jpp.principals)
                {
                    if (pri1.IsAuthenticated == pri2.IsAuthenticated)
                    {
                        string newName = null;
                        if ((pri1.Name == pri2.Name) || (pri2.Name == null))
                            newName = pri1.Name;
                        else if (pri1.Name == null)
                            newName = pri2.Name;
                        else
                            continue;

                        string newRole = null;
                        if ((pri1.Role == pri2.Role) || (pri2.Role == null))
                            newRole = pri1.Role;
                        else if (pri1.Role == null)
                            newRole = pri2.Role;
                        else
                            continue;

                        string newTask = null;
                        if ((pri1.Task == pri2.Task) || (pri2.Task == null))
                            newTask = pri1.Task;
                        else if (pri1.Task == null)
                            newTask = pri2.Task;
                        else
                            continue;

                        string newOperation = null;
                        if ((pri1.Operation == pri2.Operation) || (pri2.Operation == null))
                            newOperation = pri1.Operation;
                        else if (pri1.Operation == null)
                            newOperation = pri2.Operation;
                        else
                            continue;

                        // do not insert anthing in the union if everything are 'all' (e.g. IsUnrestricted)
                        if ((newName != null) || (newRole != null) || (newTask != null) || (newOperation != null))
                        {
                            PrincipalInfo np = new PrincipalInfo(newName, newRole, newTask, newOperation, pri1.IsAuthenticated);
                            newPrincPerm.principals.Add(np);
                            if (np.IsEnhanced)
                                newPrincPerm._isEnhanced = true;
                        }
                    }
                }
            }
            return (newPrincPerm.principals.Count > 0) ? newPrincPerm : null;
        }

        /// <summary>
        ///  Determines whether the current permission is a subset of the
        ///  specified permission.
        /// </summary>
        /// <param name="target">
        ///  A permission that is to be tested for the subset relationship.
        /// </param>
        /// <returns>
        ///  True if the current permission is a subset of the specified permission, or
        ///  false otherwise.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///  The target is not null, and is not of type <see cref="WELROZOPrincipalPermission" />.
        /// </exception>
        /// <remarks>
        ///  See MSDN for the full <see cref="IPermission.IsSubsetOf" /> documentation.
        /// </remarks>
        public bool IsSubsetOf(IPermission target)
        {
            WELROZOPrincipalPermission jpp = Cast(target);
            if (jpp == null)
                return this.IsEmpty();
            if (this.IsUnrestricted())
                return jpp.IsUnrestricted();
            if (jpp.IsUnrestricted())
                return true; // optimization

            // there may be no need to go any further if 
            // - the user is a complete wildcard 
            // - or the user is equal in both cases
            foreach (PrincipalInfo ma in this.principals)
            {
                bool onepass = false;
                foreach (PrincipalInfo mb in jpp.principals)
                {
                    // the strings ma.Name, ma.Role, mb.Name and mb.Role 
                    // can legitemetally be null but '==' takes care of that
                    if (((ma.Name == mb.Name) || (mb.Name == null)) &&
                        ((ma.Role == mb.Role) || (mb.Role == null)) &&
                        ((ma.Task == mb.Task) || (mb.Task == null)) &&
                        ((ma.Operation == mb.Operation) || (mb.Operation == null)) &&
                        (ma.IsAuthenticated == mb.IsAuthenticated))
                    {
                        onepass = true;
                    }
                }
                if (!onepass)
                    return false;
            }
            return true;
        }

        // note: also true if there are no children but the top-level element is 
        // a WELROZOPrincipalPermission element - this, permission.IsUnrestricted == true
        /// <summary>
        ///  Determines whether the current permission allows unlimited access to
        ///  any WELROZOPrincipal principals.
        /// </summary>
        /// <returns>
        ///  True if the current permission allows unlimited access to any IPrincipal
        ///  principals, or false otherwise.
        /// </returns>
        /// <remarks>
        ///  See MSDN for the full <see cref="IUnrestrictedPermission.IsUnrestricted" />
        ///  documentation.
        /// </remarks>
        public bool IsUnrestricted()
        {
            foreach (PrincipalInfo pri in this.principals)
            {
                if (pri.Name == null && pri.Role == null && pri.Task == null && pri.Operation == null && pri.IsAuthenticated)
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            return this.ToXml().ToString();
        }

        /// <summary>
        ///  Creates an XML element representation of the permission.
        /// </summary>
        /// <returns>
        ///  An XML representation of the current permission.
        /// </returns>
        public SecurityElement ToXml()
        {
            SecurityElement se = new SecurityElement("Permission");
            Type t = this.GetType();
            se.AddAttribute("class", t.FullName + ", " + t.Assembly.ToString().Replace('\"', '\''));
            se.AddAttribute("version", version.ToString());

            foreach (PrincipalInfo pri in this.principals)
            {
                SecurityElement id = new SecurityElement("Identity");
                if (pri.Name != null)
                    id.AddAttribute("ID", pri.Name);
                if (pri.Role != null)
                    id.AddAttribute("Role", pri.Role);
                if (pri.Task != null)
                    id.AddAttribute("Task", pri.Task);
                if (pri.Operation != null)
                    id.AddAttribute("Operation", pri.Operation);
                if (pri.IsAuthenticated)
                    id.AddAttribute("Authenticated", "true");
                se.AddChild(id);
            }
            return se;
        }

        /// <summary>
        ///  Creates a permission that is the union of the current permission and
        ///  the specified permission.
        /// </summary>
        /// <param name="target">
        ///  A permission to combine with the current permission. It must be of the
        ///  same type as the current permission.
        /// </param>
        /// <returns>
        ///  A new permission that represents the union of the current permission
        ///  and the specified permission. This new permission can be null if target
        ///  is an empty permission.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///  The target is not null, and is not of type <see cref="WELROZOPrincipalPermission" />.
        /// </exception>
        /// <remarks>
        ///  See MSDN for the full <see cref="IPermission.Union" /> documentation.
        /// </remarks>
        public IPermission Union(IPermission target)
        {
            WELROZOPrincipalPermission jpp = Cast(target);
            if (jpp == null)
                return this.Copy();
            if (this.IsUnrestricted() || jpp.IsUnrestricted())
                return new WELROZOPrincipalPermission(PermissionState.Unrestricted);

            WELROZOPrincipalPermission resPermission = new WELROZOPrincipalPermission(this.principals);
            foreach (PrincipalInfo ma in jpp.principals)
            {
                resPermission.principals.Add(ma);
                if (ma.IsEnhanced)
                    resPermission._isEnhanced = true;
            }
            return resPermission;
        }

        #region Equals
        /// <summary>
        /// Determines if two WELROZOPrincipalPermission objects are equal.  We can't just use the call
        /// to base eqauls because Equals doesn't normally compare member variables.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [ComVisible(false)]
        public override bool Equals(Object obj)
        {
            if (obj == null) return false;

            WELROZOPrincipalPermission jpp = obj as WELROZOPrincipalPermission;
            if (jpp == null)
                return false;

            // verify that the principals list is the same length in case of mismatched entries, if
            // permisions have a different number of principals then they are not equal
            if (this.principals.Count != jpp.principals.Count)
                return false;

            // verify that all principal elements are present
            foreach (PrincipalInfo ma in this.principals)
            {
                bool onepass = false;
                foreach (PrincipalInfo mb in jpp.principals)
                {
                    // the strings ma.Name, ma.Role, mb.Name and mb.Role 
                    // can legitemetally be null but '==' takes care of that
                    if (((ma.Name == mb.Name) || (mb.Name == null)) &&
                        ((ma.Role == mb.Role) || (mb.Role == null)) &&
                        ((ma.Task == mb.Task) || (mb.Task == null)) &&
                        ((ma.Operation == mb.Operation) || (mb.Operation == null)) &&
                        (ma.IsAuthenticated == mb.IsAuthenticated))
                    {
                        onepass = true;
                        break; //stop checking for this entry and look at next principal
                    }
                }
                if (!onepass)
                    return false;
            }

            return true;
        }
        #endregion Equals

        #region GetHashCode
        /// <summary>
        /// Returns the hashcode for this object
        /// </summary>
        /// <returns></returns>
        [ComVisible(false)]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion GetHashCode

        #region private code

        /// <summary>
        /// Returns a value of the index in PermissionToken for this type of permission
        /// </summary>
        /// <returns></returns>
        int IBuiltInPermission.GetTokenIndex()
        {
            return 8;
        }

        private WELROZOPrincipalPermission Cast(IPermission target)
        {
            if (target == null)
                return null;

            WELROZOPrincipalPermission jpp = target as WELROZOPrincipalPermission;
            if (jpp == null)
            {
                ThrowInvalidPermission(target, typeof(WELROZOPrincipalPermission));
            }
            return jpp;
        }

        private bool IsEmpty()
        {
            return (this.principals.Count == 0);
        }

        internal int CheckSecurityElement(SecurityElement se, string parameterName, int minimumVersion, int maximumVersion)
        {
            if (se == null)
                throw new ArgumentNullException(parameterName);

            if (se.Tag != "Permission")
            {
                string msg = string.Format("Invalid tag {0}", se.Tag);
                throw new ArgumentException(msg, parameterName);
            }

            int version = minimumVersion;
            string v = se.Attribute("version");

            if (v != null)
            {
                try
                {
                    version = Int32.Parse(v);
                }
                catch (Exception e)
                {
                    string msg = "Couldn't parse version from '{0}'.";
                    msg = string.Format(msg, v);
                    throw new ArgumentException(msg, parameterName, e);
                }
            }

            if (version < minimumVersion || version > maximumVersion)
            {
                string msg = "Unknown version '{0}', expected versions between ['{1}','{2}'].";
                msg = string.Format(msg, version, minimumVersion, maximumVersion);
                throw new ArgumentException(msg, parameterName);
            }

            return version;
        }

        internal static PermissionState CheckPermissionState
        (PermissionState state, bool allowUnrestricted)
        {
            switch (state)
            {
                case PermissionState.None:
                    break;
                case PermissionState.Unrestricted:
                    break;
                default:
                    string msg = string.Format("Invalid enum {0}", state);
                    throw new ArgumentException(msg, "state");
            }
            return state;
        }

        internal static void ThrowInvalidPermission
        (IPermission target, Type expected)
        {
            string msg = "Invalid permission type '{0}', expected type '{1}'.";
            msg = string.Format(msg, target.GetType(), expected);
            throw new ArgumentException(msg, "target");
        }

        #endregion private code
    }
}
