using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renterix.Tests
{
    // A game that joins the SDK as the example does, with the stand-in ad server on a copy of the
    // sample settings that a test may edit.
    public sealed class Game : IDisposable
    {
        readonly string m_folder = Path.Combine(Path.GetTempPath(), "renterix-test-" + Guid.NewGuid());
        readonly StringWriter m_serverOutput = new StringWriter();
        readonly TextWriter m_serverLog;
        AdServer.Server m_server;
        string m_url;

        public readonly List<string> m_messages = new List<string>();

        // The SDK's static fields as a new process has them.
        static readonly Dictionary<FieldInfo, object> s_firstStatics = typeof(RenterixManager).Assembly.GetTypes()
            .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(field => !field.IsLiteral && !field.IsInitOnly)
            .ToDictionary(field => field, field => field.GetValue(null));

        public Game()
        {
            // The server writes through this wrapper, and ServerLines locks on the same object
            // while it reads the text behind it.
            m_serverLog = TextWriter.Synchronized(m_serverOutput);
            Directory.CreateDirectory(ServerFolder);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.png").Append(AppContext.BaseDirectory + "settings.json"))
            {
                File.Copy(file, Path.Combine(ServerFolder, Path.GetFileName(file)));
            }
            StartServer();
        }

        string ServerFolder
        {
            get { return Path.Combine(m_folder, "server"); }
        }

        public string DataFolder
        {
            get { return Path.Combine(m_folder, "data"); }
        }

        /// <summary>
        /// Fails the test when from is absent, so an edit cannot quietly do nothing; Replace
        /// changes every occurrence, not just the first.
        /// </summary>
        public void EditSettings(string from, string to)
        {
            string path = Path.Combine(ServerFolder, "settings.json");
            string text = File.ReadAllText(path);
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));
        }

        public void StartServer()
        {
            // Port 0 lets the system pick a free port, which is read and then released for the
            // server to bind; each call replaces m_url, and only the next Launch passes it to the
            // SDK.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_server = new AdServer.Server(port, Path.Combine(ServerFolder, "settings.json"), m_serverLog);
            m_server.Start();
            m_url = m_server.BaseUrl;
        }

        public void StopServer()
        {
            m_server.Stop();
        }

        public string[] ServerLines()
        {
            lock (m_serverLog)
            {
                return m_serverOutput.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // The MessageBody of each report posted to path.
        public List<JsonElement> Reports(string path)
        {
            // For path "impressions" the prefix is "report /impressions ", and the rest of each
            // matching line is parsed as JSON.
            string prefix = "report /" + path + " ";
            return ServerLines().Where(line => line.StartsWith(prefix)).Select(line => JsonDocument.Parse(line.Substring(prefix.Length)).RootElement).ToList();
        }

        // A new launch: the SDK's static state starts over, as in a new process, and the scene is built.
        public void Launch()
        {
            // Each static that is neither const nor readonly gets back the value captured when
            // Game was first loaded; a captured reference comes back as the same object.
            foreach (KeyValuePair<FieldInfo, object> field in s_firstStatics)
            {
                field.Key.SetValue(null, field.Value);
            }

            Application.persistentDataPath = DataFolder;
            // Set after the reset so the captured value does not overwrite it.
            RenterixSender.s_settingsURL = m_url;
            RenterixManager.SetOnReadyCallback(message => m_messages.Add(message));
            Example.Program.BuildScene("test-game");
        }

        /// <summary>
        /// Runs a frame, then sleeps 5 ms, until done holds or time runs out, then checks done once
        /// more; RunUntil(() =&gt; false, 0.3) just runs frames for about 0.3 s and returns false.
        /// </summary>
        public bool RunUntil(Func<bool> done, double seconds = 10)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                Application.RunFrame();
                Thread.Sleep(5);
            }
            return done();
        }

        public void LaunchUntilReady(string message = "Success")
        {
            Launch();
            Assert.True(RunUntil(() => m_messages.Contains(message)), "no " + message + " in " + string.Join(", ", m_messages));
        }

        public void Quit()
        {
            Application.Quit();
            // Cleared so the next launch waits only on its own messages.
            m_messages.Clear();
        }

        public void Dispose()
        {
            Quit();
            StopServer();
            Directory.Delete(m_folder, true);
        }
    }
}
