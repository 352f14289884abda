using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text;
using System.ComponentModel;

using RalmeNex.Diagnostics.Timing;
using log4net;

namespace RalmeNex.Validation
{
	/// <summary>
	/// Validates objects against the validation rules registered for their type.
	/// </summary>
	[Serializable()]
	public class Validator
	{
		/// <summary>
		/// Logging object instance.
		/// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(Validator));

		#region Members

		/// <summary>
		/// The target object who's type we are going to perform the validation on.
		/// </summary>
		private object _target = null;

		/// <summary>
		/// The collection of <see cref="ValidationRules"/> indexed by property name 
		/// that are applicable to this object/entity.
		/// </summary>
		private Dictionary<string, ValidationRules> _rulesByProperty = null;

		/// <summary>
		/// This collection contains all of those rules that are broken (IE they failed
		/// their application of the rule and now need to be fixed).
		/// </summary>
		private ReadOnlyValidationRules _brokenRules = null;

		#endregion

		/// <summary>
		/// Object to track those properties which have been propertly validated.
		/// </summary>
		private ValidatedProperties _validatedProperties = null;

		#region Events

		/// <summary>
		/// Event raised when all of the validation rules are complete, and it returns
		/// true for IsValid.
		/// </summary>
		public event ValidationCompleteHandler ValidationComplete;

		public event PropertyValidationCompleteHandler PropertyValidationComplete;

		#endregion

		/// <summary>
		/// Lock our syncrhonization objects.
		/// </summary>
		private object _syncLock = new object();
		#region Construction and cleanup

		/// <summary>
		/// Creates a validator for the specified target object.
		/// </summary>
		/// <param name="target"></param>
		public Validator(object target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			_target = target;

			// initialize this type - in case it hasn't been done yet

			// we want the class type of our target object, not the Validator class type
			_rulesByProperty = ValidationRulesCache.InitializeCache(_target.GetType());
            if (_log.IsDebugEnabled)
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("{2}Got [{1}] rules for type: [{0}]{2}",
                    _target.GetType().Name, _rulesByProperty.Count, System.Environment.NewLine);

                foreach (string propertyName in _rulesByProperty.Keys)
                {
                    // Numbering restarts at 1 for each property.
                    int ruleCount = 1;
                    message.AppendFormat("  Rules for: {0}{1}", propertyName, System.Environment.NewLine);
                    foreach (ValidationRule rule in _rulesByProperty[propertyName])
                    {
                        message.AppendFormat("    {0}: {1}{2}", ruleCount++, rule.Name, System.Environment.NewLine);
                    }
                }

                _log.Debug(message.ToString());
            }

			// Every property that has rules starts unvalidated, so MissedCount starts at the
			// number of such properties.
			_validatedProperties = new ValidatedProperties(_rulesByProperty.Keys);

			// subscribe to the delegates to track property changes
			if (target is IJSDState)
			{
				((IJSDState)target).AttributeDirty += new AttributeDirtyHandler(attributeChanged);
				((IJSDState)target).AttributeClean += new AttributeCleanHandler(attributeChanged);
			}
			else if (target is INotifyPropertyChanged)
			{
				((INotifyPropertyChanged)target).PropertyChanged += new PropertyChangedEventHandler(propertyChanged);
			}

		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns the type that the validator is validating against.
		/// </summary>
		public Type TargetType
		{
			get
			{
				return _target.GetType();
			}
		}

		/// <summary>
		/// Returns the total number of the rules being applied by this validator
		/// instance.
		/// </summary>
		public int TotalRuleCount
		{
			get
			{
				int count = 0;

				foreach (ValidationRules rules in _rulesByProperty.Values)
				{
					count += rules.Count;
				}

				return count;
			}
		}

		/// <summary>
		/// Returns a <see cref="ValidationRule"/> collection containing the
		/// broken rules, if there were any.
		/// </summary>
		public ReadOnlyValidationRules BrokenRules
		{
			get
			{
				if (_brokenRules == null)
					_brokenRules = new ReadOnlyValidationRules();

				return _brokenRules;
			}
		}

