/*
 * Uploads local files to an SFTP server through a single Rebex Sftp client per instance, resuming
 * each file from the length already on the server. It follows the same sequence as the FTP class:
 * the constructor stores settings, OnConnect logs in under a lock and sets _connnected, OnTransfer
 * uploads each file and records one result for it, and OnDisconnect closes the session. It differs
 * in how login credentials are chosen and in which errors from the remote length lookup stop a
 * file. OnAbort stops the running transfer on the shared client.
 */
using System;
using System.Collections.Generic;
using System.IO;

using RalmeNex;
using RalmeNex.Logic;
using Rebex;
using Rebex.Net;
using RalmeNex.Configuration;
using RalmeNex.Cmd;
using RalmeNex.Security.Cryptography;

namespace RalmeNex.Transfer.FTP
{
    public class SFTP : TransferBase
    {

        #region Member Variables

        /// <summary>
        /// Set once by the constructor and never null afterwards; it supplies the server,
        /// credentials, SSH key settings and directories.
        /// </summary>
        protected FTPConfigElement _settings = null;
        /// <summary>
        /// True only between a successful Login and a successful Disconnect. It is read outside the
        /// lock and checked again inside it.
        /// </summary>
        protected bool _connnected = false;
        /// <summary>
        /// Serializes OnConnect and OnDisconnect on the shared Sftp client.
        /// </summary>
        private Object _connectionLock = new Object();

        /// <summary>
        /// The one Sftp client that all methods share for the life of the instance.
        /// </summary>
        Rebex.Net.Sftp _ftp = new Rebex.Net.Sftp();

        #endregion


        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException for null settings. With debug logging on, Rebex writes an
        /// Info-level log to rebexDebug.log in the working directory.
        /// </summary>
        public SFTP(FTPConfigElement settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;

            // Start Logging
            if (Log.IsDebugEnabled)
                _ftp.LogWriter = new Rebex.FileLogWriter(".\\rebexDebug.log", LogLevel.Info);

            // SourceFolder locates the local files. OnTransfer reads the remote directory from
            // _settings.DestinationDirectory.
            SourceFolder = _settings.SourceDirectory;
            DestinationFolder = _settings.DestinationDirectory;
        }

        #endregion
        #region Operations - Transfer

