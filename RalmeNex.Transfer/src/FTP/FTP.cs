/*
 * Uploads local files to an FTP or FTPS server through a single Rebex Ftp client per instance,
 * resuming each file from the byte count already on the server. The constructor copies the
 * settings. OnConnect opens and logs in that client under a lock and sets _connnected. OnTransfer
 * then walks the file list over the same session, and OnDisconnect closes it and clears the flag.
 * Each input file adds one TransferResult to the returned TransferResults, so a failure on one
 * file is recorded and the loop goes on to the next. OnAbort uses the same client without taking
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Rebex;
using Rebex.IO;
using Rebex.Net;

using RalmeNex;
using RalmeNex.Logic;
using RalmeNex.Configuration;
using RalmeNex.Cmd;

namespace RalmeNex.Transfer.FTP
{
    public class FTP : TransferBase
    {

        #region Member Variables

        /// <summary>
        /// Set once by the constructor and never null afterwards; it supplies the server,
        /// credentials, security mode and directories read by every other method.
        /// </summary>
        protected FTPConfigElement _settings = null;
        /// <summary>
        /// True only between a successful Login in OnConnect and a successful Disconnect in
        /// OnDisconnect. It is read outside the lock as a fast path and checked again inside it.
        /// </summary>
        protected bool _connnected = false;
        /// <summary>
        /// Serializes OnConnect and OnDisconnect so that two threads cannot connect or disconnect
        /// the shared client at the same time.
        /// </summary>
        private Object _connectionLock = new Object();

        /// <summary>
        /// The one client that all methods share. Options set in the constructor and in OnConnect
        /// therefore carry over to every later transfer on this instance.
        /// </summary>
        Rebex.Net.Ftp _ftp = new Rebex.Net.Ftp();

        #endregion

        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException for null settings. When debug logging is on, Rebex also
        /// writes its own Info-level log to rebexDebug.log in the working directory.
        /// </summary>
        public FTP(FTPConfigElement settings)
        {
            if ( settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;

            // Start Logging
            if (Log.IsDebugEnabled)
                _ftp.LogWriter = new Rebex.FileLogWriter(".\\rebexDebug.log", LogLevel.Info);

            // Passive mode is read once here, so later changes to the settings object do not reach
            // the client.
            _ftp.Passive = _settings.Passive;
            // SourceFolder is joined with each file name in OnTransfer to find the local file.
            // OnTransfer reads the remote directory from _settings.DestinationDirectory, not from
            // DestinationFolder.
            SourceFolder = _settings.SourceDirectory;
            DestinationFolder = _settings.DestinationDirectory;
        }

        #endregion

        #region Operations - Transfer

        /// <summary>
        /// Uploads each file over the session opened by OnConnect and returns one result per file,
        /// or a single result for an empty list. Errors for a single file are caught inside the
        /// loop, but an error from ChangeDirectory before the loop escapes to the caller.
        /// </summary>
        protected override TransferResults OnTransfer(List<TransferrableFile> files)
        {
            TransferResults allresults = new TransferResults();
            TransferResult result = null;
            Stream localFS = null;
            // Holds the offset the upload resumes from: the remote file's current length, or 0
            // when the server reports that the file does not exist.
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

            // Binary mode sends bytes unchanged, so the remote length can be compared directly
            // with the local stream length.
            _ftp.TransferType = FtpTransferType.Binary;
            // A timeout of -1 tells Rebex to place no time limit on operations, so long uploads
            // are not cut off.
            _ftp.Timeout = -1;
            // The directory is changed once per call, so the short names used in GetFileLength and
            // PutFile resolve inside it.
            if (!Utilities.IsNullOrEmpty(_settings.DestinationDirectory))
            {
                _ftp.ChangeDirectory(_settings.DestinationDirectory);
            }

            foreach (TransferrableFile file in files)
            {
                try
                {
                    // Assigned outside the inner try so that the catch blocks below can log the
                    // full local path.
                    filename = Path.Combine(SourceFolder, file.FileName);

                    // check we have the file...
                    if (File.Exists(filename))
                    {

                        // get a stream for it
                        localFS = File.OpenRead(filename);

                        // Only the last path segment is used on the server, so any subfolder part
                        // of file.FileName is dropped remotely.
                        String shortFileName = Path.GetFileName(filename);
                        try
                        {
                            if (Log.IsDebugEnabled) {
                                Log.DebugFormat("Getting remote file length [{0}]", shortFileName);
                            }

                            // The remote size sets where the upload restarts.
                            localLength = _ftp.GetFileLength(shortFileName);

                            if (Log.IsDebugEnabled) {
                                Log.DebugFormat("Remote file length = {0} for file [{1}].", localLength.ToString(), shortFileName);
                            }
                        }
                        catch (FtpException ex)
                        {
                            if (Log.IsDebugEnabled)
                            {
                                Log.DebugFormat("GetFileLength error code = {0} for file [{1}].", ex.Response.Code.ToString(), shortFileName);
                            }

                            // These three reply codes are all read as "no usable remote copy", so
                            // the whole file is sent.
                            if (ex.Response.Code == 550 || ex.Response.Code == 553 || ex.Response.Code == 502) {
                                // 550 = file not found 553 = file name not allowed 502 = command not implemented
                                if (Log.IsDebugEnabled) {
                                    Log.DebugFormat("File [{0}] does not already exist. Continuing upload...", shortFileName);
                                }
                                // Example: a new 1000-byte file gets offset 0 and is sent in full.
                                localLength = 0;
                            }
                            else {
                                // some unknown exception occured, log it and continue
                                result = new TransferResult();
                                result.FileName = file;
                                // Any other reply code fails only this file. The stream is closed
                                // here before continue; the finally block's null check keeps it
                                // from being closed twice.
                                result.Result = new WhyBool(false, String.Format("FTP Transfer failed: [{0}] - {1}", ex.Status.ToString(), ex.Message));

                                allresults.AddResult(result);

                                if (localFS != null)
                                {
                                    localFS.Close();
                                    localFS = null;
                                }
                                continue;
                            }
                            
                        }

                        // A remote copy that is smaller than the local file is resumed.
                        if (localLength < localFS.Length)
                        {

                            // Example: local 1000 bytes and remote 400 bytes give transTotal 600.
                            long transTotal = localFS.Length - localLength;

                            // The local read position must match the remote offset; otherwise
                            // bytes from the start of the file would be appended after the
                            // existing 400.
                            localFS.Seek(localLength, SeekOrigin.Begin);

                            // Only a length mismatch below sets Result here; otherwise Result
                            // stays as this constructor leaves it.
                            result = new TransferResult(file);

                            DateTime startTime = DateTime.Now;

                            // transfer it to FTP
                            transferLength = _ftp.PutFile(localFS, shortFileName, localLength, -1);

                            // The duration covers only the PutFile call, not the length lookup or
                            // the directory change.
                            result.Duration = DateTime.Now - startTime;
                            result.TransferredSize = transferLength;

                            // Example: 550 bytes sent when 600 were needed fails the file, but the
                            // partial transfer stays on the server and a later run resumes from
                            // its new length.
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
                            // Reached when the remote file is as long as or longer than the local
                            // one, including one already fully uploaded. Nothing is sent and the
                            // file is reported as failed.
                            result.Result = new WhyBool(false, String.Format("FTP Transfer failed: remote file length is greater or equal to local file lenght [{0}].", shortFileName));

                            allresults.AddResult(result);
                        }

                        // Closes the stream as soon as the file is handled rather than waiting for
                        // the finally block.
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
                        // A missing local file fails only that entry. No stream was opened, so
                        // there is nothing to close.
                        result.Result = new WhyBool(false, String.Format(GlobalResources.CommonErrors.ERR_FILE_NOT_FOUND, filename));

                        allresults.AddResult(result);
                    }
                }
                catch (FtpException ex)
                {
                    // FTP errors from PutFile or GetFileLength's rethrow path end up here,
                    // recorded against the current file.
                    if (Log.IsErrorEnabled)
                    {
                        Log.ErrorFormat("FTP Transfer Failed for file [{0}] - {1}", filename, ex);
                    }

                    result = new TransferResult();
                    result.FileName = file;
                    result.Result = new WhyBool(false, String.Format("FTP Transfer failed: [{0}] - {1}", ex.Status.ToString(), ex.Message));

                    allresults.AddResult(result);
                }
                catch (Exception ex)
                {
                    // Non-FTP errors, such as a failure to open or read the local file, are
                    // recorded the same way so that the loop continues.
                    if (Log.IsErrorEnabled)
                    {
                        Log.ErrorFormat("FTP Transfer Failed for file [{0}] - {1}", filename, ex);
                    }

                    result = new TransferResult();
                    result.FileName = file;
                    result.Result = new WhyBool(false, String.Format("FTP Transfer failed: {0}", ex.Message));

                    allresults.AddResult(result);
                }
                finally
                {
                    // Runs after every path, including continue, so a stream left open by an
                    // exception is always closed before the next file.
                    if (localFS != null)
                    {
                        localFS.Close();
                        localFS = null;
                    }
                }
            }

            // For a non-empty list, holds exactly one result per input file, in input order.
            return allresults;
        }

        #endregion

        #region Operations - Connect

        /// <summary>
        /// Connects and logs in only once per connected period. A failure is thrown as a
        /// TransferException rather than returned, and it leaves _connnected false so a later call
        /// tries again.
        /// </summary>
        protected override WhyBool OnConnect()
        {

            WhyBool result = new WhyBool(_connnected);

            if (_connnected)
            {
                return result;
            }

            // Double-checked locking: a thread that waited here finds the flag already set by the
            // thread that connected first and skips the second Connect.
            lock (this._connectionLock)
            {
                if (_connnected)
                {
                    return result;
                }

                try
                {
                    // validate server certificates
                    _ftp.Settings.SslAcceptAllCertificates = false;

                    // if it is supported, add in the certificate
                    if (_settings.X509Config != null && _settings.X509Config.Authenticate)
                    {
                        // A client certificate is offered from the certificate store only when the
                        // X509 settings ask for authentication.
                        _ftp.Settings.SslClientCertificateRequestHandler = CertificateRequestHandler.StoreSearch;
                    }

                    SslMode mode;
                    // Maps the configured security onto Rebex's SSL mode. Plain gives an
                    // unencrypted session, and any unlisted value falls back to Explicit.
                    switch (_settings.Security)
                    {
                        case FTPSecurity.Explicit:
                            mode = SslMode.Explicit;
                            break;
                        case FTPSecurity.Implicit:
                            mode = SslMode.Implicit;
                            break;
                        case FTPSecurity.Plain:
                            mode = SslMode.None;
                            break;
                        default:
                            mode = SslMode.Explicit;
                            break;
                    }

                    // Keeps the control connection alive while a long data transfer runs.
                    _ftp.Settings.KeepAliveDuringTransfer = true;

                    if (Log.IsDebugEnabled) {
                        // Logs the library's values before the two lines below overwrite them.
                        Log.DebugFormat("SslReuseSessions = [{0}] ReuseControlConnectionSession = [{1}]", _ftp.Settings.SslReuseSessions, _ftp.Settings.ReuseControlConnectionSession);
                    }

                    _ftp.Settings.SslReuseSessions = true;
                    _ftp.Settings.ReuseControlConnectionSession = true;

                    // The server name is given to SSL so that the server certificate is checked
                    // against it, with SslAcceptAllCertificates left false.
                    _ftp.Settings.SslServerName = _settings.Server;
                    _ftp.Settings.SslAcceptAllCertificates = false;
                    String Response;
                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("Connecting to FTP Server [{0}:{1}]", _settings.Server, _settings.Port);
                    }

                    Response = _ftp.Connect(_settings.Server, _settings.Port, mode);

                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("FTP Connect Complete. Logging in as user [{0}]", _settings.User);
                    }

                    // Login follows Connect on the same client; any exception from either step is
                    // wrapped below.
                    _ftp.Login(_settings.User, _settings.Password);

                    if (Log.IsDebugEnabled) {
                        Log.DebugFormat("FTP User Logged in.");
                    }


                    // Set only after Login succeeds, so OnTransfer can rely on an authenticated
                    // session.
                    _connnected = true;
                    result.Value = _connnected;
                }
                catch (FtpException ex)
                {
                    // Keeps the Rebex status in the message and the original exception as the
                    // inner exception.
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
        /// Always returns true when it completes. When not connected it does nothing; a failed
        /// Disconnect throws TransferException and leaves _connnected true.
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

                        // Cleared only after Disconnect succeeds, so OnConnect will connect again
                        // next time.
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
        /// Calls Abort on the shared client without the connection lock, so it can reach a transfer
        /// that OnTransfer is still running.
        /// </summary>
        protected override void OnAbort()
        {
            this._ftp.Abort();
        }

    }

}