		/// <summary>
		/// Return whether this instance is valid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				// An object with unvalidated properties is never valid, even when no rule is
				// broken.
				return ( (IsValidated) && (BrokenRules.Count == 0) );
			}
		}

		/// <summary>
		/// Returns whether this object has been fully validated, whether it is valid
		/// or not.
		/// </summary>
		public bool IsValidated
		{
			get
			{
				return _validatedProperties.AllValidated;
			}
		}

		/// <summary>
		/// Clears the validation rules from the cache.
		/// </summary>
		public void Clear()
		{
			// Affects every Validator of this type. This instance's own dictionary reference is
			// not refreshed.
			ValidationRulesCache.ClearCache(this.TargetType);
		}


		public void Validate(string propertyName)
		{
			lock (_syncLock)
			{
                using (TimingScope.Create(String.Format("{0}.Validate({1})", _target.GetType().Name, propertyName)))
				{
                    ValidationRules rules = ValidationRulesCache.GetRulesForProperty(this.TargetType, propertyName);

					// check if we have validation rules for the specified property
					// and if the property has already been validated
                    if (rules != null
                        && !_validatedProperties[propertyName])
					{
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat(Resources.LOG_VALIDATION_NUMRULES, rules.Count, TargetType, propertyName);
                        }

						// run all the rules for this property
						checkRules(rules);

						// now run all of the properties on which the specified property
						// relies
						string[] dependencies = rules.GetDependentProperties();
						foreach (string dependentProperty in dependencies)
						{
							rules = ValidationRulesCache.GetRulesForProperty(this.TargetType, dependentProperty);
							checkRules(rules);
							// Dependent properties are marked validated, but their own
							// dependencies are not followed, so chains go only one level deep.
							_validatedProperties[dependentProperty] = true;
						}

						_validatedProperties[propertyName] = true;
						// Only the property event is raised here; ValidationComplete fires only
						// from Validate().
						OnPropertyValidationComplete(this, new PropertyValidationEventArgs(propertyName));
					}
					else
					{
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat(Resources.LOG_VALIDATION_NUMRULES, 0, TargetType, propertyName);
                        }

						if (rules != null)
						{
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat(Resources.LOG_VALIDATION_PROPERTYALREADYVALIDATED, propertyName); 
                            }
						}
					}
				} // using
			}
		}


		/// <summary>
		/// Performs the validation.
		/// </summary>
		public void Validate()
		{
			lock (_syncLock)
			{
				using (TimingScope.Create(string.Format("{0}.Validate", _target.GetType().Name)))
				{
					bool rulesChecked = false;
					// Walks only the properties known to this validator's cached dictionary;
					// dependencies are not used, since every property gets checked anyway.
					foreach (string propertyName in _rulesByProperty.Keys)
					{
						if (!_validatedProperties[propertyName])
						{
							checkRules(_rulesByProperty[propertyName]);
							_validatedProperties[propertyName] = true;

							rulesChecked = true;
						}
						else
						{
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat(Resources.LOG_VALIDATION_PROPERTYALREADYVALIDATED, propertyName);
                            }
						}
					}

					// if rules were checked, fire the complete event
					if (rulesChecked)
					{
						// Fires even if rules failed; listeners should check IsValid.
						OnValidationComplete(this, EventArgs.Empty);
					}
				} // using
			}
		}

		/// <summary>
		/// Resets the validation state for the specified property.
		/// </summary>
		/// <param name="propertyName"></param>
		public void Invalidate(string propertyName)
		{
			lock (_syncLock)
			{
				_invalidate(propertyName);
			}
		}

		/// <summary>
		/// Resets the validation state for all properties.
		/// </summary>
		public void Invalidate()
		{
			lock (_syncLock)
			{
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Invalidating all properities for {0} - {1}", _target.GetType().FullName, _target.ToString()); 
                }
				foreach (string propertyName in _rulesByProperty.Keys)
				{
					_invalidate(propertyName);
				}
			}
		}

		private void _invalidate(string property)
		{
			// Names with no tracking entry are ignored, so changes to properties without rules
			// cost nothing.
			if (_validatedProperties.Contains(property))
			{
				// unvalidate the property
				_validatedProperties[property] = false;

				// invalidate the associatd ValidationRule
				_rulesByProperty[property].Invalidate();
			}
		}

		/// <summary>
		/// Adds a validation rule the for this types validation rules.
		/// </summary>
		/// <param name="handler"></param>
		/// <param name="args"></param>
		public void AddValidationRule(ValidationHandler handler, ValidationArgs args)
		{

			ValidationRulesCache.AddValidationRule(this.TargetType, handler, args);
			// Marking false adds the property if it is new, which raises MissedCount so
			// IsValidated stays false until the property is checked.
			_validatedProperties[args.PropertyName] = false;
		}

		/// <summary>
		/// Add a property dependency
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="dependentPropertyName"></param>
		public void AddPropertyDependency(string propertyName, string dependentPropertyName)
		{
			this.AddPropertyDependency(propertyName, dependentPropertyName, false);
		}

		/// <summary>
		/// Add a dependency relationship between properties.  If the <paramref name="mutual"/>
		/// flag is true, this will make a dependency relationship both from propertyName
		/// to dependentPropertyName _and_ dependentPropertyName to propertyName.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="dependentPropertyName"></param>
		/// <param name="mutual"></param>
		public void AddPropertyDependency(string propertyName, string dependentPropertyName, bool mutual)
		{
			ValidationRulesCache.AddPropertyDependency(this.TargetType, 
				propertyName, dependentPropertyName, mutual);
		}

		/// <summary>
		/// Tests if a property has a dependency on the specified property.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="dependentPropertyName"></param>
		/// <returns></returns>
		public bool HasDependency(string propertyName, string dependentPropertyName)
		{
			bool found = false;
			string[] dependencies = ValidationRulesCache.GetPropertyDependencies(this.TargetType, propertyName);
			foreach (string dependentProperty in dependencies)
			{
				if (dependentProperty == dependentPropertyName)
				{
					found = true;
					break;
				}
			}

			return found;
		}

		/// <summary>
		/// Returns the summary as to why the object is invalid (if it is).
		/// </summary>
		public string InvalidReasonsSummary
		{
			get
			{
				StringBuilder summary = new StringBuilder();

				if (!IsValidated)
				{
					// Shows the number of unvalidated properties against the number of properties
					// that have rules.
					summary.AppendFormat(Resources.VALIDATIONERR_NOTFULLYVALIDATED, 
						_validatedProperties.MissedCount, _rulesByProperty.Count);
				}

				if (BrokenRules.Count > 0)
				{
					if (summary.Length > 0) summary.AppendLine();

					summary.AppendFormat("{0} has [{1}] broken rules.", _target.GetType().Name,
						BrokenRules.Count);

					foreach (ValidationRule rule in BrokenRules)
					{
						if (summary.Length > 0) summary.AppendLine();
						summary.AppendFormat("{0}: {1}", rule.Name, rule.Args.FailureReason);
					}
				}

				return summary.ToString();
			}
		}

		private void checkRules(ValidationRules rules)
		{
			if (rules != null)
			{
				foreach (ValidationRule rule in rules)
				{
					try
					{
						if (rule.Check(_target))
						{
							// Each rule is kept at most once in BrokenRules, and passing removes
							// it, so the list shows only the latest result of each rule.
							BrokenRules.Remove(rule);

							if (_log.IsDebugEnabled)
							{
								_log.DebugFormat(Resources.LOG_VALIDATION_RULE_PASSED, rule.Name);
							}
						}
						else
						{
							if (!BrokenRules.Contains(rule))
								BrokenRules.Add(rule);

							if (_log.IsDebugEnabled)
							{
								_log.DebugFormat(Resources.LOG_VALIDATION_RULE_FAILED, 
									rule.Name, rule.Args.FailureReason);
							}
						}
					}
					catch (TargetInvocationException ex)
					{
						_log.Error("Validation rule invocation failed.", ex);

						// Rethrown as is, after logging, so the caller sees the handler's
						// reflected invocation failure.
						throw;
					}
					catch (Exception ex)
					{
						throw new ValidationException(string.Format(
							Resources.ERR_VALIDATIONRULEEXCEPTION,
							rule.Name, rule.Args.ToString()), ex);
					}
				}
			}
		}
		
		private void attributeChanged(object sender, AttributeStateChangeEventArgs e)
		{
			// AttributeStateChangeEventArgs is passed on as PropertyChangedEventArgs, so it must
			// derive from that type.
			propertyChanged(sender, e);
		}

		private void propertyChanged(object sender, PropertyChangedEventArgs e)
		{
			lock (_syncLock)
			{
				// Invalidates only the changed property, not the properties that depend on it.
				_invalidate(e.PropertyName);
			}
		}

		#endregion

		#region Event firings

		private void OnValidationComplete(object sender, EventArgs args)
		{
			if (ValidationComplete != null)
			{
				using (TimingScope.Create("ValidationComplete"))
				{
					ValidationCompleteHandler validationComplete = null;
					// Each listener is called separately, so one failing listener does not stop
					// the rest; failures are logged.
					foreach (Delegate del in ValidationComplete.GetInvocationList())
					{
						try
						{
							validationComplete = (ValidationCompleteHandler) del;
							validationComplete(sender, args);
						}
						catch (Exception ex)
						{
							_log.Error(String.Format(
								"OnValidationComplete could not raise event to listener: {0}", 
								validationComplete), ex);
						}
					}
				}
			}
		}

		private void OnPropertyValidationComplete(object sender, PropertyValidationEventArgs args)
		{
			if (PropertyValidationComplete != null)
			{
				PropertyValidationCompleteHandler handler = null;

				// Same isolation as for ValidationComplete, but without a timing scope.
				foreach (Delegate del in PropertyValidationComplete.GetInvocationList())
				{
					try
					{
						handler = (PropertyValidationCompleteHandler) del;
						handler(sender, args);
					}
					catch (Exception ex)
					{
						_log.Error(String.Format(
							"OnPropertyValidationComplete could not raise event to listener: {0}", 
							handler), ex);
					}
				}
			}
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Static method to add a validation rule for the validated type.
		/// </summary>
		/// <param name="validatedType"></param>
		/// <param name="handler"></param>
		/// <param name="args"></param>
		public static void AddValidationRule(Type validatedType, ValidationHandler handler, ValidationArgs args)
		{
			ValidationRulesCache.AddValidationRule(validatedType, handler, args);
		}

		/// <summary>
		/// Static method to add a dependency relationship for the validated type.
		/// </summary>
		/// <param name="validatedType"></param>
		/// <param name="propertyName"></param>
		/// <param name="dependentPropertyName"></param>
		/// <param name="mutual"></param>
		public static void AddPropertyDependency(Type validatedType, string propertyName, 
			string dependentPropertyName, bool mutual)
		{
			ValidationRulesCache.AddPropertyDependency(validatedType, propertyName, 
				dependentPropertyName, mutual);
		}


		#endregion
		
		/// <summary>
		/// Local storage and management of properties which have been validated.
		/// </summary>
		[Serializable()]
		private class ValidatedProperties : DictionaryBase
		{
#pragma warning disable 169, 414
			private int _missedCount = 0;
			private object _lock = new object();
#pragma warning restore 169, 414

			public ValidatedProperties(IEnumerable<string> propertyNames)
			{
				foreach (string property in propertyNames)
				{
					// Each property starts as false, which raises the missed count through
					// OnInsert.
					Dictionary.Add(property, false);
				}
			}

			public int MissedCount
			{
				get
				{
					return _missedCount;
				}
			}

			public bool Contains(string propertyName)
			{
				return Dictionary.Contains(propertyName);
			}
			public bool this[string propertyName]
			{
				get
				{
					// Throws if the property was never registered; callers check Contains or know
					// the key first.
					return (bool)Dictionary[propertyName];
				}
				set
				{
					if (!Dictionary.Contains(propertyName))
					{
						// A new key set to false raises the missed count through OnInsert; a new
						// key set to true leaves it unchanged.
						Dictionary.Add(propertyName, value);
					}
					else
					{
						Dictionary[propertyName] = value;
					}
				}
			}

			public ICollection Keys
			{
				get
				{
					return Dictionary.Keys;
				}
			}

			protected override void OnInsert(object key, object value)
			{
				if (!(bool)value)
					_missedCount += 1;

				base.OnInsert (key, value);
			}

			protected override void OnSet(object key, object oldValue, object newValue)
			{
				bool oldVal = (bool)oldValue;
				bool newVal = (bool)newValue;

				// Only real changes move the count: false to true lowers it, true to false raises
				// it, and setting the same value twice does nothing. For example, 3 missed
				// properties with one validated gives 2.
				if (newVal && !oldVal)
				{
					lock (_lock)
					{
						_missedCount -= 1;
					}
				}

				if (!newVal && oldVal)
				{
					lock (_lock)
					{
						_missedCount += 1;
					}
				}

				base.OnSet (key, oldValue, newValue);
			}

			public bool AllValidated
			{
				get
				{
					lock (_lock)
					{
						return ( _missedCount == 0 );
					}
				}
			}

			protected override void OnRemove(object key, object value)
			{
				base.OnRemove (key, value);
			}
		}
	}
}
