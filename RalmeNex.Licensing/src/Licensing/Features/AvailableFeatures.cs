/*
 * Declares four concrete features, each a serializable AvailableFeature subclass whose
 * parameterless constructor passes a fixed pair of name and description constants to the base
 * constructor. A further feature follows the same pattern: a subclass holding its own two
 * constants.
 */
using System;
using System.Security.Permissions;

using RalmeNex.Licensing;

namespace RalmeNex.Licensing.Features
{
    #region IdaClient
    /// <summary>
    /// The attribute is repeated on every subclass because SerializableAttribute is not inherited
    /// from the base class.
    /// </summary>
    [Serializable]
    public class IdaClient : AvailableFeature
    {
        private const string NAME        = "IDA Client";
        private const string DESCRIPTION = "Internet Deposit Application Client";
        public IdaClient() : base(NAME, DESCRIPTION) {}
    }
    #endregion

    #region IdaServerPages
    [Serializable]
    public class IdaServerPages : AvailableFeature
    {
        private const string NAME = "IDA Server Pages";
        private const string DESCRIPTION = "Internet Deposit Application Server Pages";
        public IdaServerPages() : base(NAME, DESCRIPTION) {}
    }
    #endregion

    #region IdaWebService
    [Serializable]
    public class IdaWebService : AvailableFeature
    {
        private const string NAME        = "IDA Web Service";
        private const string DESCRIPTION = "Internet Deposit Application Web Service";
        public IdaWebService() : base(NAME, DESCRIPTION) {}
    }
    #endregion

    #region MitekXmlParser
    [Serializable]
    public class MitekXmlParser : AvailableFeature
    {
        private const string NAME        = "Mitek XML Parser";
        private const string DESCRIPTION = "Parser for Mitek XML transaction data";
        public MitekXmlParser() : base(NAME, DESCRIPTION) {}
    }
    #endregion

}
