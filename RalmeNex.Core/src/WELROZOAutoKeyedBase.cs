using System;

namespace RalmeNex
{
    [Serializable()]
    public abstract class WELROZOAutoKeyedBase : WELROZOClassBase
    {
        protected WELROZOAutoKeyedBase()
        {
            // KeyColumn is abstract and is read here during construction. The key attribute always
            // exists and starts at DEFAULT_ID.
            init();
        }

        /// <summary>
        /// this() runs first, so the key attribute exists before the Mode assignment calls
        /// OnModeChanged.
        /// </summary>
        protected WELROZOAutoKeyedBase(Configuration.SystemModeConfigurationElement mode) : this()
        {
            Mode = mode;
        }

        /// <summary>
        /// This marks an object with no ID assigned yet.
        /// </summary>
        public const int DEFAULT_ID = -1;

        public int ID
        {
            get { 
                if ( _attributes[KeyColumn].Value == null )
                    _attributes[KeyColumn].Value = DEFAULT_ID;          // Set the value directly so we don't trigger the OnPropertyChanged event (this will ID data-bound objects to a -1 first)
                return Convert.ToInt32(_attributes[KeyColumn].Value);
            }
        }

        public override string Key
        {
            get { return ID.ToString(); }
        }

        private void init()
        {
            _attributes.Add(KeyColumn, DEFAULT_ID);
        }

    #region Overrides

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

       public override bool Equals( object obj )
        {
            if (obj == null) return false;

            if ( this.GetType() == obj.GetType() )
            {
                WELROZOAutoKeyedBase autoKeyedBase = obj as WELROZOAutoKeyedBase;

                // IDs can (and will likely) overlap across different objects -- so we add a check
                // to compare object identity if both of the objects are new...
                if (this.ID == WELROZOAutoKeyedBase.DEFAULT_ID && autoKeyedBase.ID == WELROZOAutoKeyedBase.DEFAULT_ID)
                {
                    return object.ReferenceEquals(this, autoKeyedBase);
                }
                else
                {
                    return this.ID.Equals(autoKeyedBase.ID);
                }
            }
            else
            {
                return false;
            }
        }

    #endregion

        protected override int OnCompareTo(object obj)
        {
            if (!(obj is WELROZOAutoKeyedBase)) throw new ArgumentException(string.Format(GlobalResources.CommonErrors.ERR_INCOMPARABLETYPE, obj.GetType(), GetType()));
            var otherObject = obj as WELROZOAutoKeyedBase;
            return ID.CompareTo(otherObject.ID);
        }
    #region IJSDClass Members
        /// <summary>
        /// Determines whether the specified identifier is a match for this instance.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public override bool IsIdMatch(object id)
        {
            // Only boxed int, short and long are considered. A long outside the int range makes
            // Convert.ToInt32 throw OverflowException. Other types never match.
            if (id is int || id is short || id is long)
            {
                return isIdMatch(Convert.ToInt32(id));
            }
            return false;
        }

        private bool isIdMatch(int id)
        {
            // A new object matches any non-positive id, such as 0 or -1, as well as its own ID.
            bool isMatch = (IsNew && id <= 0);
            isMatch |= (ID == id);

            return isMatch;
        }

    #endregion

    }
}
