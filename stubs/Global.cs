// Stand-in for the SDK's configuration store: every key's list of dictionaries kept in one XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Proxy.Mono.Utility.PrxConfig
{
    public class Global
    {
        /// <summary>
        /// The store in use; by default a file in the user's application-data folder.
        /// </summary>
        public static ConfigurationHandler Handler = new ConfigurationHandler(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CommonMaster", "configuration.xml"));
    }

    public class ConfigurationHandler
    {
        public ConfigurationHandler(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Reads the file anew; value is null when the key is not stored.
        /// </summary>
        public void GetValue(string key, out List<Dictionary<string, string>> value)
        {
            lock (sync)
            {
                XElement entry = Load().Elements("key").FirstOrDefault(e => (string)e.Attribute("name") == key);
                value = entry == null ? null : entry.Elements("item")
                    .Select(item => item.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value))
                    .ToList();
            }
        }

        /// <summary>
        /// Replaces the key's list and writes the file.
        /// </summary>
        public void SetValue(string key, List<Dictionary<string, string>> value)
        {
            lock (sync)
            {
                XElement root = Load();
                root.Elements("key").Where(e => (string)e.Attribute("name") == key).Remove();
                root.Add(new XElement("key", new XAttribute("name", key),
                    value.Select(item => new XElement("item",
                        item.Select(kv => new XElement("value", new XAttribute("name", kv.Key), kv.Value))))));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                root.Save(fileName);
            }
        }

        private XElement Load()
        {
            return File.Exists(fileName) ? XElement.Load(fileName) : new XElement("configuration");
        }

        private readonly string fileName;
        private readonly object sync = new object();
    }
}
