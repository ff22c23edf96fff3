/*
 * Runs a console server that loads plugin assemblies from the startup folder, starts the activated
 * ones, and offers a .NET Remoting management service on TCP port 43333, which this process also
 * connects to as a client. Launch sets the order: plugins are loaded and started, then the
 * management channel and its event subscriptions are set up, then the management config is loaded.
 * After that the console waits until a key is pressed or a remote Restart event sets _restart.
 * Remote management events change a plugin's settings by list index and save that plugin's config.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.Remoting;
using System.Reflection;
using ManagementLib.Remoting;

namespace FAS
{
    class FASMain
    {
        /// <summary>
        /// GetPluginListAndInstance fills this list in file order and then type order, and remote
        /// events address plugins by their position in it.
        /// </summary>
        private List<PluginBaseServer> _serverPlugins;
        private TcpChannel serverChannel;

        ManagementRemotingClass serverObject;
        /// <summary>
        /// Only the remote Restart event sets this; it ends WaitForExit and makes Launch start
        /// launch.bat afterwards.
        /// </summary>
        bool _restart = false;

        /// <summary>
        /// StartManagementService reads this from the secured management config, and it is passed
        /// to every GetInstance call.
        /// </summary>
        string _password = "";

        public void Launch(List<string> args)
        {
            Console.Title = "FAS Server Version: " + Application.ProductVersion;
            // In safe mode no plugins are loaded and Exit is not called, so neither the management
            // config nor any plugin config is saved on shutdown.
            if (!args.Contains("-safemode"))
            {
                GetPluginListAndInstance();

                StartAllPlugins();

                // This must run before LoadManagementConfig and Exit, since it assigns
                // serverObject and _password.
                StartManagementService();

                LoadManagementConfig();

                Output.WriteLine("<Enter> zum Beenden");
                WaitForExit();
                Exit();
            }
            else
            {
                StartManagementService();

                LoadManagementConfig();

                Output.WriteLine("Safemode aktiviert!");
                WaitForExit();
            }
            if (_restart)
                System.Diagnostics.Process.Start("launch.bat");
        }

        private void WaitForExit()
        {
            // Polls every 50 ms and leaves on a pending key press or once a remote call sets
            // _restart; KeyAvailable only peeks, so the key is not read.
            while (!_restart)
            {
                Thread.Sleep(50);
                if (Console.KeyAvailable)
                    break;
            }
        }

        private void LoadManagementConfig()
        {
            Output.WriteLine("Lade Management Konfiguration...");
            serverObject.GetInstance(_password).LoadConfig();
        }

        public void Exit()
        {
            Output.WriteLine("Schreibe Management Konfiguration...");
            serverObject.GetInstance(_password).SaveConfig();
            // Saves and then stops every loaded plugin, whether or not it was activated.
            ShutdownAllPlugins();
        }

        private void ShutdownAllPlugins()
        {
            foreach (var plugin in _serverPlugins)
            {
                plugin.SaveConfig();
                plugin.Stop();
            }
        }

        private void StartAllPlugins()
        {
            foreach (var plugin in _serverPlugins)
            {
                // Plugins that are not activated stay in the list, so remote events can still
                // change and save their settings.
                if (plugin.Settings.Activated)
                {
                    Output.WriteLine("Starte Plugin " + plugin.Pluginname + "...");
                    plugin.Start();
                }
                else
                {
                    Output.WriteLine("Plugin " + plugin.Pluginname + " nicht aktiviert!");
                }
            }
        }

        private void StartManagementService()
        {
            Output.WriteLine("Starte Management Server...");

            BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
            // The Low filter level limits which types the binary formatter will deserialize from
            // clients.
            provider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

            Hashtable ht = new Hashtable();
            ht["port"] = 43333;
            // Random.Next(1000, 2000) gives a suffix from 1000 to 1999, for example
            // FAS-Management-Channel1432.
            ht["name"] = "FAS-Management-Channel" + new Random().Next(1000, 2000);

            //Server erstellen
            serverChannel = new TcpChannel(ht, null, provider);
            ChannelServices.RegisterChannel(serverChannel, false);
            //Statischen Server erstellen
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ManagementRemotingClass), "FAS-Management-Server", WellKnownObjectMode.Singleton);

            Output.WriteLine("Verbinde zu lokalem Management Server...");

            //Lokale Verbindung zum Server erstellen
            serverObject = (ManagementRemotingClass)Activator.GetObject(typeof(ManagementRemotingClass), "tcp://localhost:43333/FAS-Management-Server");

            ManagementRemotingClassSecured remMgmtClass = new ManagementRemotingClassSecured();
            remMgmtClass.LoadConfig();
            // The password comes from a separately loaded secured config, not from the remoting
            // object.
            _password = remMgmtClass.Settings.Password;

            //Events von der Remoting Class steuern zum Starten und Stoppen der einzelnen Plugins
            serverObject.GetInstance(_password).PluginStateChanged += new PluginStateChangedEventHandler(RemClass_PluginStateChanged);
            serverObject.GetInstance(_password).PluginWorkingDirChanged += new PluginWorkingDirChangedEventHandler(RemClass_PluginWorkingDirChanged);
            serverObject.GetInstance(_password).PluginPortChanged += new PluginPortChangedEventHandler(RemClass_PluginPortChanged);
            serverObject.GetInstance(_password).PluginSaveConfig += new PluginSaveConfigEventHandler(RemClass_PluginSaveConfig);
            serverObject.GetInstance(_password).PluginAuthorizedUsersChanged += new PluginAuthorizedUsersChangedEventHandler(RemClass_PluginAuthorizedUsersChanged);

            serverObject.GetInstance(_password).Restart += new EventHandler(RemClass_Restart);
        }

        void RemClass_Restart(object sender, EventArgs e)
        {
            // Only sets the flag; saving, shutdown and the start of launch.bat happen in Launch
            // after WaitForExit returns.
            _restart = true;
        }

        public void RemClass_PluginSaveConfig(object sender, PluginSaveConfigEventArgs e)
        {
            _serverPlugins[e.Index].SaveConfig();
        }

        void RemClass_PluginPortChanged(object sender, PluginPortChangedEventArgs e)
        {
            // The new port is only stored and saved; a running plugin is not restarted here.
            _serverPlugins[e.Index].Settings.Port = e.Port;
            _serverPlugins[e.Index].SaveConfig();
        }

        void RemClass_PluginWorkingDirChanged(object sender, PluginWorkingDirChangedEventArgs e)
        {
            _serverPlugins[e.Index].Settings.WorkingDir = e.WorkingDir;
            _serverPlugins[e.Index].SaveConfig();
        }

        void RemClass_PluginStateChanged(object sender, PluginStateChangedEventArgs e)
        {
            // Changing Activated only saves the setting; the plugin is neither started nor stopped
            // here.
            _serverPlugins[e.Index].Settings.Activated = e.State;
            _serverPlugins[e.Index].SaveConfig();
        }

        void RemClass_PluginAuthorizedUsersChanged(object sender, PluginAuthorizedUsersChangedEventArgs e)
        {
            _serverPlugins[e.Index].Settings.AuthorizedUsers = e.Users;
            _serverPlugins[e.Index].SaveConfig();
        }



        //Erstellen und laden der Plugins in eine Liste
        private void GetPluginListAndInstance()
        {
            _serverPlugins = new List<PluginBaseServer>();
            // GetFiles returns full paths, so the Path.Combine below yields that path unchanged.
            string[] files = Directory.GetFiles(Application.StartupPath, "plugin_*.dll");
            string pluginname = "";

            for (int j = 0; j < files.Length; j++)
            {
                if (Path.GetFileName(files[j]) != "PluginBase.dll" && Path.GetFileName(files[j]) != "ManagementLib.dll")
                    pluginname = files[j];

                Assembly loadedAssembly;
                Type[] myAssemblyTypes;
                try
                {
                    loadedAssembly = Assembly.LoadFile(Path.Combine(Application.StartupPath, pluginname));

                    myAssemblyTypes = loadedAssembly.GetTypes();
                }
                catch (Exception ex)
                {
                    // A file that fails to load, or whose types cannot be listed, is logged and
                    // skipped while the remaining files are still processed.
                    Output.WriteLine("Error: " + ex.ToString());
                    continue;
                }

                for (int i = 0; i < myAssemblyTypes.Length; i++)
                {
                    // Only concrete subclasses of PluginBaseServer are instantiated, and one
                    // assembly can yield several plugins.
                    if (myAssemblyTypes[i].IsSubclassOf(typeof(PluginBaseServer)) && !myAssemblyTypes[i].IsAbstract)
                    {
                        try
                        {
                            // Creates the instance through its parameterless constructor and
                            // matches the type name case-insensitively.
                            PluginBaseServer plugin = (PluginBaseServer)loadedAssembly.CreateInstance(myAssemblyTypes[i].ToString(), true, BindingFlags.Default, null, null, null, null);

                            // The full type name also serves as the plugin name in console
                            // messages.
                            plugin.Pluginname = myAssemblyTypes[i].ToString();
                            plugin.LoadConfig();
                            _serverPlugins.Add(plugin);

                            Output.WriteLine("Lade Plugin " + myAssemblyTypes[i].ToString() + " auf Port " + plugin.Settings.Port + "...");
                        }
                        catch (Exception ex)
                        {
                            // A failing constructor or LoadConfig skips only that type, which is
                            // then not added to the list.
                            Output.WriteLine("Error: " + ex.ToString());
                        }
                    }
                }
            }
        }

    }
}