        /// <summary>
        /// Uploads each file over the logged-in session and returns one result per file, or a
        /// single success result for an empty list. An error from ChangeDirectory before the loop
        /// is not caught and escapes to the caller.
        /// </summary>
        protected override TransferResults OnTransfer(List<TransferrableFile> files)
        {
            TransferResults allresults = new TransferResults();
            TransferResult result = null;
            Stream localFS = null;
            // Holds the resume offset: the remote file's length, or 0 when the lookup fails with a
            // code that is treated as "not found".
            long localLength = -1;
            long transferLength = 0;
            string filename = String.Empty;

            // A null or empty list returns one successful result with no FileName and makes no
            // server call.
            if (files == null || files.Count == 0)
            {
                result = new TransferResult();
                result.Result = new WhyBool(true, "No Files Supplied");
                allresults.AddResult(result);
                return allresults;
            }

            // Binary mode keeps the remote byte count comparable with the local stream length.
            _ftp.TransferType = SftpTransferType.Binary;
            _ftp.Timeout = -1;
            // Changed once per call; the short file names below resolve relative to this
            // directory.
            if (!Utilities.IsNullOrEmpty(_settings.DestinationDirectory))
            {
                _ftp.ChangeDirectory(_settings.DestinationDirectory);
            }

            foreach (TransferrableFile file in files)
            {
                try
                {
                    filename = Path.Combine(SourceFolder, file.FileName);

                    // check we have the file...
                    if (File.Exists(filename))
                    {

                        // get a stream for it
                        localFS = File.OpenRead(filename);

                        // Only the final path segment is used remotely, so any subfolders in
                        // file.FileName are not created on the server.
                        String shortFileName = Path.GetFileName(filename);

                        try
                        {
                            if (Log.IsDebugEnabled) {
                                Log.DebugFormat("Getting remote file length [{0}]", shortFileName);
                            }

                            localLength = _ftp.GetFileLength(shortFileName);

                            if (Log.IsDebugEnabled) {
                                Log.DebugFormat("Remote file length = {0} for file [{1}].", localLength.ToString(), shortFileName);
                            }
                        }
                        catch (SftpException ex)
                        {
                            if (Log.IsDebugEnabled) {
                                Log.DebugFormat("GetFileLength error code = {0} for file [{1}].", ex.Code.ToString(), shortFileName);
                            }

                            // Only PermissionDenied and OperationUnsupported fail the file. Every
                            // other SFTP error code is taken to mean the remote file is absent,
                            // and the upload starts at 0.
                            switch (ex.Code)
                            {
                                case SftpErrorCode.PermissionDenied:
                                case SftpErrorCode.OperationUnsupported:
                                    result = new TransferResult();
                                    result.FileName = file;
                                    result.Result = new WhyBool(false, String.Format("FTP Transfer failed: [{0}] - {1}", ex.Status.ToString(), ex.Message));

                                    allresults.AddResult(result);

                                    if (localFS != null)
                                    {
                                        localFS.Close();
                                        localFS = null;
                                    }

                                    // Closes the stream before continue; the finally block then
                                    // finds it null.
                                    continue;
                                default:
                                    if (Log.IsDebugEnabled) {
                                        Log.DebugFormat("File [{0}] does not already exist. Continuing upload...", shortFileName);
                                    }
                                    // Example: a 2048-byte file that does not exist remotely gets
                                    // offset 0 and is sent in full.
                                    localLength = 0;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Log.IsErrorEnabled) {
                                Log.ErrorFormat("FTP GetFileLength failed for file name [{0}]. Continuing upload.... - {1}", shortFileName, ex);
                            }

                            // A non-SFTP error while reading the remote length is logged at error
                            // level, and the whole file is still sent from offset 0.
                            localLength = 0;
                        }

                        // Resumes only when the remote copy is shorter than the local file.
                        if (localLength < localFS.Length)
                        {
                            // Example: local 2048 bytes and remote 1024 bytes give transTotal
                            // 1024, and the local stream is moved to position 1024.
                            long transTotal = localFS.Length - localLength;

                            // The local position must equal the remote offset passed to PutFile;
                            // otherwise the start of the file would be appended again.
                            localFS.Seek(localLength, SeekOrigin.Begin);

                            // Result is changed below only when the byte count does not match.
                            result = new TransferResult(file);

                            DateTime startTime = DateTime.Now;

                            // transfer it to FTP
                            transferLength = _ftp.PutFile(localFS, shortFileName, localLength, -1);

                            result.Duration = DateTime.Now - startTime;
                            result.TransferredSize = transferLength;

                            // Any difference from transTotal fails the file. Whatever was written
                            // stays on the server, and the next run resumes from its length.
                            if (transferLength != transTotal)
                            {
                                // transfer is incomplete...
                                result.Result = new WhyBool(false, String.Format("FTP Transfer failed: transferred length [{1}] less than length needed to transfer [{2}] for file [{0}].", shortFileName, transferLength, transTotal));
                            }

                            allresults.AddResult(result);
                        }
                        else
                        {
                            // nothing transferred
                            result = new TransferResult();
                            result.FileName = file;
                            // Covers remote files that are equal in length or longer, such as an
                            // already completed upload. Nothing is sent.
                            result.Result = new WhyBool(false, String.Format("FTP Transfer failed: remote file length is greater or equal to local file lenght [{0}].", shortFileName));

                            allresults.AddResult(result);
                        }

                        if (localFS != null)
                        {
                            localFS.Close();
                            localFS = null;
                        }

                    }
                    else // file not found
                    {
                        result = new TransferResult();
                        result.FileName = file;
                        // A missing local file fails only its own entry, and the loop goes on.
                        result.Result = new WhyBool(false, String.Format(GlobalResources.CommonErrors.ERR_FILE_NOT_FOUND, filename));

                        allresults.AddResult(result);
                    }
                }
                catch (SftpException ex)
                {
                    // SFTP errors from PutFile are recorded against the current file; the loop
                    // then continues.
                    if (Log.IsErrorEnabled) {
                        Log.ErrorFormat("FTP Transfer Failed for file [{0}] - {1}", filename, ex);
                    }

                    result = new TransferResult();
                    result.FileName = file;
                    result.Result = new WhyBool(false, String.Format("FTP Transfer failed: [{0}] - {1}", ex.Status.ToString(), ex.Message));

                    allresults.AddResult(result);
                }
                catch (Exception ex)
                {
                    // Other errors, such as local I/O failures while opening or reading the file,
                    // are recorded the same way.
                    if (Log.IsErrorEnabled) {
                        Log.ErrorFormat("FTP Transfer Failed for file [{0}] - {1}", filename, ex);
                    }

                    result = new TransferResult();
                    result.FileName = file;
                    result.Result = new WhyBool(false, String.Format("FTP Transfer failed: {0}", ex.Message));

                    allresults.AddResult(result);
                }
                finally
                {
                    // Ensures the local stream is closed on every path before the next file.
                    if (localFS != null)
                    {
                        localFS.Close();
                        localFS = null;
                    }
                }
            }

            // For a non-empty list, holds one result per input file, in order.
            return allresults;
        }

