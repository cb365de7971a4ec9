/*
 * Lets a user redeem a referral code against a JSON list of referral records kept in the user's
 * roaming app-data folder. Clicking the button trims the input and looks up a matching record,
 * ignoring case. It rejects unknown or already used codes. Otherwise it marks the record used with
 * a generated referee id and the current time, rewrites the whole list, and appends a credit line
 * to a log file beside it. Every outcome, including exceptions, is shown in the status label
 * rather than in dialogs. The constructor that takes a tab control also wraps the panel in a new
 * tab and selects it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Gen_ReferralEntry_UserControl : UserControl
    {
        private Label titleLabel;
        private TextBox referralCodeBox;
        private Button applyButton;
        private Label statusLabel;

        /// <summary>
        /// The field initializer runs before any constructor body, so InitializeComponent can
        /// already build the file path from this folder.
        /// </summary>
        private string appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriladexAI");
        private string referralFilePath;

        // Embedded controls
        private TabPage tabPage;
        private TabControl tabControl;

        public Gen_ReferralEntry_UserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The control fills the new tab page, and selecting that page makes it visible as soon as
        /// it is created.
        /// </summary>
        public Gen_ReferralEntry_UserControl(TabControl tabControl)
        {
            InitializeComponent();

            // Embed in a new tab
            this.tabControl = tabControl;
            tabPage = new TabPage("🎁 Use Referral Code");
            tabPage.BackColor = Color.FromArgb(20, 20, 30);

            this.Dock = DockStyle.Fill;
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// Setting referralFilePath and creating the folder here gives both constructors a usable
        /// path before any click can read or write the file. Controls docked to the top stack in
        /// reverse of the order they are added, so adding the status label first puts it at the
        /// bottom and the title at the top.
        /// </summary>
        private void InitializeComponent()
        {
            referralFilePath = Path.Combine(appDataPath, "referrals.json");
            Directory.CreateDirectory(appDataPath);

            // === Title Label ===
            titleLabel = new Label()
            {
                Text = "🎁 Enter Referral Code",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // === TextBox ===
            referralCodeBox = new TextBox()
            {
                PlaceholderText = "Enter your referral code here...",
                Font = new Font("Segoe UI", 11),
                Dock = DockStyle.Top,
                Margin = new Padding(20),
                Height = 35
            };

            // === Button ===
            applyButton = new Button()
            {
                Text = "Apply Code",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(50, 150, 250),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            applyButton.FlatAppearance.BorderSize = 0;
            applyButton.Click += ApplyButton_Click;

            // === Status Label ===
            statusLabel = new Label()
            {
                Text = "",
                ForeColor = Color.LightGray,
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // === Design Background & Stack Items ===
            this.BackColor = Color.FromArgb(25, 25, 35);
            this.Padding = new Padding(20);
            this.Controls.Add(statusLabel);
            this.Controls.Add(applyButton);
            this.Controls.Add(referralCodeBox);
            this.Controls.Add(titleLabel);
        }

        private void ApplyButton_Click(object? sender, EventArgs e)
        {
            string code = referralCodeBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                UpdateStatus("⚠️ Please enter a referral code.", Color.Orange);
                return;
            }

            try
            {
                var referrals = LoadReferrals();
                var existing = referrals.Find(r =>
                    r.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    UpdateStatus("❌ Invalid referral code.", Color.OrangeRed);
                    return;
                }

                if (existing.IsUsed)
                {
                    UpdateStatus("⚠️ This referral code has already been used.", Color.OrangeRed);
                    return;
                }

                // Apply referral
                string refereeId = "User_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                existing.RefereeId = refereeId;
                existing.UsedOn = DateTime.Now;
                existing.IsUsed = true;

                // The list is saved before the log is appended. If the log write throws, the code
                // is already stored as used and the status label shows the error.
                SaveReferrals(referrals);
                AwardCredits(existing.ReferrerId, existing.RefereeId);

                UpdateStatus("✅ Referral applied successfully! Credits awarded.", Color.LightGreen);
            }
            catch (Exception ex)
            {
                UpdateStatus("Error applying referral: " + ex.Message, Color.OrangeRed);
            }
        }

        /// <summary>
        /// A missing file yields an empty list, so every entered code is then reported as invalid.
        /// A file holding JSON null also yields an empty list.
        /// </summary>
        private List<ReferralRecord> LoadReferrals()
        {
            if (!File.Exists(referralFilePath))
                return new List<ReferralRecord>();

            string json = File.ReadAllText(referralFilePath);
            return JsonSerializer.Deserialize<List<ReferralRecord>>(json) ?? new List<ReferralRecord>();
        }

        private void SaveReferrals(List<ReferralRecord> referrals)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(referrals, options);
            File.WriteAllText(referralFilePath, json);
        }

        /// <summary>
        /// Appends one timestamped text line naming +100 credits for the referrer and +50 for the
        /// referee, and awards the same points through WalletManager.
        /// </summary>
        private void AwardCredits(string referrerId, string refereeId)
        {
            string creditFile = Path.Combine(appDataPath, "credit_awards.log");
            string log = $"{DateTime.Now}: +100 credits to {referrerId}, +50 credits to {refereeId}{Environment.NewLine}";
            File.AppendAllText(creditFile, log);
            WalletManager.AwardReferral(referrerId, refereeId);
        }

        private void UpdateStatus(string message, Color color)
        {
            statusLabel.Text = message;
            statusLabel.ForeColor = color;
        }

        private class ReferralRecord
        {
            public string Code { get; set; }
            public string ReferrerId { get; set; }
            public string RefereeId { get; set; }
            public DateTime UsedOn { get; set; }
            public bool IsUsed { get; set; }
        }
    }
}
