/*
 * Registers this client with a remote crypto agent over JSON HTTP by sending its own public key
 * and recording the agent's public key. Register prepares the shared key set, then posts a
 * Registration through PostIt, which turns the callback-based PostAsync into an awaitable task and
 * raises an exception for a non-"0" error code. RegisterAndExchangeKeys wraps Register.
 */
using RalmeNex.Crypto.Dto;
using RalmeNex.Web.Services.Common;
using log4net;
using System;
using System.Threading.Tasks;

namespace RalmeNex.Crypto.Clients
{
    public class AsyncCryptoJSON : ServiceStack.ServiceClient.Web.JsonServiceClient, IAsyncCryptoClient
    {
        private static ILog _log = LogManager.GetLogger(typeof (AsyncCryptoJSON));
        /// <summary>
        /// Created on the first Register and rekeyed on each later one, so all registrations on one
        /// instance share one key set and its peer key table.
        /// </summary>
        private KeySet _keySet = null;

        public AsyncCryptoJSON(string uri) : base(uri)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Connected to [{0}]", uri);
            }
        }

        /// <summary>
        /// Completes the source from PostAsync's success or failure callback and awaits it. A
        /// non-null response whose status code is not "0" is thrown with the agent's message, and
        /// the finished source is returned so callers read the response through Result.Task.Result.
        /// </summary>
        private async Task<TaskCompletionSource<T>> PostIt<T,U>(ReturnableRequest<T> request) where T : Response
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            PostAsync(request, 
                (response) => { tcs.SetResult(response); }, 
                (response, e) => { tcs.SetException(e); });

            await tcs.Task;
            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;
                if (response != null)
                {
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }

            return tcs;
        }

        public event RegistrationStateChangeHandler RegistrationChanged;

        public async Task<bool> Register(string context, CommunicationLevels comLevel)
        {
            if (_keySet == null)
            {
                _keySet = KeySet.Initiate();
            }
            else
            {
                _keySet.Rekey();
            }

            var request = new Registration()
            {
                RegistrationContext = context,
                PublicKeyXML = _keySet.PublicKeyXML,
            };

            var t = PostIt<RegistrationResponse, TaskCompletionSource<RegistrationResponse>>(request);
            await t;

            if (t.IsFaulted)
            {
                throw t.Exception;
            }

            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            RegistrationResponse response = t.Result.Task.Result;
            // The agent's public key XML is both the dictionary key and the peer state's key; if
            // that key is already recorded, TryAdd keeps the earlier entry.
            PeerCommunicationState peerState = new PeerCommunicationState(response.PublicKeyXML, 0);
            _keySet.PeerKeys.TryAdd(response.PublicKeyXML, peerState);
            return true;
        }

        public async Task<bool> RegisterAndExchangeKeys(string context, CommunicationLevels commLevel)
        {
            var t = this.Register(context, commLevel);
            await t;

            if (t.IsFaulted)
            {
                throw t.Exception;
            }

            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            // Register either returns true or throws, so this returns true whenever it is reached.
            if (!t.Result)
            {
                return false;
            }

            return true;
        }
    }
}
