/*
 * Keeps two in-memory lists, agents and teams, mirrored row for row in two ListViews and saved as
 * indented JSON beside the executable. Toolbar buttons open small modal forms that append to the
 * lists. Teams hold member names as plain strings and start with the pattern Unassigned. Send and
 * Run Pattern build a text prompt from the selected agent or team and pass it, with the chosen
 * mode text, to Gen_AISummarizer.StreamResponseAsync. Every streamed chunk is written through
 * AppendLog, which moves each write onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Gen_AIAgentManager_UserControl : UserControl
    {
        private ToolStrip toolStrip;
        private ToolStripButton addAgentBtn, saveAgentsBtn, loadAgentsBtn, addTeamBtn, assignPatternBtn;
        private ListView agentListView, teamListView;
        private RichTextBox logBox;
        private TextBox commandBox;
        private Button sendBtn, runPatternBtn;
        private ComboBox aiModeSelector;

        /// <summary>
        /// These lists are the data that gets saved, and the ListViews only show copies of Name and
        /// Role or Pattern. Teams are found again by the selected row's index, which matches their
        /// place in the list, so two teams that share a name stay apart.
        /// </summary>
        private List<AIAgent> agents = new List<AIAgent>();
        private List<AgentTeam> teams = new List<AgentTeam>();
        /// <summary>
        /// Both files sit in the startup folder. SaveData overwrites them whole, and LoadData reads
        /// each one only if it exists.
        /// </summary>
        private string agentDataFile = Path.Combine(Application.StartupPath, "agents.json");
        private string teamDataFile = Path.Combine(Application.StartupPath, "teams.json");
        private TabPage? tabPage;
        private TabControl? tabControl;
        /// <summary>
        /// With this constructor the control is not attached to anything, so the caller must place
        /// it in a container.
        /// </summary>
        public Gen_AIAgentManager_UserControl() => InitializeComponent();

        /// <summary>
        /// Creating the control through this constructor is enough to show it: it wraps itself in a
        /// new tab, adds the tab and selects it.
        /// </summary>
        public Gen_AIAgentManager_UserControl(TabControl tabControl)
        {
            InitializeComponent();
            this.tabControl = tabControl;
            tabPage = new TabPage("🤖 AI Agent Manager");
            tabPage.BackColor = Color.FromArgb(20, 20, 30);
            this.Dock = DockStyle.Fill;
            tabPage.Controls.Add(this);   // hosting the UserControl inside the TabPage
            tabControl.Controls.Add(tabPage);  // adding the new TabPage to the TabControl
            tabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// Docking is resolved in reverse order of Controls.Add. The toolbar and input panel, added
        /// last, take the top and bottom edges first, the two lists take the sides, and logBox
        /// fills whatever remains.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(20, 20, 30);

            // === TOOLBAR ===
            toolStrip = new ToolStrip();
            addAgentBtn = new ToolStripButton("➕ New Agent");
            saveAgentsBtn = new ToolStripButton("💾 Save");
            loadAgentsBtn = new ToolStripButton("📂 Load");
            addTeamBtn = new ToolStripButton("👥 New Team");
            assignPatternBtn = new ToolStripButton("🔁 Assign Pattern");
            aiModeSelector = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            aiModeSelector.Items.AddRange(new[] { "OpenAI API", "Local Ollama" });
            aiModeSelector.SelectedIndex = 0;

            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                addAgentBtn, addTeamBtn, assignPatternBtn,
                saveAgentsBtn, loadAgentsBtn,
                new ToolStripSeparator(),
                new ToolStripLabel("Mode:"),
                new ToolStripControlHost(aiModeSelector)
            });

            // === AGENT LIST ===
            agentListView = new ListView
            {
                Dock = DockStyle.Left,
                Width = 250,
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(25, 25, 35),
                ForeColor = Color.White
            };
            agentListView.Columns.Add("Agent Name", 100);
            agentListView.Columns.Add("Role", 130);

            // === TEAM LIST ===
            teamListView = new ListView
            {
                Dock = DockStyle.Right,
                Width = 250,
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(25, 25, 35),
                ForeColor = Color.White
            };
            teamListView.Columns.Add("Team Name", 120);
            teamListView.Columns.Add("Pattern", 130);

            // === LOG BOX ===
            logBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Consolas", 10),
                BackColor = Color.FromArgb(30, 30, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None
            };

            // === COMMAND INPUT ===
            var inputPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            commandBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(40, 40, 55),
                ForeColor = Color.White,
                PlaceholderText = "Type a command for the selected agent or team..."
            };
            sendBtn = new Button
            {
                Text = "Send",
                Dock = DockStyle.Right,
                Width = 80,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            runPatternBtn = new Button
            {
                Text = "▶ Run Pattern",
                Dock = DockStyle.Right,
                Width = 120,
                BackColor = Color.FromArgb(30, 150, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            sendBtn.FlatAppearance.BorderSize = 0;
            runPatternBtn.FlatAppearance.BorderSize = 0;

            inputPanel.Controls.Add(commandBox);
            inputPanel.Controls.Add(runPatternBtn);
            inputPanel.Controls.Add(sendBtn);

            // === LAYOUT ===
            Controls.Add(logBox);
            Controls.Add(agentListView);
            Controls.Add(teamListView);
            Controls.Add(inputPanel);
            Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;

            // === EVENTS ===
            addAgentBtn.Click += (s, e) => CreateNewAgent();
            addTeamBtn.Click += (s, e) => CreateNewTeam();
            assignPatternBtn.Click += (s, e) => AssignPatternToTeam();
            saveAgentsBtn.Click += (s, e) => SaveData();
            loadAgentsBtn.Click += (s, e) => LoadData();
            sendBtn.Click += async (s, e) => await SendCommandAsync();
            runPatternBtn.Click += async (s, e) => await RunPatternAsync();
        }

        // === CREATE AGENT ===
        private void CreateNewAgent()
        {
            // The agent is created only when the dialog returns OK, which happens only through the
            // Create button. Closing the window leaves the lists unchanged.
            using var f = new Form
            {
                Text = "New AI Agent",
                Size = new Size(300, 250),
                BackColor = Color.FromArgb(25, 25, 35),
                StartPosition = FormStartPosition.CenterParent
            };
            var nameBox = new TextBox { PlaceholderText = "Agent Name", Top = 20, Left = 20, Width = 240 };
            // roleBox keeps the default editable style, so Role can be any typed text, not only
            // the four listed roles.
            var roleBox = new ComboBox { Top = 60, Left = 20, Width = 240 };
            roleBox.Items.AddRange(new[] { "Researcher", "Writer", "Analyst", "Strategist" });
            roleBox.SelectedIndex = 0;
            var descBox = new TextBox { PlaceholderText = "Goal / Persona", Top = 100, Left = 20, Width = 240 };
            var ok = new Button { Text = "Create", Top = 150, Left = 180, Width = 80, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White };
            f.Controls.AddRange(new Control[] { nameBox, roleBox, descBox, ok });

            if (f.ShowDialog() == DialogResult.OK)
            {
                // No validation is done here: a blank name still produces an agent and a row.
                var a = new AIAgent { Name = nameBox.Text, Role = roleBox.Text, Description = descBox.Text };
                agents.Add(a);
                agentListView.Items.Add(new ListViewItem(new[] { a.Name, a.Role }));
                AppendLog($"🧠 Created agent: {a.Name} ({a.Role})", Color.MediumPurple);
            }
        }

        // === CREATE TEAM ===
        private void CreateNewTeam()
        {
            // A team can only pick from existing agents, so the dialog is skipped while the list
            // is empty.
            if (agents.Count == 0)
            {
                MessageBox.Show("Create agents first.");
                return;
            }

            using var f = new Form
            {
                Text = "New Team",
                Size = new Size(300, 250),
                BackColor = Color.FromArgb(25, 25, 35),
                StartPosition = FormStartPosition.CenterParent
            };
            var nameBox = new TextBox { PlaceholderText = "Team Name", Top = 20, Left = 20, Width = 240 };
            var listBox = new CheckedListBox { Top = 60, Left = 20, Width = 240, Height = 100 };
            // The checklist shows agent names only, so a team stores names rather than agent
            // objects and links to agents only by text.
            foreach (var a in agents) listBox.Items.Add(a.Name);
            var ok = new Button { Text = "Create", Top = 170, Left = 180, Width = 80, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(30, 150, 80), ForeColor = Color.White };
            f.Controls.AddRange(new Control[] { nameBox, listBox, ok });

            if (f.ShowDialog() == DialogResult.OK)
            {
                // If no agents are checked, the team gets an empty member list. Pattern starts as
                // Unassigned so the Pattern column has a value before AssignPatternToTeam runs.
                var t = new AgentTeam
                {
                    Name = nameBox.Text,
                    Pattern = "Unassigned",
                    Members = listBox.CheckedItems.Cast<string>().ToList()
                };
                teams.Add(t);
                teamListView.Items.Add(new ListViewItem(new[] { t.Name, t.Pattern }));
                AppendLog($"👥 Created team: {t.Name} ({t.Members.Count} members)", Color.Cyan);
            }
        }

        // === ASSIGN PATTERN ===
        private void AssignPatternToTeam()
        {
            if (teamListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a team first.");
                return;
            }

            // The first column holds the team name, shown in the dialog's title; the row's index
            // finds the AgentTeam below.
            var teamName = teamListView.SelectedItems[0].Text;
            using var f = new Form
            {
                Text = "Assign Pattern to " + teamName,
                Size = new Size(300, 200),
                BackColor = Color.FromArgb(25, 25, 35),
                StartPosition = FormStartPosition.CenterParent
            };

            var combo = new ComboBox { Top = 60, Left = 20, Width = 240 };
            combo.Items.AddRange(new[] { "Leader-Worker", "Debate", "Consensus" });
            combo.SelectedIndex = 0;
            var ok = new Button { Text = "Assign", Top = 120, Left = 180, Width = 80, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White };
            f.Controls.AddRange(new Control[]
            {
                new Label { Text = "Select Pattern:", ForeColor = Color.White, Top = 30, Left = 20 },
                combo, ok
            });

            if (f.ShowDialog() == DialogResult.OK)
            {
                var team = teams[teamListView.SelectedIndices[0]];
                if (team != null)
                {
                    team.Pattern = combo.SelectedItem.ToString();
                    // SubItems[1] is the Pattern column, so the row is updated in place without
                    // rebuilding the list.
                    teamListView.SelectedItems[0].SubItems[1].Text = team.Pattern;
                    AppendLog($"🔁 {team.Name} pattern: {team.Pattern}", Color.Yellow);
                }
            }
        }

        // === COMMAND HANDLING ===
        private async Task SendCommandAsync()
        {
            // A blank or whitespace-only command returns at once and leaves the box untouched.
            var command = commandBox.Text.Trim();
            if (string.IsNullOrEmpty(command)) return;
            // Cleared before the reply streams, so what is typed in the meantime stays.
            commandBox.Clear();

            // A selected agent takes precedence over a selected team. If neither is selected,
            // nothing is sent, but the box has still been cleared.
            if (agentListView.SelectedItems.Count > 0)
            {
                var agentName = agentListView.SelectedItems[0].Text;
                AppendLog("💬 [" + agentName + "] ← " + command, Color.LightBlue);
                // For an agent named Scout and the command summarise, the prompt becomes "Scout:
                // summarise".
                await StreamAIResponseAsync(agentName + ": " + command, Color.LightGreen);
            }
            else if (teamListView.SelectedItems.Count > 0)
            {
                var teamName = teamListView.SelectedItems[0].Text;
                AppendLog("💬 [Team " + teamName + "] ← " + command, Color.Orange);
                var team = teams[teamListView.SelectedIndices[0]];
                if (team != null)
                {
                    // For a Debate team with Scout and Quill and the command pricing, the prompt
                    // becomes "Simulate Debate discussion among Scout, Quill about: pricing".
                    string prompt = $"Simulate {team.Pattern} discussion among {string.Join(", ", team.Members)} about: {command}";
                    await StreamAIResponseAsync(prompt, Color.LightGreen);
                }
            }
        }

        private async Task RunPatternAsync()
        {
            if (teamListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a team first.");
                return;
            }

            // The pattern is not checked, so a team still marked Unassigned sends that word inside
            // the prompt.
            var team = teams[teamListView.SelectedIndices[0]];
            if (team == null) return;

            AppendLog($"🚀 Running pattern '{team.Pattern}' for {team.Name}...", Color.Orange);
            string prompt = $"Simulate a {team.Pattern} collaboration between {string.Join(", ", team.Members)}.";
            await StreamAIResponseAsync(prompt, Color.LightGreen);
        }

        // === SAVE / LOAD ===
        private void SaveData()
        {
            // Each save rewrites the full lists, Description included, so the files hold only the
            // current in-memory state.
            File.WriteAllText(agentDataFile, JsonSerializer.Serialize(agents, new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(teamDataFile, JsonSerializer.Serialize(teams, new JsonSerializerOptions { WriteIndented = true }));
            AppendLog("💾 Agents & Teams saved.", Color.Gray);
        }

        private void LoadData()
        {
            // A missing file keeps the current list, and a JSON null becomes an empty list.
            // Malformed JSON makes Deserialize throw, which stops the refresh below.
            if (File.Exists(agentDataFile))
                agents = JsonSerializer.Deserialize<List<AIAgent>>(File.ReadAllText(agentDataFile)) ?? new List<AIAgent>();
            if (File.Exists(teamDataFile))
                teams = JsonSerializer.Deserialize<List<AgentTeam>>(File.ReadAllText(teamDataFile)) ?? new List<AgentTeam>();

            // Both views are rebuilt from the loaded lists so their rows match the list order
            // again.
            agentListView.Items.Clear();
            teamListView.Items.Clear();
            foreach (var a in agents) agentListView.Items.Add(new ListViewItem(new[] { a.Name, a.Role }));
            foreach (var t in teams) teamListView.Items.Add(new ListViewItem(new[] { t.Name, t.Pattern }));
            AppendLog("📂 Agents & Teams loaded.", Color.Gray);
        }

        // === STREAM & LOG ===
        private async Task StreamAIResponseAsync(string prompt, Color color)
        {
            AppendLog("🤖 Thinking...\n", color);
            // The mode is the display text, either OpenAI API or Local Ollama, passed on
            // unchanged. SelectedIndex is set to 0 at startup, so an item is always selected.
            var mode = aiModeSelector.SelectedItem.ToString();
            // AppendLog adds a line break after every call, so each streamed chunk appears on its
            // own line.
            await foreach (var chunk in Gen_AISummarizer.StreamResponseAsync(prompt, mode!))
                AppendLog(chunk, color);
            AppendLog("\n✅ Done.\n", color);
        }

        private void AppendLog(string text, Color color)
        {
            // Invoke runs the same method synchronously on the UI thread, where InvokeRequired is
            // false and the else branch does the write.
            if (logBox.InvokeRequired)
            {
                logBox.Invoke(new Action(() => AppendLog(text, color)));
            }
            else
            {
                // The colour is set at the caret before appending so the new text takes it, and
                // ScrollToCaret keeps the newest output in view.
                logBox.SelectionColor = color;
                logBox.AppendText(text + "\r\n");
                logBox.ScrollToCaret();
            }
        }

        // === MODELS ===
        private class AIAgent
        {
            /// <summary>
            /// System.Text.Json serializes these public get/set properties, so their names become
            /// the keys in agents.json.
            /// </summary>
            public string? Name { get; set; }
            public string? Role { get; set; }
            public string? Description { get; set; }
        }

        private class AgentTeam
        {
            public string Name { get; set; }
            public string Pattern { get; set; }
            /// <summary>
            /// Starting with an empty list means a newly constructed team never has a null Members
            /// list when it is joined into prompts.
            /// </summary>
            public List<string> Members { get; set; } = new();
        }
    }
}
