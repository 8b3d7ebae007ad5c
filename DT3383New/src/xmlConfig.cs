using System;
using System.Xml.Linq;

namespace DT_3383New
{
    /// <summary>
    /// The settings file beside the program: one element per key under the root.
    /// </summary>
    public class xmlConfig
    {
        private static readonly string ConfigFile = AppDomain.CurrentDomain.BaseDirectory + "Config.xml";

        /// <summary>
        /// "" when the key or the file is missing or the file can't be read.
        /// </summary>
        public string ReadConfig(string key)
        {
            try
            {
                XElement element = XDocument.Load(ConfigFile).Root.Element(key);
                return element == null ? "" : element.Value;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A file that can't be read is started again.
        /// </summary>
        public void WriteConfig(string key, string value)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(ConfigFile);
            }
            catch (Exception)
            {
                doc = new XDocument(new XElement("Config"));
            }
            doc.Root.SetElementValue(key, value);
            doc.Save(ConfigFile);
        }

        /// <summary>
        /// Writes the defaults of the keys that have no value; saved values stay.
        /// </summary>
        public void IniReset()
        {
            if (ReadConfig("Language") == "")
                WriteConfig("Language", "zh-CN");
            if (ReadConfig("SamplingRateSec") == "")
                WriteConfig("SamplingRateSec", "1");
        }
    }
}
