using System;

namespace RalmeNex.Providers
{
    /// <summary>
    /// One multi-form authentication variable (a challenge question, the device token, the site
    /// key, an alternate user id or an extended user field) and a user's answer to it.
    /// </summary>
    [Serializable]
    public class MultiformAuthenticationTuple
    {
        /// <summary>
        /// Stored in MultiformAuthVariables.Type; Question is 2.
        /// </summary>
        [Flags]
        public enum ValidationVariableType : short
        {
            EstablishedToken = 1,
            Question = 2,
            SiteKey = 4,
            AlternateUID = 8,
            DEFAULT_EMAIL = 16,
            All = EstablishedToken | Question | SiteKey | AlternateUID | DEFAULT_EMAIL
        }

        public static readonly string MobileEnabledKey = "MobileEnabled";
        public static readonly string MobileLocationIdKey = "MobileLocationId";

        public MultiformAuthenticationTuple(string key, string value, ValidationVariableType type)
            : this(key, value, string.Empty, type)
        {
        }

        public MultiformAuthenticationTuple(string key, string value, string answer, ValidationVariableType type)
        {
            Key = key;
            Value = value;
            Answer = answer;
            Type = type;
        }

        public string Key { get; private set; }
        public string Value { get; private set; }
        public string Answer { get; private set; }
        public ValidationVariableType Type { get; private set; }
    }
}
