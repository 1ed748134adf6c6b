/*
 * Inventory agent that keeps its settings as JSON in a machine-wide data folder and reports
 * machine facts to a configured HTTP endpoint. It can also sweep each local IPv4 /24 for hosts
 * that answer ping and SNMP. RunOnce loads or creates the config, starts a body from NewBody's
 * token, group and hostname, adds disks and interfaces, and hands it to Post. Post logs the reply
 * or the failure instead of throwing for web and argument errors. Install merges arguments into
 * the saved config, drives sc.exe to replace and start the service, writes an uninstall registry
 * entry and then checks in once; Uninstall undoes those steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DorleRio
{
    // Agent settings, saved as config.json in DataDir
    public class AssetConfig
    {
        /// <summary>
        /// An empty value still reaches Post, whose catch logs the failed send, so a run without an
        /// address does not crash.
        /// </summary>
        public string api_url = "";
        public string org_token = "";
        public string group_name = "";
        public bool probe_enabled = false;
        /// <summary>
        /// Default of 3600 means one check-in per hour in service mode; the tests set 1 to get
        /// repeated check-ins quickly.
        /// </summary>
        public int interval_sec = 3600;
    }

    // Collects the inventory, sends it to the API and installs or removes the service
    public static class AssetRunner
    {
        /// <summary>
        /// Config and log both live here, and Uninstall deletes the whole folder.
        /// </summary>
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRio");
        public static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
        public static readonly string LogPath = Path.Combine(DataDir, "agent.log");
        /// <summary>
        /// Normalised with GetFullPath so Install can compare it against the running assembly's
        /// path.
        /// </summary>
        public static readonly string InstalledExePath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorleRio", "DorleRio.exe"));
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DorleRio";

        /// <summary>
        /// Fields missing from the JSON keep their initialiser defaults. Malformed JSON throws from
        /// Deserialize, and inside Install that becomes exit code 1. A missing file is written with
        /// defaults so later runs find one.
        /// </summary>
        public static AssetConfig LoadOrInitConfig()
        {
            if (File.Exists(ConfigPath))
            {
                return new JavaScriptSerializer().Deserialize<AssetConfig>(File.ReadAllText(ConfigPath));
            }
            AssetConfig cfg = new AssetConfig();
            SaveConfig(cfg);
            return cfg;
        }

        public static void SaveConfig(AssetConfig cfg)
        {
            // WriteAllText does not create folders, so the first save needs the directory.
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(cfg));
        }

        public static void Log(string msg)
        {
            Directory.CreateDirectory(DataDir);
            // Local time to the second; one line per message.
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
        }

        public static void RunOnce()
        {
            AssetConfig cfg = LoadOrInitConfig();
            var body = NewBody(cfg);
            body["username"] = Environment.UserName;
            body["os"] = Environment.OSVersion.VersionString;
            body["cpu_cores"] = Environment.ProcessorCount;
            // Sizes are bytes divided by 2^30 and rounded to one decimal, e.g. 500107862016 bytes
            // gives 465.8.
            body["disks"] = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new { name = d.Name, total_gb = Math.Round(d.TotalSize / 1073741824.0, 1), free_gb = Math.Round(d.TotalFreeSpace / 1073741824.0, 1) }).ToList();
            // One entry per up, non-loopback interface; ipv4 is an empty string when it has no
            // IPv4 address.
            body["network"] = UpInterfaces()
                .Select(n => new { name = n.Name, mac = n.GetPhysicalAddress().ToString(), ipv4 = string.Join(", ", Ipv4(n)) }).ToList();
            Post(cfg, body, "Check-in");
            // The probe sends its own second POST, so the endpoint gets two bodies from such a
            // run.
            if (cfg.probe_enabled)
            {
                RunNetworkProbe(cfg);
            }
        }

        public static void RunNetworkProbe(AssetConfig cfg)
        {
            var devices = new List<object>();
            var workers = new List<Thread>();
            foreach (IPAddress local in UpInterfaces().SelectMany(Ipv4))
            {
                byte[] b = local.GetAddressBytes();
                for (int i = 1; i < 255; i++)
                {
                    // host is declared inside the loop, so each lambda captures its own address
                    // rather than the final value of i.
                    IPAddress host = new IPAddress(new byte[] { b[0], b[1], b[2], (byte)i });
                    workers.Add(new Thread(() =>
                    {
                        // Ping waits up to 1000 ms; only replying hosts are queried over SNMP,
                        // each query with its own 1-second timeout.
                        if (new Ping().Send(host, 1000).Status != IPStatus.Success) return;
                        // Either SNMP field is null when that host gives no matching answer.
                        var device = new { ip = host.ToString(), snmp_name = SnmpGet(host, 5), snmp_descr = SnmpGet(host, 1) };
                        lock (devices) devices.Add(device);
                    }));
                }
            }
            // All threads start before any join so the pings overlap; joining all of them ensures
            // the list is complete before counting and posting.
            workers.ForEach(t => t.Start());
            workers.ForEach(t => t.Join());
            Log("Sonda de rede: " + devices.Count + " dispositivo(s) encontrado(s).");
            // The probe body carries only the common fields plus network_devices.
            var body = NewBody(cfg);
            body["network_devices"] = devices;
            Post(cfg, body, "Sonda de rede");
        }

        /// <summary>
        /// Returns 0 on success; any exception is logged and gives 1.
        /// </summary>
        public static int Install(string token, string group, string api, bool probe, bool quiet)
        {
            try
            {
                AssetConfig cfg = LoadOrInitConfig();
                // Blank arguments keep the saved values.
                if (!string.IsNullOrWhiteSpace(token)) cfg.org_token = token.Trim();
                if (!string.IsNullOrWhiteSpace(group)) cfg.group_name = group.Trim();
                if (!string.IsNullOrWhiteSpace(api)) cfg.api_url = api.Trim();
                // Overwritten even when false, so an install without the flag turns the probe off.
                cfg.probe_enabled = probe;
                SaveConfig(cfg);

                // An exit code of 0 from sc query means the service already exists.
                bool exists = Sc("query DorleRio") == 0;
                if (exists)
                {
                    // stop the running exe that the copy replaces
                    Sc("stop DorleRio");
                    // Waits up to 30 s for each other DorleRio process, excluding this one, so the
                    // copy below can overwrite the exe.
                    foreach (Process other in Process.GetProcessesByName("DorleRio").Where(p => p.Id != Process.GetCurrentProcess().Id)) other.WaitForExit(30000);
                }
                string exe = typeof(AssetRunner).Assembly.Location;
                // Running the installed copy itself skips the copy.
                if (!string.Equals(exe, InstalledExePath, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(InstalledExePath));
                    File.Copy(exe, InstalledExePath, true);
                }
                // Short-circuit order: create runs only for a new service, start runs whenever
                // create succeeded or was skipped, and a non-zero result from either throws. The
                // escaped quotes keep a path with spaces together inside binPath.
                if ((!exists && Sc("create DorleRio binPath= \"\\\"" + InstalledExePath + "\\\" --service\" start= auto DisplayName= \"IxriRa Asset Tracker\"") != 0) || Sc("start DorleRio") != 0)
                {
                    throw new Exception("sc.exe falhou ao registrar o serviço.");
                }
                // Both uninstall strings point back at the installed exe with --uninstall.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", "IxriRa Asset Tracker");
                    key.SetValue("UninstallString", "\"" + InstalledExePath + "\" --uninstall");
                    key.SetValue("QuietUninstallString", "\"" + InstalledExePath + "\" --uninstall --quiet");
                }
                // The check-in runs after registration; a failed send is only logged by Post and
                // does not fail the install.
                RunOnce();
                if (!quiet) Console.WriteLine("Serviço instalado em " + InstalledExePath + ". Log: " + LogPath);
                return 0;
            }
            catch (Exception exc)
            {
                Log("Falha na instalação: " + exc.Message);
                return 1;
            }
        }

        public static int Uninstall(bool showUi)
        {
            // sc exit codes are ignored, and DeleteSubKeyTree with false tolerates a missing key,
            // so a partial install can still be removed.
            Sc("stop DorleRio");
            Sc("delete DorleRio");
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            string installDir = Path.GetDirectoryName(InstalledExePath);
            if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
            // This also removes the config and log.
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
            if (showUi)
            {
                MessageBox.Show("IxriRa Asset Tracker removido.", "IxriRa Asset Tracker", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        /// <summary>
        /// Runs sc.exe without a window, waits for it, logs the arguments with the exit code and
        /// returns that code.
        /// </summary>
        private static int Sc(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                Log("sc.exe " + args + " -> " + p.ExitCode);
                return p.ExitCode;
            }
        }

        /// <summary>
        /// These three fields head both the check-in and the probe body.
        /// </summary>
        private static Dictionary<string, object> NewBody(AssetConfig cfg)
        {
            return new Dictionary<string, object> { { "org_token", cfg.org_token }, { "group_name", cfg.group_name }, { "hostname", Environment.MachineName } };
        }

        /// <summary>
        /// UploadString sends a POST with the JSON body; the response text is logged with the
        /// label. An HTTP error status arrives as WebException and is logged, e.g. with "(401)";
        /// other exceptions propagate.
        /// </summary>
        private static void Post(AssetConfig cfg, Dictionary<string, object> body, string what)
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    Log(what + " enviado: " + client.UploadString(cfg.api_url, new JavaScriptSerializer().Serialize(body)));
                }
            }
            catch (Exception exc) when (exc is WebException || exc is ArgumentException)
            {
                Log("Falha no envio: " + exc.Message);
            }
        }

        private static IEnumerable<NetworkInterface> UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        /// <summary>
        /// IPv6 addresses are dropped.
        /// </summary>
        private static IEnumerable<IPAddress> Ipv4(NetworkInterface n)
        {
            return n.GetIPProperties().UnicastAddresses.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        // SNMP v1 GET of system.<item>.0 (1 sysDescr, 5 sysName), community "public"; null without an answer
        private static string SnmpGet(IPAddress host, byte item)
        {
            // The OID's encoded body, also used as the search pattern in the reply.
            byte[] oid = { 0x2B, 6, 1, 2, 1, 1, item, 0 };
            // An encoded INTEGER zero, reused for the version and both error fields.
            byte[] zero = { 2, 1, 0 };
            // A SEQUENCE of version, community and a GetRequest whose request id is item, with one
            // varbind pairing the OID with NULL.
            byte[] request = Ber(0x30, zero, Ber(4, Encoding.ASCII.GetBytes("public")),
                Ber(0xA0, Ber(2, new[] { item }), zero, zero, Ber(0x30, Ber(0x30, Ber(6, oid), new byte[] { 5, 0 }))));
            try
            {
                using (var udp = new UdpClient())
                {
                    // A timeout raises SocketException, which ends in null below.
                    udp.Client.ReceiveTimeout = 1000;
                    udp.Send(request, request.Length, new IPEndPoint(host, 161));
                    IPEndPoint from = null;
                    byte[] answer = udp.Receive(ref from);
                    // the value's short OCTET STRING follows the OID
                    for (int i = 0; i + oid.Length + 2 <= answer.Length; i++)
                    {
                        if (answer.Skip(i).Take(oid.Length).SequenceEqual(oid) && answer[i + oid.Length] == 4 && answer[i + oid.Length + 1] < 0x80)
                        {
                            return Encoding.UTF8.GetString(answer, i + oid.Length + 2, answer[i + oid.Length + 1]);
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            // Also reached when no OID followed by a short OCTET STRING is found.
            return null;
        }

        /// <summary>
        /// Content is concatenated and prefixed with the tag and the low byte of its length, e.g.
        /// Ber(4, "public") gives 04 06 then six bytes; the one-byte length fits only content under
        /// 128 bytes.
        /// </summary>
        private static byte[] Ber(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            return new byte[] { tag, (byte)content.Length }.Concat(content).ToArray();
        }
    }
}
