/*
 * Chooses an action from the first command-line argument. With no arguments it shows a setup
 * window. "--service" hands control to the service host, and "--install" and "--uninstall" pass
 * parsed options to the runner. "--probe" runs a network probe, and anything else does one
 * check-in after saving any token, group or API values given on the command line. Flags and
 * "--key=value" options are matched anywhere in the argument list, ignoring case.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;

namespace DorleRio
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that calls
        /// Application.Run.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Visual setup panel when started without arguments
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
                return 0;
            }

            // Only the first argument selects the mode, and it is lower-cased first, so
            // "--Install" also matches. Options such as "--token=" are found at any position by
            // GetArgValue.
            string mode = args[0].ToLowerInvariant();

            // argument flags
            bool showUi = Array.Exists(args, a => a.Equals("--ui", StringComparison.OrdinalIgnoreCase));
            bool quietMode = Array.Exists(args, a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));

            // if running as a real Windows SCM service
            if (mode == "--service")
            {
                ServiceBase.Run(new AssetWindowsService());
                return 0;
            }

            if (mode == "--uninstall")
            {
                // The uninstall UI is shown unless "--quiet" is given without "--ui". For example,
                // "--uninstall --quiet" passes false, while "--uninstall --quiet --ui" passes
                // true.
                return AssetRunner.Uninstall(showUi || !quietMode);
            }

            if (mode == "--install")
            {
                // Options that are not given come back as empty strings rather than null.
                string token = GetArgValue(args, "--token=");
                string group = GetArgValue(args, "--group=");
                string api = GetArgValue(args, "--api=");
                bool probe = Array.Exists(args, a => a.Equals("--probe", StringComparison.OrdinalIgnoreCase));
                return AssetRunner.Install(token, group, api, probe, quietMode);
            }

            if (mode == "--probe")
            {
                // The probe uses the stored configuration only, because CLI overrides are applied
                // in the manual path below, not here.
                AssetConfig cfgP = AssetRunner.LoadOrInitConfig();
                AssetRunner.RunNetworkProbe(cfgP);
                return 0;
            }

            // default/manual mode: single check-in execution
            AssetConfig cfg = AssetRunner.LoadOrInitConfig();
            
            // Override config from CLI arguments if provided
            string cliToken = GetArgValue(args, "--token=");
            string cliGroup = GetArgValue(args, "--group=");
            string cliApi = GetArgValue(args, "--api=");
            
            // The configuration is saved only when at least one CLI value was supplied, so a plain
            // run does not rewrite the stored file.
            bool changed = false;
            // Blank or whitespace-only values leave the stored setting unchanged. Accepted values
            // are trimmed before they are stored.
            if (!string.IsNullOrWhiteSpace(cliToken)) { cfg.org_token = cliToken.Trim(); changed = true; }
            if (!string.IsNullOrWhiteSpace(cliGroup)) { cfg.group_name = cliGroup.Trim(); changed = true; }
            if (!string.IsNullOrWhiteSpace(cliApi)) { cfg.api_url = cliApi.Trim(); changed = true; }
            
            if (changed) AssetRunner.SaveConfig(cfg);

            AssetRunner.RunOnce();
            Console.WriteLine("Check-in concluido. Log: " + AssetRunner.LogPath);
            return 0;
        }

        /// <summary>
        /// Returns the text after the first argument that starts with the prefix, ignoring case,
        /// with double quotes stripped from both ends. For example, "--token=\"abc\"" gives abc. If
        /// the option is repeated, only the first occurrence counts. If it is absent, the result is
        /// "".
        /// </summary>
        private static string GetArgValue(string[] args, string prefix)
        {
            foreach (string a in args)
            {
                if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return a.Substring(prefix.Length).Trim('"');
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a fixed-size dialog in its constructor. The input controls are fields so the
        /// button handlers can read their current values when clicked.
        /// </summary>
        public class SetupForm : Form
        {
            private TextBox txtApi;
            private TextBox txtToken;
            private TextBox txtGroup;
            private CheckBox chkProbe;
            private Label lblStatus;

            public SetupForm()
            {
                // The stored configuration is read once, only to prefill the inputs.
                AssetConfig cfg = AssetRunner.LoadOrInitConfig();
                this.Text = "IxriRa Asset Tracker — Instalador & Teste Rápido";
                this.Size = new Size(490, 345);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.BackColor = Color.FromArgb(15, 23, 42);
                this.ForeColor = Color.White;

                var lblTitle = new Label
                {
                    Text = "IxriRa Asset Tracker",
                    Font = new Font("Segoe UI", 13, FontStyle.Bold),
                    Location = new Point(20, 16),
                    AutoSize = true
                };

                var lblDesc = new Label
                {
                    Text = "Configure o token e instale como serviço (removível pelo Painel de Controle).",
                    ForeColor = Color.LightGray,
                    Location = new Point(20, 44),
                    AutoSize = true
                };

                var lblApi = new Label { Text = "URL da API:", Location = new Point(20, 80), AutoSize = true };
                this.txtApi = new TextBox
                {
                    Text = cfg.api_url,
                    Location = new Point(20, 98),
                    Width = 430,
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };

                var lblToken = new Label { Text = "Token da Organização:", Location = new Point(20, 130), AutoSize = true };
                this.txtToken = new TextBox
                {
                    Text = string.IsNullOrWhiteSpace(cfg.org_token) ? "ORG_TOKEN_PLACEHOLDER" : cfg.org_token,
                    Location = new Point(20, 148),
                    Width = 210,
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };

                var lblGroup = new Label { Text = "Setor / Grupo:", Location = new Point(245, 130), AutoSize = true };
                this.txtGroup = new TextBox
                {
                    Text = string.IsNullOrWhiteSpace(cfg.group_name) ? "Matriz" : cfg.group_name,
                    Location = new Point(245, 148),
                    Width = 205,
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };

                this.chkProbe = new CheckBox
                {
                    Text = "Ativar Sonda de Rede (SNMP / LAN)",
                    Checked = cfg.probe_enabled,
                    Location = new Point(20, 182),
                    AutoSize = true
                };

                var btnInstall = new Button
                {
                    Text = "Instalar Serviço + Enviar Agora",
                    Location = new Point(20, 218),
                    Size = new Size(210, 36),
                    BackColor = Color.FromArgb(37, 99, 235),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                // Install receives the text boxes' contents untrimmed, with quiet mode off.
                btnInstall.Click += (s, e) =>
                {
                    lblStatus.Text = "Instalando serviço e enviando inventário...";
                    // Install runs on the UI thread, so pending paint messages are processed first
                    // to make the status text visible before the window blocks.
                    Application.DoEvents();
                    int res = AssetRunner.Install(txtToken.Text, txtGroup.Text, txtApi.Text, chkProbe.Checked, false);
                    lblStatus.Text = res == 0 ? "Instalado e sincronizado! Visível em Programas e Recursos." : "Falha na instalação.";
                };

                var btnCheckIn = new Button
                {
                    Text = "Testar Envio Único",
                    Location = new Point(240, 218),
                    Size = new Size(115, 36),
                    BackColor = Color.FromArgb(16, 185, 129),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                // Writes the edited, trimmed fields into the stored configuration before running
                // one check-in.
                btnCheckIn.Click += (s, e) =>
                {
                    AssetConfig c = AssetRunner.LoadOrInitConfig();
                    c.api_url = txtApi.Text.Trim();
                    c.org_token = txtToken.Text.Trim();
                    c.group_name = txtGroup.Text.Trim();
                    c.probe_enabled = chkProbe.Checked;
                    AssetRunner.SaveConfig(c);
                    lblStatus.Text = "Coletando e enviando inventário...";
                    Application.DoEvents();
                    // This runs synchronously on the UI thread, so the window stops responding
                    // until the check-in returns.
                    AssetRunner.RunOnce();
                    lblStatus.Text = "Envio concluído! Verifique o painel web.";
                    MessageBox.Show("Coleta e envio concluídos! Verifique os logs em:\n" + AssetRunner.LogPath, 
                        "IxriRa Asset Tracker", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };

                var btnUninstall = new Button
                {
                    Text = "Remover",
                    Location = new Point(365, 218),
                    Size = new Size(85, 36),
                    BackColor = Color.FromArgb(185, 28, 28),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Enabled = File.Exists(AssetRunner.InstalledExePath) || Directory.Exists(AssetRunner.DataDir)
                };
                btnUninstall.Click += (s, e) =>
                {
                    // The result of Uninstall is not checked. The status reports only that removal
                    // was started.
                    AssetRunner.Uninstall(true);
                    lblStatus.Text = "Desinstalação iniciada.";
                };

                // The click handlers above read this field when they are clicked, not when they
                // are created, so assigning it after them is fine.
                this.lblStatus = new Label
                {
                    Text = File.Exists(AssetRunner.InstalledExePath) ? "Status: Instalado em Program Files" : "Status: Ainda não instalado nesta máquina",
                    ForeColor = Color.SkyBlue,
                    Location = new Point(20, 270),
                    AutoSize = true
                };

                this.Controls.AddRange(new Control[] { lblTitle, lblDesc, lblApi, txtApi, lblToken, txtToken, lblGroup, txtGroup, chkProbe, btnInstall, btnCheckIn, btnUninstall, lblStatus });
            }
        }
    }
}
