using System;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Represents file metadata contained within a file set.
    /// </summary>
    public class FileSetItem
    {
        // Attributes.
        private FileMetadata _fileMetadata;
        /// <summary>
        /// Starts as New in the constructor. That assignment bypasses the State setter, so the
        /// history stays empty until the first explicit change.
        /// </summary>
        private ItemStates _state;
        private String _errorMessage = String.Empty;
        private String _stateHistory = String.Empty;

        // Declarations.
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileSetItem));

        /// <summary>
        /// Instantiates a new instance of FileSetItem for the supplied file.
        /// </summary>
        /// <param name="file">The file metadata.</param>
        public FileSetItem(FileMetadata file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            // Assigned to the field rather than the property, so the initial New state is neither
            // recorded in the history nor raised as an event.
            _state = ItemStates.New;
            _fileMetadata = file;
        }

        /// <summary>
        /// Gets/sets the file set item processing state.
        /// </summary>
        public ItemStates State
        {
            get { return _state; }
            set
            {
                _state = value;
                // Each state is appended with a trailing semicolon, e.g. Processing then Processed
                // gives "Processing;Processed;". Setting the same state twice records it twice.
                _stateHistory = String.Format("{0}{1};", _stateHistory, value);
                // Raised after the field and history are updated, so handlers that read State see
                // the new value. Every set raises it, even when the value is unchanged.
                onStateChange(_state);
            }
        }

        /// <summary>
        /// Gets the file metadata.
        /// </summary>
        public FileMetadata File
        {
            get { return _fileMetadata; }
        }

        /// <summary>
        /// Gets/sets the error message where the processing was not successful.
        /// </summary>
        public String ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        #region ItemStates

        /// <summary>
        /// Defines the processing state of the file set item.
        /// </summary>
        public enum ItemStates : int
        {
            /// <summary>
            /// Set to ignored when files are not to be processed.
            /// </summary>
            Ignored = -1,

            /// <summary>
            /// Set to new when files are added to the set.
            /// </summary>
            New = 0,

            /// <summary>
            /// Set to processing when a file is transitioning the FS pipeline.
            /// This state implies the file exists in the storage area.
            /// </summary>
            Processing,

            /// <summary>
            /// Set when the file failed processing for some reason.
            /// </summary>
            Failed,

            /// <summary>
            /// Set after the file has been successfully processed.
            /// </summary>
            Processed,

            /// <summary>
            /// Set when the file is intended to be deleted.
            /// </summary>
            Deleting,

            /// <summary>
            /// Set when the file has been deleted.
            /// </summary>
            Deleted
        }

        #endregion ItemStates

        #region Events

        public event StateChangeHandler StateChanged = null;

        public delegate void StateChangeHandler(object sender, StateChangeEventArgs e);

        /// <summary>
        /// Provides native event handlers with event settings required for proper processing.
        /// </summary>
        public class StateChangeEventArgs : EventArgs
        {
            private ItemStates _newState;

            /// <summary>
            /// Instantites an instance of the state change event handlers.
            /// </summary>
            public StateChangeEventArgs(ItemStates newState)
            {
                _newState = newState;
            }

            /// <summary>
            /// Gets the new state.
            /// </summary>
            public ItemStates NewState
            {
                get { return _newState; }
            }
        }

        #endregion Events

        #region Private Methods

        private void onStateChange(ItemStates newState)
        {
            // With no subscribers, the change is only recorded in the state and history.
            if (StateChanged != null)
            {
                StateChanged(this, new StateChangeEventArgs(newState));
            }
        }
        #endregion Private Methods
    }
}
