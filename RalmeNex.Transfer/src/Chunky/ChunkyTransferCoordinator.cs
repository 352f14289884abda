/*
 * Runs background file uploads and downloads, limits how many run at once and queues the rest in
 * arrival order. Upload and Download each build a worker with a fresh unique key, attach its
 * progress and completion events to this coordinator, and pass it to enqueueJob. enqueueJob starts
 * the worker when a slot is free and queues it otherwise. When a worker finishes, the completion
 * handler notifies the key's status handler, removes the worker from the ongoing set and calls
 * dequeuePending to fill the freed slots. Status queries and cancellation search the ongoing set
 * and the pending queue by key string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using log4net;

namespace RalmeNex.Transfer.Chunky
{
    public class ChunkyTransferCoordinator
    {
        private static ILog _log = LogManager.GetLogger(typeof(ChunkyTransferCoordinator));

        /// <summary>
        /// Identifies one transfer and carries its status handler. Equality, ordering and hashing
        /// use only the generated GUID string, so two keys built with the same context and file
        /// names are still distinct. The context is used for filtering and the file names for log
        /// text.
        /// </summary>
        public class ChunkyTransferKey : IComparable
        {
            private string _key;
            private string _context;
            private string _localFile;
            private string _remoteFile;
            private ITransferStatusHandler _handler;

            public ChunkyTransferKey(string context, string localFile, string remoteFile, ITransferStatusHandler handler)
            {
                _context = context;
                _localFile = localFile;
                _remoteFile = remoteFile;
                _key = Guid.NewGuid().ToString();
                _handler = handler;
            }

            public string Key { get { return _key; } }
            public ITransferStatusHandler Handler { get { return _handler; } }
            public string Context { get { return _context; } }
            public string Localfile { get { return _localFile; } }
            public string RemoteFile { get { return _remoteFile; } }

            private string formatKey(string context, string fileKey)
            {
                return String.Format("{0}-{1}", context, fileKey);
            }

            private string formatFileKey(string localFile, string remoteFile)
            {
                return String.Format("{0}_{1}", localFile, remoteFile);
            }

            public override string ToString()
            {
                // Builds log text as context-local_remote; for context "A", local "a.txt" and
                // remote "r1" the result is "A-a.txt_r1".
                return formatKey(_context, formatFileKey(_localFile, _remoteFile));
            }

            public override bool Equals(object obj)
            {
                var r = CompareTo(obj);
                return (r == 0);
            }

            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }

            /// <summary>
            /// Any object that is not a ChunkyTransferKey, including null, gets 1, which makes
            /// Equals false for it.
            /// </summary>
            public int CompareTo(object obj)
            {
                var o = obj as ChunkyTransferKey;
                if (o == null)
                    return 1;
                return Key.CompareTo(o.Key);
            }
        }

        /// <summary>
        /// Running workers by key; its Count is the number that enqueueJob and dequeuePending
        /// compare with the limit.
        /// </summary>
        private ConcurrentDictionary<ChunkyTransferKey, FileTransferBase> _ongoing;
        /// <summary>
        /// Waiting workers in FIFO order; a cancelled entry stays here, flagged, until
        /// dequeuePending takes it out and drops it.
        /// </summary>
        private ConcurrentQueue<FileTransferBase> _pending;
        /// <summary>
        /// Limit on concurrent workers, default 5; with 5 running, a sixth request goes to the
        /// pending queue.
        /// </summary>
        private int _maxOngoingTransfers = 5;

        public ChunkyTransferCoordinator()
        {
            _ongoing = new ConcurrentDictionary<ChunkyTransferKey, FileTransferBase>();
            _pending = new ConcurrentQueue<FileTransferBase>();
        }

        public int MaxOngoingTransfers { get { return _maxOngoingTransfers; } set { _maxOngoingTransfers = value; } }

        /// <summary>
        /// A context that is null, empty or "*" returns every ongoing transfer. Any other value
        /// matches the key's context without regard to case, so "photos" matches a key made with
        /// "Photos".
        /// </summary>
        public List<TransferStatus> GetOngoingTransfers(string context)
        {
            List<TransferStatus> result = new List<TransferStatus>();
            foreach (var k in _ongoing.Keys)
            {
                var t = _ongoing[k];
                if (String.IsNullOrEmpty(context) || context.Equals("*"))
                {
                    result.Add(t.TransferStatus);
                }
                else
                {
                    if (k.Context.Equals(context, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(t.TransferStatus);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same context filter as GetOngoingTransfers to queued workers, including
        /// those flagged Canceled that dequeuePending has not yet dropped.
        /// </summary>
        public List<TransferStatus> GetPendingTransfers(string context)
        {
            List<TransferStatus> result = new List<TransferStatus>();
            foreach (var t in _pending)
            {
                if (String.IsNullOrEmpty(context) || context.Equals("*"))
                {
                    result.Add(t.TransferStatus);
                }
                else
                {
                    if (t.Key.Context.Equals(context, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(t.TransferStatus);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Running workers are searched first; a match there gets CancelAsync and the method
        /// returns. A queued match has no running worker, so it is only flagged Canceled, and
        /// dequeuePending later discards it instead of starting it. A key that matches nothing has
        /// no effect.
        /// </summary>
        public void CancelTransfer(string key)
        {
            foreach (var k in _ongoing.Keys)
            {
                if (k.Key.Equals(key))
                {
                    _ongoing[k].CancelAsync();
                    if (_log.IsInfoEnabled) _log.InfoFormat("Canceled ongoing transfer: {0}", k);
                    return;
                }
            }
            FileTransferBase t2 = null;
            foreach (var t in _pending)
            {
                if (t.Key.Key.Equals(key))
                {
                    t2 = t;
                    break;
                }
            }
            if (t2 != null)
            {
                t2.TransferStatus.State = TransferState.Canceled;
                if (_log.IsInfoEnabled) _log.InfoFormat("Marked queued pending transfer for cancelation: {0}", t2.Key);
            }
        }

        public FileTransferBase GetTransfer(string key)
        {
            FileTransferBase result = null;
            foreach (var k in _ongoing.Keys)
            {
                if (k.Key.Equals(key))
                {
                    result = _ongoing[k];
                    break;
                }
            }
            foreach (var t in _pending)
            {
                if (t.Key.Key.Equals(key))
                {
                    result = t;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Ongoing statuses come first, then pending ones, each in its collection's enumeration
        /// order.
        /// </summary>
        public List<TransferStatus> GetTransfers(string context)
        {
            List<TransferStatus> result = new List<TransferStatus>();
            result.AddRange(GetOngoingTransfers(context));
            result.AddRange(GetPendingTransfers(context));
            return result;
        }

        /// <summary>
        /// The events are attached before enqueueJob because the worker may start inside that call.
        /// Its completion handler is what frees the slot and starts the next queued job.
        /// </summary>
        public void Upload(ITransferAgent transferAgent, string context, string localFile, string remoteFile, ITransferStatusHandler handler, bool overwrite)
        {
            var tKey = new ChunkyTransferKey(context, localFile, remoteFile, handler);
            var fTransfer = new FileTransferUpload(transferAgent, localFile, remoteFile);
            fTransfer.Key = tKey;
            fTransfer.ProgressChanged += new ProgressChangedEventHandler(fileTransfer_ProgressChanged);
            fTransfer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(fileTransfer_RunWorkerCompleted);
            fTransfer.LocalFilePath = localFile;
            fTransfer.RemoteFileHash = remoteFile;
            fTransfer.Overwrite = overwrite;
            enqueueJob(tKey, fTransfer);
        }

        /// <summary>
        /// Wired the same way as Upload, but with a download worker.
        /// </summary>
        public void Download(ITransferAgent transferAgent, string context, string localFile, string remoteFile, ITransferStatusHandler handler, bool overwrite)
        {
            var tKey = new ChunkyTransferKey(context, localFile, remoteFile, handler);
            var fDownload = new FileTransferDownload(transferAgent, localFile, remoteFile);
            fDownload.Key = tKey;
            fDownload.Overwrite = overwrite;
            fDownload.ProgressChanged += new ProgressChangedEventHandler(fileTransfer_ProgressChanged);
            fDownload.RunWorkerCompleted += new RunWorkerCompletedEventHandler(fileTransfer_RunWorkerCompleted);
            fDownload.LocalFilePath = localFile;
            fDownload.RemoteFileHash = remoteFile;
            fDownload.Overwrite = overwrite;
            enqueueJob(tKey, fDownload);
        }

        /// <summary>
        /// Runs when a worker ends. Without an error, the reported status is the worker's Result,
        /// or its own status set to Canceled if the worker was cancelled. With an error, the worker's own status is
        /// marked TransferFailed and given the error text. An exception from the handler is logged
        /// and swallowed, so cleanup and dequeuing still happen.
        /// </summary>
        void fileTransfer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var fileTransfer = sender as FileTransferBase;
            try 
	        {
                var transferResult = fileTransfer.TransferStatus;
                if (e.Error == null)
                {
                    if (!e.Cancelled)
                        transferResult = e.Result as TransferStatus;
                    if (e.Cancelled)
                    {
                        transferResult.State = TransferState.Canceled;
                    }
                }
                else
                {
                    transferResult.State = TransferState.TransferFailed;
                    transferResult.Message = e.Error.Message;
                    _log.ErrorFormat("Transfer failed for [{0}]; ITransferStatusHandler [{1}] threw: {2}", fileTransfer.Key, fileTransfer.Key.Handler.GetType().Name, e.Error);
                }
                var status = new List<TransferStatus>();
                status.Add(transferResult);
                fileTransfer.Key.Handler.TransferComplete(status);                
	        }
	        catch (Exception ex)
	        {
                _log.ErrorFormat("TransferComplete notification failed for [{0}]; ITransferStatusHandler [{1}] threw: {2}", fileTransfer.Key, fileTransfer.Key.Handler.GetType().Name, ex);
            }
            finally
            {
                // Removing the finished worker in finally releases its slot even when the handler
                // notification threw.
                clearCompleted(fileTransfer.Key);
            }
            // Runs after the removal, so the ongoing count already shows the freed slot when
            // queued jobs are considered.
            dequeuePending();
        }

        /// <summary>
        /// Passes the worker's percentage and the status object it reported to the key's handler.
        /// Handler exceptions are caught and logged here.
        /// </summary>
        void fileTransfer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var fileTransfer = sender as FileTransferBase;
            try
            {
                var tStatus = e.UserState as TransferStatus;
                fileTransfer.Key.Handler.ProgressChanged(e.ProgressPercentage, tStatus);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("TransferComplete notification failed for [{0}]; ITransferStatusHandler [{1}] threw: {2}", fileTransfer.Key, fileTransfer.Key.Handler.GetType().Name, ex);
            }
        }

        /// <summary>
        /// Keys compare by GUID, so only the worker that completed is removed; a key that is
        /// already gone is ignored.
        /// </summary>
        private void clearCompleted(ChunkyTransferKey key)
        {
            FileTransferBase removedItem;
            if (_ongoing.ContainsKey(key))
                _ongoing.TryRemove(key, out removedItem);
        }

        /// <summary>
        /// Starts queued workers until the running count reaches the limit or the queue runs out.
        /// Entries flagged Canceled are dropped without taking a slot. Example with limit 5, 4
        /// running and queue [A canceled, B, C]: A is dropped, B starts and makes 5 running, and
        /// the loop stops with C still queued.
        /// </summary>
        private void dequeuePending()
        {
            if (_ongoing.Count < _maxOngoingTransfers)
            {
                FileTransferBase pendingTransfer = null;
                if (_pending.Count == 0)
                {
                    if (_log.IsDebugEnabled) _log.Debug("No pending transfers.");
                    return;
                }
                bool done = false;
                while (!done && _ongoing.Count < _maxOngoingTransfers)
                {
                    // TryDequeue returns false when the queue has been emptied during the loop,
                    // and that ends the loop.
                    if (_pending.TryDequeue(out pendingTransfer))
                    {
                        if (pendingTransfer.TransferStatus.State == TransferState.Canceled)
                        {
                            if (_log.IsInfoEnabled) _log.InfoFormat("Dequeue and destroyed canceled transfer: {0}", pendingTransfer.Key);
                        }
                        else
                        {
                            triggerTransfer(pendingTransfer.Key, pendingTransfer);
                        }
                    }
                    else
                    {
                        done = true;
                        _log.Error("Unable to dequeue pending transfer");
                    }
                }
            }
            else
            {
                _log.DebugFormat("Ongoing transfers maxed out; [{0}] transferring now.", _ongoing.Count);
            }
        }

        /// <summary>
        /// The worker joins the ongoing set before it starts, so the count includes it at once and
        /// its completion handler can find it to remove it. TransferStarted is still called if
        /// RunWorkerAsync throws, because that exception is only logged. If the key is already
        /// present, the worker is neither started nor queued.
        /// </summary>
        private void triggerTransfer(ChunkyTransferKey key, FileTransferBase fto)
        {
            if (_ongoing.TryAdd(key, fto))
            {
                try
                {
                    fto.RunWorkerAsync();
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
                key.Handler.TransferStarted(fto.TransferStatus);
            }
            else
            {
                _log.WarnFormat("Unable to add file transfer to ongoing list [{0}]; transfer operation lost!", key);
            }
        }

        /// <summary>
        /// Compares the current running count with the limit. Below the limit the job starts at
        /// once; otherwise it waits at the back of the queue for dequeuePending.
        /// </summary>
        private void enqueueJob(ChunkyTransferKey key, FileTransferBase fto)
        {
            if (_ongoing.Count < _maxOngoingTransfers)
            {
                triggerTransfer(key, fto);
            }
            else
            {
                _pending.Enqueue(fto);
            }
        }
    }
}
