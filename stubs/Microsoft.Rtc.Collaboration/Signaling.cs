// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): the signalling types that the project
// uses.
using System.Text.RegularExpressions;

namespace Microsoft.Rtc.Signaling
{
    public enum SipTransportType
    {
        Tls
    }

    /// <summary>
    /// The server's answer to a sign-in.
    /// </summary>
    public class SipResponseData
    {
        internal SipResponseData()
        {
        }
    }

    public class FromToHeader
    {
        internal FromToHeader(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
    }

    public class SipMessageData
    {
        internal SipMessageData(string fromUri, string toUri)
        {
            FromHeader = new FromToHeader(fromUri);
            ToHeader = new FromToHeader(toUri);
        }

        public FromToHeader FromHeader { get; private set; }
        public FromToHeader ToHeader { get; private set; }
    }

    /// <summary>
    /// Parses sip: and sips: URIs: an optional user, a host, an optional port, then ;parameters
    /// and ?headers.
    /// </summary>
    public class SipUriParser
    {
        private static readonly Regex SipUri = new Regex(
            @"^sips?:(?<authority>(?:[^@;?\s]+@)?(?<host>[A-Za-z0-9.-]+|\[[0-9A-Fa-f:.]+\])(?::\d{1,5})?)(?:;[^?\s]*)?(?:\?\S*)?$",
            RegexOptions.IgnoreCase);

        private SipUriParser(Match match)
        {
            Host = match.Groups["host"].Value;
            Authority = match.Groups["authority"].Value;
        }

        public string Host { get; private set; }

        /// <summary>
        /// [user@]host[:port]
        /// </summary>
        public string Authority { get; private set; }

        public static bool TryParse(string uri, out SipUriParser parser)
        {
            Match match = SipUri.Match(uri ?? "");
            parser = match.Success ? new SipUriParser(match) : null;
            return match.Success;
        }
    }
}
