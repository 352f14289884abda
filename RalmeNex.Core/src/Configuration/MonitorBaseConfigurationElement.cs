/*
 * Gives monitor configuration sections three required settings: an enabled flag, a notification
 * interval and a state-check interval, with defaults of false, 15 minutes and 5 minutes. The
 * static property descriptors are created by addCommonProperties, which derived classes call from
 * their static constructors to fill their own property collection. The typed properties read and
 * write the element's values through those shared descriptors, so they need addCommonProperties to
 * have run first. The same three values are also written and read for runtime serialization, under
 * the attribute names as keys.
 */
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Configuration
{
	[System.Serializable]
	public class MonitorBaseConfigurationElement : System.Configuration.ConfigurationElement, System.Runtime.Serialization.ISerializable
	{
        #region XML Attribute Constants
        private const string EnabledAttr = "enabled";
        private const string NotificationIntervalAttr = "notificationInterval";
        private const string StateCheckIntervalAttr = "stateCheckInterval";
        #endregion

		public MonitorBaseConfigurationElement()
		{
			// nothing to do here
		}

		// used by static constructors in derived classes
		protected static void addCommonProperties(System.Configuration.ConfigurationPropertyCollection props)
		{
			// Each call replaces the shared static descriptors, so all derived classes end up
			// using the ones from the latest call.
			_enabled = new ConfigurationProperty(EnabledAttr,typeof(System.Boolean),false,ConfigurationPropertyOptions.IsRequired);
            _notificationInterval = new ConfigurationProperty(NotificationIntervalAttr,typeof(System.TimeSpan),"00:15:00",ConfigurationPropertyOptions.IsRequired);
            _stateCheckInterval = new ConfigurationProperty(StateCheckIntervalAttr,typeof(System.TimeSpan),"00:05:00",ConfigurationPropertyOptions.IsRequired);

			props.Add(_enabled);
			props.Add(_notificationInterval);
			props.Add(_stateCheckInterval);
		}

		#region ISerializable Support
		/// <summary>
		/// Reads back the keys that GetObjectData writes; the setters go through the static
		/// descriptors, so those must already exist.
		/// </summary>
		protected MonitorBaseConfigurationElement(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
            Enabled = info.GetBoolean(EnabledAttr);
            NotificationInterval = (System.TimeSpan)info.GetValue(NotificationIntervalAttr,typeof(System.TimeSpan));
            StateCheckInterval = (System.TimeSpan)info.GetValue(StateCheckIntervalAttr,typeof(System.TimeSpan));
		}

		protected static System.Configuration.ConfigurationProperty _enabled;
		[ConfigurationProperty(EnabledAttr, IsRequired=true)]
		public bool Enabled
		{
			// The value is looked up by the descriptor object, and the cast assumes a Boolean is
			// stored there.
			get{return (bool)base[_enabled];}
			set{base[_enabled]=value;}
		}

		protected static System.Configuration.ConfigurationProperty _notificationInterval;
		[ConfigurationProperty(NotificationIntervalAttr, IsRequired=true)]
		public System.TimeSpan NotificationInterval
		{
			get{return (System.TimeSpan)base[_notificationInterval];}
			set{base[_notificationInterval]=value;}
		}

		protected static System.Configuration.ConfigurationProperty _stateCheckInterval;
		[ConfigurationProperty(StateCheckIntervalAttr, IsRequired=true)]
		public System.TimeSpan StateCheckInterval
		{
			get{return (System.TimeSpan)base[_stateCheckInterval];}
			set{base[_stateCheckInterval]=value;}
		}

		// called during Serialization via ISerializable, allows us to customize what is 
		// serialized - can be overriden in derived classes, but must have base.GetObjectData
		// called at end of derived class implementation
		protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{			
			// Keys must match those read in the deserialization constructor.
			info.AddValue(EnabledAttr, this.Enabled);
            info.AddValue(NotificationIntervalAttr, this.NotificationInterval);
            info.AddValue(StateCheckIntervalAttr, this.StateCheckInterval);
		}
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null) throw new System.ArgumentNullException("info");
			GetObjectData(info, context);
		}

		#endregion

		#region IsReadOnly Method
		// by default, all elements are settable
		// override the method and change to return
		// true if your derived class should not be.
		public override bool IsReadOnly()
		{
			// Returning false lets the setters change values at runtime.
			return false;
		}
		#endregion
	}

}
