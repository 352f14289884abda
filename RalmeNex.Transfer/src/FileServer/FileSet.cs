using System;

using System.Collections.Generic;

using log4net;

namespace RalmeNex.Transfer.FileServer
{
	/// <summary>
	/// A strongly-typed collection of <see cref="FileSetItem">FileSetItems</see>.
	/// </summary>
	[Serializable]
	public class FileSet : IDisposable
	{

		#region private fields

		/// <summary>
		/// The logger for this class.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger(typeof(FileSet));

		/// <summary>
		/// The actual list of FileSetItems.
		/// </summary>
		private List<FileSetItem> _items = new List<FileSetItem>();

		/// <summary>
		/// The number of FileSetItems that have been processed.
		/// </summary>
		/// <remarks>This is incremented by the StateChanged event.</remarks>
		private int _processedCount = 0;

		/// <summary>
		/// The number of FileSetItems that have failed.
		/// </summary>
		/// <remarks>This is incremented by the StateChanged event.</remarks>
		private int _failedCount = 0;

		/// <summary>
		/// The number of FileSetItems that have been deleted.
		/// </summary>
		/// <remarks>This is incremented by the StateChanged event.</remarks>
		private int _deletedCount = 0;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new empty FileSet.
		/// </summary>
		public FileSet()
		{
		}

		/// <summary>
		/// Creates a FileSet from an existing List of <see cref="FileMetadata"/> objects.
		/// </summary>
		/// <param name="files">A list of FileMetadata objects.</param>
		public FileSet(List<FileMetadata> files)
		{
			// An empty list is allowed and gives a set with no items.
			if (files == null)
				throw new ArgumentNullException("files");

			// wrap each FileMetadata object in a FileSetItem and add
			// it to the internal list.
			FileSetItem fsi = null;

			foreach (FileMetadata item in files)
			{
				fsi = new FileSetItem(item);
				fsi.StateChanged += new FileSetItem.StateChangeHandler(Fsi_StateChanged);
				this._items.Add(fsi);
			}

			if (_log.IsDebugEnabled)
				_log.DebugFormat("Created new FileSet with [{0}] files.", this._items.Count);
		}

		#endregion

		#region event handlers

		/// <summary>
		/// Handles a state change event from one of the FileSetItems in the collection.
		/// </summary>
		/// <param name="sender">The sender of the state change event.</param>
		/// <param name="e">The state change event arguments.</param>
		private void Fsi_StateChanged(Object sender, FileSetItem.StateChangeEventArgs e)
		{
			// Counts only ever go up: each event adds one, so an item reporting the same state
			// twice is counted twice. Any other state is ignored.
			switch (e.NewState)
			{
				case FileSetItem.ItemStates.Processed:
					this._processedCount++;
					break;
				case FileSetItem.ItemStates.Failed:
					this._failedCount++;
					break;
				case FileSetItem.ItemStates.Deleted:
					this._deletedCount++;
					break;
				default:
					break;
			}
		}

		#endregion

		#region IDisposable Implementation

		/// <summary>
		/// Implementation of IDisposable.
		/// </summary>
		public void Dispose()
		{
		    Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (isDisposed)
                return;

            // Items are only touched on an explicit Dispose, not on the finalizer path.
            if (disposing)
            {
                foreach (var item in this._items)
                {
                    // A new delegate over the same target and method compares equal to the one
                    // added in the constructor, so this removes that subscription. Until then each
                    // item holds a reference to this set and keeps updating its counts.
                    item.StateChanged -= new FileSetItem.StateChangeHandler(Fsi_StateChanged);
                }
            }

            isDisposed = true;
        }

        private bool isDisposed;

		#endregion

	};
}
