using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

using log4net;

namespace RalmeNex.Validation
{
	/// <summary>
	/// Central place to store and manages the cache of shared validation rules per class type.
	/// </summary>
	internal static class ValidationRulesCache
	{
        /// <summary>
        /// Stores subclass of property rules.
        /// </summary>
        [Serializable()]
        private class PropertyRules : Dictionary<string, ValidationRules>
        {
            #region Static sync object instances

            /// <summary>
            /// Locking object
            /// </summary>
            private static readonly object _lock = new object();

            #endregion

            public PropertyRules()
            {
            }

            protected PropertyRules(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            public void AddRange(PropertyRules rules)
            {
                foreach (string key in rules.Keys)
                {
                    if (!this.ContainsKey(key))
                    {
                        // A copy, so rules later added for this type leave the base type's alone.
                        ValidationRules copy = new ValidationRules();
                        copy.AddRange(rules[key]);
                        foreach (string dependency in rules[key].GetDependentProperties())
                            copy.AddDependentProperty(dependency);
                        Add(key, copy);
                    }
                }
            }

            /// <summary>
            /// Only call when the property is not found.
            /// </summary>
            /// <param name="property"></param>
            public void AddNew(string property)
            {
                ValidationRules rules = new ValidationRules();
                lock (_lock)
                {
                    // Add throws on a duplicate key, so the caller must check first.
                    Add(property, rules);
                }
            }

            public bool SubclassesChecked
            {
                get;
                set;
            }
        }


		/// <summary>
		/// Validation rules per property, per type.
		/// </summary>
        private static Dictionary<Type, PropertyRules> _rules = null;


		/// <summary>
		/// Static syncing object instances
		/// </summary>
		private static readonly object _rulesLock, _propertyLock;

		#region Constructors

		/// <summary>
		/// Static constructor.
		/// </summary>
		static ValidationRulesCache()
		{
			// Both lock objects are created before _rules is touched.
			_rules = null;

			_rulesLock = new object();
			_propertyLock = new object();

			lock (_rulesLock)
			{
                _rules = new Dictionary<Type, PropertyRules>();
			}
		}

		#endregion
		
		internal static void AddValidationRule(Type validatedType, ValidationHandler handler, ValidationArgs args)
		{
			try
			{
				// Only public properties count, as found by Type.GetProperties(); an unknown name
				// throws before anything is cached.
				if (!hasProperty(validatedType, args.PropertyName))
					throw new UnknownPropertyException(validatedType, args.PropertyName);

				RalmeNex.Logic.WhyBool result = isValidHandler(handler);
				if (result.Value)
				{
					ValidationRules rules = getPropertyRules(validatedType, 
						args.PropertyName, true);
					if (rules != null)
						rules.Add(handler, args);
				}
				else
				{
					// A handler that is not static is refused; the reason text comes from
					// isValidHandler.
					throw new InvalidValidationHandlerException(result.Reason.ToString());
				}
			}
			catch (UnknownPropertyException)
			{
				throw;
			}
			catch (InvalidValidationHandlerException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure is wrapped; the two known exception types pass through
				// unchanged.
				throw new Exception(Resources.ERR_ADD_VALIDATIONRULE_FAILEDVALIDATION, ex); 
			}
		}

		/// <summary>
		/// Returns whether we have rules for this type.
		/// </summary>
		/// <param name="validatedType"></param>
		/// <returns></returns>
		internal static bool HasRulesForType(Type validatedType)
		{
			return _rules.ContainsKey(validatedType);
		}
		
		/// <summary>
		/// Performs the getting of the rules, or the creation if specified.
		/// </summary>
		/// <param name="targetType"></param>
		/// <param name="create"></param>
		/// <returns></returns>
        private static PropertyRules getRulesForType(Type targetType, bool create)
		{
			lock (_rulesLock)
			{
				PropertyRules rules = null;

				if (HasRulesForType(targetType))
				{
					rules = _rules[targetType];

                    // Base-type rules are merged only once per PropertyRules, because
                    // SubclassesChecked is set on the first pass. Rules added to a base type
                    // afterward are not copied into this type.
                    getRulesForBaseClasses(targetType, rules);
				}
				else
				{
					// don't have it, so we need to create it?
					if (create)
					{
                        rules = new PropertyRules();

                        // The entry for a new type is built from base-type rules first. Because
                        // targetType is not yet in _rules, it cannot match itself.
                        getRulesForBaseClasses(targetType, rules);

						// make sure we don't duplicate it if already set
						if (!HasRulesForType(targetType))
							_rules.Add(targetType, rules);
					}
				}

				return rules;
			}
		}

