/*
 * Tests run the built agent as a separate mono process against a Python HTTP server that accepts
 * token "T" and appends each accepted body as one JSON line to received.jsonl in a per-test temp
 * folder. The constructor clears the shared DataDir, picks a port, starts the server and polls
 * listening TCP ports until it is up. Bodies reads back what was accepted, and Run returns the
 * agent's exit code. Tests run one at a time because they share DataDir and the uninstall registry
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleRio.Tests
{
    // Each test has the API stand-in (token "T") and a fresh folder; they share DataDir
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Must match AssetRunner's uninstall key.
        /// </summary>
        private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DorleRio";
        private static readonly string Exe = typeof(AssetRunner).Assembly.Location;
        /// <summary>
        /// Unique per test instance and also the working directory for Run.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorlerio-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string url;
        private readonly Process api;

        public JobTests()
        {
            // Each test starts with no config or log.
            if (Directory.Exists(AssetRunner.DataDir)) Directory.Delete(AssetRunner.DataDir, true);
            int port = new Random().Next(20000, 60000);
            url = "http://127.0.0.1:" + port + "/";
            File.WriteAllText(dir + "/received.jsonl", "");
            // The server takes the port, the accepted token and the output file.
            api = Process.Start(new ProcessStartInfo("python3", $"../../../../stubs/api_server.py {port} T \"{dir}/received.jsonl\"") { UseShellExecute = false });
            // Waits up to 10 s for the port to listen, then carries on either way.
            for (int i = 0; i < 100 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            api.Kill();
            api.WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CheckInSendsInventoryAndSavesArguments()
        {
            // no api_url yet: not a crash
            Assert.Equal(0, Run("--token=T"));
            // Only this run has an address and the right token, so exactly one body is recorded.
            Assert.Equal(0, Run($"--token=T --group=G --api={url}"));
            var body = Bodies().Single();
            Assert.Equal(new object[] { "T", "G", Environment.MachineName }, new[] { body["org_token"], body["group_name"], body["hostname"] });
            // JavaScriptSerializer returns JSON arrays as ArrayList.
            Assert.NotEmpty((ArrayList)body["disks"]);
            AssetConfig cfg = AssetRunner.LoadOrInitConfig();
            Assert.Equal(new[] { "T", "G", url }, new[] { cfg.org_token, cfg.group_name, cfg.api_url });

            // The server rejects the token with 401, so nothing new is recorded; the exit code is
            // still 0 because Post only logs the failure.
            Assert.Equal(0, Run("--token=Wrong"));
            Assert.Single(Bodies());
            Assert.Contains("Falha no envio: The remote server returned an error: (401)", File.ReadAllText(AssetRunner.LogPath));
        }

        [Fact]
        public void ServiceChecksInEveryInterval()
        {
            // With a 1-second interval the service should post at least twice within the 30 s
            // wait.
            AssetRunner.SaveConfig(new AssetConfig { api_url = url, org_token = "T", interval_sec = 1 });
            using (Process service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/lock \"{Exe}\" --service") { UseShellExecute = false }))
            {
                for (int i = 0; i < 300 && Bodies().Count < 2; i++) Thread.Sleep(100);
                service.Kill();
            }
            Assert.True(Bodies().Count >= 2);
        }

        [Fact]
        public void SetupWindowShowsConfig()
        {
            AssetRunner.SaveConfig(new AssetConfig { api_url = url, org_token = "T", group_name = "G" });
            using (var form = new Program.SetupForm())
            {
                form.Show();
                // The text boxes hold api_url, token and group in that order.
                Assert.Equal(new[] { url, "T", "G" }, form.Controls.OfType<TextBox>().Select(t => t.Text));
            }
        }

        [Fact]
        public void InstallThenUninstall()
        {
            // Expects the installed copy under the test folder, Run's working directory.
            string installed = Path.Combine(dir, "DorleRio", "DorleRio.exe");
            AssetRunner.SaveConfig(new AssetConfig { api_url = url });
            // an empty --api= keeps the saved api_url
            Assert.Equal(0, Run("--install --token=T --group=G --api= --quiet"));
            Assert.True(File.Exists(installed));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
            {
                Assert.Equal($"\"{installed}\" --uninstall", key.GetValue("UninstallString"));
            }
            // The install's own check-in used the saved api_url and the new group.
            Assert.Equal("G", Bodies().Single()["group_name"]);
            // A second install finds the service, so it stops and restarts it instead of creating
            // it.
            Assert.Equal(0, Run("--install --quiet"));

            Assert.Equal(0, Run("--uninstall --quiet"));
            string create = $"create DorleRio binPath= \"{installed}\" --service start= auto DisplayName= IxriRa Asset Tracker";
            // The calls in order: first install queries, creates and starts; second queries, stops
            // and starts; uninstall stops and deletes.
            Assert.Equal(new[] { "query DorleRio", create, "start DorleRio", "query DorleRio", "stop DorleRio", "start DorleRio", "stop DorleRio", "delete DorleRio" }, File.ReadAllLines(dir + "/sc.log"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
            Assert.False(Directory.Exists(Path.Combine(dir, "DorleRio")));
            Assert.False(Directory.Exists(AssetRunner.DataDir));
        }

        [Fact]
        public void ProbeReportsSnmpDevice()
        {
            // the probe pings every address of each local /24: only inside the test namespace dr-agent
            var local = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            // Guard: every non-loopback IPv4 address must be in 10.77.0.x before the sweep runs.
            Assert.All(local, a => Assert.StartsWith("10.77.0.", a.ToString()));

            AssetRunner.SaveConfig(new AssetConfig { api_url = url, org_token = "T" });
            Assert.Equal(0, Run("--probe"));
            var devices = ((ArrayList)Bodies().Single()["network_devices"]).Cast<Dictionary<string, object>>().ToList();
            var device = devices.Single(d => (string)d["ip"] == "10.77.0.2");
            Assert.Equal(new[] { "dr-device", "DorleRio test device" }, new[] { device["snmp_name"], device["snmp_descr"] });
            // The logged count must equal the number of devices in the body.
            Assert.Contains("Sonda de rede: " + devices.Count + " dispositivo(s)", File.ReadAllText(AssetRunner.LogPath));
        }

        private int Run(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { UseShellExecute = false, WorkingDirectory = dir }))
            {
                // A run longer than two minutes fails the test.
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        private List<Dictionary<string, object>> Bodies()
        {
            // One JSON object per line, in arrival order.
            return File.ReadAllLines(dir + "/received.jsonl").Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        }
    }
}
