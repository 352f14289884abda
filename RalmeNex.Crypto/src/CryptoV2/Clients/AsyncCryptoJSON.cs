using System;
using System.Collections.Generic;
using ServiceStack.ServiceInterface;
using ServiceStack.Service;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.ServiceClient;
using ServiceStack.ServiceClient.Web;
using System.Threading.Tasks;
using RalmeNex.CryptoV2.Dto;

namespace RalmeNex.CryptoV2.Clients
{
    /// <summary>
    /// This is a crypto client that uses the JSON content type and base Web
    /// client.
    /// </summary>
    public class AsyncCryptoJSON : JsonServiceClient, RalmeNex.Crypto.Clients.IAsyncCryptoClient
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(AsyncCryptoJSON));

		/// <summary>
		/// Stays null until the first Register call creates it.
		/// </summary>
		private RalmeNex.Crypto.KeySet _keySet = null;

		public AsyncCryptoJSON(string uri)
            : base(uri)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Connected to [{0}]", uri);
            }
        }

        #region IAsyncCryptoClient Implementation

        public RalmeNex.Crypto.Clients.RegistrationStates RegistrationState 
		{ 
			get { throw new NotSupportedException(); }
		}
        public event RalmeNex.Crypto.Clients.RegistrationStateChangeHandler RegistrationChanged;

		/// <summary>
		/// Each call renews the local keys before sending: the first creates the key set and later
		/// calls rekey it, so the server always receives the current public key.
		/// </summary>
		public async Task<bool> Register(string context, CommunicationLevels comLevel)
		{
			// before we register, let's do house keeping on the keys
			if (this._keySet == null)
			{
				this._keySet = RalmeNex.Crypto.KeySet.Initiate();
			}
			else
			{
				this._keySet.Rekey();
			}

			// before we wade into the intricacies of this, let's do the bare metalish thing...
			RalmeNex.CryptoV2.Dto.Registration request = new RalmeNex.CryptoV2.Dto.Registration();
			request.RegistrationContext = context;
			request.PublicKeyXML = this._keySet.PublicKeyXML;

			Task<TaskCompletionSource<RalmeNex.CryptoV2.Dto.RegistrationResponse>> t
				= this.PostIt<RalmeNex.CryptoV2.Dto.RegistrationResponse, TaskCompletionSource<RalmeNex.CryptoV2.Dto.RegistrationResponse>>(request);
			await t; if (t.IsFaulted) { throw t.Exception; } if (t.IsCanceled) { throw new TaskCanceledException(); }

			// PostIt returns the completion source only after its task has completed, so reading
			// Result here does not block.
			RalmeNex.CryptoV2.Dto.RegistrationResponse response = t.Result.Task.Result;

			// add the registration key
			RalmeNex.Crypto.PeerCommunicationState peerState = new RalmeNex.Crypto.PeerCommunicationState(response.PublicKeyXML, 0);
			// TryAdd leaves an existing entry in place, so re-registering against an unchanged
			// server key keeps the earlier peer state.
			this._keySet.PeerKeys.TryAdd(response.PublicKeyXML, peerState);

			// Failures surface as exceptions from PostIt, so a returned value is always true.
			return true;
		}

		public Task<bool> Register(string context, string hostName, TimeSpan registrationFrequency, TimeSpan fileTransferFrequency)
		{
			throw new NotSupportedException();
		}

		public void Register(string context, TimeSpan registrationFrequency, string hostName, TimeSpan fileTransferFrequency)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The outcome matches Register's, and any exception from it propagates unchanged.
		/// </summary>
		public async Task<bool> RegisterAndExchangeKeys(string context, CommunicationLevels commLevel)
		{
			// call the blocking registration call... this processes the registration request and
			// the return info is digested and registered as well.
			Task<bool> tReg = this.Register(context, commLevel);

			// await the response
			await tReg; if (tReg.IsFaulted) { throw tReg.Exception; } if (tReg.IsCanceled) { throw new TaskCanceledException(); }

			// if it's false, registration failed
			if (!tReg.Result)
			{
				return false;
			}

			return true;
		}

		public Task<bool> RegisterAndExchangeKeys(string context)
		{
			throw new NotSupportedException();
		}

		public Task<bool> Unregister(string context)
		{
			throw new NotSupportedException();
		}

		public bool UnregisterBlocking(string context)
		{
			throw new NotSupportedException();
		}

		#endregion // IAsyncCryptoClient Implementation

		#region PostIt - Response Interface

		/// <summary>
		/// Turns the callback-based PostAsync into a task. The success callback sets the result and
		/// the error callback sets the exception, and awaiting the task returns control once either
		/// has fired.
		/// </summary>
		private async Task<TaskCompletionSource<T>> PostIt<T, U>(RalmeNex.Rpc.ReturnableRequest<T> request)
			where T : RalmeNex.Rpc.Response
		{
			// the tcs is the TaskCompletionSource... this will allow us to provide post back to the UX
			TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();

			// post the asynchronous request 
			// the first lambda sets the result to the response
			// the second lambda sets the exception on the task completion source.
			this.PostAsync<T>(request
				, response => tcs.SetResult(response)
				, (response, e) => tcs.SetException(e));

			// await the task change status
			await tcs.Task;
			if (tcs.Task.IsFaulted) { throw tcs.Task.Exception; } 
			if (tcs.Task.IsCanceled) { throw new TaskCanceledException(); 
			}

			// if the task finished successfully, check the result and bubble any internal exceptions.
			if (tcs.Task.IsCompleted)
			{
				// get the request...
				T response = tcs.Task.Result as T;
				if (response != null)
				{
					// The comparison is a string comparison, so any code other than the exact
					// string "0" counts as a failure.
					if (!response.ResponseStatus.ErrorCode.Equals("0"))
					{
						throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
					}
				}
			}

			// return the task up to the user...
			return tcs;
		}

		#endregion // PostIt - Response Interface
	}
}