        private static bool getRulesForBaseClasses(Type validatedType, PropertyRules ruleset)
        {
            bool found = false;

            if (!ruleset.SubclassesChecked)
            {
                ruleset.SubclassesChecked = true;

                foreach (Type t in _rules.Keys)
                {
                    // Matches targetType's base classes and interfaces. When targetType is already
                    // cached it also matches its own entry, which AddRange then skips key by key.
                    if (t.IsAssignableFrom(validatedType))
                    {
                        PropertyRules subcats = _rules[t];
                        ruleset.AddRange(subcats);

                        // Reflects only the last matching type checked, not whether any match had
                        // rules.
                        found = subcats.Count > 0;
                    }
                }
            }

            return found;
        }

		private static bool hasRulesForProperty(Type validatedType, string propertyName)
		{
			bool hasRuleset = false;

			Dictionary<string, ValidationRules> typeRules = getRulesForType(validatedType, false);
			if (typeRules != null)
				hasRuleset = typeRules.ContainsKey(propertyName);

			return hasRuleset;
		}

		internal static Dictionary<string, ValidationRules> InitializeCache(Type validatedType)
		{
			PropertyRules rules = null;

            lock (_rulesLock)
			{
				// With create true, getRulesForType has already added the entry, so this second
				// check normally finds it present.
				rules = getRulesForType(validatedType, true);

				// make sure we don't duplicate it if already set
				if (!HasRulesForType(validatedType))
					_rules.Add(validatedType, rules);
			}

			return rules;
		}

		/// <summary>
		/// Evicts the type of validation rules from the cache.
		/// </summary>
		/// <param name="validatedType"></param>
		internal static void ClearCache(Type validatedType)
		{
			lock (_rulesLock)
			{
				if (HasRulesForType(validatedType))
				{
					// Removes only this type's entry. Derived types that already merged its
					// property rules keep their copies.
					_rules.Remove(validatedType);
				}
			}
		}

		internal static ValidationRules GetRulesForProperty(Type validatedType, string propertyName)
		{
			return getPropertyRules(validatedType, propertyName, false);
		}

		internal static string[] GetPropertyDependencies(Type validatedType, string propertyName)
		{
			ValidationRules properties = getPropertyRules(validatedType, propertyName, false);
			string[] dependencies = new string[0];
			if (properties != null)
			{
				dependencies = properties.GetDependentProperties();
			}

			return dependencies;
		}

		internal static void AddPropertyDependency(Type validatedType, string propertyName, string dependentPropertyName, bool mutual)
		{
			ValidationRules properties = getPropertyRules(validatedType, propertyName, false);

			if (properties != null)
			{
				// Both properties must already have rules, or this throws; the dependency is never
				// created on the fly.
				ValidationRules deps = getPropertyRules(validatedType, dependentPropertyName, false);
				if (deps == null)
					throw new InvalidOperationException(String.Format(Resources.ERR_PROPERTYRULESNOTFOUND, dependentPropertyName));

				// add a mutual dependency first
				if (mutual)
					deps.AddDependentProperty(propertyName);

				properties.AddDependentProperty(dependentPropertyName);
			}
			else
			{
				throw new InvalidOperationException(String.Format(Resources.ERR_PROPERTYRULESNOTFOUND, propertyName));	
			}
		}

		private static bool hasProperty(Type validatedType, string propertyName)
		{
			bool exists = false;

			PropertyInfo[] props = validatedType.GetProperties();
			foreach (PropertyInfo prop in props)
			{
				if (prop.Name == propertyName)
				{
					exists = true;
					break;
				}
			}

			return exists;
		}

		/// <summary>
		/// Ensures this is a valid validation handler.
		/// </summary>
		/// <param name="handler"></param>
		/// <returns></returns>
		private static RalmeNex.Logic.WhyBool isValidHandler(ValidationHandler handler)
		{
			RalmeNex.Logic.WhyBool result = new RalmeNex.Logic.WhyBool(true, string.Empty);

			// Instance handlers are refused. The rules are cached per type and shared across
			// objects, so a handler must not hold a reference to one instance.
			if (!handler.Method.IsStatic)
			{
				result.Value = false;
				result.Reason.AppendLine(Resources.VALIDATION_INVALID_HANDLER);
			}

			return result;
		}

		#region Property Rules methods

		private static ValidationRules getPropertyRules(Dictionary<string, ValidationRules> typeRules, string propertyName, bool create)
		{
			ValidationRules rules = null;

			lock (_propertyLock)
			{
				// get or create the property rules

				if (typeRules.ContainsKey(propertyName))
				{
					rules = typeRules[propertyName];
				}
				else if (create)
				{
					rules = new ValidationRules();
					// Creates the collection at the first rule, so a property with no rules has no
					// key. Callers get null in that case, not an empty collection.
					typeRules.Add(propertyName, rules);
				}
			}

			return rules;
		}

		private static ValidationRules getPropertyRules(Type validatedType, string propertyName, bool create)
		{
            Dictionary<string, ValidationRules> typeRules = getRulesForType(validatedType, create);

			ValidationRules rules = null;

			// do we need to get the rules?
			if (typeRules != null)
			{
				rules = getPropertyRules(typeRules, propertyName, create);
			}

			return rules;
		}

		#endregion
	}

}
