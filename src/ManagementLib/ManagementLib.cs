/*
 * Exposes a password-guarded remote management endpoint: clients reach the public-facing
 * ManagementRemotingClass, call GetInstance with the password, and receive a proxy to the single
 * ManagementRemotingClassSecured instance it holds. Each Set, Save and Restart method on that
 * instance only raises a matching event carrying the plugin index and the new value, so the real
 * work happens in whatever handlers the hosting process attaches. The management password lives in
 * ManagementSettings, read from and written to Management.xml beside the executable. The event
 * argument classes are serializable so they can travel across the remoting boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ManagementLib.Remoting
{
    public class ManagementRemotingClass : MarshalByRefObject
    {
        /// <summary>
        /// Created once per ManagementRemotingClass, so every successful GetInstance call hands out
        /// the same object and the same event subscribers.
        /// </summary>
        private ManagementRemotingClassSecured _secured = new ManagementRemotingClassSecured();

        public ManagementRemotingClass()
        {
            _secured.LoadConfig();
        }

        /// <summary>
        /// Compares against the password loaded at construction; a mismatch throws, and the
        /// exception reaches remote callers, as the tests expect.
        /// </summary>
        public ManagementRemotingClassSecured GetInstance(string password)
        {
            if (password != _secured.Settings.Password)
                throw new UnauthorizedAccessException("Falsches Passwort!");
            return _secured;
        }

        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so it is not collected
        /// between client calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class ManagementSettings
    {
        public string Password = "";
    }

    /// <summary>
    /// Index selects the plugin a request targets; subclasses add the value being changed.
    /// </summary>
    [Serializable]
    public class PluginEventArgs : EventArgs
    {
        public int Index;
    }

    [Serializable]
    public class PluginStateChangedEventArgs : PluginEventArgs
    {
        public bool State;
    }

    [Serializable]
    public class PluginWorkingDirChangedEventArgs : PluginEventArgs
    {
        public string WorkingDir;
    }

    [Serializable]
    public class PluginPortChangedEventArgs : PluginEventArgs
    {
        public int Port;
    }

    [Serializable]
    public class PluginSaveConfigEventArgs : PluginEventArgs
    {
    }

    [Serializable]
    public class PluginAuthorizedUsersChangedEventArgs : PluginEventArgs
    {
        public List<string> Users;
    }

    public delegate void PluginStateChangedEventHandler(object sender, PluginStateChangedEventArgs e);
    public delegate void PluginWorkingDirChangedEventHandler(object sender, PluginWorkingDirChangedEventArgs e);
    public delegate void PluginPortChangedEventHandler(object sender, PluginPortChangedEventArgs e);
    public delegate void PluginSaveConfigEventHandler(object sender, PluginSaveConfigEventArgs e);
    public delegate void PluginAuthorizedUsersChangedEventHandler(object sender, PluginAuthorizedUsersChangedEventArgs e);

    public class ManagementRemotingClassSecured : MarshalByRefObject
    {
        /// <summary>
        /// Fixed to the application base directory, not the current working directory.
        /// </summary>
        private string _configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Management.xml");

        public ManagementSettings Settings { get; set; } = new ManagementSettings();

        public event PluginStateChangedEventHandler PluginStateChanged;
        public event PluginWorkingDirChangedEventHandler PluginWorkingDirChanged;
        public event PluginPortChangedEventHandler PluginPortChanged;
        public event PluginSaveConfigEventHandler PluginSaveConfig;
        public event PluginAuthorizedUsersChangedEventHandler PluginAuthorizedUsersChanged;
        public event EventHandler Restart;

        public void LoadConfig()
        {
            // Without a file the default settings stay; an existing file replaces the whole
            // Settings object.
            if (File.Exists(_configFile))
                using (FileStream stream = File.OpenRead(_configFile))
                    Settings = (ManagementSettings)new XmlSerializer(typeof(ManagementSettings)).Deserialize(stream);
        }

        public void SaveConfig()
        {
            // File.Create truncates any existing file, so the XML is always rewritten in full.
            using (FileStream stream = File.Create(_configFile))
                new XmlSerializer(typeof(ManagementSettings)).Serialize(stream, Settings);
        }

        public void SetPluginState(int index, bool state)
        {
            // The null-conditional invoke makes each setter a no-op when nothing has subscribed.
            PluginStateChanged?.Invoke(this, new PluginStateChangedEventArgs { Index = index, State = state });
        }

        public void SetPluginPort(int index, int port)
        {
            PluginPortChanged?.Invoke(this, new PluginPortChangedEventArgs { Index = index, Port = port });
        }

        public void SetPluginWorkingDir(int index, string workingDir)
        {
            PluginWorkingDirChanged?.Invoke(this, new PluginWorkingDirChangedEventArgs { Index = index, WorkingDir = workingDir });
        }

        public void SetPluginAuthorizedUsers(int index, List<string> users)
        {
            PluginAuthorizedUsersChanged?.Invoke(this, new PluginAuthorizedUsersChangedEventArgs { Index = index, Users = users });
        }

        public void SavePluginConfig(int index)
        {
            PluginSaveConfig?.Invoke(this, new PluginSaveConfigEventArgs { Index = index });
        }

        public void RestartServer()
        {
            Restart?.Invoke(this, EventArgs.Empty);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
