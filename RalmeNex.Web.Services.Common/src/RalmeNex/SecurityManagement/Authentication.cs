/*
 * Connects ServiceStack authentication to two user stores: the ASP.NET Membership system, and
 * Windows accounts either on the local machine or in a domain. Extension methods turn a
 * MembershipUser or UserPrincipal into a UserAuth. Each repository uses these in
 * GetUserAuthByUserName and then checks the password in TryAuthenticate; the Windows repository
 * also requires membership of a configured group. MembershipUserExtended adds first name, last
 * name, a mobile flag and a mobile location to a Membership user, storing them as key/answer
 * tuples through a MultiformSqlMembershipProvider. GetUser loads the base user and then fills
 * these values with GetExtensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Security;
using System.DirectoryServices.AccountManagement;
using System.Configuration;

using ServiceStack.ServiceInterface.Auth;

namespace RalmeNex.SecurityManagement
{
    //----------------------------------------------------------------
    /// <summary>
    /// Aggregates a number of extension methods for easy conversion 
    /// of MembershipUser and UserPrincipal objects
    /// to instances of a UserAuth object.
    /// </summary>
    public static class Extensions
    {
        // Simple door into ToUserAuth() for Membership classes 
        public static UserAuth ToUserAuth(this MembershipUser mu)
        {
            // Only UserName and Email come from a plain MembershipUser. First and last names are
            // copied only when the object is a MembershipUserExtended; otherwise they stay unset.
            var userAuth = new UserAuth();
            userAuth.UserName = mu.UserName;
            userAuth.Email = mu.Email;
            MembershipUserExtended mue = mu as MembershipUserExtended;
            if (mue != null)
            {
                userAuth.FirstName = mue.FirstName;
                userAuth.LastName = mue.LastName;
            }

            return userAuth;
        }

        // Simple door into ToUserAuth() for Active Directory classes 
        public static UserAuth ToUserAuth(this UserPrincipal usr)
        {
            var userAuth = new UserAuth();
            // UserName takes the principal's Name as returned by the directory.
            userAuth.UserName = usr.Name;
            userAuth.FirstName = usr.GivenName;
            userAuth.LastName = usr.Surname;
            userAuth.DisplayName = usr.DisplayName;
            userAuth.Email = usr.EmailAddress;

            // Each group returned by GetAuthorizationGroups is added to Roles by name.
            // WindowsUserAuthRepository.TryAuthenticate matches these names against its
            // allowed-group setting.
            PrincipalSearchResult<Principal> principals = usr.GetAuthorizationGroups();
            foreach (Principal p in principals)
            {
                userAuth.Roles.Add(p.Name);
            }

            return userAuth;
        }
    }

    //----------------------------------------------------------------
    public class MembershipUserAuthRepository : ServiceStack.ServiceInterface.Auth.IUserAuthRepository
    {
        public string CreateOrMergeAuthSession(ServiceStack.ServiceInterface.Auth.IAuthSession authSession, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {
            // Returns null; this repository neither merges nor stores sessions.
            return null;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth CreateUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth newUser, string password)
        {
            return null;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession authSession, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {
            // Looks the user up by the session's UserName; the tokens are ignored.
            return GetUserAuth(authSession.UserName);
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuth(string userAuthId)
        {
            return GetUserAuthByUserName(userAuthId);
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuthByUserName(string userNameOrEmail)
        {
            // The string is passed unchanged to Membership.GetUser(string); an unknown name gives
            // null, which is returned as null.
            MembershipUser mu = Membership.GetUser(userNameOrEmail);
            if (mu == null)
                return null;

            return mu.ToUserAuth();
        }

        public List<ServiceStack.ServiceInterface.Auth.UserOAuthProvider> GetUserOAuthProviders(string userAuthId)
        {
            return new List<ServiceStack.ServiceInterface.Auth.UserOAuthProvider>();
        }

        public void LoadUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession session, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {

        }

        public void SaveUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
        }

        public void SaveUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession authSession)
        {

        }

        public bool TryAuthenticate(Dictionary<string, string> digestHeaders, string PrivateKey, int NonceTimeOut, string sequence, out ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
            // Digest authentication always fails here and yields a null user.
            userAuth = null;
            return false;
        }

        public bool TryAuthenticate(string userName, string password, out ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
            bool success = false;
            // The user record is looked up first, and the password is checked only if the record
            // exists. When the password fails, the method returns false but userAuth still holds
            // the looked-up record.
            userAuth = GetUserAuth(userName);
            if (userAuth != null)
            {
                success = Membership.ValidateUser(userName, password);
            }

            return success;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth UpdateUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth existingUser, ServiceStack.ServiceInterface.Auth.UserAuth newUser, string password)
        {
            return null;
        }
    }

    //----------------------------------------------------------------
    public class MembershipUserExtended : MembershipUser
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger("MembershipUserExtended");

        /// <summary>
        /// Names start empty and are kept non-null by every constructor and setter, so readers
        /// always get a string.
        /// </summary>
        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        /// <summary>
        /// Mobile defaults are disabled with location -1; the two fields are linked through the
        /// property setters below.
        /// </summary>
        private bool? _isMobileEnabled = false;
        private int? _mobileLocationId = -1;

        #region Constructors

        //----------------------------------------------------------------
        public MembershipUserExtended(MembershipUser user) :
            base(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion, user.Comment
                , user.IsApproved, user.IsLockedOut, user.CreationDate, user.LastLoginDate, user.LastActivityDate, user.LastPasswordChangedDate, user.LastLockoutDate)
        {
        }

        //----------------------------------------------------------------
        public MembershipUserExtended(string firstName, string lastName, string providerName, string name, object providerUserKey, string email, string passwordQuestion, 
                                      string comment, bool isApproved, bool isLockedout, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangeDate, DateTime lastLockoutDate) : 
            base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedout, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangeDate, lastLockoutDate)
        {
            // Null names become empty strings, matching the FirstName and LastName setters.
            if (firstName == null)
                _firstName = string.Empty;
            else _firstName = firstName;

            if (lastName == null)
                _lastName = string.Empty;
            else _lastName = lastName;
        }

        //----------------------------------------------------------------
        public MembershipUserExtended(string firstName, string lastName, bool isMobileEnabled, int mobileLocationId, string providerName, string name, object providerUserKey, string email, string passwordQuestion, 
                                      string comment, bool isApproved, bool isLockedout, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangeDate, DateTime lastLockoutDate) : 
            base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedout, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangeDate, lastLockoutDate)
        {
            if (firstName == null)
                _firstName = string.Empty;
            else _firstName = firstName;

            if (lastName == null)
                _lastName = string.Empty;
            else _lastName = lastName;

            // Order matters: IsMobileEnabled is set first, so the MobileLocationId setter keeps
            // the passed location when mobile is enabled and stores -1 otherwise.
            this.IsMobileEnabled = new bool?(isMobileEnabled);
            this.MobileLocationId = new int?(mobileLocationId);
        }

        //----------------------------------------------------------------
        public MembershipUserExtended() : 
            base()
        {

        }

        #endregion

        #region Properties

        //----------------------------------------------------------------
        public string FirstName
        {
            get { return _firstName; }
            set
            {
                // Assigning null stores an empty string, so FirstName always reads non-null and
                // SaveExtendedProperties always writes it.
                if (value == null)
                    _firstName = string.Empty;
                else _firstName = value;
            }
        }

        //----------------------------------------------------------------
        public string LastName
        {
            get { return _lastName; }
            set
            {
                if (value == null)
                    _lastName = string.Empty;
                else _lastName = value;
            }
        }

        //----------------------------------------------------------------
        public bool? IsMobileEnabled
        {
            get { return _isMobileEnabled; }
            set 
            { 
                // Setting false forces the location to -1; setting true or null leaves the stored
                // location as it is.
                _isMobileEnabled = value;
                if (_isMobileEnabled.HasValue && !_isMobileEnabled.Value)
                    _mobileLocationId = new int?(-1);
            }
        }

        //----------------------------------------------------------------
        public int? MobileLocationId
        {
            get { return _mobileLocationId; }
            set 
            { 
                // A location is kept only while the mobile flag is true; otherwise any value,
                // including null, is stored as -1. For example, with IsMobileEnabled false,
                // setting 12 stores -1; after IsMobileEnabled = true, setting 12 stores 12.
                if (_isMobileEnabled.HasValue && _isMobileEnabled.Value)
                    _mobileLocationId = value; 
                else _mobileLocationId = new int?(-1);
            }
        }

        //----------------------------------------------------------------
        public Providers.MultiformAuthenticationTuple FirstNameTuple
        {
            get
            {
                // Key "First Name", an empty second field and the current value, tagged
                // DEFAULT_EMAIL. GetExtensions reads back tuples of that same type and matches
                // this key lowercased as "first name".
                return new Providers.MultiformAuthenticationTuple(
                    "First Name",
                    string.Empty, 
                    _firstName, 
                    Providers.MultiformAuthenticationTuple.ValidationVariableType.DEFAULT_EMAIL);
            }
        }

        //----------------------------------------------------------------
        public Providers.MultiformAuthenticationTuple LastNameTuple
        {
            get
            {
                return new Providers.MultiformAuthenticationTuple(
                    "Last Name",
                    string.Empty,
                    _lastName,
                    Providers.MultiformAuthenticationTuple.ValidationVariableType.DEFAULT_EMAIL);
            }
        }

        //----------------------------------------------------------------
        public Providers.MultiformAuthenticationTuple IsMobileEnabledTuple
        {
            get
            {
                // The value is the nullable bool's text, "True" or "False", which bool.TryParse in
                // GetExtensions reads back ignoring case.
                return new Providers.MultiformAuthenticationTuple(
                    Providers.MultiformAuthenticationTuple.MobileEnabledKey,
                    string.Empty,
                    _isMobileEnabled.ToString(),
                    Providers.MultiformAuthenticationTuple.ValidationVariableType.DEFAULT_EMAIL);
            }
        }

        //----------------------------------------------------------------
        public Providers.MultiformAuthenticationTuple MobileLocationIdTuple
        {
            get
            {
                // The value is the number as text, for example "-1" for the default.
                return new Providers.MultiformAuthenticationTuple(
                    Providers.MultiformAuthenticationTuple.MobileLocationIdKey,
                    string.Empty,
                    _mobileLocationId.ToString(),
                    Providers.MultiformAuthenticationTuple.ValidationVariableType.DEFAULT_EMAIL);
            }
        }

        #endregion

        //----------------------------------------------------------------
        public bool LockUser()
        {
            // Locking is delegated to the provider returned by GetProvider, passing this user, and
            // that provider's result is returned.
            Providers.MultiformSqlMembershipProvider provider = Providers.MultiformSqlMembershipProvider.GetProvider();
            return provider.LockUser(this);
        }

        //----------------------------------------------------------------
        public static void SaveExtendedProperties(MembershipUserExtended user)
        {
            Providers.MultiformSqlMembershipProvider provider = Providers.MultiformSqlMembershipProvider.GetProvider();
            // Without a configured provider, nothing is saved and only a warning is logged.
            if (provider == null) {
                _log.WarnFormat("Unable to persist user extension variables (first name, etc) for {0} because a MultiformSqlMembershipProvider is not configured.",
                    user.UserName);
                return;
            }

            // ProviderUserKey must be a Guid; any other type makes this cast throw
            // InvalidCastException.
            Guid userKey = (Guid)user.ProviderUserKey;
            // Given the setters, the names are never null, so both tuples are always written. The
            // mobile tuples are skipped only when their nullable value is null.
            if (user.FirstName != null)
                provider.AddMembershipAuthenication(userKey, user.FirstNameTuple);
            if (user.LastName != null)
                provider.AddMembershipAuthenication(userKey, user.LastNameTuple);
            if (user.IsMobileEnabled.HasValue)
                provider.AddMembershipAuthenication(userKey, user.IsMobileEnabledTuple);
            if (user.MobileLocationId.HasValue)
                provider.AddMembershipAuthenication(userKey, user.MobileLocationIdTuple);
        }

        //----------------------------------------------------------------
        public static void GetExtensions(MembershipUserExtended userExt)
        {
            // A null user returns quietly without consulting the provider.
            if (userExt == null)
                return;

            Providers.MultiformSqlMembershipProvider provider = Providers.MultiformSqlMembershipProvider.GetProvider();
            if (provider == null)
            {
                _log.WarnFormat("Unable to obtain extended user variables (first name, etc.) for {0} because a valid MultiformSqlMembershipProvider is not configured.", 
                    userExt.UserName);
                return;
            }

            // Reads every tuple stored under the user's Guid key with the DEFAULT_EMAIL type, the
            // same type the tuple properties write.
            Providers.MultiformAuthenticationTuple[] tuples = provider.GetMembershipAuthentications((Guid)userExt.ProviderUserKey,
                Providers.MultiformAuthenticationTuple.ValidationVariableType.DEFAULT_EMAIL);

            foreach (Providers.MultiformAuthenticationTuple t in tuples)
            {
                // Keys are compared lowercased and unknown keys are ignored. A key that appears
                // twice is applied twice, so the later tuple wins.
                switch (t.Key.ToLower())
                {
                    case "first name":
                        userExt.FirstName = t.Answer;
                        break;
                    case "last name":
                        userExt.LastName = t.Answer;
                        break;
                    case "mobileenabled":
                        bool b = false;
                        // Unparsable text leaves b false, which also forces the location to -1
                        // through the IsMobileEnabled setter.
                        bool.TryParse(t.Answer, out b);
                        userExt.IsMobileEnabled = b;
                        break;
                    case "mobilelocationid":
                        int i = -1;
                        // Unparsable text gives 0 from int.TryParse. The setter keeps the number
                        // only if the mobile flag is already true at this point, so a location
                        // tuple read before the enabled tuple ends as -1.
                        int.TryParse(t.Answer, out i);
                        userExt.MobileLocationId = i;
                        break;
                }
            }
        }

        //----------------------------------------------------------------
        public static MembershipUserExtended GetUser(string userName)
        {
            // An unknown user gives null. Otherwise the base user's fields are copied into a new
            // MembershipUserExtended, and the extended values are then loaded from the provider.
            MembershipUser baseUser = Membership.GetUser(userName);
            if (baseUser == null)
                return null;

            MembershipUserExtended membershipUser = new MembershipUserExtended(baseUser);
            MembershipUserExtended.GetExtensions(membershipUser);

            return membershipUser;
        }
    }

    //----------------------------------------------------------------
    public class WindowsUserAuthRepository : ServiceStack.ServiceInterface.Auth.IUserAuthRepository
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(WindowsUserAuthRepository));
        /// <summary>
        /// An appSettings key listing groups whose members may sign in, separated by commas or
        /// semicolons. When it is empty or absent, every user with valid credentials is let in.
        /// </summary>
        public static readonly string AllowedWindowsGroupsSetting = "jaguar.admin.allowedgroups";

        public string CreateOrMergeAuthSession(ServiceStack.ServiceInterface.Auth.IAuthSession authSession, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {
            return null;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth CreateUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth newUser, string password)
        {
            return null;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession authSession, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {
            // Looks the user up by the session's UserName; the tokens are ignored.
            return GetUserAuth(authSession.UserName);
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuth(string userAuthId)
        {
            return GetUserAuthByUserName(userAuthId);
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth GetUserAuthByUserName(string userNameOrEmail)
        {
            string userDomain = null;
            ContextType ctxtType = getPrincipalContextType(ref userNameOrEmail, out userDomain);

            using (PrincipalContext pc = new PrincipalContext(ctxtType, userDomain))
            {
                // FindByIdentity returns null for an unknown name, which is passed on as null.
                UserPrincipal up = UserPrincipal.FindByIdentity(pc, userNameOrEmail);
                if (up == null)
                    return null;

                return up.ToUserAuth();
            }
        }

        public List<ServiceStack.ServiceInterface.Auth.UserOAuthProvider> GetUserOAuthProviders(string userAuthId)
        {
            return new List<ServiceStack.ServiceInterface.Auth.UserOAuthProvider>();
        }

        public void LoadUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession session, ServiceStack.ServiceInterface.Auth.IOAuthTokens tokens)
        {

        }

        public void SaveUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
        }

        public void SaveUserAuth(ServiceStack.ServiceInterface.Auth.IAuthSession authSession)
        {

        }

        public bool TryAuthenticate(Dictionary<string, string> digestHeaders, string PrivateKey, int NonceTimeOut, string sequence, out ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
            userAuth = null;
            return false;
        }

        // We're going to pass the basic highlevel credentials here 
        // and check authentication against AD and check for group authorization
        public bool TryAuthenticate(string userName, string password, out ServiceStack.ServiceInterface.Auth.UserAuth userAuth)
        {
            bool authenticated = false;

            // The lookup uses the full name as given, before it is split below; the resulting
            // Roles feed the group check.
            userAuth = GetUserAuth(userName);
            if (userAuth == null)
            {
                _log.DebugFormat("User not found: {0}", userName);
            }
            else
            {
                string userDomain = null;
                // From here on, userName holds only the bare name, which is what
                // ValidateCredentials and the later log lines receive.
                ContextType ctxtType = getPrincipalContextType(ref userName, out userDomain);

                using (PrincipalContext pc = new PrincipalContext(ctxtType, userDomain))
                {
                    // The password is checked against the machine or domain chosen by the helper.
                    authenticated = pc.ValidateCredentials(userName, password);
                    if (authenticated)
                    {
                        // Check if authorized to access overall services
                        bool authorized = false;
                        // Read on every call, so a change to the setting applies to the next
                        // sign-in.
                        string authorizedGroup = ConfigurationManager.AppSettings[AllowedWindowsGroupsSetting];
                        if (string.IsNullOrEmpty(authorizedGroup))
                        {
                            _log.DebugFormat("No authorization groups specified; user allowed access: {0}", userName);
                            authorized = true;
                        }
                        else
                        {
                            // For example, "Admins; Web Ops" gives "Admins" and " Web Ops". Each
                            // entry is trimmed and compared ignoring case against the role names,
                            // and the first match grants access.
                            string[] authorizations = authorizedGroup.Split(new char[]{',',';'});
                            for (int a = 0; a < authorizations.Length; a++) {
                                if (userAuth.Roles.Contains(authorizations[a].Trim(), StringComparer.OrdinalIgnoreCase))
                                {
                                    authorized = true;
                                    break;
                                }
                            }

                            // The list of the user's roles is built only for the debug message,
                            // and only when no group matched.
                            if (_log.IsDebugEnabled && !authorized)
                            {
                                StringBuilder authorizationSB = new StringBuilder();
                                foreach (string s in userAuth.Roles)
                                {
                                    authorizationSB.AppendFormat("{0}{1}",
                                        (authorizationSB.Length > 0 ? ", " : string.Empty), s);
                                }

                                _log.DebugFormat("User not in an authorized group: {0} is in {1}; authorized groups are: {2}", 
                                    userName, authorizationSB, authorizedGroup);

                            }
                        }

                        // Valid credentials alone are not enough: the result is true only if the
                        // group check also passed.
                        authenticated = authorized;

                    }
                    else
                    {
                        _log.DebugFormat("User authentication failed: {0}", userName);
                    }
                }
            }

            // On any failure userAuth is cleared, so callers get a user only together with a true
            // result.
            if (!authenticated)
                userAuth = null;

            return authenticated;
        }

        public ServiceStack.ServiceInterface.Auth.UserAuth UpdateUserAuth(ServiceStack.ServiceInterface.Auth.UserAuth existingUser, ServiceStack.ServiceInterface.Auth.UserAuth newUser, string password)
        {
            return null;
        }

        private ContextType getPrincipalContextType(ref string userName, out string domain)
        {
            // Defaults to the local machine with no domain.
            domain = null;
            ContextType contextType = ContextType.Machine;
            // The backslash form is tried first: "CORP\bob" gives domain "CORP" and name "bob". A
            // name with two or more backslashes splits into more than two parts and falls through
            // to the '@' form.
            string[] s = userName.Split(new char[] { '\\' });
            if (s.Length == 2)
            {
                domain = s[0];
                userName = s[1];
            }
            else
            {
                s = userName.Split('@');
                if (s.Length == 2)
                {
                    userName = s[0];
                    domain = s[1];
                }
            }

            // Any non-empty domain switches to a domain context; plain names stay with the
            // machine.
            if (!string.IsNullOrEmpty(domain))
                contextType = ContextType.Domain;

            return contextType;
        }

    }
}
