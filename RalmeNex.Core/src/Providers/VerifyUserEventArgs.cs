/*
 * Carries one login verification round between a caller and the provider's VerifyUser: the caller
 * supplies a user name or alternate uid plus any established token, and the provider writes back
 * the resolved user name, the Verified, Interrogate and Establish outcome and the site key image
 * name and phrase. The token and alternate-uid values are read-only after construction.
 */
using System;

namespace RalmeNex.Providers
{
    public class VerifyUserEventArgs : EventArgs
    {
        private bool _verified;
        private string _username;
        private bool _interrogate;
        private bool _establish;
        private string _establishedToken;
        private bool _isAlternateUid;
        private string _alternateUid;
        private string _locationName;

        public VerifyUserEventArgs(string username, string establishedToken)
            : this(username, establishedToken, false, false)
        { }

        public VerifyUserEventArgs(string username, string establishedToken, bool isAlternateUid)
            : this(username, establishedToken, isAlternateUid, false)
        { }

        /// <summary>
        /// Site key values default to empty and LocationId to -1 rather than null, so readers see a
        /// value even when no site credentials were loaded.
        /// </summary>
        private string _siteImageName = string.Empty;
        private string _sitePhrase = string.Empty;
        private byte[] _siteImage = new byte[] { };
        private int _locationId = -1;
        
        /// <summary>
        /// When isAlternateUid is true the first argument is stored as AlternateUid and UserName
        /// stays null until the provider resolves it; otherwise it becomes UserName. The public
        /// constructors pass verified as false.
        /// </summary>
        private VerifyUserEventArgs(string username, string establishedToken, bool isAlternateUid, bool verified)
        {
            this._establishedToken = establishedToken;
            this._verified = verified;
            this._isAlternateUid = isAlternateUid;
            if (this._isAlternateUid)
                this._alternateUid = username;
            else
                this._username = username;
        }

        /// <summary>
        /// Leaves every field at its default, including a null EstablishedToken, which OnVerifyUser
        /// treats as no token.
        /// </summary>
        public VerifyUserEventArgs()
        { }

        public string UserName
        {
            get { return this._username; }
            set { this._username = value; }
        }

        public bool Verified
        {
            get { return this._verified; }
            set { this._verified = value; }
        }

        public bool Interrogate
        {
            get { return this._interrogate; }
            set { this._interrogate = value; }
        }

        public bool Establish
        {
            get { return this._establish; }
            set { this._establish = value; }
        }

        public string EstablishedToken
        {
            get { return this._establishedToken; }
        }

        public bool IsAlternateUid
        {
            get { return this._isAlternateUid; }
        }

        public string AlternateUid
        {
            get { return this._alternateUid; }
        }

        public byte[] SiteImage
        {
            get { return this._siteImage; }
            set { this._siteImage = value; }
        }

        public string SiteImageName
        {
            get { return this._siteImageName; }
            set { this._siteImageName = value; }
        }

        public string SitePhrase
        {
            get { return this._sitePhrase; }
            set { this._sitePhrase = value; }
        }

        public int LocationId
        {
            get { return this._locationId; }
            set { this._locationId = value; }
        }

        public string LocationName
        {
            get { return this._locationName; }
            set { this._locationName = value; }
        }
    }
}