        #endregion

        #region Operations - Connect

        /// <summary>
        /// Connects and authenticates once per connected period. Errors are thrown as
        /// TransferException, and _connnected stays false so a later call retries.
        /// </summary>
        protected override WhyBool OnConnect()
        {

            WhyBool result = new WhyBool(_connnected);

            if (_connnected)
            {
                return result;
            }

            // Checks the flag again under the lock so that a thread that waited does not connect a
            // second time.
            lock (this._connectionLock)
            {
                if (_connnected)
                {
                    return result;
                }

                try
                {

                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("Connecting to FTP Server [{0}:{1}]", _settings.Server, _settings.Port);
                    }

                    // Uses the plain SSH connection; no SSL mode applies, unlike the FTP class.
                    _ftp.Connect(_settings.Server, _settings.Port);

                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("FTP Connect Complete. Logging in as user [{0}]", _settings.User);
                    }

                    // A non-empty PrivateKey path selects key authentication. The key is also
                    // combined with the password when one is set; without a key, only the password
                    // is used.
                    if (_settings.SSHConfig != null && !Utilities.IsNullOrEmpty(_settings.SSHConfig.PrivateKey))
                    {
                        if (Log.IsDebugEnabled) Log.DebugFormat("Private Key provided. Loading key file [{0}]", _settings.SSHConfig.PrivateKey);

                        // The key is loaded from the configured file using the passphrase. A load
                        // failure is caught below and rethrown as TransferException.
                        SshPrivateKey key = new SshPrivateKey(_settings.SSHConfig.PrivateKey, _settings.SSHConfig.PassPhrase);

                        if (!Utilities.IsNullOrEmpty(_settings.Password))
                        {
                            if (Log.IsDebugEnabled) Log.DebugFormat("Logging in with Password AND SSH Key...");

                            _ftp.Login(_settings.User, _settings.Password, key);
                        }
                        else
                        {
                            if (Log.IsDebugEnabled) Log.DebugFormat("Logging in with SSH Key...");

                            _ftp.Login(_settings.User, key);
                        }
                        
                    }
                    else
                    {
                        if (Log.IsDebugEnabled) Log.DebugFormat("Logging in with Password...");

                        _ftp.Login(_settings.User, _settings.Password);
                    }

                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("FTP User Logged in.");
                    }

                    // Set only after Login succeeds, so a failed authentication leaves the
                    // instance disconnected.
                    _connnected = true;
                    result.Value = _connnected;

                }
                catch (FtpException ex)
                {
                    throw new TransferException(String.Format("FTP Connect failed: [{0}]", ex.Status.ToString()), ex);
                }
                catch (Exception ex)
                {
                    throw new TransferException("FTP Connect failed.", ex);
                }
            }


            return result;
        }

        /// <summary>
        /// Returns true when it completes, and does nothing when not connected. A Disconnect
        /// failure throws TransferException and leaves the flag true.
        /// </summary>
        protected override WhyBool OnDisconnect()
        {
            WhyBool result = new WhyBool(true);

            if (!_connnected)
                return result;

            lock (this._connectionLock)
            {
                if (_connnected)
                {
                    try
                    {
                        if (Log.IsDebugEnabled) {
                            Log.DebugFormat("Disconnecting from [{0}:{1}]", _settings.Server, _settings.Port);
                        }

                        _ftp.Disconnect();

                        if (Log.IsDebugEnabled) {
                            Log.DebugFormat("Disconnected from [{0}:{1}]", _settings.Server, _settings.Port);
                        }

                        // Cleared only after a successful Disconnect, so the next OnConnect
                        // reconnects.
                        _connnected = false;
                    }
                    catch (FtpException ex)
                    {
                        throw new TransferException(String.Format("FTP Disconnect failed: [{0}]", ex.Status.ToString()), ex);
                    }
                    catch (Exception ex)
                    {
                        throw new TransferException("FTP Disconnect failed.", ex);
                    }

                }
            }

            return result;
        }

        #endregion 

        /// <summary>
        /// Stops the transfer in progress on the shared client without taking the connection lock.
        /// </summary>
        protected override void OnAbort()
        {
            this._ftp.AbortTransfer();
        }
    }

}
