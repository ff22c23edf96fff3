/*
 * Integration tests that copy the built server into a fresh temp directory per test, launch it as
 * a child process and watch its redirected stdout, talking to it over .NET Remoting TCP with the
 * password the constructor writes. Dispose kills and removes everything, so each test must start a
 * server first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using ManagementLib.Remoting;
using Xunit;

namespace FAS
{
    public class ServerTests : IDisposable
    {
        private string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private StringBuilder _output;
        private Process _server;

        /// <summary>
        /// The client channel is registered once per process, since the static constructor runs
        /// once for the type.
        /// </summary>
        static ServerTests()
        {
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        public ServerTests()
        {
            Directory.CreateDirectory(_dir);
            foreach (string file in new[] { "FASServer.exe", "ManagementLib.dll", "PluginBase.dll", "plugin_Example.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_dir, file));
            File.WriteAllText(Path.Combine(_dir, "Management.xml"), "<ManagementSettings><Password>geheim</Password></ManagementSettings>");
        }

        public void Dispose()
        {
            if (!_server.HasExited)
                _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_dir, true);
        }

        private string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        private void Start(string fileName, string arguments, string waitFor)
        {
            // The local copy lets the handler keep appending to this run's builder even after a
            // later Start replaces _output.
            StringBuilder output = _output = new StringBuilder();
            _server = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            _server.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            _server.BeginOutputReadLine();
            // Polls for up to 300 × 100 ms, about 30 seconds, then asserts so a missing marker
            // fails with the captured output.
            for (int i = 0; i < 300 && !Output.Contains(waitFor); i++)
                Thread.Sleep(100);
            Assert.Contains(waitFor, Output);
        }

        private void WaitForExit()
        {
            Assert.True(_server.WaitForExit(30000), Output);
            // The untimed wait also blocks until redirected output has been fully read, so Output
            // is complete afterwards.
            _server.WaitForExit();
        }

        private string RunUntilEnter()
        {
            // Runs the server under script, with its typescript sent to /dev/null, so it gets a
            // pseudo-terminal; the empty line written next acts as the Enter key.
            Start("script", "-qfc \"TERM=xterm mono FASServer.exe\" /dev/null", "<Enter> zum Beenden");
            _server.StandardInput.WriteLine();
            WaitForExit();
            return Output;
        }

        private static ManagementRemotingClass Connect()
        {
            // Returns a proxy to the object published at this URI on port 43333; no connection is
            // made until the first call.
            return (ManagementRemotingClass)Activator.GetObject(typeof(ManagementRemotingClass), "tcp://localhost:43333/FAS-Management-Server");
        }

        [Fact]
        public void StartsPluginsAndSavesConfigsOnEnter()
        {
            string management = Path.Combine(_dir, "Management.xml"), config = Path.Combine(_dir, "FAS.ExamplePlugin.xml");
            // Removing Management.xml checks that the server writes it again on exit; the junk
            // plugin_Broken.dll must not stop the run.
            File.Delete(management);
            File.WriteAllText(Path.Combine(_dir, "plugin_Broken.dll"), "kein Plugin");
            string output = RunUntilEnter();
            Assert.Contains("Lade Plugin FAS.ExamplePlugin auf Port 0...", output);
            Assert.Contains("Plugin FAS.ExamplePlugin nicht aktiviert!", output);
            Assert.Contains("Schreibe Management Konfiguration...", output);
            Assert.Contains("ExamplePlugin gestoppt", output);
            Assert.True(File.Exists(management));

            // The first run saved the plugin config deactivated on port 0; replacing false with
            // true and <Port>0 with <Port>4711 activates it for the second run.
            File.WriteAllText(config, File.ReadAllText(config).Replace("false", "true").Replace("<Port>0", "<Port>4711"));
            output = RunUntilEnter();
            Assert.Contains("Starte Plugin FAS.ExamplePlugin...", output);
            Assert.Contains("ExamplePlugin gestartet auf Port 4711", output);
        }

        [Fact]
        public void SafemodeLoadsNoPluginAndServesManagement()
        {
            Start("mono", "FASServer.exe -safemode", "Safemode aktiviert!");
            Assert.DoesNotContain("Lade Plugin", Output);
            Assert.NotNull(Connect().GetInstance("geheim"));
        }

        [Fact]
        public void ManagementClientChangesPluginSettings()
        {
            string config = Path.Combine(_dir, "FAS.ExamplePlugin.xml");
            Start("mono", "FASServer.exe", "<Enter> zum Beenden");
            Assert.Throws<UnauthorizedAccessException>(() => Connect().GetInstance("falsch"));
            ManagementRemotingClassSecured management = Connect().GetInstance("geheim");
            management.SavePluginConfig(0);
            Assert.True(File.Exists(config));

            management.SetPluginPort(0, 4711);
            management.SetPluginWorkingDir(0, "/srv/fas");
            management.SetPluginState(0, true);
            management.SetPluginAuthorizedUsers(0, new List<string> { "anna" });
            // Read right after the setters without another SavePluginConfig, so the test expects
            // each change to be written immediately.
            string saved = File.ReadAllText(config);
            Assert.Contains("<Port>4711</Port>", saved);
            Assert.Contains("<WorkingDir>/srv/fas</WorkingDir>", saved);
            Assert.Contains("<Activated>true</Activated>", saved);
            Assert.Contains("<string>anna</string>", saved);
        }

        [Fact]
        public void RestartSavesStopsAndRunsLaunchBat()
        {
            string launched = Path.Combine(_dir, "launched");
            // launch.bat is a shell script here; the restart must run it, and it creates the
            // launched marker checked below.
            File.WriteAllText(Path.Combine(_dir, "launch.bat"), "#!/bin/sh\ntouch launched\n");
            Process.Start("chmod", "+x " + Path.Combine(_dir, "launch.bat")).WaitForExit();
            Start("mono", "FASServer.exe", "<Enter> zum Beenden");
            Connect().GetInstance("geheim").RestartServer();
            WaitForExit();
            Assert.Equal(0, _server.ExitCode);
            Assert.Contains("Schreibe Management Konfiguration...", Output);
            Assert.Contains("ExamplePlugin gestoppt", Output);
            // The script may finish after the server exits, so the marker is polled for up to five
            // seconds.
            for (int i = 0; i < 50 && !File.Exists(launched); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(launched));
        }
    }
}
