using System;
using RalmeNex.Configuration;
using RalmeNex.Messaging;

using System.Collections.Generic;

namespace RalmeNex.Messaging.Resolvers
{
    /// <summary>
    /// An address and address group resolver which uses the configuration section for messaging.
    /// </summary>
    public class ConfiguredAddressResolver : IAddressResolver
    {
        #region Type Fields
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ConfiguredAddressResolver));
        #endregion

        #region Instance Fields
        private MessageControllerConfigSection _section = null;
        #endregion

        /// <summary>
        /// Until this is called, both resolve methods return nothing: null from ResolveAddress and
        /// an empty list from ResolveGroup.
        /// </summary>
        public void Initialize(MessageControllerConfigSection config)
        {
            _section = config;
        }

        #region IAddressResolver Members
        /// <summary>
        /// Resolves the given address to the information configured for it in the configuration section.
        /// </summary>
        /// <param name="addressReference">The name label of the address to resolve.</param>
        /// <param name="protocol">The <see cref="MessagingProtocols"/> for which the address is requested.</param>
        /// <returns>A <see cref="MessagingAddress"/> instance or null if the address can't be resolved with
        /// this resolver.</returns>
        public MessagingAddress ResolveAddress(string addressReference, MessagingProtocols protocol)
        {
            MessagingAddress creatingAddress = null;
            if (_section != null && _section.Addresses != null)
            {
                foreach (MessagingAddressElement address in _section.Addresses)
                {
                    // Names are compared exactly, including case, and the first match wins.
                    if (address.Name.Equals(addressReference))
                    {
                        creatingAddress = new MessagingAddress(addressReference, address.Name, address.Address);
                        break;
                    }
                }
            }
            return creatingAddress;
        }

        /// <summary>
        /// Resolves the given group to the information configured for it in the configuration section.
        /// </summary>
        /// <param name="groupReference">The name label of the group to resolve.</param>
        /// <param name="protocol">The <see cref="MessagingProtocols"/> for which the address group is requested.</param>
        /// <returns>A <see cref="List{T}"/> where T is <see cref="MessagingAddress"/> instances or an empty list
        /// if the address can't be resolved by this resolver.</returns>
        public List<MessagingAddress> ResolveGroup(string groupReference, MessagingProtocols protocol)
        {
            List<MessagingAddress> addresses = new List<MessagingAddress>();
            if (_section != null && _section.AddressGroups != null)
            {
                foreach (MessagingGroupElement group in _section.AddressGroups)
                {
                    // Only the first group with a matching name is used. Inline addresses come
                    // before resolved references in the result.
                    if (group.Name.Equals(groupReference))
                    {
                        if (group.Addresses != null)
                        {
                            foreach (MessagingAddressElement address in group.Addresses)
                            {
                                MessagingAddress creatingAddress = new MessagingAddress(groupReference, 
                                    address.Name, address.Address);
                                addresses.Add(creatingAddress);
                            }
                        }
                        if (group.AddressRefs != null)
                        {
                            foreach (MessagingAddressRefElement addressRef in group.AddressRefs)
                            {
                               MessagingAddress address = ResolveAddress(addressRef.Name, protocol);
                               // A reference that cannot be resolved is logged and skipped, so the
                               // group resolves partially rather than failing.
                               if (address == null)
                               {
                                   _log.WarnFormat("Unable to resolve address reference [{0}] defined in group [{1}].",
                                       addressRef.Name, groupReference);
                               }
                               else
                               {
                                   addresses.Add(address);
                               }
                            }
                        }
                        break;
                    }
                }
            }
            return addresses;
        }
        #endregion
    }
}
