/*
 * Reads one string setting from an XML config file: ReadSetting loads the document through
 * loadConfigDocument, finds the appSettings node, and returns the value attribute of the add
 * element whose key matches. When the named file does not exist, loading falls back to the
 * executing assembly's path plus ".config". A missing appSettings section throws, while a missing
 * key yields "".
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;

namespace RybFermaPLCServer
{
    public static class ConfigSettings
    {
        #region ConfigurationServicePLCServer
        public static string ReadSetting(string FileName, string key)
        {
            string result = "";
            XmlDocument xmlDoc = loadConfigDocument(FileName);
            XmlNode appSettingsNode = xmlDoc.SelectSingleNode("//appSettings");

            // This check sits outside the try, so a missing section reaches the caller as an
            // exception instead of becoming "".
            if (appSettingsNode == null)
                throw new InvalidOperationException("appSettings section not found in config file.");

            try
            {
                // Only the add elements directly under appSettings are searched. A key containing
                // a quote breaks the expression and returns "".
                XmlElement addElem = (XmlElement)appSettingsNode.SelectSingleNode(string.Format("add[@key='{0}']", key));

                if (addElem != null)
                {
                    result = addElem.GetAttribute("value");
                }
                else
                    return "";
            }
            catch
            {
                return "";
            }

            return result;
        }

        private static XmlDocument loadConfigDocument(string FileName)
        {
            XmlDocument doc = null;
            try
            {
                doc = new XmlDocument();
                // With no resolver, Load does not fetch external resources, such as DTDs, that the
                // file references.
                doc.XmlResolver = null;
                //https://docs.microsoft.com/ru-ru/dotnet/api/system.io.file.exists?view=net-6.0#system-io-file-exists(system-string)
                if (File.Exists(FileName))
                {
                    doc.Load(FileName);
                }
                else
                {
                    doc.Load(getConfigFilePath());
                }

                return doc;
            }
            catch (System.IO.FileNotFoundException e)
            {
                // Only a missing file is wrapped here; other load errors, such as malformed XML,
                // pass through unchanged.
                throw new Exception("No configuration file found.", e);
            }

        }
        private static string getConfigFilePath()
        {
            // For example, an assembly at C:\app\Server.exe gives C:\app\Server.exe.config.
            return Assembly.GetExecutingAssembly().Location + ".config";
        }
        #endregion

    }
}
