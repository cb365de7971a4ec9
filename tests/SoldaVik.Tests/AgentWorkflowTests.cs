/*
 * Drives the agent manager and the workflow designer through their toolbars, dialogs and lists,
 * checking what they save, reload and send to the AI. The agent test builds an agent and a team,
 * gives the team a collaboration pattern and round-trips both through agents.json and teams.json
 * in the application folder. It then sends one agent a command in cloud mode and runs the team's
 * pattern in local mode. The designer test adds and removes steps, saves an edited description,
 * reloads it, and deletes one of two workflows that share a name.
 */
using Xunit;

namespace SoldaVik.Tests
{
    public class AgentWorkflowTests
    {
        /// <summary>
        /// Drops line breaks so an expected phrase still matches when the log splits it across
        /// lines.
        /// </summary>
        static string Flat(RichTextBox box) => box.Text.Replace("\r", "").Replace("\n", "");

        [Fact]
        public void AgentManager_BuildsAgentsAndTeams_SavesAndLoads_AndStreamsRepliesInBothModes() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var tabs = Ui.Tabs();
            var manager = new Gen_AIAgentManager_UserControl(tabs);
            var agents = Ui.Get<ListView>(manager, "agentListView");
            var teams = Ui.Get<ListView>(manager, "teamListView");
            var log = Ui.Get<RichTextBox>(manager, "logBox");

            Ui.Answer(Ui.Submit("Create", "Scout", "Finds facts"));
            Ui.Tool(manager, "New Agent").PerformClick();
            // Checks the first agent, Scout, into the new team before submitting it as Crew.
            Ui.Answer(f => { Ui.All(f).OfType<CheckedListBox>().First().SetItemChecked(0, true); Ui.Submit("Create", "Crew")(f); });
            Ui.Tool(manager, "New Team").PerformClick();
            // The pattern goes to the selected team, so Crew is selected first.
            teams.Items[0].Selected = true;
            Ui.Answer(f => { Ui.All(f).OfType<ComboBox>().First().SelectedItem = "Debate"; Ui.Button(f, "Assign").PerformClick(); });
            Ui.Tool(manager, "Assign Pattern").PerformClick();
            // The team row now shows its name and its pattern.
            Assert.Equal(new[] { "Crew", "Debate" }, teams.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text));

            Ui.Tool(manager, "Save").PerformClick();
            var reloaded = new Gen_AIAgentManager_UserControl(tabs);
            Ui.Tool(reloaded, "Load").PerformClick();
            // These files sit beside the application rather than in the app data folder, so they
            // are deleted once loaded to keep them out of later runs.
            File.Delete(Path.Combine(Application.StartupPath, "agents.json"));
            File.Delete(Path.Combine(Application.StartupPath, "teams.json"));
            // The agent row's second column shows Researcher, not the text typed as Scout's second
            // field.
            Assert.Equal(new[] { "Scout", "Researcher" }, Ui.Get<ListView>(reloaded, "agentListView").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text));
            Assert.Equal("Debate", Ui.Get<ListView>(reloaded, "teamListView").Items[0].SubItems[1].Text);

            tabs.SelectedIndex = 0;
            // With an agent selected, Send addresses that agent, and the prompt ends with its name
            // and the command.
            agents.Items[0].Selected = true;
            Ui.Get<TextBox>(manager, "commandBox").Text = "find tides";
            Ui.Button(manager, "Send").PerformClick();
            await Ui.Until(() => log.Text.Contains("✅ Done."), "the agent's reply");
            Assert.Contains("Ends: Scout: find tides", Flat(log));

            agents.Items[0].Selected = false;
            Ui.Get<ComboBox>(manager, "aiModeSelector").SelectedItem = "Local Ollama";
            // A bad cloud key shows that local mode needs no valid key.
            Gen_SecureStore.SaveKey("bad");
            Ui.Button(manager, "Run Pattern").PerformClick();
            // Splitting on the done marker gives three parts once it appears twice: once for the
            // Send reply and once for the pattern run.
            await Ui.Until(() => log.Text.Split(new[] { "✅ Done." }, StringSplitOptions.None).Length == 3, "the team's reply");
            // The pattern prompt names the pattern and lists the team's members.
            Assert.Contains("Begins: Simulate a Debate collaboration between Scout.", Flat(log));
        });

        [Fact]
        public void WorkflowDesigner_AddsAndRemovesSteps_SavesEditedDescription_LoadsAndDeletes() => Ui.Run(async () =>
        {
            var tabs = Ui.Tabs();
            var designer = new Gen_AIWorkflowDesigner_UserControl(tabs);
            var flows = Ui.Get<ListView>(designer, "workflowListView");
            var steps = Ui.Get<ListBox>(designer, "stepsListBox");

            Ui.Answer(Ui.Submit("OK", "Launch"));
            Ui.Tool(designer, "New Workflow").PerformClick();
            // A new workflow is selected as soon as it is created, so the step buttons act on it.
            Assert.Equal("Launch", flows.SelectedItems[0].Text);
            Ui.Answer(Ui.Submit("Add", "Writer", "Draft intro"), Ui.Submit("Add", "Editor", "Polish"));
            Ui.Button(designer, "Add Step").PerformClick();
            Ui.Button(designer, "Add Step").PerformClick();
            steps.SelectedIndex = 0;
            // Removing the first step renumbers the one left from 1.
            Ui.Button(designer, "Remove Step").PerformClick();
            Assert.Equal(new[] { "1. Editor: Polish" }, steps.Items.Cast<string>());
            // The description is typed straight into the box and must survive Save All and a
            // reload.
            Ui.Get<RichTextBox>(designer, "detailsBox").Text = "Ship the launch post.";
            var saved = Ui.Answer(Ui.Ok);
            Ui.Tool(designer, "Save All").PerformClick();
            Assert.Contains("saved", saved[0]);

            var reloaded = new Gen_AIWorkflowDesigner_UserControl(tabs);
            var reloadedFlows = Ui.Get<ListView>(reloaded, "workflowListView");
            // Selecting the row is what fills the details box and the steps list.
            reloadedFlows.Items[0].Selected = true;
            Assert.Equal("Ship the launch post.", Ui.Get<RichTextBox>(reloaded, "detailsBox").Text);
            Assert.Equal(new[] { "1. Editor: Polish" }, Ui.Get<ListBox>(reloaded, "stepsListBox").Items.Cast<string>());

            // A second workflow of the same name is deleted alone.
            Ui.Answer(Ui.Submit("OK", "Launch"));
            Ui.Tool(reloaded, "New Workflow").PerformClick();
            // Deselects the saved Launch so Delete removes only the new one, which is still
            // selected from its creation.
            reloadedFlows.Items[0].Selected = false;
            Ui.Tool(reloaded, "Delete").PerformClick();
            Ui.Answer(Ui.Ok);
            Ui.Tool(reloaded, "Save All").PerformClick();
            // The first designer reloads the file and sees a single Launch with the original
            // description.
            Ui.Tool(designer, "Load").PerformClick();
            Assert.Single(flows.Items.Cast<ListViewItem>()).Selected = true;
            Assert.Equal("Ship the launch post.", Ui.Get<RichTextBox>(designer, "detailsBox").Text);
            Ui.Tool(designer, "Delete").PerformClick();
            // Deleting the selected workflow leaves the list empty.
            Assert.Empty(flows.Items);
        });
    }
}
