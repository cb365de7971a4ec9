/*
 * The main window: a menu bar, the AI sidebar docked left and a tab control filling the rest. It
 * opens with one browser tab, and each menu item starts one job, in a tab of its own or as a
 * dialog. The sidebar reads from whichever browser tab is selected.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Form1 : Form
    {
        private MenuStrip menuStrip;
        private TabControl tabControl;
        private Gen_AISidebar aiSidebar;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Docking follows the reverse of the order controls are added: the menu takes the top,
        /// the sidebar the left edge, and the tabs fill the rest.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Briladex AI Browser";
            Size = new Size(1280, 800);

            tabControl = new TabControl { Dock = DockStyle.Fill };
            var firstTab = new UserControl1("about:blank", tabControl);
            aiSidebar = new Gen_AISidebar(firstTab.WebView);
            tabControl.SelectedIndexChanged += (s, e) =>
            {
                if (SelectedBrowser() is UserControl1 browser) aiSidebar.AttachWebView(browser.WebView);
            };

            menuStrip = new MenuStrip();
            var fileMenu = new ToolStripMenuItem("File");
            fileMenu.DropDownItems.Add("New Tab", null, (s, e) => new UserControl1("about:blank", tabControl));
            fileMenu.DropDownItems.Add("Exit", null, (s, e) => Close());

            var aiMenu = new ToolStripMenuItem("AI");
            aiMenu.DropDownItems.Add("Summarize Page", null, async (s, e) =>
            {
                if (SelectedBrowser() is UserControl1 browser) await Gen_AINewFeatures.SummarizePageAsync(browser.WebView);
            });
            aiMenu.DropDownItems.Add("Explain Selection", null, async (s, e) =>
            {
                if (SelectedBrowser() is UserControl1 browser) await Gen_AINewFeatures.ExplainSelectionAsync(browser.WebView);
            });
            aiMenu.DropDownItems.Add("Ask AI About Page", null, async (s, e) =>
            {
                if (SelectedBrowser() is UserControl1 browser) await Gen_AINewFeatures.AskAIAboutPageAsync(browser.WebView);
            });
            aiMenu.DropDownItems.Add("Compare Tabs", null, async (s, e) =>
            {
                // The first two browser tabs are compared; with fewer than two nothing happens.
                var browsers = tabControl.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<UserControl1>()).Take(2).ToList();
                if (browsers.Count == 2) await Gen_AINewFeatures.CompareTabsAsync(browsers[0].WebView, browsers[1].WebView);
            });
            aiMenu.DropDownItems.Add(new ToolStripSeparator());
            aiMenu.DropDownItems.Add("AI Settings", null, (s, e) => new Gen_AISettingsForm().ShowDialog());
            aiMenu.DropDownItems.Add("AI Agent Manager", null, (s, e) => new Gen_AIAgentManager_UserControl(tabControl));
            aiMenu.DropDownItems.Add("AI Workflow Designer", null, (s, e) => new Gen_AIWorkflowDesigner_UserControl(tabControl));

            var officeMenu = new ToolStripMenuItem("Office");
            officeMenu.DropDownItems.Add("New Document", null, (s, e) => new Gen_MiniDocumentEditor_UserControl(tabControl));
            officeMenu.DropDownItems.Add("New Sheet", null, (s, e) => new MiniExcelEditor(tabControl));
            officeMenu.DropDownItems.Add("New Presentation", null, (s, e) => new MiniPowerPointEditor(tabControl));

            var accountMenu = new ToolStripMenuItem("Account");
            accountMenu.DropDownItems.Add("Register", null, (s, e) => new Gen_UserRegistration_UserControl(tabControl));
            accountMenu.DropDownItems.Add("Points Wallet", null, (s, e) => new Gen_AIPointsWallet_UserControl(tabControl));
            accountMenu.DropDownItems.Add("Referral System", null, (s, e) => new Gen_ReferralSystem_UserControl(tabControl));
            accountMenu.DropDownItems.Add("Use Referral Code", null, (s, e) => new Gen_ReferralEntry_UserControl(tabControl));

            var helpMenu = new ToolStripMenuItem("Help");
            helpMenu.DropDownItems.Add("About", null, (s, e) => new Form2().ShowDialog());

            menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, aiMenu, officeMenu, accountMenu, helpMenu });

            Controls.Add(tabControl);
            Controls.Add(aiSidebar);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
        }

        private UserControl1 SelectedBrowser() => tabControl.SelectedTab?.Controls.OfType<UserControl1>().FirstOrDefault();
    }
}
