/*
 * Holds login details read from a configuration file: server domain, user name, password and SIP
 * sign-in URI. Each property reads and writes the ConfigurationElement's value store under a
 * private attribute-name constant. All four are marked required, so loading fails with a
 * configuration error if any attribute is missing.
 */
using System.Configuration;

namespace UcmaClient.Config
{
    public class LoginSettings : ConfigurationElement
    {
        /// <summary>
        /// Public element name; the private constants below are the attribute names each property
        /// maps to.
        /// </summary>
        public const string SETTINGS_NAME = "login";

        private const string SERVER_DOMAIN = "serverFullyQualifiedDomainName";

        /// <summary>
        /// The Lync server's fully qualified domain name.
        /// </summary>
        [ConfigurationProperty(SERVER_DOMAIN, IsRequired = true)]
        public string ServerFullyQualifiedDomainName
        {
            get
            {
                // The key must match the name in the ConfigurationProperty attribute above,
                // because the base indexer only accepts declared properties.
                return (string) this[SERVER_DOMAIN];
            }
            set
            {
                this[SERVER_DOMAIN] = value;
            }
        }

        private const string USERNAME = "username";

        /// <summary>
        /// The Lync username.
        /// </summary>
        [ConfigurationProperty(USERNAME, IsRequired = true)]
        public string Username
        {
            get
            {
                return (string)this[USERNAME];
            }
            set
            {
                this[USERNAME] = value;
            }
        }

        private const string PASSWORD = "password";

        /// <summary>
        /// The Lync password.
        /// </summary>
        [ConfigurationProperty(PASSWORD, IsRequired = true)]
        public string Password
        {
            get
            {
                return (string)this[PASSWORD];
            }
            set
            {
                this[PASSWORD] = value;
            }
        }

        private const string USER_URI = "userUri";

        /// <summary>
        /// The Lync sign-in address in SIP format - i.e. sip:username@domain.example.
        /// </summary>
        [ConfigurationProperty(USER_URI, IsRequired = true)]
        public string UserUri
        {
            get
            {
                // Read as a plain string; nothing here checks its SIP format.
                return (string)this[USER_URI];
            }
            set
            {
                this[USER_URI] = value;
            }
        }
    }
}
