/*
 * Checks each incoming remoting request against a list of allowed client IP addresses and refuses
 * the call by throwing when the address isn't on it. The constructor reads a semicolon-separated
 * list from the sink's configuration properties, parses every entry and throws if the key is
 * missing or empty. ProcessRequest then reads the client address from the transport headers and
 * compares it with each parsed entry. The parsed array is the only state shared between the two.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels.Tcp;

using log4net;

namespace RalmeNex.Remoting
{
    /// <summary>
    /// Server sink that restricts remoting requests to a configured
    /// list of allowed client ip addresses
    /// </summary>
    class IPRestrictionServerSink : CustomSinkBase
    {
        #region Private Fields

        /// <summary>
        /// Key looked up in the sink's configuration properties; it is also quoted in both
        /// constructor error messages.
        /// </summary>
        private const string _IPAddresses_ = "AllowedIPAddresses";

        /// <summary>
        /// Filled once by the constructor and only read afterwards by ProcessRequest.
        /// </summary>
        private IPAddress[] _allowedIPs = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor...
        /// </summary>
        /// <param name="data">The sink creation data holding the allowed ip addresses</param>
        public IPRestrictionServerSink(SinkCreationData data) : base()
        {         
            // Missing configuration data, a missing property bag or a missing key all lead to the
            // same exception below.
            if (data.ConfigurationData != null && data.ConfigurationData.Properties != null &&
                data.ConfigurationData.Properties[_IPAddresses_] != null)
            {
                string val = data.ConfigurationData.Properties[_IPAddresses_].ToString();

                if (val != null && val != string.Empty)
                {
                    // Example: "a; b" splits into "a" and " b", and Trim removes the space before
                    // parsing. A trailing semicolon yields an empty entry, which IPAddress.Parse
                    // rejects with a FormatException, so construction fails.
                    string[] ips = val.Split(';');

                    // One slot per split entry. Splitting a non-empty string gives at least one
                    // entry, so the array is never empty once this constructor finishes.
                    _allowedIPs = new IPAddress[ips.Length];

                    for (int i = 0; i < ips.Length; i++)
                    {
                        _allowedIPs[i] = IPAddress.Parse(ips[i].Trim());

                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat("Allowed ip [{0}]",
                                _allowedIPs[i].ToString());
                        }
                    }
                }
                else
                {
                    throw new CustomSinkException(
                        string.Format("IPRestrictionServerSink requires a list of semicolon " +
                        "separated ip addresses in an attribute call [{0}]", _IPAddresses_));
                }
            }
            else
            {
                throw new CustomSinkException(
                    string.Format("IPRestrictionServerSink requires a list of semicolon " +
                    "separated ip addresses in an attribute call [{0}]", _IPAddresses_));
            }            
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// handling the processing of the client request
        /// Rejects the request if the client ip address is not in the allowed list
        /// </summary>
        /// <param name="message">The request message</param>
        /// <param name="headers">The headers associated with the transport</param>
        /// <param name="stream">The stream ref</param>
        /// <param name="state">The state object</param>
        protected override void ProcessRequest(
            IMessage message, ITransportHeaders headers, ref Stream stream,
            ref object state)
        {
            // The as-cast yields null if the header is absent or isn't an IPAddress, which sends
            // the request to the rejecting branch at the end.
            IPAddress clientAddress = headers[CommonTransportKeys.IPAddress] as IPAddress;
            bool allowed = false;

            // With no client address the request is rejected.
            if (clientAddress != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Got A request from ip [{0}]",
                        clientAddress.ToString());
                }

                if (_allowedIPs != null && _allowedIPs.Length > 0)
                {
                    foreach (IPAddress ip in _allowedIPs)
                    {
                        // IPAddress.Equals compares the address family as well as the bytes, so an
                        // IPv4 entry does not match the IPv4-mapped IPv6 form of the same address.
                        if (clientAddress.Equals(ip))
                        {
                            allowed = true;
                            break;
                        }
                    }

                    if (!allowed)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat("ip [{0}] is not authorized.",
                                clientAddress.ToString());
                        }

                        // Throwing is how the call is refused; returning normally from this method
                        // lets the request through.
                        throw new CustomSinkException(
                            string.Format("The supplied ip address [{0}] is not authorized to " +
                            "connect to the service.", clientAddress.ToString()));
                    }
                }
                else
                {
                    // With an empty list the method returns without throwing, so the request is
                    // not blocked.
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("No ip addresses are configured");
                    }
                }
            }
            else
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Client Address Is Null. Shouldn't be.");
                }

                throw new CustomSinkException(
                    "The client ip address could not be determined; the request is not authorized.");
            }
        }

        #endregion
    }
}
