/*
 * Describes a puller: the common settings from PushPullBaseConfigurationElement plus a download
 * folder, a hash check flag, a remote delete flag and an optional fileset element. The static
 * constructor first lets addCommonProperties fill a new _props, then adds this type's four
 * descriptors, and Properties returns that combined set. Serialization is layered on the base
 * class. The serialization constructor and GetObjectData both handle the base values first, then
 * this type's four names.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;
using RalmeNex.FileHandler.Fileset.Configuration;

namespace RalmeNex.Transfer.FileServer.Configuration
{
    [Serializable]
    public class PullerV2ConfigurationElement : PushPullBaseConfigurationElement, ISerializable
    {
        #region fields

        /// <summary>
        /// This type's own property set, holding the common members and the puller members together
        /// once the static constructor has run.
        /// </summary>
        protected static ConfigurationPropertyCollection _props;

        private const string DownloadDirAttr = "downloadDir";
        private const string CheckHashAttr = "checkHash";
        private const string DeleteRemoteFilesAttr = "deleteRemoteFiles";

        protected static ConfigurationProperty _downloadDir;
        protected static ConfigurationProperty _checkHash;
        protected static ConfigurationProperty _deleteRemoteFiles;

        #endregion

        #region constructors

        public PullerV2ConfigurationElement()
        {
        }
        static PullerV2ConfigurationElement()
        {
            _props = new ConfigurationPropertyCollection();
            // Common properties are registered before this type's own, through a helper of the
            // base class.
            addCommonProperties(_props);

            // The fileset descriptor is stored in the base type's static _fileSetConfig field,
            // which FileSetConfig below reads, and it is added to _props last.
            _fileSetConfig = new ConfigurationProperty(PushPullBaseConfigurationElement.FileSetAttr,
                typeof(FilesetV2ConfigurationElement), null, ConfigurationPropertyOptions.None);
            // downloadDir and checkHash carry the required option. deleteRemoteFiles defaults to
            // true and has no required option.
            _downloadDir = new ConfigurationProperty(PullerV2ConfigurationElement.DownloadDirAttr,
                typeof(string), @"./PulledFiles", ConfigurationPropertyOptions.IsRequired);
            _checkHash = new ConfigurationProperty(PullerV2ConfigurationElement.CheckHashAttr,
                typeof(bool), false, ConfigurationPropertyOptions.IsRequired);
            _deleteRemoteFiles = new ConfigurationProperty(PullerV2ConfigurationElement.DeleteRemoteFilesAttr,
                typeof(bool), true, ConfigurationPropertyOptions.None);

            _props.Add(PullerV2ConfigurationElement._downloadDir);
            _props.Add(PullerV2ConfigurationElement._checkHash);
            _props.Add(PullerV2ConfigurationElement._deleteRemoteFiles);
            _props.Add(PushPullBaseConfigurationElement._fileSetConfig);
        }
        /// <summary>
        /// The base constructor runs first and restores the common values; this body then reads
        /// this type's four names.
        /// </summary>
        protected PullerV2ConfigurationElement(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.DownloadDirectory = info.GetString(PullerV2ConfigurationElement.DownloadDirAttr);
            this.CheckHash = info.GetBoolean(PullerV2ConfigurationElement.CheckHashAttr);
            this.DeleteRemoteFiles = info.GetBoolean(PullerV2ConfigurationElement.DeleteRemoteFilesAttr);
            this.FileSetConfig = (FilesetV2ConfigurationElement)info.GetValue(PushPullBaseConfigurationElement.FileSetAttr,
                typeof(FilesetV2ConfigurationElement));
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _props; }
        }
        #endregion

        #region Properties
        [ConfigurationProperty(FileSetAttr, IsRequired = false)]
        public FilesetV2ConfigurationElement FileSetConfig
        {
            get { return (FilesetV2ConfigurationElement)base[PushPullBaseConfigurationElement._fileSetConfig]; }
            set { base[PushPullBaseConfigurationElement._fileSetConfig] = value; }
        }
        [ConfigurationProperty(DownloadDirAttr, IsRequired = true)]
        public string DownloadDirectory
        {
            get { return (string)base[_downloadDir]; }
            set { base[_downloadDir] = value; }
        }
        [ConfigurationProperty(CheckHashAttr, IsRequired = true)]
        public bool CheckHash
        {
            get { return (bool)base[_checkHash]; }
            set { base[_checkHash] = value; }
        }
        [ConfigurationProperty(DeleteRemoteFilesAttr, IsRequired = true)]
        public bool DeleteRemoteFiles
        {
            get { return (bool)base[_deleteRemoteFiles]; }
            set { base[_deleteRemoteFiles] = value; }
        }
        #endregion

        #region methods

        /// <summary>
        /// Base values are written first. The names added here must not match any the base writes,
        /// because SerializationInfo.AddValue throws SerializationException on a repeated name.
        /// </summary>
        protected override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(PullerV2ConfigurationElement.DownloadDirAttr, this.DownloadDirectory);
            info.AddValue(PullerV2ConfigurationElement.CheckHashAttr, this.CheckHash);
            info.AddValue(PullerV2ConfigurationElement.DeleteRemoteFilesAttr, this.DeleteRemoteFiles);
            info.AddValue(PushPullBaseConfigurationElement.FileSetAttr, this.FileSetConfig);
        }
        #endregion
    }
}
