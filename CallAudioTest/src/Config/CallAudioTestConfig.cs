using System.Configuration;
using UcmaClient.Config;

namespace CallAudioTest.Config
{
    /// <summary>
    /// Main configurable settings for the call audio test.
    /// </summary>
    public class CallAudioTestConfig : ConfigurationSection
    {
        /// <summary>
        /// Returns null if the app config has no section at this path. The cast throws if the
        /// section there has a different type.
        /// </summary>
        public static CallAudioTestConfig Get()
        {
            return (CallAudioTestConfig)ConfigurationManager.GetSection("telveBex/callAudioTest");
        }

        /// <summary>
        /// There is no IsRequired here, so a missing element yields an element with default values,
        /// not an error.
        /// </summary>
        [ConfigurationProperty("login")]
        public LoginSettings Login
        {
            get { return (LoginSettings)this["login"]; }
            set { this["login"] = value; }
        }

        [ConfigurationProperty("audio")]
        public AudioSettings Audio
        {
            get { return (AudioSettings)this["audio"]; }
            set { this["audio"] = value; }
        }
    }
}
