/*
 * Gives entity objects a common base: they keep their data in two attribute-state collections,
 * track whether they have changed, commit or discard those changes, soft-delete through a
 * timestamp attribute, and validate themselves. Events from both collections come in through
 * private handlers and go out to the On... methods, this object's public events and change
 * notifications. Each change notification first validates the named property unless validation is
 * suppressed, and the validator is created on first use. The object starts new; SetAttributes or
 * SetID mark it stored, and RequiredPersistOperation then combines the new, deleted and dirty
 * state to choose a persistence operation. Subclasses supply the attribute names, key column, key,
 * validation rules, cloning and comparison.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using log4net;
using log4net.Config;
using System.Reflection;
using RalmeNex.Validation;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.Configuration;

namespace RalmeNex
{
    [Serializable()]
    public abstract class WELROZOClassBase : BindableBase, IJSDClass, IValidatable, IJSDState, ICloneable, IXmlSerializable, IComparable
    {
        /// <summary>
        /// Name of the soft-delete timestamp attribute. The constructor adds it to every instance
        /// with UniversalDateTime.Null, meaning not deleted, and Delete, Restore, IsDeleted and
        /// RequiredPersistOperation all read it.
        /// </summary>
        public const string DELETED_ATTRIBUTE_NAME = "Deleted";
        /// <summary>
        /// When true, property changes trigger no validation, and IsValid returns the validator's
        /// current result without running it.
        /// </summary>
        protected bool _suppressValidation = false;
        /// <summary>
        /// Created by the Log property on first use and named after the runtime type's full name.
        /// </summary>
        [NonSerialized()]
        private ILog _log = null;

        [NonSerialized()]
        private Validator _validator = null;
        /// <summary>
        /// The validator is rebuilt lazily by the Validator property. The lock object is recreated
        /// in OnDeserializedHandler, because field initializers do not run during deserialization
        /// and the field would otherwise be null.
        /// </summary>
        [NonSerialized()]
        private object _validatorSyncLock = new object();

        /// <summary>
        /// Stays true until SetAttributes loads stored values or SetID assigns a key. It drives the
        /// Insert case of RequiredPersistOperation and makes OnSetID refuse a second key.
        /// </summary>
        private bool _isNew = true;

        /// <summary>
        /// True only while Commit commits the collections. During that time the IsDirty
        /// notifications from single attributes are held back, and Commit raises one combined
        /// change afterwards.
        /// </summary>
        private bool _committing = false;
        
        /// <summary>
        /// _attributes holds the values that identify the object and are written to XML, and it
        /// alone decides the base IsDirty. _properties holds values set through SetProperty, which
        /// still take part in Commit, Discard and ForceDirty.
        /// </summary>
        protected WELROZOAttributeStates _attributes = new WELROZOAttributeStates();
        protected WELROZOAttributeStates _properties = new WELROZOAttributeStates();

        /// <summary>
        /// Starts with the default mode from configuration. Assigning a different mode calls
        /// OnModeChanged.
        /// </summary>
        private SystemModeConfigurationElement _mode = SystemModeConfigurationSection.GetDefaultSystemConfigurationMode();
        private object _tag = null;

        protected WELROZOClassBase()
        {
            // AttributeNames is read here, before any derived constructor body has run, so an
            // override must not depend on state that the derived constructor sets.
            if (AttributeNames == null || AttributeNames.Length == 0)
            {
                throw new AttributesException(String.Format(Resources.ERR_MISSING_ATTRS, this.GetType().Name));
            }

            // Added before the rules and the handlers are wired, so every instance owns a Deleted
            // slot from the start.
            _attributes.Add(DELETED_ATTRIBUTE_NAME, UniversalDateTime.Null);

            // Called again after deserialization whenever ValidationRulesCache has no rules for
            // this type.
            AddValidationRules();

            // Both collections feed the same handlers. Only _attributes also forwards its
            // PropertyChanged event, and that is how collection-level IsDirty changes reach this
            // object's listeners.
            _attributes.AttributeClean += new AttributeCleanHandler(attributes_AttributeClean);
            _attributes.AttributeDirty += new AttributeDirtyHandler(attributes_AttributeDirty);
            _attributes.AttributeNotChanged += new AttributeNotChangedHandler(attributes_AttributeNotChanged);
            _attributes.AttributeCommitted += new AttributeCommittedHandler(attributes_AttributeCommitted);
            _attributes.PropertyChanged += new PropertyChangedEventHandler(attributes_PropertyChanged);

            _properties.AttributeClean += new AttributeCleanHandler(attributes_AttributeClean);
            _properties.AttributeDirty += new AttributeDirtyHandler(attributes_AttributeDirty);
            _properties.AttributeNotChanged += new AttributeNotChangedHandler(attributes_AttributeNotChanged);
            _properties.AttributeCommitted += new AttributeCommittedHandler(attributes_AttributeCommitted);

            _isNew = true;
        }

        /// <summary>
        /// Adds the validation rules for this type.
        /// </summary>
        protected abstract void AddValidationRules();

        /// <summary>
        /// Commits all changes made to the attributes since the previous Commit.  If none of the attributes
        /// have been changed, this method does nothing.
        /// </summary>
        public void Commit()
        {
            string name = this.GetType().Name;
            // Captured before anything runs, so OnAfterCommit and the IsDirty notification can
            // compare the state before and after committing.
            bool wasDirty = IsDirty;

            using (TimingScope.Create(string.Format("{0}.Commit(IsDirty={1}, IsNew={2})", name, wasDirty, _isNew)))
            {
                // A clean object skips OnBeforeCommit and the collection commits, but still gets
                // OnAfterCommit(false), which only logs that UpdateCommitted is suppressed.
                if (wasDirty)
                {
                    using (TimingScope.Create(string.Format("{0}.OnBeforeCommit()", name)))
                    {
                        OnBeforeCommit();
                    }

                    try
                    {
                        // The flag is reset in finally, so an exception from a collection's Commit
                        // doesn't leave IsDirty notifications suppressed.
                        _committing = true;

                        _attributes.Commit();
                        _properties.Commit();
                    }
                    finally
                    {
                        _committing = false;
                    }

                    // One IsDirty notification replaces those held back during the commit, and it
                    // is raised only on a real change, for example true before and false after.
                    if (wasDirty != IsDirty)
                        OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", wasDirty, IsDirty, true));
                }

                using (TimingScope.Create(string.Format("{0}.OnAfterCommit()", name)))
                {
                    OnAfterCommit(wasDirty);
                }
            }
        }

        /// <summary>
        /// Discards all changes made to the attributes since the previous Commit.  If none of the attributes
        /// have been changed, this method does nothing.
        /// </summary>
        public void Discard()
        {
            // Unlike Commit, Discard runs both hooks even when nothing is dirty.
            OnBeforeDiscard();

            bool wasDirty = IsDirty;
            _attributes.Discard();
            _properties.Discard();

            // The same comparison decides whether the IsDirty notification fires and fills the
            // flag passed in its event args.
            bool raiseEvent = wasDirty != IsDirty;
            if (raiseEvent)
            {
                OnPropertyChanged( new AttributeStateChangeEventArgs("IsDirty",wasDirty,IsDirty,raiseEvent) );
            }

            OnAfterDiscard();
        }

        /// <summary>
        /// Sets the IsDirty flag on all attribute states in this instance.
        /// </summary>
        public void ForceDirty()
        {
            // set _isDirty
            _attributes.ForceDirty();
            // Forcing _attributes makes the next Commit take its dirty path even if no value
            // changed, since the base IsDirty reads only that collection.
            _properties.ForceDirty();
        }

        public void Release()
        {
            OnRelease();
        }

        /// <summary>
        /// Determines whether the specified identifier is a match for this instance.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public virtual bool IsIdMatch(Object id)
        {
            // With no key column, or no value stored in it, nothing matches. Otherwise the stored
            // value's Equals decides, so the types must agree: a stored int 5 does not equal a
            // boxed long 5.
            if ( ! ( String.IsNullOrWhiteSpace( KeyColumn ) ) )
            {
                Object keyObject = _attributes[KeyColumn].Value;

                if ( keyObject != null )
                {
                    return keyObject.Equals(id);
                }
            }

            return false;
        }

        #region IJSDState Members

        /// <summary>
        /// Determines if any of the attributes have been modified.
        /// </summary>
        /// <returns>True if any of the attributes have been modified.</returns>
        public virtual bool IsDirty
        {
            get
            {
                // Only _attributes counts, so changes held only in _properties leave this false.
                return _attributes.IsDirty;
            }
        }

        #endregion

        #region Attribute State Changed Events

        /// <summary>
        /// The events are not serialized, so subscribers are not carried along with a serialized
        /// copy.
        /// </summary>
        [field: NonSerialized]
        public event AttributeDirtyHandler AttributeDirty;
        [field: NonSerialized]
        public event AttributeCleanHandler AttributeClean;
        [field: NonSerialized]
        public event AttributeNotChangedHandler AttributeNotChanged;

        [field: NonSerialized]
        public event AttributeCommittedHandler AttributeCommitted;

        #endregion

        #region Methods for Attribute State Changed Event Invocation

        protected virtual void OnBeforeCommit()
        {
        }

        protected virtual void OnAfterCommit(bool wasDirty)
        {
            // Copied to a local once, so the loop below works on a fixed list of subscribers.
            UpdateCommittedHandler handler = UpdateCommitted;
            if (wasDirty)
            {
                if (handler != null)
                {
                    UpdateCommittedHandler singleHandler = null;
                    
                    //Since used in a nested foreach loop it looks like we need to get the delegate from GetInvocationList and cast it to the 
                    // proper type, otherwise we get the exception: Object type cannot be converted to target type (TargetException)
                    //
                    foreach (Delegate callbackHandler in handler.GetInvocationList())
                    {
                        // Each subscriber runs inside its own try block, so a throwing handler is
                        // logged and the remaining ones still run.
                        try
                        {
                            if (Log.IsDebugEnabled) Log.DebugFormat("Calling UpdateCommitted Handlers for key: [{0}]", Key);

                            // If an exception is thrown in one of our clients' code, don't halt the validation service..
                            singleHandler = (UpdateCommittedHandler)callbackHandler;
                            singleHandler(this, new UpdateCommittedEventArgs());

                        }
                        catch (Exception ex)
                        {
                            // singleHandler still refers to the handler that threw, because it was
                            // assigned before the call.
                            if (Log.IsErrorEnabled) Log.Error(string.Format("UpdateCommittedHandler could not raise event to listener: {0}", singleHandler), ex);
                        }
                    }
                }
                else
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("No UpdateCommitted Handlers wired up for key: [{0}]", Key);
                }
            }
            else
            {
                if (Log.IsDebugEnabled) Log.DebugFormat("Suppressing UpdateCommitted event for key: [{0}]; object was not dirty.", Key);
            }
        }

        protected virtual void OnBeforeDiscard()
        {

        }

        protected virtual void OnRelease()
        {

        }

        protected virtual void OnAfterDiscard()
        {

        }

        /// <summary>
        /// Subscribers are called only with non-null args, but OnPropertyChanged always runs, so a
        /// dirty attribute also triggers validation of that property unless validation is
        /// suppressed.
        /// </summary>
        protected virtual void OnAttributeDirty(AttributeStateChangeEventArgs e)
        {
            if (AttributeDirty != null)
            {
                if (e != null)
                {
                    AttributeDirty(this, e);
                }
            }
            OnPropertyChanged(e);
        }

        protected virtual void OnAttributeClean(AttributeStateChangeEventArgs e)
        {
            if (AttributeClean != null)
            {
                if (e != null)
                {
                    AttributeClean(this, e);
                }
            }
            OnPropertyChanged(e);
        }

        /// <summary>
        /// Unlike the dirty and clean cases, an unchanged value raises no change notification and
        /// so triggers no validation.
        /// </summary>
        protected virtual void OnAttributeNotChanged(AttributeStateChangeEventArgs e)
        {
            if (AttributeNotChanged != null)
            {
                if (e != null)
                {
                    AttributeNotChanged(this, e);
                }
            }
        }

        protected virtual void OnAttributeCommitted(AttributeCommittedEventArgs e)
        {
            if (AttributeCommitted != null)
            {
                if (e != null)
                {
                    // The timing label includes the attribute name and the number of subscribers.
                    using (TimingScope.Create(string.Format("WELROZOClassBase.OnAttributeCommitted({0}) to [{1}] listeners.", e.PropertyName, AttributeCommitted.GetInvocationList().Length)))
                    {
                        AttributeCommitted(this, e);
                    }
                }
            }

            // Outside Commit, one attribute committed on its own, as OnSetID does, can leave the
            // object clean. This raises IsDirty as going from true to false without checking the
            // earlier state.
            if (!_committing && !IsDirty)
            {
                // We raised an individual attribute's Commit event.  Since we may not be IsDirty anymore, we need to
                // raise the OnPropertyChanged event for IsDirty too...
                using (TimingScope.Create(string.Format("WELROZOClassBase.OnAttributeCommitted.OnProertyChanged({0}) IsDirty to false.", e.PropertyName)))
                {
                    OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", true, false, true));
                }
            }
        }

    #endregion

        /// <summary>
        /// Unknown names count as not dirty instead of throwing, and only _attributes is searched.
        /// </summary>
        public bool IsAttributeDirty(string attributeName)
        {
            if (_attributes.ContainsKey(attributeName))
            {
                return _attributes[attributeName].IsDirty;
            }
            return false;
        }

        /// <summary>
        /// Get the friendly name of this object for display in gui/end user context
        /// </summary>
        public virtual string FriendlyName
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Replaces the whole attribute collection with loaded values and marks the object as
        /// stored. OnValidateAttributes runs first, so a collection with the wrong count or missing
        /// names throws before anything changes.
        /// </summary>
        public void SetAttributes(WELROZOAttributeStates attributes)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }

            // Validate the `attributes` parameter...
            OnValidateAttributes(attributes);

            // The handlers move from the old collection to the new one, so the old collection no
            // longer raises events into this object. Removal works because delegates to the same
            // instance method compare equal.
            if (_attributes != null)
            {
                _attributes.AttributeClean -= new AttributeCleanHandler(attributes_AttributeClean);
                _attributes.AttributeDirty -= new AttributeDirtyHandler(attributes_AttributeDirty);
                _attributes.AttributeNotChanged -= new AttributeNotChangedHandler(attributes_AttributeNotChanged);
                _attributes.AttributeCommitted -= new AttributeCommittedHandler(attributes_AttributeCommitted);
                _attributes.PropertyChanged -= new PropertyChangedEventHandler(attributes_PropertyChanged);
            }
            _attributes = attributes;
            _attributes.AttributeClean += new AttributeCleanHandler(attributes_AttributeClean);
            _attributes.AttributeDirty += new AttributeDirtyHandler(attributes_AttributeDirty);
            _attributes.AttributeNotChanged += new AttributeNotChangedHandler(attributes_AttributeNotChanged);
            _attributes.AttributeCommitted += new AttributeCommittedHandler(attributes_AttributeCommitted);
            _attributes.PropertyChanged += new PropertyChangedEventHandler(attributes_PropertyChanged);

            // From here RequiredPersistOperation treats the object as stored and returns Update,
            // Delete, Restore or None instead of Insert.
            _isNew = false;
            OnSetAttributesComplete();
        }

        public void SetProperty(string name, object val)
        {
            // Names not already in _properties are ignored without error, so SetProperty can
            // change existing properties but never add new ones.
            if (_properties.ContainsKey(name))
            {
                _properties[name].Value = val;
            }
        }

        /// <summary>
        /// Get the attribute values of this object.
        /// </summary>
        /// <returns>The attributes of this object.</returns>
        public WELROZOAttributeStates GetAttributes()
        {
            // Returns the collection this object listens to, so changes made through it raise this
            // object's events.
            return _attributes;
        }

        public WELROZOAttributeStates GetProperties()
        {
            return _properties;
        }

        /// <summary>
        /// Sets the ID
        /// </summary>
        public void SetID(Object id)
        {
            OnSetID(id);
        }

        #region IJSDClass Members

        /// <summary>
        /// Get an array of attributes that uniquely identify this type of object.
        /// </summary>
        /// <returns>An array of attributes.</returns>
        public abstract String[] AttributeNames { get; }

        public virtual bool IsNew
        {
            get { return _isNew; }
        }

        public virtual bool IsDeleted
        {
            get 
            {
                // The check throws an AttributesException when the current collection has no
                // Deleted slot. Any timestamp other than null means deleted.
                if (!_attributes.ContainsKey(DELETED_ATTRIBUTE_NAME))
                        throw new AttributesException(
                            String.Format(Resources.ERR_DELETE_ATTR_MISSING, 
                                            this.GetType().FullName, 
                                            DELETED_ATTRIBUTE_NAME));

                return ((UniversalDateTime)_attributes[DELETED_ATTRIBUTE_NAME].Value).IsNull == false;
            }
        }

        /// <summary>
        /// Hidden from JavaScript serialization. The setter is protected, so outside code changes
        /// deletion only through Delete and Restore.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public virtual UniversalDateTime Deleted
        {
            get
            {
                if (!_attributes.ContainsKey(DELETED_ATTRIBUTE_NAME))
                    throw new AttributesException(String.Format(Resources.ERR_DELETE_ATTR_MISSING, this.GetType().FullName, DELETED_ATTRIBUTE_NAME));
                return (UniversalDateTime)_attributes[DELETED_ATTRIBUTE_NAME].Value;
            }
            protected set
            {
                _attributes[DELETED_ATTRIBUTE_NAME].Value = value;
            }
        }

        public virtual void Delete()
        {
            if (!_attributes.ContainsKey(DELETED_ATTRIBUTE_NAME))
                throw new AttributesException(String.Format(Resources.ERR_DELETE_ATTR_MISSING, this.GetType().FullName, DELETED_ATTRIBUTE_NAME));
            UniversalDateTime deleted = (UniversalDateTime)_attributes[DELETED_ATTRIBUTE_NAME].Value;

            // A second Delete throws instead of moving the existing timestamp.
            if (deleted != UniversalDateTime.Null)
                throw new InvalidOperationException(Resources.ERR_INSTANCE_ALREADY_DELETED);

            _attributes[DELETED_ATTRIBUTE_NAME].Value = UniversalDateTime.Now;
        }

        public virtual void Restore()
        {
            if (!_attributes.ContainsKey(DELETED_ATTRIBUTE_NAME))
                throw new AttributesException(String.Format(Resources.ERR_DELETE_ATTR_MISSING, this.GetType().FullName, DELETED_ATTRIBUTE_NAME));
            UniversalDateTime deleted = (UniversalDateTime)_attributes[DELETED_ATTRIBUTE_NAME].Value;

            // Restoring an object that is not deleted writes nothing, so no dirty event follows.
            if (deleted != UniversalDateTime.Null)
                _attributes[DELETED_ATTRIBUTE_NAME].Value = UniversalDateTime.Null;
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        public SystemModeConfigurationElement Mode
        {
            get { return _mode; }
            set
            {
                // Assigning the current mode again does not call OnModeChanged.
                if (_mode != value)
                {
                    var oldMode = _mode;
                    _mode = value;
                    OnModeChanged(oldMode, _mode);
                }
            }
        }

        protected virtual void OnModeChanged(SystemModeConfigurationElement oldMode, SystemModeConfigurationElement newMode)
        {
        }

        /// <summary>
        /// Get the name of the key attribute.
        /// </summary>
        public abstract String KeyColumn { get; }

        /// <summary>
        /// Get what uniquely identifies this object.
        /// </summary>
        public abstract String Key { get; }

        protected virtual void OnSetID(Object id)
        {
            // A key may be assigned only once, while the object is new; after SetAttributes or an
            // earlier SetID this throws.
            if (!_isNew)
                    throw new InvalidOperationException(GlobalResources.CommonErrors.ERR_ID_IMMUTABLE);

            // Key is read before the change so the ID notification can carry old and new values,
            // for example "-1" and then "42" when Key is an integer ID as text.
            String oldKey = this.Key;
            // A blank or whitespace key column stores nothing, but the object still leaves the new
            // state below.
            if (!String.IsNullOrEmpty(KeyColumn) && !String.IsNullOrEmpty(KeyColumn.Trim()))
            {
                _attributes[KeyColumn].Value = id;
                // Committed immediately so that the assigned id does not make the object dirty.
                // OnAttributeCommitted then reports IsDirty as false if nothing else is dirty.
                _attributes[KeyColumn].Commit();
            }

            _isNew = false;

            OnPropertyChanged(new AttributeStateChangeEventArgs("IsNew", true, false, false));
            OnPropertyChanged(new AttributeStateChangeEventArgs("ID", oldKey, this.Key, false));
        }

        protected virtual void OnValidateAttributes(WELROZOAttributeStates attributes)
        {
            string[] attributeNames = AttributeNames;

            WELROZOAttributeState state = null;
            StringBuilder sb = new StringBuilder();
            if (attributeNames == null || attributeNames.Length == 0)
            {
                throw new AttributesException(String.Format(Resources.ERR_MISSING_ATTRS, this.GetType().Name));
            }

            // The incoming collection must hold exactly as many entries as AttributeNames, and one
            // entry for each name.
            if (attributeNames.Length != attributes.Count)
            {
                throw new AttributesException(
                    String.Format(Resources.ERR_ATTRS_COUNT_MISMATCH, attributes.Count.ToString(), this.GetType().Name, attributeNames.Length.ToString())
                    );
            }

            foreach (string name in attributeNames)
            {
                // A lookup that throws counts the same as one that returns null: the name is
                // recorded as missing.
                try
                {
                    state = attributes[name];
                    if (state == null)
                    {
                        // Missing names are joined with commas, for example "Name,Code", so a
                        // single exception reports all of them.
                        sb.Append(String.Format("{0}{1}", sb.Length > 0 ? "," : "", name));
                    }
                }
                catch (Exception)
                {
                    sb.Append(String.Format("{0}{1}", sb.Length > 0 ? "," : "", name));
                }
            }

            if ( sb.Length > 0 )
            { 
                throw new AttributesException(
                    String.Format(Resources.ERR_ATTRS_MISSING, this.GetType().Name, sb.ToString())
                    );
            }
        }

        protected virtual void OnSetAttributesComplete()
        {
        }

        protected ILog Log
        {
            get {
                if ( _log == null )
                {
                    _log = LogManager.GetLogger(this.GetType().FullName);
                }
                return _log;
            }
        }

        #endregion

    #region Event Handler Methods - IXmlSerializable.ReadXml and IXmlSerializable.WriteXml

        protected virtual void OnReadXml(XmlReader reader)
        {
            // Moves the reader to the first Attributes descendant when it is not already on that
            // element, then lets the collection read from there.
            if ( reader.Name != "Attributes" )
            {
                reader.ReadToDescendant("Attributes");
            }

            _attributes.ReadXml(reader);
        }

        protected virtual void OnWriteXml(XmlWriter writer)
        {
            // Only _attributes is written to XML; _properties is not written.
            _attributes.WriteXml(writer);
        }

    #endregion

        /// <summary>
        /// Override this if there are things that need to happen when validation is suppressed or enabled via the SuppressValidation property.
        /// </summary>
        protected virtual void OnSuppressValidationChanged( )
        {
            // The debug message reads Validator, which creates the validator if it does not exist
            // yet.
            if (Log.IsDebugEnabled)
                Log.DebugFormat("{4} validation for {0} - {1}: IsValidated = {2}, IsValid = {3}", GetType().FullName, ToString(), Validator.IsValidated, IsValid, SuppressValidation ? "Suppressing" : "Restoring");
            // Turning suppression off discards the old result and revalidates the whole object at
            // once. Turning it on does nothing more.
            if (!SuppressValidation)
            {
                Validator.Invalidate();
                Validator.Validate();
            }
        }

        #region IValidatable Members

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public virtual bool IsValid
        {
            get
            {
                // Validates lazily on first read. While suppression is on, an object that was
                // never validated reports whatever result the validator holds.
                if (!Validator.IsValidated && !_suppressValidation)
                    _validator.Validate();
                return _validator.IsValid;

            }
        }

        public virtual string InvalidReasonsSummary
        {
            get
            {
                // The suffix marks results that may be out of date because validation is
                // suppressed.
                return String.Format("{0}{1}", Validator.InvalidReasonsSummary, _suppressValidation ? "(validation suppressed)" : string.Empty);
            }
        }

        public virtual string InvalidReasonsDetail
        {
            get
            {
                return String.Format("{0}{1}", Validator.InvalidReasonsSummary, _suppressValidation ? "(validation suppressed)": string.Empty);
            }
        }

        public virtual bool IsValidated
        {
            get { return Validator.IsValidated; }
        }

        public virtual ReadOnlyValidationRules BrokenRules
        {
            get
            {
                return Validator.BrokenRules;
            }
        }

        public bool SuppressValidation
        {
            get
            {
                return _suppressValidation;
            }
            set
            {
                // Every assignment runs the change hook, even when the value is unchanged, so
                // setting false again revalidates.
                _suppressValidation = value;
                Log.DebugFormat(GlobalResources.Logging.LOG_SUPPRESS_VALIDATION,
                                _suppressValidation.ToString(), this.GetType().FullName);
                OnSuppressValidationChanged();
            }
        }

        #endregion

        public PersistOperation RequiredPersistOperation
        {
            get
            {
                // New and not deleted gives Insert, and new and deleted gives None. Stored and
                // clean gives None, stored, dirty and deleted gives Delete, and stored and dirty
                // but not deleted gives Restore or Update.
                PersistOperation op = PersistOperation.None;
                
                if ( _isNew )
                {
                    if ( ! IsDeleted )
                        op = PersistOperation.Insert;
                }
                else if ( this.IsDirty )
                {
                    if ( IsDeleted )
                    {
                        op = PersistOperation.Delete;
                    }
                    else
                    {
                        // See if the deleted attribute state is dirty...
                        if (_attributes.IsDirty)
                        {

                            // On an object that is not deleted, a dirty Deleted slot means its
                            // timestamp went back to null since the last commit, for example after
                            // Restore. That case gives Restore instead of Update.
                            WELROZOAttributeState s = _attributes[DELETED_ATTRIBUTE_NAME];
                            if (s.IsDirty)
                            {
                                // The object was previously deleted, but is alive now, so
                                // we need to restore it...
                                op = PersistOperation.Restore;
                            }
                            else
                            {
                                op = PersistOperation.Update;
                            }
                        }
                    }
                }

                return op;
            }
        }

        protected Validator Validator
        {
            get
            {
                // Double-checked locking: concurrent first reads build one validator and wire its
                // events only once.
                if ( _validator == null )
                {
                    lock (_validatorSyncLock)
                    {
                        if ( _validator == null )
                        {
                            _validator = new Validator(this);
                            _validator.ValidationComplete += new ValidationCompleteHandler(_validator_ValidationComplete);
                            _validator.PropertyValidationComplete += new PropertyValidationCompleteHandler(_validator_PropertyValidationComplete);
                        }
                    }
                }

                return _validator;
            }
        }

        /// <summary>
        /// Both validator events are relayed to the overridable hooks below.
        /// </summary>
        void _validator_PropertyValidationComplete(object target, PropertyValidationEventArgs args)
        {
            OnPropertyValidationComplete(args);
        }

        void _validator_ValidationComplete(object target, EventArgs args)
        {
            OnValidationComplete(args);
        }

    #region Event Handler Methods - IValidatable

        /// <summary>
        /// A handler to call when the validation of this class is complete.
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnValidationComplete(EventArgs args)
        {
        }

        /// <summary>
        /// A handler to call when the validation of a property of this class is complete.
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnPropertyValidationComplete(PropertyValidationEventArgs args)
        {
        }

    #endregion

        [OnDeserialized()]
        private void OnDeserializedHandler(StreamingContext context)
        {
            // Runs after binary deserialization: the lock is recreated first, then the subclass
            // hook runs, then the rules are added again if the cache has none for this type.
            _validatorSyncLock = new object();

            OnDeserialized(context);

            // If the ValidationRulesCache doesn't contain this type, then we probably need to re-add it.
            // This usually happens when transferring an item between app domains...
            if (!ValidationRulesCache.HasRulesForType(GetType()))
            {
                lock (GetType())
                {
                    // Checked again inside the lock, so concurrent deserializations of the same
                    // type add the rules only once.
                    if (!ValidationRulesCache.HasRulesForType(GetType()))
                    {
                        AddValidationRules();
                    }
                }
            }
        }

        protected virtual void OnDeserialized(StreamingContext context)
        {

        }

    #region BindableBase Members

        protected override void OnPropertyChanged(AttributeStateChangeEventArgs e)
        {
            // Every change notification passing through here first validates that one property,
            // unless suppression is set on the object or on the args, so listeners see current
            // validity.
            if ( ! SuppressValidation && ! e.SuppressValidation ) Validator.Validate(e.PropertyName);
            base.OnPropertyChanged(e);
        }

    #endregion

    #region Attribute State Event Handlers...

        void attributes_AttributeDirty(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeDirty(e);
        }

        void attributes_AttributeClean(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeClean(e);
        }

        void attributes_AttributeNotChanged(object sender, AttributeStateChangeEventArgs e)
        {
            OnAttributeNotChanged(e);
        }

        void attributes_AttributeCommitted(object sender, AttributeCommittedEventArgs e)
        {
            OnAttributeCommitted(e);
        }

        void attributes_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsDirty changes from _attributes are forwarded, and the old value is taken as
            // the opposite of the current one. During Commit they are dropped, because Commit
            // raises its own.
            switch (e.PropertyName)
            {
                case "IsDirty":
                    if (!_committing)
                    {
                        OnPropertyChanged(new AttributeStateChangeEventArgs("IsDirty", !_attributes.IsDirty, _attributes.IsDirty, false, true, true));
                    }
                    break;
            }
        }
  #endregion

    #region ICloneable Members

        public WELROZOClassBase Clone()
        {
            // Both the parameterless Clone and ICloneable.Clone ask for a pristine copy.
            return OnClone(true);
        }

    #endregion

        object ICloneable.Clone()
        {
            return Clone();
        }

        public WELROZOClassBase Clone(bool pristine)
        {
            return OnClone(pristine);
        }

    #region Event Handler Methods - ICloneable

        protected abstract WELROZOClassBase OnClone(bool pristineCopy);

    #endregion

    #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            OnReadXml(reader);
        }

        public void WriteXml(XmlWriter writer)
        {
            OnWriteXml(writer);
        }

    #endregion

    #region IComparable Members

        public int CompareTo(object obj)
        {
            return OnCompareTo(obj);
        }

        protected abstract int OnCompareTo(object obj);

    #endregion

        public static bool operator == (WELROZOClassBase lhs, WELROZOClassBase rhs)
        {
            // The casts to object avoid calling this operator recursively, and two nulls compare
            // equal. A non-null left side uses the virtual Equals, which subclasses may override
            // to compare keys.
            if ( (object)lhs == null)
            {
                if ( (object)rhs == null ) return true;
                else return false;
            }
            else
            {
                return lhs.Equals(rhs);
            }
        }

        public static bool operator != (WELROZOClassBase lhs, WELROZOClassBase rhs)
        {
            return !(lhs == rhs);
        }

    #region UpdateCommitted event

        [field: NonSerialized]
        public event UpdateCommittedHandler UpdateCommitted;

        public void CopyUpdateItemCommittedHandlers(WELROZOClassBase copyTo)
        {
            // Adds this object's whole invocation list to the target, for example a copy, so the
            // same subscribers also hear the target's commits. Copying onto itself is skipped,
            // which avoids doubling the subscriptions; each call subscribes the list again.
            if ( (object)UpdateCommitted != null && !ReferenceEquals(this, copyTo) )
            {
                    copyTo.UpdateCommitted += UpdateCommitted;
            }
        }
    #endregion
    }
}
