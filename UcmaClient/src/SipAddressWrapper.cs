/*
 * Parses SIP address strings into a wrapper over SipUriParser. It accepts a missing scheme or
 * 'sip' in any case and rejects other schemes.
 */
using Microsoft.Rtc.Signaling;

namespace UcmaClient
{
    public class SipAddressWrapper
    {
        private SipUriParser _sipParser;

        public string Domain { get { return _sipParser.Host; } }

        public static bool TryParse(string sipAddressString, out SipAddressWrapper sipAddress)
        {
            sipAddress = null;

            var scheme = GetScheme(sipAddressString);
            if (scheme == null)
            {
                sipAddressString = "sip:" + sipAddressString;
            }
            else if (scheme != "sip")
            {
                return false;
            }

            SipUriParser uriParser = null;
            var success = SipUriParser.TryParse(sipAddressString, out uriParser);

            // sipAddress stays null whenever false is returned.
            if (success) sipAddress = new SipAddressWrapper(uriParser);

            return success;
        }

        public override string ToString()
        {
            // Always prefixed with lower-case 'sip:', whatever case the input's scheme had;
            // CallWrapper.EstablishAsync dials this string.
            return "sip:" + _sipParser.Authority;
        }

        private SipAddressWrapper(SipUriParser sipParser)
        {
            _sipParser = sipParser;
        }

        private static string GetScheme(string addressString)
        {
            int schemeDelimiterIndex = addressString.IndexOf(":");
            // A colon at position 0, or one after the user part (before a port), counts as no
            // scheme; a null input throws from IndexOf.
            if ((schemeDelimiterIndex == -1) || (schemeDelimiterIndex == 0) || (addressString.LastIndexOf("@", schemeDelimiterIndex) != -1))
                return null;
            return addressString.Substring(0, schemeDelimiterIndex).ToLower();
        }
    }
}
