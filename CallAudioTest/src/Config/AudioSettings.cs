using System.Configuration;

namespace CallAudioTest.Config
{
    /// <summary>
    /// The &lt;audio&gt; element, which holds the path of the file played to callers.
    /// </summary>
    public class AudioSettings : ConfigurationElement
    {
        /// <summary>
        /// Name of settings in config file.
        /// </summary>
        public const string SETTINGS_NAME = "audio";

        /// <summary>
        /// Key name for wmaFileName.
        /// </summary>
        const string WMA_FILE_NAME = "wmaFileName";

        /// <summary>
        /// IsRequired makes the configuration system throw when the section is loaded without this
        /// attribute.
        /// </summary>
        [ConfigurationProperty(WMA_FILE_NAME, IsRequired = true)]
        public string WmaFileName
        {
            get { return (string)this[WMA_FILE_NAME]; }
            set { this[WMA_FILE_NAME] = value; }
        }
    }
}
