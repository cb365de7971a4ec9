/*
 * Opens the main window, browser tabs, the settings and about dialogs, and checks navigation,
 * zoom, PDF export and the AI actions that send page text to a provider. OpenPage and
 * MainWindowWithTwoPages point tabs at generated pages and treat the tab title changing to the
 * page title as the sign the page has loaded. MenuItem finds a command by its exact text one level
 * under any top menu. Most AI checks compare dialog texts, status labels or output boxes with the
 * start and end of the prompt as the reply quotes them. The last test calls the summarizer
 * directly and restores the environment variables it changes.
 */
using System.Drawing;
using System.Text;
using Xunit;

namespace SoldaVik.Tests
{
    public class BrowserTests
    {
        /// <summary>
        /// Ordinal, so the emoji at the start of status texts is compared exactly.
        /// </summary>
        const StringComparison Exact = StringComparison.Ordinal;

        /// <summary>
        /// Searches only the second menu level, and First throws when no item has exactly this
        /// text.
        /// </summary>
        static ToolStripMenuItem MenuItem(Form1 form, string text) =>
            form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text == text);

        static async Task<UserControl1> OpenPage(TabControl tabs, string title, string body)
        {
            var tab = new UserControl1(Ui.Page(title, body), tabs);
            // Building the control with the tabs opens and selects its own page, which is captured
            // here.
            var page = tabs.SelectedTab;
            // The tab title turns into the page title once it has loaded, so this is the load
            // signal.
            await Ui.Until(() => page.Text == title, "the page " + title);
            return tab;
        }

        static string Status(UserControl1 tab) => Ui.Get<ToolStripStatusLabel>(tab, "toolStripStatusLabel1").Text;

        /// <summary>The main window with a Moon page in its first tab and a second page opened through File > New Tab.</summary>
        static async Task<(Form1, TabControl)> MainWindowWithTwoPages(string title, string body)
        {
            var form = new Form1();
            form.Show();
            var tabs = Ui.All(form).OfType<TabControl>().First();
            ((UserControl1)tabs.TabPages[0].Controls[0]).WebView.Source = new Uri(Ui.Page("Moon", "<p>The moon orbits Earth.</p>"));
            // New Tab adds a second browser tab and selects it, so the next line loads into that
            // tab.
            MenuItem(form, "New Tab").PerformClick();
            ((UserControl1)tabs.SelectedTab.Controls[0]).WebView.Source = new Uri(Ui.Page(title, body));
            await Ui.Until(() => tabs.TabPages[0].Text == "Moon" && tabs.TabPages[1].Text == title, "both pages");
            return (form, tabs);
        }

        [Fact]
        public void MainWindow_OpensOneBrowserTabAndTheSidebar_AndItsMenusOpenEveryJob() => Ui.Run(async () =>
        {
            var form = new Form1();
            form.Show();
            var tabs = Ui.All(form).OfType<TabControl>().First();
            // The window starts with exactly one tab, holding a browser control, and one sidebar.
            Assert.IsType<UserControl1>(Assert.Single(tabs.TabPages.Cast<TabPage>()).Controls[0]);
            Assert.Single(Ui.All(form).OfType<Gen_AISidebar>());

            var opens = new (string, Type)[]
            {
                ("New Tab", typeof(UserControl1)), ("AI Agent Manager", typeof(Gen_AIAgentManager_UserControl)),
                ("AI Workflow Designer", typeof(Gen_AIWorkflowDesigner_UserControl)), ("New Document", typeof(Gen_MiniDocumentEditor_UserControl)),
                ("New Sheet", typeof(MiniExcelEditor)), ("New Presentation", typeof(MiniPowerPointEditor)),
                ("Register", typeof(Gen_UserRegistration_UserControl)), ("Points Wallet", typeof(Gen_AIPointsWallet_UserControl)),
                ("Referral System", typeof(Gen_ReferralSystem_UserControl)), ("Use Referral Code", typeof(Gen_ReferralEntry_UserControl)),
            };
            foreach (var (item, type) in opens)
            {
                MenuItem(form, item).PerformClick();
                // Each command opens a new tab, selects it and puts the expected control first in
                // it.
                Assert.IsType(type, tabs.SelectedTab.Controls[0]);
            }
            // Ten commands plus the starting browser tab: 10 + 1 = 11.
            Assert.Equal(opens.Length + 1, tabs.TabCount);

            // The settings dialog is simply closed; the about box is dismissed with its Ok button.
            var dialogs = Ui.Answer(f => f.Close(), f => Ui.Button(f, "Ok").PerformClick());
            MenuItem(form, "AI Settings").PerformClick();
            MenuItem(form, "About").PerformClick();
            Assert.Equal(2, dialogs.Count);
            Assert.StartsWith("AI Settings", dialogs[0]);
            Assert.StartsWith("About Briladex AI Browser", dialogs[1]);
        });

