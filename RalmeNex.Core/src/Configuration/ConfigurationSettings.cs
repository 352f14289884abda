using System;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Xml.Serialization;

using log4net;
using RalmeNex.Collections;
using RalmeNex.Diagnostics.Timing;

namespace RalmeNex.Configuration
{
	/// <summary>
	/// Represents a collection of <see cref="ConfigurationSetting"/> objects.
	/// </summary>
	[Serializable]
	[XmlSchemaProvider("GetSchema")]
	public class ConfigurationSettings: WELROZOClassBaseCollection<ConfigurationSetting>, ICloneable
	{
		#region Member Variables
		// holds a reference to the Configuration object this settings collection belongs to
		private Configuration _config = null;
		// holds a reference to the ApplicationCategory object this settings collection belongs to
		private ApplicationCategory _category = null;
		#endregion

		#region Constructors
		/// <summary>
		/// Used only by Copy, which then sets Configuration and Category through the property
		/// setters so existing children are re-parented.
		/// </summary>
		private ConfigurationSettings() { }

		/// <summary>
		/// Constructor used when creating new configurations.
		/// </summary>
		public ConfigurationSettings(Configuration config, ApplicationCategory category)
		{
			_config = config;
			_category = category;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The <see cref="Configuration" /> object that these settings belong to.
		/// </summary>
		public Configuration Configuration
		{
			get { return _config; }
			internal set
			{
				using(TimingScope.Create("set_ConfigurationSettings.Configuration"))
				{
					// Reference comparison on purpose, so an overloaded equality operator on
					// Configuration cannot skip or force the cascade to the child settings.
					if((object)value != (object)_config)
					{
						if(Configuration.DebugTrace)
						{
							Debug.Indent();
							Debug.WriteLine(String.Format("Updating Configuration reference to [{0}] for ConfigurationSettings colleciton and {1} children",(value == null) ? "<null>" : value.Name,this.Count));
						}
						// Assign before the loop so every child gets the same new owner; a null
						// value detaches all children from their configuration.
						_config = value;
							// update all ConfigurationSetting objects
						foreach(ConfigurationSetting cs in this)
							cs.Configuration = _config;

						if(Configuration.DebugTrace)
							Debug.Unindent();			
					}
				}
			}
		}

		/// <summary>
		/// The <see cref="ApplicationCategory" /> object that these settings belong to.
		/// </summary>
		public ApplicationCategory Category
		{
			get { return _category; }
			internal set
			{
				using(TimingScope.Create("set_ConfigurationSettings.Category"))
				{
					// Reference comparison as for Configuration; assigning the same category again
					// does nothing and does not touch the children.
					if((object)value != (object)_category)
					{
						if(Configuration.DebugTrace)
						{
							Debug.Indent();
							Debug.WriteLine(String.Format("Updating Category reference to [{0}] for ConfigurationSettings collection and {1} children",(value == null) ? "<null>" : value.Category,this.Count));
						}

						_category = value;
							// update all ConfigurationSetting objects
						foreach(ConfigurationSetting cs in this)
							cs.ApplicationCategory = _category;

						if(Configuration.DebugTrace)
							Debug.Unindent();			

					}
				}
			}
		}
		#endregion

		#region Functions
		/// <summary>
		/// This method determines if the specified setting is present in the
		/// current collection object.
		/// </summary>
		/// <param name="application">The name of the application the setting belongs to.</param>
		/// <param name="category">The name of the category the setting belongs to.</param>
		/// <param name="name">The name of the setting.</param>
		/// <returns>True if the setting exists; otherwise false.</returns>
		public bool Contains(string application, string category, string name)
		{
			// The stored application name is normalized, so the argument must be normalized the
			// same way or an otherwise equal name will not match.
			string normApp = Utilities.NormalizeApplicationName(application);

			foreach(ConfigurationSetting setting in this)
			{
				// Settings with no category never match here, even when the name and application
				// agree.
				if(setting.ApplicationCategory != null && setting.ApplicationCategory.Application == normApp && setting.ApplicationCategory.Category == category && setting.Name == name)
					return true;
			}
			return false;
		}
		#endregion

		#region Indexers
		/// <summary>
		/// Retrieves a configuration setting for the specified application and setting name (regardless of category).
		/// </summary>
		public ConfigurationSetting this[string application, string name]
		{
			get
			{
				// Unlike the three-part indexer, the application name is compared as given, not
				// normalized, and a setting with a null Configuration throws here.
				foreach(ConfigurationSetting cs in this)
				{
					if(cs.Configuration.Application == application && cs.Name == name)
					{
						return cs;
					}
				}
				return null;
			}
			set
			{
				// The last match wins, so with duplicates only the last one is replaced and
				// earlier ones stay.
				ConfigurationSetting oldValue = null;
				// scan for old value
				foreach(ConfigurationSetting cs in this)
				{
					if(cs.Configuration.Application == application && cs.Name == name)
					{
						oldValue = cs;
					}
				}

				// remove old matching value if necessary
				if(oldValue != null)
				{
					this.Remove(oldValue);					
					// Add goes through InsertItem, which re-parents the new value to this
					// collection's configuration and category.
					this.Add(value);
				}
				else
					this.Add(value);
			}
		}
		/// <summary>
		/// Retrieves a configuration setting for the specified application, category, and setting name.
		/// </summary>
		public ConfigurationSetting this[string application, string category, string name]
		{
			get
			{
				// Returns the first match; null when nothing matches, including when the
				// collection is empty.
				string normApp = Utilities.NormalizeApplicationName(application);

				foreach(ConfigurationSetting cs in this)
				{
					if(cs.ApplicationCategory != null && cs.ApplicationCategory.Application == normApp && cs.ApplicationCategory.Category == category && cs.Name == name)
					{
						return cs;
					}
				}
				return null;
			}
			set
			{
				// Same replace rule as the two-part setter, except that the application name is
				// normalized before comparing.
				ConfigurationSetting oldValue = null;
				string normApp = Utilities.NormalizeApplicationName(application);
				// scan for old value
				foreach(ConfigurationSetting cs in this)
				{
					if(cs.ApplicationCategory != null && cs.ApplicationCategory.Application == normApp && cs.ApplicationCategory.Category == category && cs.Name == name)
					{
						oldValue = cs;
					}
				}

				// remove old matching value if necessary
				if(oldValue != null)
				{
					this.Remove(oldValue);					
					this.Add(value);
				}
				else
					this.Add(value);
			}
		}
		#endregion

		#region Setting Change Method
        /// <summary>
        /// This method allows easy changes to individual settings.
        /// </summary>
        /// <param name="application">The application for the setting (needed to normalize name).</param>
        /// <param name="category">The category that the setting belongs to; use <see langword="null" /> for base configuration settings.</param>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="locationID">The ID of the location for this override (if applicable); otherwise <see langword="null"/>.</param>
        /// <param name="group">The name of the group for which this override applies; otherwise <see langword="null"/>.</param>
        /// <param name="user">The name of the user for which this override applies; otherwise <see langword="null"/>.</param>
        /// <param name="value">The setting's new value.</param>
		public void ChangeSetting(string application, string category, string settingName, int? locationID, string group, string user, string value)
		{
			// Looks up the existing setting, then applies the change at one level only: user
			// first, then group, then location, then the plain setting.
			ConfigurationSetting cs = null;
			string normApp = Utilities.NormalizeApplicationName(application);
			bool categorySetting = false;
			
			if(category == null)
			{
				// The name is already normalized here, but the two-part indexer compares it to
				// Configuration.Application as given.
				cs = this[normApp,settingName];
                _log.DebugFormat("ConfigurationSetting [{0} ({2})] retrieved from configuration [{1}].", cs, this.Configuration.Name, (cs == null ? "?" : cs.ID.ToString()));
			}
			else
			{
				cs = this[normApp,category,settingName];
                _log.DebugFormat("ConfigurationSetting  [{0} ({2})] retrieved from category [{1}].", cs, category, (cs == null ? "?" : cs.ID.ToString()));
				categorySetting = true;
			}
			 
			/* if it's a user override and there is no existing user override,
			 * add it as a user override - even if the value is not changed; 
			 * this allows the user to override a higher setting with the 
			 * base setting (and subsequently make further changes to it).
			 */
			if(!String.IsNullOrEmpty(user))
			{
				// With no existing entry a user override is added even when the value equals the
				// inherited one, so the user can later edit it on its own.
				if(cs == null)
				{
					// add it as a user override
					cs = new ConfigurationSetting(settingName,value,this.Configuration);
					cs.User = user;
					this.Add(cs);
                    if (_log.IsDebugEnabled) _log.DebugFormat("Setting {0} not found; added to {1} {2}, as user override: {3}.", settingName, (categorySetting ? "category" : "configuration"), (categorySetting ? category : this.Configuration.Name), user);
				}
				else
				{
					// if it's a user override, make sure the current setting is a user override as well
					if(cs.User == user)
					{
						// the setting is for the same user, thus check if we need to do anything except delete a redundent override
						if(cs.OverriddenValue == value)
						{
							// delete the override as the original setting is the same and this user does not need it anymore
							cs.Delete();
							if(_log.IsDebugEnabled) _log.DebugFormat("Deleting user setting {0} for {1} because the value is the same as the default: {2}.", cs.ToString(), user, value);
						}
						else if(cs.Value != value)
						{
							// just need to change the value
							string oldValue = cs.Value;
							cs.Value = value;
							if(_log.IsDebugEnabled) _log.DebugFormat("Changing user setting {0} for {1} from {2} to {3}.", cs.ToString(), user, oldValue, value);
						}
						else
						{
							if(_log.IsDebugEnabled) _log.DebugFormat("Not changing user setting {0} for {1}; the value is already {2}.", cs.ToString(), user, value);
						}
					}
					else
					{
						// setting is not for same user, hence we need to add another entry for this user
						// first check if we need to do anyting at all
						if(cs.Value != value)
						{
							cs = new ConfigurationSetting(settingName,value,this.Configuration);
							cs.User = user;
							this.Add(cs);
							if(_log.IsDebugEnabled) _log.DebugFormat("No user override found for setting {0} for {1}; adding with value {2}.", cs.ToString(), user, value);
						}
					}
				} // cs is not null
			} // not null user
				// if it's a group override and there is no existing group override,
				// add it as a group override - even if the value is not changed; 
				// this allows the group to override a higher setting with the 
				// base setting (and subsequently make further changes to it).
			else if(!String.IsNullOrEmpty(group))
			{
				// Same rules as the user branch, keyed on group; user is checked first, so a call
				// with both user and group only touches the user override.
				if(cs == null)
				{
					// add it as a group override
					cs = new ConfigurationSetting(settingName,value,this.Configuration);
					cs.Group = group;
					this.Add(cs);
					if(_log.IsDebugEnabled) _log.DebugFormat("Setting {0} not found; added to {1} {2}, as group override: {3}.", settingName, (categorySetting ? "category" : "configuration"), (categorySetting ? category : this.Configuration.Name), group);
				}
				else
				{
					// if it's a group override, make sure the current setting is a group override as well
					if(cs.Group == group)
					{
						// the setting is for the same group, thus check if we need to do anything except delete a redundent override
						if(cs.OverriddenValue == value)
						{
							// delete the override as the original setting is the same and this group does not need it anymore
							cs.Delete();
							if(_log.IsDebugEnabled) _log.DebugFormat("Deleting group setting {0} for {1} because the value is the same as the default: {2}.", cs.ToString(), group, value);
						}
						else if(cs.Value != value)
						{
							// just need to change the value
							string oldValue = cs.Value;
							cs.Value = value;
							if(_log.IsDebugEnabled) _log.DebugFormat("Changing group setting {0} for {1} from {2} to {3}.", cs.ToString(), group, oldValue, value);
						}
						else
						{
							if(_log.IsDebugEnabled) _log.DebugFormat("Not changing group setting {0} for {1}; the value is already {2}.", cs.ToString(), group, value);
						}
					}
					else
					{
						// setting is not for same group, hence we need to add another entry for this group
						// first check if we need to do anyting at all
						if(cs.Value != value)
						{
							cs = new ConfigurationSetting(settingName,value,this.Configuration);
							cs.Group = group;
							this.Add(cs);
							if(_log.IsDebugEnabled) _log.DebugFormat("No group override found for setting {0} for {1}; adding with value {2}.", cs.ToString(), group, value);
						}
					}
				} // cs is not null
			} // not null group
				// if it's a location override and there is no existing location override,
				// add it as a location override - even if the value is not changed; 
				// this allows the location to override a higher setting with the 
				// base setting (and subsequently make further changes to it). 
			else if(locationID != null)
			{
				// The cast truncates silently; a location ID outside the short range, such as
				// 70000, wraps to 4464.
				short realLocationID = (short)locationID.Value;

				if(cs == null)
				{
					// add it as a location override
					cs = new ConfigurationSetting(settingName,value,realLocationID,this.Configuration);
					this.Add(cs);
					if(_log.IsDebugEnabled) _log.DebugFormat("Setting {0} not found; added to {1} {2}, as location override: {3}.", settingName, (categorySetting ? "category" : "configuration"), (categorySetting ? category : this.Configuration.Name), realLocationID);
				}
				else
				{
					// if it's a ll override, make sure the current setting is a ll override as well
					if(cs.LocationID == realLocationID)
					{
						// the setting is for the same ll, thus check if we need to do anything except delete a redundent override
						if(cs.OverriddenValue == value)
						{
							// delete the override as the original setting is the same and this ll does not need it anymore
							cs.Delete();
							if(_log.IsDebugEnabled) _log.DebugFormat("Deleting location setting {0} for {1} because the value is the same as the default: {2}.", cs.ToString(), realLocationID, value);
						}
						else if(cs.Value != value)
						{
							// just need to change the value
							string oldValue = cs.Value;
							cs.Value = value;
							if(_log.IsDebugEnabled) _log.DebugFormat("Changing location setting {0} for {1} from {2} to {3}.", cs.ToString(), realLocationID, oldValue, value);
						}
						else
						{
							if(_log.IsDebugEnabled) _log.DebugFormat("Not changing location setting {0} for {1}; the value is already {2}.", cs.ToString(), realLocationID, value);
						}
					}
					else
					{
						// setting is not for same ll, hence we need to add another entry for this ll
						// first check if we need to do anyting at all
						if(cs.Value != value)
						{
							cs = new ConfigurationSetting(settingName,value,realLocationID,this.Configuration);
							this.Add(cs);
							if(_log.IsDebugEnabled) _log.DebugFormat("No location override found for setting {0} for {1}; adding with value {2}.", cs.ToString(), realLocationID, value);
						}
					}
				} // cs is not null
			} // not null ll
			else // not an override
			{
				// No override level was given, so the base or category setting is created or
				// changed directly and never deleted.
				if(cs == null) // there is no exiting standard (non-override) setting
				{
					cs = new ConfigurationSetting(settingName,value,this.Configuration);
					this.Add(cs);					
					if(_log.IsDebugEnabled) _log.DebugFormat("No entry found for setting {0} in {1} {2}; adding with value {3}.", cs.ToString(), (categorySetting ? "category" : "configuration"), (categorySetting ? category : this.Configuration.Name), value);
				}
				else // there is an existing setting
				{
					if(cs.Value != value) // there is an existing setting and it must be changed
					{
						string oldValue = cs.Value;					
						cs.Value = value;
						if(_log.IsDebugEnabled) _log.DebugFormat("Changing setting {0} in {1} {2} from {3} to {4}.", cs.ToString(), (categorySetting ? "category" : "configuration"), (categorySetting ? category : this.Configuration.Name), oldValue, value);
					}
					else
					{
						if(_log.IsDebugEnabled) _log.DebugFormat("Not changing setting {0}; the value is already {1}.", cs.ToString(), value);
					}
				}
			}
		}
		#endregion

		#region Inherited Collection Methods
		/// <summary>
		/// This method assigns the ownership of all objects and also checks for duplications.
		/// </summary>
		/// <param name="index">Location in collection.</param>
		/// <param name="item">The item to insert.</param>
		protected override void InsertItem(int index, ConfigurationSetting item)
		{
			if(Configuration.DebugTrace)
			{
				Debug.WriteLine(String.Empty);
				Debug.Indent();
				Debug.WriteLine(String.Format("Inserting Setting [{2}.{3}.{0} ({1})]]",item.Name,item.ID,(item.Configuration == null) ? "<null>" : item.Configuration.Name,(item.ApplicationCategory == null) ? "<null>" :item.ApplicationCategory.Category));
			}

			// Insert first, then set the owner, so the item is already in the collection when its
			// Configuration and ApplicationCategory setters run.
			base.InsertItem(index, item);

			// assign ownership
			if((object)item.Configuration != (object)_config)
				item.Configuration = _config;
			if((object)item.ApplicationCategory != (object)_category)
				item.ApplicationCategory = _category;

			if(Configuration.DebugTrace)
			{
				Debug.WriteLine(String.Format("   Inserted Setting [{2}.{3}.{0} ({1})]]",item.Name,item.ID,(item.Configuration == null) ? "<null>" : item.Configuration.Name,(item.ApplicationCategory == null) ? "<null>" :item.ApplicationCategory.Category));
				Debug.Unindent();
			}
		}

		/// <summary>
		/// Removes the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		protected override void RemoveItem(int index)
		{
			// remove ownership
			this[index].Configuration = null;
			// Ownership is cleared before the base removal, while this[index] still points at the
			// item being removed.
			this[index].ApplicationCategory = null;

			base.RemoveItem (index);
		}
		#endregion

		#region Clone Methods
		/// <summary>
		/// This method creates a copy of the current instance.
		/// </summary>
		/// <returns>A copy of the current instance.</returns>
		public ConfigurationSettings Clone()
		{
			// The clone has no owner; InsertItem therefore sets each cloned setting's
			// Configuration and ApplicationCategory to null.
			ConfigurationSettings newSettings = new ConfigurationSettings(null,null);

			foreach(ConfigurationSetting cs in this)
				newSettings.Add((ConfigurationSetting)cs.Clone());

			return newSettings;
		}
		object ICloneable.Clone()
		{
			return this.Clone();
		}
		#endregion
		#region Copy Method
		/// <summary>
		/// This method creates a copy of a specified ConfigurationSettings collection.
		/// </summary>
		/// <param name="settings">The ConfigurationSettings to copy.</param>
		/// <param name="config">The Configuration that these settings belong to.</param>
		/// <param name="category">The Category that these settings belong to.</param>
		/// <returns>A copy of the current ConfigurationSettings collection.</returns>
		public static ConfigurationSettings Copy(ConfigurationSettings settings, Configuration config, ApplicationCategory category)
		{
			// A null source gives null, not an empty collection.
			if(settings == null)
				return null;

			if(Configuration.DebugTrace)
			{
				Debug.Indent();
				Debug.WriteLine(String.Format("ConfigurationSettings.Copy( {0} settings, {1}, {2} )",settings.Count,(category == null) ? "<null>" : category.Category,(config == null) ? "<null>" : config.Name));
			}

			using(TimingScope tm = TimingScope.Create(String.Format("ConfigurationSettings.Copy({0} settings)",settings.Count)))
			{
				// Owners are set before any Add, so each copied setting is re-parented to config
				// and category as it is inserted.
				ConfigurationSettings newSettings = new ConfigurationSettings();
				newSettings.Configuration = config;
				newSettings.Category = category;

				// suppress validation during copy
				newSettings.SuppressValidation = true;

				ConfigurationSetting newCs = null;

				foreach(ConfigurationSetting cs in settings)
				{
					newCs = ConfigurationSetting.Copy(cs,config,category);
					newSettings.Add(newCs);
				}
        
				// This Unindent runs even when DebugTrace is off, so it is not paired with the
				// Indent above in that case.
				Debug.Unindent();
        
				// Without an owner, validation is turned back on.
				if(config == null || !config.SuppressValidation)
					newSettings.SuppressValidation = false;

				// Commit runs after validation may have been re-enabled.
				newSettings.Commit();
				tm.SetMark("copy.Commit() complete.");

				return newSettings;
			}
		}
		#endregion

		#region Schema Methods

		public static XmlSchemaComplexType GetSchema(XmlSchemaSet schemaSet)  
		{
			// Named by XmlSchemaProvider; the serializer calls it to get this type's schema.
			if (schemaSet == null) throw new ArgumentNullException("schemaSet");

			// load schema
			Type type = MethodBase.GetCurrentMethod().DeclaringType;
			// The schema comes from an embedded resource, and the complex type is looked up by
			// this class's name, so renaming the class breaks the lookup.
			XmlSchema xs = Utilities.SchemaHelpers.GetSchema(type.Assembly,"RalmeNex.Configuration.Configuration.xsd",ref schemaSet);
			XmlSchemaComplexType cmplxType = Utilities.SchemaHelpers.GetComplexType(xs,type.Name);

			schemaSet.Add(xs);
			return cmplxType;
		}
		#endregion

		#region Static Members
		private static ILog _log = LogManager.GetLogger(typeof(ConfigurationSettings));
		#endregion
	}
}
