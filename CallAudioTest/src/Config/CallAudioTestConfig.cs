/*
 * Loads the telveBex/callAudioTest configuration section and exposes its login and audio child
 * elements. Each child is stored under the SETTINGS_NAME constant of its settings class.
 */
using System.Configuration;
using UcmaClient.Config;

namespace CallAudioTest.Config
{
    /// <summary>
    /// Main configurable settings for the call audio test.
    /// </summary>
    public class CallAudioTestConfig : ConfigurationSection
    {
        public static CallAudioTestConfig Get()
        {
            // GetSection returns null when the section is not present, so callers get null rather
            // than an exception.
            return (CallAudioTestConfig)ConfigurationManager.GetSection("telveBex/callAudioTest");
        }

        [ConfigurationProperty(LoginSettings.SETTINGS_NAME)]
        public LoginSettings Login
        {
            get { return (LoginSettings)this[LoginSettings.SETTINGS_NAME]; }
            set { this[LoginSettings.SETTINGS_NAME] = value; }
        }

        [ConfigurationProperty(AudioSettings.SETTINGS_NAME)]
        public AudioSettings Audio
        {
            get { return (AudioSettings)this[AudioSettings.SETTINGS_NAME]; }
            set { this[AudioSettings.SETTINGS_NAME] = value; }
        }
    }
}