        [Fact]
        public void BrowserTab_LoadsTypedAddress_WalksHistory_Zooms_AndCloses() => Ui.Run(async () =>
        {
            var tabs = Ui.Tabs();
            var tab = await OpenPage(tabs, "Alpha Page", "<p>First &amp; only.</p>");
            var page = tabs.SelectedTab;
            // ExecuteScriptAsync returns JSON, hence the quotes, and the &amp; entity comes back
            // decoded.
            Assert.Equal("\"First & only.\"", await tab.WebView.ExecuteScriptAsync("document.body.innerText"));

            Ui.Get<TextBox>(tab, "TextBox_URL_TextBox").Text = Ui.Page("Bravo Page", "<p>Second.</p>");
            Ui.Button(tab, "Go").PerformClick();
            await Ui.Until(() => page.Text == "Bravo Page", "the typed address");
            Assert.Equal("✅ Loaded: Bravo Page", Status(tab));
            Ui.Button(tab, "<").PerformClick();
            await Ui.Until(() => page.Text == "Alpha Page", "back");
            Ui.Button(tab, ">").PerformClick();
            await Ui.Until(() => page.Text == "Bravo Page", "forward");
            Ui.Get<TextBox>(tab, "TextBox_URL_TextBox").Text = "example.com";
            Ui.Button(tab, "Go").PerformClick();
            // An address without a scheme is refused at once rather than completed.
            Assert.Equal("❌ Not a full address: example.com", Status(tab));

            Ui.Button(tab, "+").PerformClick();
            // Zooming in from 1.0 gives 1.1; zooming out then gives 0.99 rather than 1.0, so the
            // two steps do not cancel.
            Assert.Equal(1.1, tab.WebView.ZoomFactor, 6);
            Ui.Button(tab, "-").PerformClick();
            Assert.Equal(0.99, tab.WebView.ZoomFactor, 6);

            var close = Ui.Button(tab, "X");
            close.Focus();
            close.PerformClick();
            Assert.Empty(tabs.TabPages);
            // Closing removes the only page and disposes both it and its web view.
            Assert.True(page.IsDisposed && tab.WebView.IsDisposed);
        });

