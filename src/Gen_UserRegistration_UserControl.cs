/*
 * A WinForms control that registers this installation with a licence server in two steps. The
 * constructor places the control in a new tab of the given TabControl and selects that tab, while
 * setup creates an app-data folder and a persistent installation id. Next posts the email, phone
 * and id, and a success reply reveals the token box and Verify button and disables Next. Verify
 * posts the id and token, and a reply containing the word "valid" writes config.json and then
 * posts to the wallet endpoint. Each outcome is reported through UpdateStatus.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing;

namespace SoldaVik
{
    public class Gen_UserRegistration_UserControl : UserControl
    {
        // The licence backend's base address, a setting so that a run can point it at this machine.
        private static readonly string licenseServerUrl = (Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? "http://licensing-backend.example/briladex/backend/final").TrimEnd('/');

        /// <summary>
        /// These three are set once in InitializeComponent and are read by every later request and
        /// save.
        /// </summary>
        private string appDataPath;
        private string configFilePath;
        private string installationId;

        private TextBox emailBox;
        private TextBox phoneBox;
        private TextBox tokenBox;
        private Button nextButton;
        private Button verifyButton;
        private Label statusLabel;
        private TabControl tabControl;
        private TabPage tabPage;

        public Gen_UserRegistration_UserControl(TabControl tabControl)
        {
            InitializeComponent();
            this.tabControl = tabControl;
            this.tabPage = new TabPage("🔐 Register Briladex AI");
            tabPage.Controls.Add(this);
            // Hosting happens here, so the tab only exists once the control is fully built.
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// Docked-Top controls stack in reverse of their add order, so welcomeLabel, added last,
        /// ends up at the top and statusLabel at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(25, 25, 35);
            this.Padding = new Padding(40);

            appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriladexAI");
            Directory.CreateDirectory(appDataPath);
            configFilePath = Path.Combine(appDataPath, "config.json");
            installationId = LoadOrCreateInstallationId();

            Label welcomeLabel = new Label
            {
                Text = "🔐 Briladex AI Registration",
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.White,
                Height = 50,
                TextAlign = ContentAlignment.MiddleCenter
            };

            emailBox = new TextBox
            {
                PlaceholderText = "Enter your email address",
                Font = new Font("Segoe UI", 11),
                Dock = DockStyle.Top,
                Margin = new Padding(0, 10, 0, 10),
                Height = 35
            };

            phoneBox = new TextBox
            {
                PlaceholderText = "Enter your phone (optional)",
                Font = new Font("Segoe UI", 11),
                Dock = DockStyle.Top,
                Height = 35
            };

            nextButton = new Button
            {
                Text = "Next →",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(0, 120, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            nextButton.Click += async (s, e) => await RegisterUserAsync();

            tokenBox = new TextBox
            {
                PlaceholderText = "Enter License Token from Email",
                Font = new Font("Segoe UI", 11),
                Dock = DockStyle.Top,
                Height = 35,
                Visible = false
            };

            verifyButton = new Button
            {
                Text = "Verify License ✅",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(0, 180, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            verifyButton.Click += async (s, e) => await VerifyLicenseAsync();

            statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter
            };

            this.Controls.Add(statusLabel);
            this.Controls.Add(verifyButton);
            this.Controls.Add(tokenBox);
            this.Controls.Add(nextButton);
            this.Controls.Add(phoneBox);
            this.Controls.Add(emailBox);
            this.Controls.Add(welcomeLabel);
        }

        private string LoadOrCreateInstallationId()
        {
            string idPath = Path.Combine(appDataPath, "install_id.txt");
            // An existing id is returned exactly as stored, with no trimming.
            if (File.Exists(idPath)) return File.ReadAllText(idPath);
            else
            {
                // "N" gives 32 hex digits with no dashes, so the id is the first 12 in upper case,
                // e.g. 3F9A0C12B7DE.
                string newId = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
                File.WriteAllText(idPath, newId);
                return newId;
            }
        }

        private async Task RegisterUserAsync()
        {
            var email = emailBox.Text.Trim();
            var phone = phoneBox.Text.Trim();

            // Only the email is required; an empty phone is sent as an empty field.
            if (string.IsNullOrEmpty(email))
            {
                UpdateStatus("⚠️ Please enter your email.", "orange");
                return;
            }

            try
            {
                using HttpClient client = new HttpClient();
                var data = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", email),
                    new KeyValuePair<string, string>("phone", phone),
                    new KeyValuePair<string, string>("installation_id", installationId)
                });

                var response = await client.PostAsync(licenseServerUrl + "/registeruser.php", data);

                var result = await response.Content.ReadAsStringAsync();
                // The raw reply is shown before it is checked.
                MessageBox.Show(result);

                // The reply passes only with a 2xx status and the substring "success" in any
                // letter case.
                if (response.IsSuccessStatusCode && result.Contains("success", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStatus("✅ Registration initiated. Check your email for license token.", "lightgreen");
                    tokenBox.Visible = verifyButton.Visible = true;
                    nextButton.Enabled = false;
                }
                else
                {
                    UpdateStatus("❌ Registration failed: " + result, "orange");
                }
            }
            catch (Exception ex)
            {
                // A non-2xx status does not throw and is handled in the else branch, so this
                // catches transport or read failures.
                UpdateStatus("Error: " + ex.Message, "red");
            }
        }

        private async Task VerifyLicenseAsync()
        {
            var token = tokenBox.Text.Trim();
            if (string.IsNullOrEmpty(token))
            {
                UpdateStatus("⚠️ Please enter your license token.", "orange");
                return;
            }

            try
            {
                using HttpClient client = new HttpClient();
                var data = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("installation_id", installationId),
                    new KeyValuePair<string, string>("license_id", token)
                });

                var response = await client.PostAsync(licenseServerUrl + "/verifylicense.php", data);
                var result = await response.Content.ReadAsStringAsync();
                MessageBox.Show(result);

                // The \b boundaries require "valid" as a whole word, so a reply of "Invalid token"
                // does not match.
                if (response.IsSuccessStatusCode && Regex.IsMatch(result, @"\bvalid\b", RegexOptions.IgnoreCase))
                {
                    UpdateStatus("✅ License verified successfully!", "lightgreen");
                    // The record is written before the wallet call, so it stays saved even if that
                    // call throws and the catch replaces the success text.
                    SaveRegistrationStatus(token);

                    // ✅ Call create_wallet.php after successful verification
                    var walletData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("license_id", token),
                        new KeyValuePair<string, string>("verified", "1"),
                        new KeyValuePair<string, string>("email", emailBox.Text.Trim())
                    });

                    // The wallet reply's status is not checked; it is only shown.
                    var walletResponse = await client.PostAsync(licenseServerUrl + "/create_wallet.php", walletData);
                    var walletResult = await walletResponse.Content.ReadAsStringAsync();
                    MessageBox.Show(walletResult);
                }
                else
                {
                    UpdateStatus("❌ Invalid token.", "red");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Error verifying license: " + ex.Message, "red");
            }
        }

        private void SaveRegistrationStatus(string licenseId)
        {
            // The anonymous type's property names become the JSON keys, and verified_on is local
            // time.
            var record = new
            {
                email = emailBox.Text,
                installation_id = installationId,
                license_id = licenseId,
                verified_on = DateTime.Now
            };

            var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
            // Each successful verification replaces the whole file.
            File.WriteAllText(configFilePath, json);
        }

        private void UpdateStatus(string message, string color)
        {
            statusLabel.Text = message;
            // The colour name is lower-cased first, and any unknown name falls back to white.
            statusLabel.ForeColor = color.ToLower() switch
            {
                "red" => Color.IndianRed,
                "orange" => Color.Orange,
                "lightgreen" => Color.LightGreen,
                _ => Color.White
            };
        }
    }
}
