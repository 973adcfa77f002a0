using System;
using System.IO;
using System.Net;
using System.Xml;

namespace MedicalManage.Common.Configs
{
    /// <summary>
    /// Reads the XML settings file that lies under the base directory.
    /// </summary>
    public static class ServiceConfigHelper
    {
        /// <summary>
        /// The settings file's name under the base directory.
        /// </summary>
        public static string AppConfigConfigFile { get; set; } = "MedicalManage.config";

        public static string ConnectionString
        {
            get { return Read("connectionstring"); }
        }

        public static string RedisAddress
        {
            get { return Read("redis"); }
        }

        /// <summary>
        /// The proxy named in the settings, or null when there is none.
        /// </summary>
        public static WebProxy WebProxy
        {
            get
            {
                string address = Read("webproxy");
                return string.IsNullOrWhiteSpace(address) ? null : new WebProxy(address);
            }
        }

        private static string Read(string name)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConfigConfigFile));
            var node = doc.DocumentElement.SelectSingleNode(name);
            return node == null ? null : node.InnerText.Trim();
        }
    }
}
