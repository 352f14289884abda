using System;
using System.Text.RegularExpressions;

namespace RalmeNex.Web.Services.Common
{
    /// <summary>
    /// The host and port of a listener address. Unlike <see cref="System.Uri"/> it takes the
    /// HttpListener prefixes whose host is a wildcard, such as http://+:8082/ or http://*:8082/.
    /// Without a port, http gives 80 and https 443.
    /// </summary>
    public class Uri
    {
        private static readonly Regex _address = new Regex(
            @"^(?<scheme>[A-Za-z][A-Za-z0-9+.\-]*)://(?<host>\[[^\]]+\]|[^:/?#]+)(:(?<port>\d+))?([/?#].*)?$");

        /// <exception cref="UriFormatException">The text is no absolute address.</exception>
        public Uri(string url)
        {
            Match match = _address.Match((url ?? string.Empty).Trim());
            if (!match.Success)
                throw new UriFormatException(string.Format("Invalid URI: [{0}] is no absolute address.", url));

            Host = match.Groups["host"].Value;
            if (match.Groups["port"].Success)
                Port = int.Parse(match.Groups["port"].Value);
            else
                Port = string.Equals(match.Groups["scheme"].Value, "https", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }
    }
}