        [Fact]
        public void PdfButton_SavesTheTitledPageOnTheDesktop_AndSaysSo() => Ui.Run(async () =>
        {
            var tab = await OpenPage(Ui.Tabs(), "Report/Q1", "<p>Quarterly numbers (rose).</p>");
            Ui.Button(tab, "PDF").PerformClick();
            // Export finishes asynchronously; the test waits until the status no longer reports it
            // in progress.
            await Ui.Until(() => !Status(tab).Contains("Exporting"), "the export");

            Assert.StartsWith("✅ PDF saved: ", Status(tab), Exact);
            string path = Status(tab).Substring("✅ PDF saved: ".Length);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetDirectoryName(path));
            // The slash in Report/Q1 becomes an underscore, followed by eight and then six digits
            // before the extension.
            Assert.Matches(@"^Report_Q1_\d{8}_\d{6}\.pdf$", Path.GetFileName(path));
            // Code page 28591 maps each byte to one character, so PDF syntax can be searched as
            // text.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
            // Deleted before the content checks so a failing assertion leaves no file on the
            // desktop.
            File.Delete(path);
            Assert.StartsWith("%PDF-", pdf, Exact);
            // Parentheses in the text are escaped with backslashes, as PDF string literals
            // require, and the text is searchable in the raw bytes.
            Assert.Contains(@"(Quarterly numbers \(rose\).)", pdf);
        });

        [Fact]
        public void AISummaryButton_ShowsTheSummaryOfThePageText() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var tab = await OpenPage(Ui.Tabs(), "Tides", "<p>Tides follow the moon.</p><p>Spring tides are strongest.</p>");
            var boxes = Ui.Answer(Ui.Ok);
            Ui.Button(tab, "AI Summary").PerformClick();
            await Ui.Until(() => boxes.Count == 1, "the summary box");
            // The reply ends with the last paragraph, so the whole page text was sent.
            Assert.Contains("Ends: Spring tides are strongest.", boxes[0]);
            Assert.Equal("✅ Summary Ready", Status(tab));

            // A browser control with no page and no tab control, given a parent so it can be
            // clicked; its summary must end in an error status.
            var bare = new UserControl1();
            Ui.Tabs().Parent.Controls.Add(bare);
            Ui.Button(bare, "AI Summary").PerformClick();
            await Ui.Until(() => Status(bare).StartsWith("❌ Summary error", StringComparison.Ordinal), "the error");
        });

        [Fact]
        public void AskButton_SendsTheQuestionWithThePage_AndShowsTheAnswer() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var tab = await OpenPage(Ui.Tabs(), "Tides", "<p>Tides follow the moon.</p>");
            // The question dialog comes first, then the answer box.
            var boxes = Ui.Answer(Ui.Submit("OK", "What pulls the tides?"), Ui.Ok);
            Ui.Button(tab, "Ask").PerformClick();
            await Ui.Until(() => boxes.Count == 2, "the answer box");
            Assert.Contains("Begins: What pulls the tides?", boxes[1]);
            // The prompt starts with the question and ends with the page text.
            Assert.Contains("Ends: Tides follow the moon.", boxes[1]);
        });

        [Fact]
        public void AIMenu_SummarizesExplainsAsksAndComparesOpenPages() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var (form, tabs) = await MainWindowWithTwoPages("Sun", "<p>The sun is a star.</p>");
            var first = (UserControl1)tabs.TabPages[0].Controls[0];
            tabs.SelectedIndex = 0;
            ((TextBox)first.WebView.Controls[0]).Select(4, 4);

            // Summarize shows one box; each of the other three asks first and then answers, so the
            // counts run 1, 3, 5, 7.
            var boxes = Ui.Answer(Ui.Ok, Ui.Submit("OK", "Explain it."), Ui.Ok, Ui.Submit("OK", "Main topic?"), Ui.Ok, Ui.Submit("OK", "Compare them."), Ui.Ok);
            foreach (var (item, count) in new[] { ("Summarize Page", 1), ("Explain Selection", 3), ("Ask AI About Page", 5), ("Compare Tabs", 7) })
            {
                MenuItem(form, item).PerformClick();
                await Ui.Until(() => boxes.Count == count, item);
            }
            // The page commands work on the selected first tab, the Moon page.
            Assert.Contains("Ends: The moon orbits Earth.", boxes[0]);
            Assert.Contains("Begins: Explain it.", boxes[2]);
            Assert.Contains("Ends: moon", boxes[2]);
            Assert.Contains("Begins: Main topic?", boxes[4]);
            // The compare prompt ends with the second tab's text, so the pages are joined in tab
            // order.
            Assert.Contains("Ends: The sun is a star.", boxes[6]);
        });

        [Fact]
        public void Sidebar_StreamsFromTheSelectedTabsPage_WithTheSavedProvider() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            // The helper leaves the second tab, Tides, selected, and that is the page the sidebar
            // reads.
            var (form, _) = await MainWindowWithTwoPages("Tides", "<p>Tides follow the moon.</p>");
            var sidebar = Ui.All(form).OfType<Gen_AISidebar>().Single();
            var output = Ui.Get<RichTextBox>(sidebar, "txtAIOutput");
            var status = Ui.Get<Label>(sidebar, "lblStatus");

            Ui.Button(sidebar, "Summarize").PerformClick();
            await Ui.Until(() => status.Text == "✅ Done.", "the summary");
            Assert.Contains("Ends: Tides follow the moon.", output.Text);

            // Picking a provider in the sidebar saves it right away.
            Ui.Get<ComboBox>(sidebar, "cmbProvider").SelectedItem = "Ollama (Local)";
            Assert.Equal("Ollama (Local)", Gen_SecureStore.LoadProvider());
            // With the key file removed, the local provider must answer without any key.
            File.Delete(Path.Combine(Ui.AppData, "api_key.bin"));
            Ui.Get<TextBox>(sidebar, "txtUserInput").Text = "What pulls them?";
            Ui.Button(sidebar, "Ask").PerformClick();
            await Ui.Until(() => status.Text == "✅ Answer ready.", "the answer");
            Assert.Contains("🤖 AI: Stand-in model reply", output.Text);
            Assert.Contains("Begins: What pulls them?", output.Text);
            // No error marker may appear anywhere in the output.
            Assert.DoesNotContain("❌", output.Text, StringComparison.Ordinal);
        });

        [Fact]
        public void SettingsForm_TestsConnections_SavesTheKeyEncrypted_AndDeletesAnEmptyOne() => Ui.Run(async () =>
        {
            var form = new Gen_AISettingsForm();
            form.Show();
            var key = Ui.Get<TextBox>(form, "txtApiKey");
            var status = Ui.Get<Label>(form, "lblStatus");
            async Task Test(string text)
            {
                key.Text = text;
                Ui.Button(form, "Test Connection").PerformClick();
                // The button is disabled while a test runs, so its re-enabling marks completion.
                await Ui.Until(() => Ui.Button(form, "Test Connection").Enabled, "the test");
            }

            await Test("bad");
            Assert.StartsWith("❌", status.Text, Exact);
            Assert.Equal(Color.Red, status.ForeColor);
            await Test("sk-test");
            Assert.StartsWith("✅", status.Text, Exact);
            Assert.Equal(Color.ForestGreen, status.ForeColor);
            // An empty key makes the test check the local provider instead.
            await Test("");
            Assert.StartsWith("✅ Ollama", status.Text, Exact);

            key.Text = "sk-secret";
            Ui.Get<ComboBox>(form, "cmbModel").SelectedIndex = 3;
            Ui.Button(form, "Save Settings").PerformClick();
            // The file on disk does not hold the key as plain UTF-8 text, yet LoadKey recovers it.
            Assert.DoesNotContain("sk-secret", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Ui.AppData, "api_key.bin"))));
            Assert.Equal("sk-secret", Gen_SecureStore.LoadKey());
            // Index 3 of the model list is llama3.2.
            Assert.Equal("llama3.2", Gen_SecureStore.LoadModel());

            key.Text = "";
            Ui.Button(form, "Save Settings").PerformClick();
            // Saving an empty key removes the stored one, so LoadKey returns null.
            Assert.Null(Gen_SecureStore.LoadKey());
            Assert.Equal("✅ Settings saved!", status.Text);
        });

        [Fact]
        public void SettingsForm_SelectsTheModelNamedAsSaved_ElseTheFirst() => Ui.Run(async () =>
        {
            // LLAMA3.1 matches index 4 ignoring case, gpt-4o matches index 1, and an unknown name
            // falls back to index 0.
            foreach (var (saved, index) in new[] { ("LLAMA3.1", 4), ("gpt-4o", 1), ("claude", 0) })
            {
                Gen_SecureStore.SaveModel(saved);
                // A new form is built for each case so its selection is made from the model saved
                // just before.
                Assert.Equal(index, Ui.Get<ComboBox>(new Gen_AISettingsForm(), "cmbModel").SelectedIndex);
            }
        });

        [Fact]
        public void AboutBox_ShowsItsPictureAndVersion_AndOkCloses() => Ui.Run(async () =>
        {
            var about = new Form2();
            // The Ok click must close the dialog so ShowDialog returns.
            var texts = Ui.Answer(f => Ui.Button(f, "Ok").PerformClick());
            about.ShowDialog();
            Assert.False(about.Visible);
            Assert.Contains("1.3", texts[0]);
            // The background image must keep this exact size.
            Assert.Equal(new Size(368, 242), Ui.Get<PictureBox>(about, "pictureBox1").BackgroundImage.Size);
        });

        [Fact]
        public async Task Summarizer_ReturnsFailuresAsText_ForNoKeyRefusedKeyAndDownServers()
        {
            Gen_SecureStore.SaveProvider("OpenAI (Cloud)");
            File.Delete(Path.Combine(Ui.AppData, "api_key.bin"));
            // With the cloud provider saved and no key file, the result explains the missing key.
            Assert.StartsWith("❌ No OpenAI API key", await Gen_AISummarizer.SummarizeAsync("text", null), Exact);

            Gen_SecureStore.SaveKey("bad");
            // A refused key comes back as the 401 status in the message text.
            Assert.StartsWith("❌ OpenAI error 401", await Gen_AISummarizer.SummarizeAsync("text", null), Exact);

            // Keeps the current endpoints so the finally block can restore them for other tests.
            string openAI = Environment.GetEnvironmentVariable("OPENAI_BASE_URL"), ollama = Environment.GetEnvironmentVariable("OLLAMA_HOST");
            try
            {
                // Both services are pointed at a local port where the test expects nothing to
                // answer.
                Environment.SetEnvironmentVariable("OPENAI_BASE_URL", "http://localhost:9/v1");
                Environment.SetEnvironmentVariable("OLLAMA_HOST", "http://localhost:9");
                var chunks = new List<string>();
                await foreach (var chunk in Gen_AISummarizer.StreamResponseAsync("hi", "Local Ollama")) chunks.Add(chunk);
                // Streaming yields exactly one chunk, the connection error, instead of throwing.
                Assert.StartsWith("❌ Could not reach Ollama", Assert.Single(chunks), Exact);
                Assert.StartsWith("❌ Could not reach OpenAI", await Gen_AISummarizer.TestKey("sk-test", "gpt-4o"), Exact);
            }
            finally
            {
                Environment.SetEnvironmentVariable("OPENAI_BASE_URL", openAI);
                Environment.SetEnvironmentVariable("OLLAMA_HOST", ollama);
            }
        }
    }
}
