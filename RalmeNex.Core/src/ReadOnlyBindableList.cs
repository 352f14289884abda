/*
 * Wraps a list in a BindingList that refuses every change while IsReadonly is true, which it is
 * from construction. Only a derived class can clear that flag, and only then do clear, add-new,
 * insert, set and remove reach the base list; otherwise each throws InvalidOperationException.
 * Both constructors also turn off edit, remove and add-new for bound controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RalmeNex
{
    [Serializable()]
    public abstract class ReadOnlyBindableList<T> : BindingList<T>
    {
        #region Constructors/Destructors
        public ReadOnlyBindableList(IList<T> list)
            : base(list)
        {
            // Same muted set-up of the Allow flags as in the default constructor.
            RaiseListChangedEvents = false;

            AllowEdit = false;
            AllowRemove = false;
            AllowNew    = false;

            RaiseListChangedEvents = true;
        }

        protected ReadOnlyBindableList()
        {
            // Setting the Allow flags raises a ListChanged reset in BindingList, so events are
            // switched off while they are set and switched back on afterwards.
            RaiseListChangedEvents = false;

            AllowEdit = false;
            AllowRemove = false;
            AllowNew    = false;

            RaiseListChangedEvents = true;
        }
        #endregion Constructors/Destructors

        #region Properties
        public bool IsReadonly
        {
            get
            {
                return _isReadonly;
            }

            protected set
            {
                _isReadonly = value;
            }
        }

        /// <summary>
        /// Starts true, so a new list is locked until a derived class sets IsReadonly to false.
        /// </summary>
        private bool _isReadonly = true;
        #endregion Properties

        #region Collection Methods
        protected override void ClearItems()
        {
            if(!_isReadonly)
            {
                // AllowRemove is briefly enabled for the base call, then the earlier setting is
                // restored.
                bool bAllowRemove = this.AllowRemove;
                this.AllowRemove = true;

                base.ClearItems();

                this.AllowRemove = bAllowRemove;
            }
            else
                throw new System.InvalidOperationException(Resources.ERR_INVALIDOP_READONLY);
        }

        /// <summary>
        /// AddNew reaches the list through this method, so it is locked by the same flag.
        /// </summary>
        protected override object AddNewCore()
        {
            if(!_isReadonly)
                return base.AddNewCore();
            else
                throw new System.InvalidOperationException(Resources.ERR_INVALIDOP_READONLY);
        }

        protected override void InsertItem(int index, T item)
        {
            if(!_isReadonly)
                base.InsertItem(index, item);
            else
                throw new System.InvalidOperationException(Resources.ERR_INVALIDOP_READONLY);
        }

        protected override void RemoveItem(int index)
        {
            if(!_isReadonly)
            {
                // BindingList refuses to remove an item while AllowRemove is false, so it is
                // enabled for this call and the caller's setting restored afterwards.
                bool bAllowRemove = this.AllowRemove;
                this.AllowRemove = true;

                base.RemoveItem(index);

                this.AllowRemove = bAllowRemove;
            }
            else
                throw new System.InvalidOperationException(Resources.ERR_INVALIDOP_READONLY);
        }

        protected override void SetItem(int index, T item)
        {
            if(!_isReadonly)
                base.SetItem(index, item);
            else
                throw new System.InvalidOperationException(Resources.ERR_INVALIDOP_READONLY);
        }
        #endregion Collection Methods
    } // class ReadOnlyBindableList
} // namespace RalmeNex
