/*
 * Holds the details of a request to edit-lock an object: the lockable item plus the requesting
 * user, host and application. Both constructors funnel through init, which checks every value
 * before storing any, and the read-only properties then expose them.
 */
using System;

namespace RalmeNex
{
    [Serializable()]
    public class EditLockRequest
    {

        private IEditLockable _lockable = null;
        private string _user = string.Empty;
        private string _host = string.Empty;
        private string _application = string.Empty;

        public EditLockRequest(IEditLockable lockabale) {

            string user = string.Empty;
            Security.IJSDPrincipal principal = Security.AuthNZ.GetCurrentPrincipal();

            // With no current principal, the operating-system account name is used; otherwise the
            // principal's identity name.
            if (principal == null)
                user = Environment.UserName;
            else
                user = principal.Identity.Name;
            
            // Host and application come from the current machine and process.
            init(lockabale, user, Environment.MachineName, ProcessIdentity.ExecutableName);
        }

        public EditLockRequest(IEditLockable lockabale, string user, string host, string application)
        {
            init(lockabale, user, host, application);
        }

        private void init(IEditLockable lockabale, string user, string host, string application)
        {

            // Each failing check throws ArgumentNullException naming its parameter, and no field
            // is assigned because all checks run first.
            if (lockabale == null)
                throw new ArgumentNullException("lockabale");

            if (Utilities.IsNullOrEmpty(user))
                throw new ArgumentNullException("user");

            if (Utilities.IsNullOrEmpty(host))
                throw new ArgumentNullException("host");

            if (Utilities.IsNullOrEmpty(application))
                throw new ArgumentNullException("application");


            _lockable = lockabale;
            _user = user;
            _host = host;
            _application = application;

        }



        public IEditLockable Lockable
        {
            get { return _lockable; }
        }

        public string User
        {
            get { return _user; }
        }

        public string Host
        {
            get { return _host; }
        }

        public string Application
        {
            get { return _application; }
        }

    }


}
