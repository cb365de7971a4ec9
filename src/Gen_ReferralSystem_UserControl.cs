/*
 * Presents the user's own referral state in three inner tabs: an overview with the code and credit
 * count plus generate, copy, save and load buttons; a list of referred people; and an AI panel. A
 * single ReferralData object holds all state. It is loaded from a JSON file in the roaming
 * app-data folder when the controls are built and written back after each change. The AI buttons
 * serialize that object into a prompt and append the streamed reply, chunk by chunk, to a
 * read-only text box. The mode chosen in the selector is passed along as a string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Gen_ReferralSystem_UserControl : UserControl
    {
        private TabPage tabPage;            // For embedding into the parent tab control
        private TabControl tabControl;      // Parent tab control reference
        private TabControl innerTabs;       // Inner tab structure
        private string referralDataFile;
        /// <summary>
        /// Starts as an empty object so the labels and list have something to show when no file
        /// exists yet. LoadData replaces the whole instance when a file is present.
        /// </summary>
        private ReferralData data = new ReferralData();

        private Label codeLabel, creditsLabel;
        private Button generateCodeBtn, saveBtn, loadBtn, copyLinkBtn;
        private ListView referralList;
        private Button addReferralBtn;
        private RichTextBox aiOutputBox;
        private Button analyzeBtn, askBtn;
        private TextBox aiQueryBox;
        private ComboBox aiModeSelector;

        public Gen_ReferralSystem_UserControl() => InitializeComponent();

        public Gen_ReferralSystem_UserControl(TabControl parentTabControl)
        {
            InitializeComponent();

            // Embed this control into a new tab in main browser
            tabControl = parentTabControl;
            tabPage = new TabPage("🔗 Referral System");
            tabPage.BackColor = Color.FromArgb(20, 20, 30);
            this.Dock = DockStyle.Fill;
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// LoadData is called at the very end, after every label and the list exist, because it
        /// writes straight into them.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(20, 20, 30);

            referralDataFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BriladexAI", "referral_data.json");
            Directory.CreateDirectory(Path.GetDirectoryName(referralDataFile)!);

            // Internal Tabs Structure
            innerTabs = new TabControl() { Dock = DockStyle.Fill };
            var overviewTab = new TabPage("🏠 Overview");
            var manageTab = new TabPage("📋 Manage Referrals");
            var aiTab = new TabPage("🧠 AI Insights");
            innerTabs.TabPages.AddRange(new[] { overviewTab, manageTab, aiTab });
            this.Controls.Add(innerTabs);

            // ===== Overview Tab =====
            codeLabel = new Label() { Text = "Referral Code: [Not Generated]", Dock = DockStyle.Top, ForeColor = Color.White, Height = 30 };
            creditsLabel = new Label() { Text = "Credits: 0", Dock = DockStyle.Top, ForeColor = Color.White, Height = 30 };
            generateCodeBtn = CreateButton("Generate Code", Color.FromArgb(0, 120, 215));
            saveBtn = CreateButton("💾 Save", Color.FromArgb(60, 150, 60));
            loadBtn = CreateButton("📂 Load", Color.FromArgb(150, 120, 30));
            copyLinkBtn = CreateButton("Copy Link", Color.FromArgb(80, 80, 120));

            var topPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), AutoScroll = true };
            topPanel.Controls.AddRange(new Control[] { codeLabel, creditsLabel, generateCodeBtn, copyLinkBtn, saveBtn, loadBtn });
            overviewTab.Controls.Add(topPanel);

            // ===== Manage Tab =====
            referralList = new ListView()
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(25, 25, 35),
                ForeColor = Color.White
            };
            referralList.Columns.Add("Name", 120);
            referralList.Columns.Add("Email", 160);
            referralList.Columns.Add("Status", 100);
            referralList.Columns.Add("Date", 100);

            addReferralBtn = CreateButton("Add Referral", Color.FromArgb(0, 120, 215));
            var manageButtons = new Panel { Dock = DockStyle.Bottom, Height = 50 };
            manageButtons.Controls.Add(addReferralBtn);

            manageTab.Controls.Add(referralList);
            manageTab.Controls.Add(manageButtons);

            // ===== AI Tab =====
            aiOutputBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 45),
                ForeColor = Color.White,
                Font = new Font("Consolas", 10)
            };

            aiQueryBox = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                PlaceholderText = "Ask AI something about your referrals..."
            };

            analyzeBtn = CreateButton("Analyze with AI", Color.FromArgb(30, 150, 80));
            askBtn = CreateButton("Ask AI", Color.FromArgb(0, 120, 215));

            aiModeSelector = new ComboBox
            {
                Dock = DockStyle.Bottom,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            aiModeSelector.Items.AddRange(new object[] { "OpenAI API", "Local Ollama" });
            aiModeSelector.SelectedIndex = 0;

            var aiButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                Height = 70
            };
            aiButtons.Controls.AddRange(new Control[] { analyzeBtn, askBtn, aiModeSelector });

            aiTab.Controls.Add(aiOutputBox);
            aiTab.Controls.Add(aiQueryBox);
            aiTab.Controls.Add(aiButtons);

            // ===== Button Events =====
            generateCodeBtn.Click += (s, e) => GenerateReferralCode();
            saveBtn.Click += (s, e) => SaveData();
            loadBtn.Click += (s, e) => LoadData();
            copyLinkBtn.Click += (s, e) => CopyReferralLink();
            addReferralBtn.Click += (s, e) => AddReferral();
            analyzeBtn.Click += async (s, e) => await AnalyzeWithAIAsync();
            askBtn.Click += async (s, e) => await AskAIQueryAsync();

            LoadData(); // Auto-load on open
        }

        // ===========================================================
        // 🔹 Core Functions
        // ===========================================================

        private Button CreateButton(string text, Color color) => new Button
        {
            Text = text,
            Height = 35,
            Width = 150,
            BackColor = color,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(5)
        };

        private void GenerateReferralCode()
        {
            // Takes the first 8 characters of a GUID's default text form, which are hex digits,
            // and upper-cases them, for example "3F9A1C2B". The new code replaces any earlier one
            // and is saved at once.
            data.ReferralCode = Guid.NewGuid().ToString().Substring(0, 8).ToUpper();
            codeLabel.Text = "Referral Code: " + data.ReferralCode;
            SaveData();
        }

        private void CopyReferralLink()
        {
            // A null or empty code means none has been generated or loaded, so nothing is put on
            // the clipboard.
            if (string.IsNullOrEmpty(data.ReferralCode))
            {
                MessageBox.Show("Generate a code first.");
                return;
            }
            // The link is a fixed base with the code appended as its last path segment.
            string link = $"http://referrals.example/briladex/ref/{data.ReferralCode}";
            Clipboard.SetText(link);
            MessageBox.Show("Referral link copied!");
        }

        private void AddReferral()
        {
            // A throwaway modal form built in code. Only the Add button carries DialogResult.OK,
            // so closing the window any other way adds nothing.
            using Form inputForm = new Form
            {
                Text = "Add Referral",
                Size = new Size(300, 250),
                BackColor = Color.FromArgb(25, 25, 35),
                StartPosition = FormStartPosition.CenterParent
            };

            TextBox nameBox = new TextBox { PlaceholderText = "Name", Top = 20, Left = 20, Width = 240 };
            TextBox emailBox = new TextBox { PlaceholderText = "Email", Top = 60, Left = 20, Width = 240 };
            ComboBox statusBox = new ComboBox { Top = 100, Left = 20, Width = 240 };
            statusBox.Items.AddRange(new object[] { "Pending", "Activated" });
            statusBox.SelectedIndex = 0;

            Button addBtn = new Button
            {
                Text = "Add",
                Top = 150,
                Left = 180,
                Width = 80,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };

            inputForm.Controls.AddRange(new Control[] { nameBox, emailBox, statusBox, addBtn });

            if (inputForm.ShowDialog() == DialogResult.OK)
            {
                // Fields are stored exactly as typed, so empty names or emails are accepted. The
                // date is the short date string of the current culture.
                var entry = new ReferralEntry
                {
                    Name = nameBox.Text,
                    Email = emailBox.Text,
                    Status = statusBox.Text,
                    Date = DateTime.Now.ToShortDateString()
                };
                // Both the data list and the ListView are updated here, which keeps them in step
                // without reloading the file.
                data.Referrals.Add(entry);
                referralList.Items.Add(new ListViewItem(new[] { entry.Name, entry.Email, entry.Status, entry.Date }));
                SaveData();
            }
        }

        /// <summary>
        /// Recreates the folder in case it was removed after start-up, then overwrites the file
        /// with the whole object.
        /// </summary>
        private void SaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(referralDataFile)!);
            File.WriteAllText(referralDataFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Without a file, or with one that cannot be read, the current data is kept as it is; an
        /// unreadable file is reported. Either way, the labels and list are rebuilt from it.
        /// </summary>
        private void LoadData()
        {
            if (File.Exists(referralDataFile))
            {
                try
                {
                    // A file containing JSON null gives a fresh empty object rather than null.
                    data = JsonSerializer.Deserialize<ReferralData>(File.ReadAllText(referralDataFile)) ?? new ReferralData();
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException)
                {
                    MessageBox.Show("Could not read the referral data: " + ex.Message);
                }
            }

            codeLabel.Text = "Referral Code: " + (data.ReferralCode ?? "[Not Generated]");
            creditsLabel.Text = $"Credits: {data.Credits}";
            referralList?.Items.Clear();
            foreach (var r in data.Referrals)
                referralList?.Items.Add(new ListViewItem(new[] { r.Name, r.Email, r.Status, r.Date }));
        }

        // ===========================================================
        // 🤖 AI INTEGRATION
        // ===========================================================
        private async Task AnalyzeWithAIAsync()
        {
            // The full object, including every name and email, goes into the prompt text.
            string jsonData = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });

            string prompt = $"You are Briladex’s referral analyst. Analyze this referral data:\n{jsonData}\nSummarize:\n1. Total users referred.\n2. Activation ratio.\n3. Trends and anomalies.\n4. 3 actionable recommendations.";

            // The header, each streamed chunk and the closing line are appended in that order, so
            // the reply builds up live under the header.
            aiOutputBox.AppendText("\n🤖 Analyzing referral performance...\n");
            // The selector is a drop-down list whose index is set to 0 at start, so it always
            // holds one of its two strings.
            var mode = aiModeSelector.SelectedItem.ToString();

            // Stream output to RichTextBox
            await foreach (var chunk in Gen_AISummarizer.StreamResponseAsync(prompt, mode))
            {
                aiOutputBox.AppendText(chunk);
            }

            aiOutputBox.AppendText("\n✅ Analysis Complete.\n");
        }

        private async Task AskAIQueryAsync()
        {
            string query = aiQueryBox.Text.Trim();
            // An empty or whitespace-only query returns before anything is shown or sent.
            if (string.IsNullOrEmpty(query)) return;

            var mode = aiModeSelector.SelectedItem.ToString();

            aiOutputBox.AppendText($"\n💬 {query}\n");
            // Unlike the analysis prompt, this one serializes the data without indentation.
            string fullPrompt = $"Referral data:\n{JsonSerializer.Serialize(data)}\nUser query: {query}";

            // Live streaming output
            await foreach (var chunk in Gen_AISummarizer.StreamResponseAsync(fullPrompt, mode))
            {
                aiOutputBox.AppendText(chunk);
            }

            aiOutputBox.AppendText("\n✅ Done.\n");
        }


        /// <summary>
        /// The shape written to and read from the JSON file. Credits is only displayed by this
        /// control and never changed by it.
        /// </summary>
        private class ReferralData
        {
            public string ReferralCode { get; set; }
            public int Credits { get; set; }
            public List<ReferralEntry> Referrals { get; set; } = new();
        }

        private class ReferralEntry
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string Status { get; set; }
            public string Date { get; set; }
        }
    }
}
