/*
 * Extends the SQL membership provider with a second, per-user layer of authentication data stored
 * in MembershipMultiformAuth rows that join MultiformAuthVariables definitions, and writes audit
 * records around the inherited account operations. Initialize reads the extra settings, strips
 * them from config, lets the base class initialize, then resolves the connection settings and the
 * application id that scopes each multiform query. At login, VerifyUser decides whether a user is
 * verified, must be interrogated or must establish a token. VerifyUserQuestions returns the stored
 * established token only when enough challenge answers match. Each data method opens its own
 * connection and closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.Common;
using System.Web.Security;
using log4net;
using RalmeNex.Auditing;
using System.Text;

namespace RalmeNex.Providers
{
    public class MultiformSqlMembershipProvider : SqlMembershipProvider
    {
        #region Variables
        /// <summary>
        /// Settings for the connection named by connectionStringName; assigned only after
        /// base.Initialize, so every data method depends on Initialize having run.
        /// </summary>
        ConnectionStringSettings _connectionSettings = null;
        string _connectionString = string.Empty;
        /// <summary>
        /// Master switch read from doMultiformAuth; when false, OnVerifyUser verifies the caller
        /// without touching the multiform tables and Initialize skips the other multiform settings.
        /// </summary>
        bool _doMultiformAuth = false;
        /// <summary>
        /// Field defaults hold only when an attribute is absent; a present but unparsable value
        /// makes Int32.TryParse write 0 into the field.
        /// </summary>
        int _requiredNumValidationQuestions = 1;
        /// <summary>
        /// Number of correct answers OnVerifyUserQuestions demands; after Initialize it never
        /// exceeds _requiredNumValidationQuestions, and at run time it is capped again by how many
        /// questions the user has stored.
        /// </summary>
        int _numChallengeQuestions = 1;
        int _challengeFailuresAllowed = 3;
        bool _denyOnMissingCookie = false;
        /// <summary>
        /// Application id from aspnet_Applications, filled by getAppId; stays Guid.Empty if no row
        /// matches the application name, and every multiform query and audit record uses it.
        /// </summary>
        Guid _appId = Guid.Empty;
        /// <summary>
        /// Zero unless sitePasswordExpiry parses as a whole number of days.
        /// </summary>
        TimeSpan _sitePwdExpiry = new TimeSpan(0);
        /// <summary>
        /// True by default; only a present attribute can change it, and an unparsable one sets it
        /// false.
        /// </summary>
        bool _enableSiteValidation = true;
        bool _showChallengeQuestionAnswers = false;
        #endregion
        #region Constants
        const string DoMultiformAuthAttr = "doMultiformAuth";
        const string RequiredNumQuestionsAttr = "requiredNumValidationQuestions";
        const string NumChallengeQuestionsAttr = "numChallengeQuestions";
        const string ChallengeFailuresAllowedAttr = "challengeFailuresAllowed";
        const string DenyOnMissingCookieAttr = "denyOnMissingCookie";
        const string SitePasswordExpiryAttr = "sitePasswordExpiry";
        const string EnableSiteValidationAttr = "enableSiteValidation";
        const string ShowQuestionAnswersAttr = "showQuestionAnswers";
        #endregion

        #region Properties


        /// <summary>
        /// Read-only views of the parsed settings; they reflect the config only after Initialize.
        /// </summary>
        public int RequiredNumValidationQuestions
        {
            get
            {
                return _requiredNumValidationQuestions;
            }
        }

        public int NumChallengeQuestions
        {
            get
            {
                return _numChallengeQuestions;
            }
        }

        public int ChallengeFailuresAllowed
        {
            get
            {
                return _challengeFailuresAllowed;
            }
        }

        public bool ShowChallengeQuestionAnswers
        {
            get
            {
                return _showChallengeQuestionAnswers;
            }
        }

        public bool EnableSiteValidation
        {
            get { return _enableSiteValidation; }
        }

        public bool DenyAccessOnMissingCookie
        {
            get { return _denyOnMissingCookie; }
        }

        public TimeSpan SitePasswordExpiry
        {
            get { return _sitePwdExpiry; }
        }

        public bool DoMultiformAuthentication
        {
            get
            {
                return _doMultiformAuth;
            }
        }
       #endregion

        #region Events

        /// <summary>
        /// Public entry points forward to the virtual handlers, so a subclass can change
        /// verification by overriding OnVerifyUser or OnVerifyUserQuestions.
        /// </summary>
        public void VerifyUser(VerifyUserEventArgs e)
        {
            this.OnVerifyUser(e);
        }

        public string VerifyUserQuestions(string userName, IEnumerable<MultiformAuthenticationTuple> usersAnswers)
        {
            return this.OnVerifyUserQuestions(userName, usersAnswers);
        }

        /// <summary>
        /// Sets at most one of Verified, Interrogate or Establish on e and audits every outcome
        /// except a token mismatch. With multiform auth off the caller is verified outright.
        /// Otherwise the user is found by name or alternate uid: a user with no stored established
        /// token must establish one, a user presenting no token is interrogated, and a matching
        /// token verifies the user.
        /// </summary>
        protected virtual void OnVerifyUser(VerifyUserEventArgs e)
        {
            // Flags start false so any path that sets none, such as an unknown user or a
            // mismatched token, reports failure.
            e.Verified = false;
            e.Interrogate = false;
            e.Establish = false;

            IAuditor<DbConnection> auditor = RalmeNex.Providers.Auditor<DbConnection>.CreateAuditor();

            // Built before the alternate-uid lookup rewrites e.UserName, so its user fields keep
            // the value at entry, which is unset when e was built from an alternate uid, while the
            // Description strings set later use the resolved name.
            AuditInfo log = new AuditInfo(true, string.Empty, e.UserName, e.UserName, _appId.ToString(), "Security",
                "Login:VerifyUser", string.Empty, e.IsAlternateUid ? e.AlternateUid : e.UserName, string.Empty,
                string.Empty, string.Empty);
            
            if (_doMultiformAuth)
            {
                MembershipUser user = null;
                if(e.IsAlternateUid)
                    user = this.GetUserByAlternateUID(e.AlternateUid, false);
                else
                    user = this.GetUser(e.UserName, false);

                if (user != null)
                {
                    // The real user name replaces the alternate uid so the later descriptions and
                    // the caller see it.
                    if(e.IsAlternateUid)
                        e.UserName = user.UserName;

                    // SqlMembershipProvider keys users by Guid, and the multiform rows are keyed
                    // by the same value.
                    Guid uid = (Guid)user.ProviderUserKey;
                    MultiformAuthenticationTuple[] answers = this.GetMembershipAuthentications
                        (uid, MultiformAuthenticationTuple.ValidationVariableType.EstablishedToken);
                    
                    // Only the first EstablishedToken row is compared; having none at all means
                    // the user has not yet established a token.
                    if (answers.Length > 0)
                    {
                        // A known user arriving without a token must answer challenge questions;
                        // the site key image and phrase are loaded onto e as well when site
                        // validation is on.
                        if (String.IsNullOrEmpty(e.EstablishedToken))
                        {
                            e.Interrogate = true;
                            log.Description = string.Format("User [{0}] exists, interrogating.", e.UserName);
                            log.Severity = "Success";
                            auditor.Audit(log);

                            if (this._enableSiteValidation)
                                getSiteCredentials(uid, e);
                        }
                        else if (e.EstablishedToken == answers[0].Answer)
                        {
                            // An exact, case-sensitive match against the stored token verifies the
                            // user without questions.
                            e.Verified = true;
                            log.Description = string.Format("User [{0}] verified and established.", e.UserName);
                            log.Severity = "Success";
                            auditor.Audit(log);

                            if (this._enableSiteValidation)
                                getSiteCredentials(uid, e);
                        }
                        else
                        {
                            // A mismatch sets no flag and writes no audit record, only a log4net
                            // error, so the caller sees Verified, Interrogate and Establish all
                            // false.
                            Log.ErrorFormat("The user [{0}] logged in with an established token that does not match the stored one.  \r\n"
                                + "This represents a potential security attack, or the user logged into the site from a user's account "
                                + "with a cookie for this site.", user.UserName);
                        }
                    }
                    else
                    {
                        // First login under multiform auth: the caller is told to establish a
                        // token, and no site credentials are loaded on this path.
                        e.Establish = true;
                        log.Description = string.Format("User [{0}] established.", e.UserName);
                        log.Severity = "Success";
                        auditor.Audit(log);
                    }
                }
                else
                {
                    // An unknown name or alternate uid is audited as Failure with all flags still
                    // false.
                    log.Description = string.Format("Unknown user attempted access to the system. [{0}]", e.UserName);
                    log.Severity = "Failure";
                    auditor.Audit(log);
                }
            }
            else
            {
                // No password is checked here; with multiform auth off every caller reaching this
                // branch is verified.
                log.Description = string.Format("User [{0}] verified.", e.UserName);
                log.Severity = "Success";
                auditor.Audit(log);

                e.Verified = true;
            }
        }

        /// <summary>
        /// Copies the SiteKeyImage and SiteKeyPhrase answers onto e; key names match
        /// case-sensitively, other keys are ignored, a repeated key leaves the last row's answer,
        /// missing keys keep the empty-string defaults, and SiteImage bytes are not touched.
        /// </summary>
        private void getSiteCredentials(Guid uid, VerifyUserEventArgs e)
        {
            MultiformAuthenticationTuple[] siteKeys = this.GetMembershipAuthentications(uid,
                MultiformAuthenticationTuple.ValidationVariableType.SiteKey);

            for (int i = 0; i < siteKeys.Length; i++)
            {
                if (siteKeys[i].Key.Equals("SiteKeyImage"))
                {
                    e.SiteImageName = siteKeys[i].Answer;
                }
                else if (siteKeys[i].Key.Equals("SiteKeyPhrase"))
                {
                    e.SitePhrase = siteKeys[i].Answer;
                }
            }
        }

        /// <summary>
        /// Returns the user's stored established token only when every supplied answer matches a
        /// stored Question row and enough distinct questions were answered, otherwise null. With
        /// _numChallengeQuestions 2 and three stored questions, two correct answers pass because
        /// min(2,3)=2, but one correct plus one wrong fails, since any wrong answer sets
        /// incorrectAnswer. An unknown user name also yields null.
        /// </summary>
        protected virtual string OnVerifyUserQuestions(string userName, IEnumerable<MultiformAuthenticationTuple> usersAnswers)
        {
            // Starts true so an unknown user fails without further checks.
            bool incorrectAnswer = true;
            string token = null;
            MembershipUser user = this.GetUser(userName, false);

            if (user != null)
            {
                MultiformAuthenticationTuple[] answers = this.GetMembershipAuthentications((Guid)user.ProviderUserKey,
                    MultiformAuthenticationTuple.ValidationVariableType.Question);
                Dictionary<string, MultiformAuthenticationTuple> q = new Dictionary<string,MultiformAuthenticationTuple>();

                // A stored Key appearing twice makes Dictionary.Add throw ArgumentException.
                foreach (MultiformAuthenticationTuple m in answers)
                {
                    q.Add(m.Key, m);
                }

                incorrectAnswer = false;
                HashSet<string> answeredKeys = new HashSet<string>();
                // A null usersAnswers throws here; a null entry, an unknown key or a mismatched
                // answer marks failure but the loop continues over the rest.
                foreach (MultiformAuthenticationTuple m in usersAnswers)
                {
                    MultiformAuthenticationTuple stored;
                    // Answers compare case-insensitively by lowering both sides with the current
                    // culture.
                    if (m == null || m.Key == null || m.Answer == null || !q.TryGetValue(m.Key, out stored)
                        || m.Answer.ToLower() != stored.Answer.ToLower())
                    {
                        incorrectAnswer = true;
                    }
                    else
                    {
                        // The set counts each question once, so repeating one correct answer
                        // cannot make up the required count.
                        answeredKeys.Add(m.Key);
                    }
                }

                // The requirement is capped by the stored question count, e.g. a setting of 3 with
                // only 1 stored question requires 1; a user with no stored questions requires 0,
                // but the Count == 0 test below still fails them.
                int requiredAnswers = Math.Min(_numChallengeQuestions, q.Count);
                if (answeredKeys.Count == 0 || answeredKeys.Count < requiredAnswers)
                {
                    incorrectAnswer = true;
                }

                if (!incorrectAnswer)
                {
                    MultiformAuthenticationTuple[] est = this.GetMembershipAuthentications((Guid)user.ProviderUserKey,
                        MultiformAuthenticationTuple.ValidationVariableType.EstablishedToken);
                    // A correct set of answers still returns null if the user has no established
                    // token row.
                    if (est != null && est.Length > 0)
                        token = est[0].Answer;
                }
            }

            return token;
        }

        /// <summary>
        /// Finds the user whose AlternateUID answer equals uid in this application and loads it
        /// through the base GetUser by Guid key. Only the first matching row is read, and with no
        /// match GetUser is called with Guid.Empty.
        /// </summary>
        public MembershipUser GetUserByAlternateUID(string uid, bool userIsOnline)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // VariableKey is matched against the enum name of AlternateUID and the Type column
            // against its numeric value, so the variable row must carry both.
            sql.Append(@"SELECT a.UserId as UserId 
                                FROM MembershipMultiformAuth a with (NOLOCK) JOIN MultiformAuthVariables m with (NOLOCK)
                                ON a.VariableKey = m.[Key] WHERE a.ApplicationId = @appid AND 
                                m.Type = @type AND a.VariableKey = @keyname AND a.Answer = @key");

            Guid uidout = Guid.Empty;
            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;
            MembershipUser user = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql.ToString();

                    this.AddParameter(command, "@appid", this._appId, DbType.Guid);
                    this.AddParameter(command, "@keyname", MultiformAuthenticationTuple.ValidationVariableType.AlternateUID.ToString(), DbType.AnsiString);
                    this.AddParameter(command, "@key", uid, DbType.AnsiString);
                    this.AddParameter(command, "@type", (short)MultiformAuthenticationTuple.ValidationVariableType.AlternateUID, DbType.Int16);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A DBNull UserId also falls back to Guid.Empty.
                            uidout = Utilities.CastDBNullTo<Guid>(reader["UserId"], Guid.Empty);
                        }
                    }
                }
                // Called after the reader and command are disposed, while this method's connection
                // stays open until the finally block.
                user = this.GetUser(uidout, userIsOnline);
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }

            return user;
        }

        /// <summary>
        /// The base change runs first and its boolean outcome drives the audit; if the base throws,
        /// no audit record is written and the exception propagates.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            bool result = base.ChangePassword(username, oldPassword, newPassword);

            AuditInfo log = new AuditInfo(true, string.Empty, username, username, _appId.ToString(), "Security",
                "ChangePassword", string.Empty, username, result ? "Success" : "Failure", string.Format("User [{0}] change password {1}", username, result ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);

            return result;
        }
        #endregion

        /// <summary>
        /// Sets IsLockedOut directly on aspnet_Membership for the user's key and reports success
        /// when at least one row changed. It uses its own using-scoped connection instead of
        /// OpenConnection and CloseConnection, and the audit names the current principal from
        /// AuthNZ as the actor.
        /// </summary>
        public bool LockUser(MembershipUser user)
        {
            int result = 0;
            using (DbConnection conn = Utilities.GetConnection(this._connectionSettings))
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = @"UPDATE aspnet_Membership SET IsLockedOut = 1 WHERE UserId = @uid;";
                    // The Guid key is sent in its string form as DbType.AnsiString for the UserId
                    // comparison.
                    AddParameter(cmd, "@uid", user.ProviderUserKey.ToString(), DbType.AnsiString);
                    result = cmd.ExecuteNonQuery();
                }
                conn.Close();
            }

            //Log user lock

            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            // Zero rows changed, e.g. for a key not present in aspnet_Membership, audits as
            // Failure and returns false.
            bool success = result > 0;
            AuditInfo log = new AuditInfo(true, "User", user.ProviderName, user.UserName, this._appId.ToString(), 
                "Security", "LockUser", string.Empty, user.UserName, success ? "Success" : "Failure", 
                string.Format("[{0}] attempt to lock user [{1}] {2}", RalmeNex.Security.AuthNZ.GetCurrentPrincipalName(false), 
                user.UserName, success ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);


            return (result > 0);
        }

        /// <summary>
        /// Custom attributes are parsed and then removed before base.Initialize, because
        /// SqlMembershipProvider rejects attributes it does not recognise. Connection settings and
        /// the application id are resolved afterwards, since getAppId needs both the connection and
        /// the ApplicationName set by the base class.
        /// </summary>
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // Captured before config is handed to base.Initialize and used after it returns.
            string connstring = config["connectionStringName"];

            string doMFA = config[DoMultiformAuthAttr];
            // Boolean.TryParse writes false for a missing or unparsable value, so multiform auth
            // is off unless the attribute reads true.
            if (!Boolean.TryParse(doMFA, out this._doMultiformAuth))
            {
            }

            string pwdExp = config[SitePasswordExpiryAttr];
            int pExp;

            // Parsed into a local, so a missing or bad value leaves the expiry at zero; a value of
            // 30 gives a TimeSpan of 30 days.
            if (!Int32.TryParse(pwdExp, out pExp))
            {
            }
            else
            {
                _sitePwdExpiry = new TimeSpan(pExp, 0, 0, 0);
            }

            // These settings are read only when multiform auth is on; otherwise they keep their
            // field defaults, though the attributes are still removed below.
            if (_doMultiformAuth)
            {


                string reqNumQ = config[RequiredNumQuestionsAttr];

                // The null check keeps the default when the attribute is absent; a present but
                // unparsable value leaves 0, because TryParse writes its out field even on
                // failure.
                if (null != reqNumQ)
                    if (!Int32.TryParse(reqNumQ, out _requiredNumValidationQuestions))
                    {
                    }

                string numChallengeQuestions = config[NumChallengeQuestionsAttr];

                if(null != numChallengeQuestions)
                    if (!Int32.TryParse(numChallengeQuestions, out _numChallengeQuestions))
                    {
                    }

                // The challenge count is clamped to the required count, e.g. numChallengeQuestions
                // 5 with requiredNumValidationQuestions 3 becomes 3.
                if (_numChallengeQuestions > _requiredNumValidationQuestions)
                    _numChallengeQuestions = _requiredNumValidationQuestions;

                string chFail = config[ChallengeFailuresAllowedAttr];

                if (null != chFail)
                    if (!Int32.TryParse(chFail, out _challengeFailuresAllowed))
                    {
                    }

                string deny = config[DenyOnMissingCookieAttr];
                if (null != deny)
                    if (!Boolean.TryParse(deny, out _denyOnMissingCookie))
                    {
                    }

                string siteVal = config[EnableSiteValidationAttr];
                // Absent keeps the true default; any present value that is not a valid boolean
                // turns site validation off.
                if (null != siteVal)
                    if (!Boolean.TryParse(siteVal, out this._enableSiteValidation))
                    {
                    }

                string showq = config[ShowQuestionAnswersAttr];
                if (null != showq)
                    if (!Boolean.TryParse(showq, out this._showChallengeQuestionAnswers))
                    {
                    }
            }
            // Every custom attribute is removed whether or not it was read, so the base class
            // never sees one.
            config.Remove(DoMultiformAuthAttr);
            config.Remove(RequiredNumQuestionsAttr);
            config.Remove(NumChallengeQuestionsAttr);
            config.Remove(ChallengeFailuresAllowedAttr);
            config.Remove(DenyOnMissingCookieAttr);
            config.Remove(SitePasswordExpiryAttr);
            config.Remove(EnableSiteValidationAttr);
            config.Remove(ShowQuestionAnswersAttr);

            base.Initialize(name, config);

            // Looked up by the name captured earlier; an unknown name yields null settings.
            _connectionSettings = ConfigurationManager.ConnectionStrings[connstring];
            // Must come after the connection settings are assigned, because getAppId opens a
            // connection through them.
            getAppId();
        }

        /// <summary>
        /// Lists the MultiformAuthVariables rows whose Type equals 2, with no ApplicationId filter,
        /// each built by hydrateVariable with an empty answer.
        /// </summary>
        public MultiformAuthenticationTuple[] GetValidationQuestions()
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);
            List<MultiformAuthenticationTuple> questions = new List<MultiformAuthenticationTuple>();

            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"SELECT * FROM MultiformAuthVariables with (NOLOCK) WHERE Type = 2;";

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            questions.Add(hydrateVariable(reader));
                        }
                    }
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }

            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
            return questions.ToArray();
        }

        /// <summary>
        /// Inserts a new variable definition under a freshly generated Guid key and returns a tuple
        /// built from that key, the value and the type; nothing is read back from the database.
        /// </summary>
        public MultiformAuthenticationTuple AddAuthenticationVariable(MultiformAuthenticationTuple.ValidationVariableType type, string value)
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);
            MultiformAuthenticationTuple default_question = null;

            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    // User answer rows later reference this generated key as their VariableKey.
                    string q_key = Guid.NewGuid().ToString();
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"INSERT INTO MultiformAuthVariables (ApplicationId, [Key], Value, Type) VALUES (@appid, @key, @val, @type)";

                    this.AddParameter(command, "@appid", this._appId, DbType.Guid);
                    this.AddParameter(command, "@key", q_key, DbType.AnsiString);
                    this.AddParameter(command, "@val", value, DbType.AnsiString);
                    this.AddParameter(command, "@type", (short)type, DbType.Int16);
                    command.ExecuteNonQuery();

                    default_question = new MultiformAuthenticationTuple(q_key, value, type);
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
            return default_question;
        }

        /// <summary>
        /// Passing All skips the type filter and returns every variable row the user has.
        /// </summary>
        public MultiformAuthenticationTuple[] GetMembershipAuthentications(Guid userid)
        {
            return GetMembershipAuthentications(userid, MultiformAuthenticationTuple.ValidationVariableType.All);
        }

        public MultiformAuthenticationTuple[] GetMembershipAuthentications(Guid userid, MultiformAuthenticationTuple.ValidationVariableType types)
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);
            List<MultiformAuthenticationTuple> questions = new List<MultiformAuthenticationTuple>();

            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                StringBuilder sql = new StringBuilder();
                List<MultiformAuthenticationTuple.ValidationVariableType> listTypes = new List<MultiformAuthenticationTuple.ValidationVariableType>();
                if (types != MultiformAuthenticationTuple.ValidationVariableType.All)
                {
                    foreach (MultiformAuthenticationTuple.ValidationVariableType val in Enum.GetValues(typeof(MultiformAuthenticationTuple.ValidationVariableType)))
                    {
                        if ((val & types) == val)         //Type is contained in the requested types - we want to include it.
                        {
                            if (listTypes.Count > 0)
                                sql.Append(" OR");

                            // The parameter index equals listTypes.Count before the Add, so
                            // @type0, @type1 and so on line up with the binding loop below.
                            sql.AppendFormat(" m.Type = @type{0}", listTypes.Count);
                            listTypes.Add(val);
                        }
                    }

                    if (listTypes.Count > 0)
                    {
                        // The parentheses keep the OR terms from escaping the AND with the
                        // application and user conditions.
                        sql.Insert(0, " AND (");
                        sql.Append(")");
                    }
                }

                // The base SELECT is prepended last, so the type filter built above lands after
                // its WHERE clause.
                sql.Insert(0, @"SELECT m.[Key] as [Key], a.Answer as Answer, m.Type as Type, m.Value as Value
                                FROM MembershipMultiformAuth a with (NOLOCK) JOIN MultiformAuthVariables m with (NOLOCK)
                                ON a.VariableKey = m.[Key] WHERE a.ApplicationId = @appid AND UserID = @uid");
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql.ToString();

                    this.AddParameter(command, "@appid", this._appId, DbType.Guid);
                    this.AddParameter(command, "@uid", userid, DbType.Guid);
                    for (int i = 0; i < listTypes.Count; i++)
                    {
                        this.AddParameter(command, String.Format("@type{0}", i), (short)listTypes[i], DbType.Int16);
                    }
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            questions.Add(hydrateAuthTuple(reader));
                        }
                    }
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }

            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
            return questions.ToArray();
        }

        /// <summary>
        /// Upserts one answer: the row keyed by application, user and variable key is updated if it
        /// exists, otherwise inserted, so two calls for the same key leave one row holding the
        /// latest answer.
        /// </summary>
        public void AddMembershipAuthenication(Guid userid, MultiformAuthenticationTuple variable)
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);

            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"IF (EXISTS (SELECT * FROM 
                                        MembershipMultiformAuth WHERE ApplicationId = @appid AND UserId = @uid AND
                                        VariableKey = @key))
                                        begin
                                        UPDATE MembershipMultiformAuth SET Answer = @answer WHERE ApplicationId = @appid 
                                        AND UserId = @uid AND VariableKey = @key
                                        end
                                        ELSE
                                        begin
                                        INSERT INTO MembershipMultiformAuth (ApplicationId, UserId, VariableKey, Answer)
                                        VALUES (@appid, @uid, @key, @answer);
                                        end";

                    this.AddParameter(command, "@appid", this._appId, DbType.Guid);
                    this.AddParameter(command, "@uid", userid, DbType.Guid);
                    this.AddParameter(command, "@key", variable.Key, DbType.AnsiString);
                    this.AddParameter(command, "@answer", variable.Answer, DbType.AnsiString);
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }

            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
        }
        /// <summary>
        /// Deletes every multiform answer row the user has in this application, established token
        /// and site key rows included, so the next OnVerifyUser finds no token and sets Establish;
        /// variable definitions are left intact.
        /// </summary>
        public void ResetMembershipAuthenication(Guid userid)
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);

            // Flag to determine whether the connection should be
            // closed afterwards
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"DELETE FROM MembershipMultiformAuth WHERE ApplicationId = @appid AND UserId = @uid";

                    this.AddParameter(command, "@appid", this._appId, DbType.Guid);
                    this.AddParameter(command, "@uid", userid, DbType.Guid);
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }

            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
        }

        /// <summary>
        /// Lazily creates one static logger shared by all instances, named after the runtime type
        /// of whichever instance reads it first.
        /// </summary>
        protected ILog Log
        {
            get
            {
                if (null == MultiformSqlMembershipProvider._log)
                    MultiformSqlMembershipProvider._log = LogManager.GetLogger(this.GetType().Name);
                return MultiformSqlMembershipProvider._log;
            }
        }
        /// <summary>
        /// Returns an already opened connection; the caller owns it and releases it through
        /// CloseConnection.
        /// </summary>
        protected DbConnection OpenConnection()
        {
            DbConnection connection = Utilities.GetConnection(this._connectionSettings);
            connection.Open();
            return connection;
        }
        protected void AddParameter(DbCommand cmd, string paramName, object paramValue, DbType type)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = paramName;
            param.DbType = type;
            param.Value = paramValue;
            cmd.Parameters.Add(param);
        }
        /// <summary>
        /// Throws ArgumentNullException for a null connection and calls Close only when the state
        /// is not Closed, so a second close does nothing.
        /// </summary>
        protected void CloseConnection(DbConnection connection)
        {
            // Make sure the provided connection was not null
            if (connection == null)
                throw new ArgumentNullException("connection", Resources.ERR_PROVIDER_DBCONNECTION_NOTSET);

            // Close the connection if open
            if (ConnectionState.Closed != connection.State)
                connection.Close();
        }

        /// <summary>
        /// Looks up the application id by matching the lower-cased ApplicationName against
        /// LoweredApplicationName; with no row _appId keeps its previous value, Guid.Empty on first
        /// run, and a DBNull id also gives Guid.Empty.
        /// </summary>
        private void getAppId()
        {
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_START);
            // Flag to determine whether the connection should be
            // closed after checking in ApplicationID
            bool closeAppConnection = true;
            DbConnection connection = null;

            try
            {
                // Open a new connection to the DB
                connection = this.OpenConnection();
                using (DbCommand command = connection.CreateCommand())
                {
                    // Set up to return ApplicationID
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"SELECT ApplicationId From aspnet_Applications with (NOLOCK) WHERE LoweredApplicationName = @name";

                    this.AddParameter(command, "@name", this.ApplicationName.ToLower(), DbType.AnsiString);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            this._appId = Utilities.CastDBNullTo<Guid>(reader[0], Guid.Empty);
                        }
                    }
                }
            }
            finally
            {
                // check the status of the flag
                // and close the connection if necessary
                if (closeAppConnection)
                    this.CloseConnection(connection);
            }
            this.Log.Debug(RalmeNex.GlobalResources.Logging.LOG_METHOD_STOP);
        }
        /// <summary>
        /// Builds a variable definition with an empty answer; a DBNull Type defaults to Question
        /// and DBNull strings to empty.
        /// </summary>
        private MultiformAuthenticationTuple hydrateVariable(DbDataReader reader)
        {
            string key = Utilities.CastDBNullTo<string>(reader["Key"], string.Empty);
            string value = Utilities.CastDBNullTo<string>(reader["Value"], string.Empty);
            MultiformAuthenticationTuple.ValidationVariableType type =
                (MultiformAuthenticationTuple.ValidationVariableType)Utilities.CastDBNullTo<short>(reader["Type"],
                    (short)MultiformAuthenticationTuple.ValidationVariableType.Question);

            return new MultiformAuthenticationTuple(key, value, string.Empty, type);
        }
        /// <summary>
        /// Same mapping as hydrateVariable plus the Answer column, which only the joined query in
        /// GetMembershipAuthentications supplies.
        /// </summary>
        private MultiformAuthenticationTuple hydrateAuthTuple(DbDataReader reader)
        {
            string key = Utilities.CastDBNullTo<string>(reader["Key"], string.Empty);
            string val = Utilities.CastDBNullTo<string>(reader["Value"], string.Empty);
            MultiformAuthenticationTuple.ValidationVariableType type =
                (MultiformAuthenticationTuple.ValidationVariableType)Utilities.CastDBNullTo<short>(reader["Type"],
                    (short)MultiformAuthenticationTuple.ValidationVariableType.Question);
            string answer = Utilities.CastDBNullTo<string>(reader["Answer"], string.Empty);

            return new MultiformAuthenticationTuple(key, val, answer, type);
        }

        /// <summary>
        /// Logins are audited after the base check with its result; a base exception skips the
        /// audit.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            bool result = base.ValidateUser(username, password);

            AuditInfo log = new AuditInfo(true, string.Empty, username, username, _appId.ToString(), "Security",
                "Login", string.Empty, username, result ? "Success" : "Failure", string.Format("User [{0}] login {1}", username, result ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);

            return result;
        }

        /// <summary>
        /// The audit reflects the base deletion result, written only after the base call returns.
        /// </summary>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            bool result = base.DeleteUser(username, deleteAllRelatedData);

            AuditInfo log = new AuditInfo(true, string.Empty, username, username, _appId.ToString(), "Security",
                "DeleteUser", string.Empty, username, result ? "Success" : "Failure", string.Format("User [{0}] delete {1}", username, result ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);

            return result;
        }

        /// <summary>
        /// Success is judged by a non-null user, not by the status out value; the audit follows the
        /// base call.
        /// </summary>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            MembershipUser result = base.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);

            AuditInfo log = new AuditInfo(true, string.Empty, username, username, _appId.ToString(), "Security",
                "CreateUser", string.Empty, username, result != null ? "Success" : "Failure", string.Format("User [{0}] create {1}", username, result != null ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);

            return result;
        }

        /// <summary>
        /// The unlock outcome from the base class is audited before being returned unchanged.
        /// </summary>
        public override bool UnlockUser(string username)
        {
            IAuditor<DbConnection> auditor = Auditor<DbConnection>.CreateAuditor();
            bool result = base.UnlockUser(username);

            AuditInfo log = new AuditInfo(true, string.Empty, username, username, _appId.ToString(), "Security",
                "UnlockUser", string.Empty, username, result ? "Success" : "Failure", string.Format("User [{0}] unlock {1}", username, result ? "succeeded" : "failed"), string.Empty);
            auditor.Audit(log);

            return result;
        }

        /// <summary>
        /// Retrieves the Web.config file's default membership provider.  
        /// If this provider is not the default provider in Web.config, 
        /// null is returned.
        /// </summary>
        /// <returns>
        /// The provider instance as specified by the Web.config.
        /// </returns>
        public static MultiformSqlMembershipProvider GetProvider()
        {
            return GetProvider(null);
        }

        /// <summary>
        /// A name that Utilities.IsNullOrEmpty treats as empty picks the default
        /// Membership.Provider, otherwise the named one; the as-cast returns null when that
        /// provider is another type or the name is not registered.
        /// </summary>
        public static MultiformSqlMembershipProvider GetProvider(string name)
        {
            MembershipProvider provider;
            if (Utilities.IsNullOrEmpty(name))
                provider = System.Web.Security.Membership.Provider;
            else
                provider = System.Web.Security.Membership.Providers[name];

            return provider as MultiformSqlMembershipProvider;
        }

        /// <summary>
        /// Backing store for the Log property; static, so shared by every provider instance.
        /// </summary>
        private static ILog _log = null;
    }

    /// <summary>
    /// Exception carrying the expired-password message from AuthNZMsgs; no code here throws it.
    /// </summary>
    public class PasswordExpiredException : Exception
    {
        public PasswordExpiredException()
            : base(GlobalResources.AuthNZMsgs.ERR_PWD_EXPIRED)
        {
        }
    }
}
