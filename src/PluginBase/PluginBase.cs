/*
 * Base for server plugins: subclasses implement Start and Stop, while the base persists a
 * PluginSettings object as XML named after Pluginname in the application directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FAS
{
    public class PluginSettings
    {
        public bool Activated;
        public int Port;
        public string WorkingDir = "";
        public List<string> AuthorizedUsers = new List<string>();
    }

    public abstract class PluginBaseServer
    {
        public string Pluginname { get; set; }

        public PluginSettings Settings { get; set; } = new PluginSettings();

        /// <summary>
        /// Computed on each access, so Pluginname must be set before LoadConfig or SaveConfig.
        /// </summary>
        private string ConfigFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Pluginname + ".xml"); }
        }

        public void LoadConfig()
        {
            // A missing file leaves the defaults, so a new plugin starts deactivated on port 0.
            if (File.Exists(ConfigFile))
                using (FileStream stream = File.OpenRead(ConfigFile))
                    Settings = (PluginSettings)new XmlSerializer(typeof(PluginSettings)).Deserialize(stream);
        }

        public void SaveConfig()
        {
            using (FileStream stream = File.Create(ConfigFile))
                new XmlSerializer(typeof(PluginSettings)).Serialize(stream, Settings);
        }

        public abstract void Start();

        public abstract void Stop();
    }

    /// <summary>
    /// Routes plugin messages to the console.
    /// </summary>
    public static class Output
    {
        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
