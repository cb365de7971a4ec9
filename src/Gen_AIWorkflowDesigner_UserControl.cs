/*
 * Lists AI workflows on the left and shows the selected one's description and steps on the right.
 * The whole list lives in memory until Save All writes it as indented JSON to a file under the
 * user's roaming application data. Every action but Delete finds its workflow by matching the
 * selected row's first-column text against AIWorkflow.Name, so names act as keys and the first
 * match wins when names repeat; Delete goes by the row's index. The list view and the workflows
 * collection are kept parallel by hand, with each add, delete and load updating both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SoldaVik
{
    /// <summary>
    /// Constructing it builds and selects its own tab page and loads any saved workflows, so each
    /// instance owns exactly one tab.
    /// </summary>
    public class Gen_AIWorkflowDesigner_UserControl : UserControl
    {
        private TabControl tabControl;
        private TabPage tabPage;
        private ToolStrip toolStrip;
        private ToolStripButton newWorkflowBtn, saveWorkflowBtn, loadWorkflowBtn, deleteWorkflowBtn;
        private ListView workflowListView;
        private RichTextBox detailsBox;
        private ComboBox typeSelector;
        private Button addStepBtn, removeStepBtn;
        private ListBox stepsListBox;
        /// <summary>
        /// In-memory copy of all workflows. LoadWorkflows replaces it wholesale when a saved file
        /// exists, so unsaved additions are dropped by Load.
        /// </summary>
        private List<AIWorkflow> workflows = new List<AIWorkflow>();
        /// <summary>
        /// Fixed file path in a subfolder of the roaming application data folder; every save
        /// overwrites the whole file.
        /// </summary>
        private string workflowFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriladexAI", "workflows.json");

        public Gen_AIWorkflowDesigner_UserControl(TabControl tabControl)
        {
            InitializeComponent();
            this.tabControl = tabControl;

            tabPage = new TabPage("🧠 AI Workflow Designer");
            tabPage.BackColor = Color.FromArgb(20, 20, 30);
            this.Dock = DockStyle.Fill;
            tabPage.Controls.Add(this);
            tabControl.TabPages.Add(tabPage);
            tabControl.SelectedTab = tabPage;

            // Creates the folder up front. Reading does not need it, because LoadWorkflows checks
            // File.Exists first.
            Directory.CreateDirectory(Path.GetDirectoryName(workflowFilePath));
            LoadWorkflows();
        }

        /// <summary>
        /// Docking is laid out in reverse of the order controls are added. The toolbar is added
        /// last and takes the full top edge first, then the list takes the left edge, then the
        /// steps panel the right edge. The type selector is placed next, and detailsBox, added
        /// first, fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(20, 20, 30);

            // Toolbar
            toolStrip = new ToolStrip();
            newWorkflowBtn = new ToolStripButton("➕ New Workflow");
            saveWorkflowBtn = new ToolStripButton("💾 Save All");
            loadWorkflowBtn = new ToolStripButton("📂 Load");
            deleteWorkflowBtn = new ToolStripButton("🗑 Delete");
            toolStrip.Items.AddRange(new ToolStripItem[] { newWorkflowBtn, saveWorkflowBtn, loadWorkflowBtn, deleteWorkflowBtn });
            toolStrip.Dock = DockStyle.Top;

            // Left: Workflow list
            workflowListView = new ListView
            {
                Dock = DockStyle.Left,
                Width = 250,
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(25, 25, 35),
                ForeColor = Color.White
            };
            workflowListView.Columns.Add("Workflow Name", 130);
            workflowListView.Columns.Add("Type", 100);
            workflowListView.SelectedIndexChanged += WorkflowListView_SelectedIndexChanged;

            // Right side: details and steps
            detailsBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                BackColor = Color.FromArgb(30, 30, 45),
                ForeColor = Color.White,
                Font = new Font("Consolas", 10),
                BorderStyle = BorderStyle.None
            };

            typeSelector = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(40, 40, 55),
                ForeColor = Color.White
            };
            typeSelector.Items.AddRange(new[] { "Structural Template", "Executable Workflow" });
            typeSelector.SelectedIndex = 0;

            stepsListBox = new ListBox
            {
                Dock = DockStyle.Right,
                Width = 250,
                BackColor = Color.FromArgb(25, 25, 35),
                ForeColor = Color.White
            };

            addStepBtn = new Button
            {
                Text = "➕ Add Step",
                Dock = DockStyle.Bottom,
                Height = 35,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            addStepBtn.FlatAppearance.BorderSize = 0;

            removeStepBtn = new Button
            {
                Text = "🗑 Remove Step",
                Dock = DockStyle.Bottom,
                Height = 35,
                BackColor = Color.FromArgb(150, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            removeStepBtn.FlatAppearance.BorderSize = 0;

            Panel rightBottomPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 250
            };
            rightBottomPanel.Controls.Add(stepsListBox);
            rightBottomPanel.Controls.Add(removeStepBtn);
            rightBottomPanel.Controls.Add(addStepBtn);

            this.Controls.Add(detailsBox);
            this.Controls.Add(typeSelector);
            this.Controls.Add(rightBottomPanel);
            this.Controls.Add(workflowListView);
            this.Controls.Add(toolStrip);

            // Events
            newWorkflowBtn.Click += (s, e) => CreateNewWorkflow();
            saveWorkflowBtn.Click += (s, e) => SaveWorkflows();
            loadWorkflowBtn.Click += (s, e) => LoadWorkflows();
            deleteWorkflowBtn.Click += (s, e) => DeleteSelectedWorkflow();
            addStepBtn.Click += (s, e) => AddStep();
            removeStepBtn.Click += (s, e) => RemoveStep();
        }

        private void CreateNewWorkflow()
        {
            // InputBox returns an empty string on Cancel, so Cancel and a blank name both end
            // here.
            string name = Microsoft.VisualBasic.Interaction.InputBox("Enter workflow name:", "New Workflow", "NewWorkflow");
            if (string.IsNullOrWhiteSpace(name)) return;

            // Type is copied from the selector at creation; changing the selector later leaves
            // existing workflows unchanged.
            var newFlow = new AIWorkflow
            {
                Name = name,
                Type = typeSelector.SelectedItem.ToString(),
                Description = "Describe this workflow...",
                Steps = new List<WorkflowStep>()
            };

            workflows.Add(newFlow);
            workflowListView.Items.Add(new ListViewItem(new[] { newFlow.Name, newFlow.Type }));
            // Selecting the new row raises SelectedIndexChanged, which shows its placeholder
            // description and empty step list.
            workflowListView.Items[workflowListView.Items.Count - 1].Selected = true;
        }

        private void WorkflowListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires with nothing selected while the selection moves between rows;
            // returning keeps the old details on screen.
            if (workflowListView.SelectedItems.Count == 0) return;

            string name = workflowListView.SelectedItems[0].Text;
            var flow = workflows.FirstOrDefault(w => w.Name == name);
            if (flow == null) return;

            detailsBox.Text = flow.Description;
            stepsListBox.Items.Clear();
            // Each line is shown as Order, Agent and Action, for example "1. Writer: Draft intro".
            foreach (var step in flow.Steps)
                stepsListBox.Items.Add($"{step.Order}. {step.Agent}: {step.Action}");
        }

        private void AddStep()
        {
            if (workflowListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a workflow first.");
                return;
            }

            string name = workflowListView.SelectedItems[0].Text;
            var flow = workflows.FirstOrDefault(w => w.Name == name);
            if (flow == null) return;

            using var form = new Form
            {
                Text = "Add Step",
                Size = new Size(300, 250),
                BackColor = Color.FromArgb(25, 25, 35),
                StartPosition = FormStartPosition.CenterParent
            };

            TextBox agentBox = new TextBox { PlaceholderText = "Agent Name", Top = 20, Left = 20, Width = 240 };
            TextBox actionBox = new TextBox { PlaceholderText = "Action or Task", Top = 60, Left = 20, Width = 240 };

            Button confirm = new Button
            {
                Text = "Add",
                Top = 110,
                Left = 180,
                Width = 80,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };

            form.Controls.AddRange(new Control[] { agentBox, actionBox, confirm });

            // The confirm button's DialogResult closes the dialog with OK; closing it any other
            // way discards the entered step.
            if (form.ShowDialog() == DialogResult.OK)
            {
                // Order is 1-based and follows the current count, so a workflow with 2 steps gets
                // step 3. Steps and list box rows stay in the same order, so their indexes match.
                var step = new WorkflowStep
                {
                    Order = flow.Steps.Count + 1,
                    Agent = agentBox.Text,
                    Action = actionBox.Text
                };
                flow.Steps.Add(step);
                stepsListBox.Items.Add($"{step.Order}. {step.Agent}: {step.Action}");
            }
        }

        private void RemoveStep()
        {
            if (stepsListBox.SelectedIndex == -1 || workflowListView.SelectedItems.Count == 0) return;
            string name = workflowListView.SelectedItems[0].Text;
            var flow = workflows.FirstOrDefault(w => w.Name == name);
            if (flow == null) return;

            // The model must be updated first: once the list box item is removed its SelectedIndex
            // changes, so reading it afterwards would target a different step.
            flow.Steps.RemoveAt(stepsListBox.SelectedIndex);
            stepsListBox.Items.RemoveAt(stepsListBox.SelectedIndex);
            // The steps after it move up one place, so their Order and rows are numbered again.
            for (int i = 0; i < flow.Steps.Count; i++)
            {
                flow.Steps[i].Order = i + 1;
                stepsListBox.Items[i] = $"{flow.Steps[i].Order}. {flow.Steps[i].Agent}: {flow.Steps[i].Action}";
            }
        }

        private void DeleteSelectedWorkflow()
        {
            if (workflowListView.SelectedItems.Count == 0) return;
            // Rows and workflows are kept in the same order, so the selected row's index names the
            // one workflow to remove, even when another shares its name.
            workflows.RemoveAt(workflowListView.SelectedIndices[0]);
            workflowListView.Items.Remove(workflowListView.SelectedItems[0]);
            // No row is selected after the removal, so both detail panes are emptied.
            detailsBox.Clear();
            stepsListBox.Items.Clear();
        }

        private void SaveWorkflows()
        {
            // Save current selected workflow description edits
            foreach (var w in workflows)
            {
                // Only the selected workflow takes the text in detailsBox; edits made before
                // switching to another workflow are not kept.
                if (workflowListView.SelectedItems.Count > 0 && workflowListView.SelectedItems[0].Text == w.Name)
                {
                    w.Description = detailsBox.Text;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(workflowFilePath));
            // Writes a JSON array of objects with Name, Type, Description and Steps, each step
            // holding Order, Agent and Action.
            File.WriteAllText(workflowFilePath, JsonSerializer.Serialize(workflows, new JsonSerializerOptions { WriteIndented = true }));
            MessageBox.Show("✅ Workflows saved to local storage.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void LoadWorkflows()
        {
            if (File.Exists(workflowFilePath))
            {
                // The fallback covers a file whose content is the JSON literal null.
                workflows = JsonSerializer.Deserialize<List<AIWorkflow>>(File.ReadAllText(workflowFilePath)) ?? new List<AIWorkflow>();
            }

            // Rebuilding the rows clears the selection but leaves the detail panes as they were.
            workflowListView.Items.Clear();
            foreach (var w in workflows)
            {
                workflowListView.Items.Add(new ListViewItem(new[] { w.Name, w.Type }));
            }
        }

        /// <summary>
        /// Shape written to and read from the JSON file. Steps starts as an empty list, so an
        /// object without a Steps property still gives a usable list.
        /// </summary>
        private class AIWorkflow
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Description { get; set; }
            public List<WorkflowStep> Steps { get; set; } = new List<WorkflowStep>();
        }

        private class WorkflowStep
        {
            public int Order { get; set; }
            public string Agent { get; set; }
            public string Action { get; set; }
        }
    }
}
