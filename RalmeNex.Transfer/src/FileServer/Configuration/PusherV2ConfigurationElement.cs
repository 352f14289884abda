/*
 * Binds the settings of one pusher (a required source directory, whether subdirectories are
 * searched, and a V2 fileset element) on top of the shared properties of
 * PushPullBaseConfigurationElement. The static constructor builds this type's own property
 * collection, which the Properties override hands to the configuration system. Serialization
 * chains to the base class first, then adds the three pusher values under their attribute names.
 * Upgrade maps a v1 PusherConfigurationElement onto this type and is called by
 * FileServerV2ConfigurationElement.Upgrade.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    /// <summary>
    /// Configuration element for the Push portion of the producer.
    /// </summary>
    [Serializable()]
    public class PusherV2ConfigurationElement : PushPullBaseConfigurationElement
    {
        const string SourceDirAttr = "sourceDir";
        const string SearchSubDirsAttr = "searchSubDirs";

        private static ConfigurationProperty _sourceDir;
        private static ConfigurationProperty _searchSubDirs;

        /// <summary>
        /// Properties returns this collection, so it must hold every property this element exposes,
        /// inherited ones included.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        /// <summary>
        /// ctor to define any default settings at an entire section level.
        /// </summary>
        static PusherV2ConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();

            // Adds the base class's shared properties first, since the Properties override exposes
            // only this collection.
            addCommonProperties(_props);

            _sourceDir = new ConfigurationProperty(SourceDirAttr, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
            // Defaults to true, so subdirectories are searched unless the attribute says
            // otherwise.
            _searchSubDirs = new ConfigurationProperty(SearchSubDirsAttr, typeof(bool), true, ConfigurationPropertyOptions.None);

            // Sets the inherited _fileSetConfig field, typed here as the V2 fileset element,
            // before it is added to the collection below.
            _fileSetConfig = new ConfigurationProperty(FileSetAttr, typeof(RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement), null, ConfigurationPropertyOptions.None);

            _props.Add(_sourceDir);
            _props.Add(_searchSubDirs);
            _props.Add(_fileSetConfig);
        }

        /// <summary>
        /// Empty ctor for tests
        /// </summary>
        public PusherV2ConfigurationElement() : base()
        {
        }

        /// <summary>
        /// Serialization ctor.  Somewhere in the hierarchy, this is required.
        /// Use it, if needed.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected PusherV2ConfigurationElement(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Runs after the base serialization constructor has restored the shared values; each
            // key matches one written in GetObjectData.
            SourceDir = info.GetString(SourceDirAttr);
            SearchSubDirs = info.GetBoolean(SearchSubDirsAttr);
            FileSetConfig = (RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement)info.GetValue(FileSetAttr, typeof(RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement));
        }

        /// <summary>
        /// Supplying the collection directly means any property not added in the static constructor
        /// is unknown to this element.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _props;
            }
        }

        [ConfigurationProperty(SourceDirAttr, IsRequired = true)]
        public string SourceDir
        {
            get { return ((string)base[_sourceDir]); }
            set { base[_sourceDir] = value; }
        }

        [ConfigurationProperty(SearchSubDirsAttr, IsRequired = false)]
        public bool SearchSubDirs
        {
            get { return ((bool)base[_searchSubDirs]); }
            set { base[_searchSubDirs] = value; }
        }

        [ConfigurationProperty(FileSetAttr, IsRequired = false)]
        public RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement FileSetConfig
        {
            get { return ((RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement)base[_fileSetConfig]); }
            set { base[_fileSetConfig] = value; }
        }

        protected override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base values are written first, in the same order the serialization constructor
            // restores them.
            base.GetObjectData(info, context);

            info.AddValue(SourceDirAttr, SourceDir);
            info.AddValue(SearchSubDirsAttr, SearchSubDirs);
            info.AddValue(FileSetAttr, FileSetConfig);
        }

        /// <summary>
        /// Upgrade from v1.0 configuration
        /// </summary>
        /// <param name="v1"></param>
        /// <returns></returns>
        public static PusherV2ConfigurationElement Upgrade(PusherConfigurationElement v1)
        {
            var v2 = new PusherV2ConfigurationElement();

            if (v1 != null)
            {
                v2.Enabled = v1.Enabled;
                v2.Name = v1.Name;
                v2.ListenerUrl = v1.ListenerUrl;
                v2.TimerInterval = v1.TimerInterval;
                v2.RegistrationTimerInterval = v1.RegistrationTimerInterval;
                // The v1 SendRelativePath flag becomes MaintainRelativePath.
                v2.MaintainRelativePath = v1.SendRelativePath;
                // In v1 the source directory sits on the fileset element, so it is lifted to the
                // pusher here before the fileset itself is upgraded.
                v2.SourceDir = v1.FileSetConfig.SourceDir;
                v2.FileSetConfig = RalmeNex.FileHandler.Fileset.Configuration.FilesetV2ConfigurationElement.Upgrade(v1.FileSetConfig);
            }

            return v2;
        }
    } //  end class PusherV2ConfigurationElement

} // end namespace RalmeNex.Transfer.FileServer.Configuration
