using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TellaLor.Operations;
using TellaLor.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaLor.Tests
{
    /// <summary>
    /// Starts the stand-in StrikeServer (through mono outside Windows) on a free loopback port,
    /// points the app's ApiUrl setting at it and stops it after the tests.
    /// </summary>
    public class StrikeServerFixture : IDisposable
    {
        public const string Username = "tester";
        public string Password { get; set; } = "secret";
        private readonly Process server;
        private readonly List<string> output = new List<string>();

        public StrikeServerFixture()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
            var exe = new DirectoryInfo(Path.Combine(root.FullName, "stubs", "StrikeServer", "bin"))
                .GetFiles("StrikeServer.exe", SearchOption.AllDirectories).OrderByDescending(x => x.LastWriteTimeUtc).First().FullName;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono") { RedirectStandardOutput = true };
            if (!OperatingSystem.IsWindows()) start.ArgumentList.Add(exe);
            foreach (var arg in new[] { url + "/", Username, Password }) start.ArgumentList.Add(arg);
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            server.BeginOutputReadLine();
            WaitForLine("StrikeServer listening");
            Settings.Default["ApiUrl"] = url;
        }

        /// <summary>
        /// The newest line of the server's output that starts with the prefix, waiting for one.
        /// </summary>
        public string WaitForLine(string prefix)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (output)
                {
                    var line = output.LastOrDefault(x => x.StartsWith(prefix));
                    if (line != null) return line;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("StrikeServer printed no line starting with " + prefix);
        }

        public void ClearOutput()
        {
            lock (output) output.Clear();
        }

        /// <summary>
        /// Signs in as the pages do: the user is kept in Globals.LoggedInUser, and the main page
        /// first makes sure of a default workspace.
        /// </summary>
        public async Task SignIn()
        {
            Globals.LoggedInUser = await new ApiOperations().AuthenticateUser(Username, Password, "device");
            Assert.True(await new ApiOperations().CreateDefaultWorkspaceAndMigrate());
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }

    [CollectionDefinition("StrikeServer")]
    public class StrikeServerCollection : ICollectionFixture<StrikeServerFixture>
    {
    }
}
