/*
 * Hosts a rich-text editor with a formatting toolbar, a read-only side panel for AI output, and
 * buttons that open and save Word files. Formatting controls act only on the editor's current
 * selection. Saving writes the editor's plain Text as a minimal WordprocessingML package with one
 * main document part. Opening reads that same part back as plain text, one line per paragraph, so
 * character formatting does not survive a save and reopen. The AI buttons take the selection, or
 * the whole text when nothing is selected, and build a prompt for the chosen mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SoldaVik
{
    public class Gen_MiniDocumentEditor_UserControl : UserControl
    {
        private TabControl tabControl;
        private TabPage tabPage;
        public Gen_MiniDocumentEditor_UserControl(TabControl tabControl)
        {
            InitializeComponent();
            this.Dock = DockStyle.Fill;

            // Attach to existing tab control
            var tabPage = new TabPage("New Document");
            // The new page gets this control filled across it and becomes the selected tab.
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
            //initializing the global refs 
            this.tabControl = tabControl;
            // The local tabPage hides the field of the same name, so the field is set only here.
            this.tabPage = tabPage;
        }

        /// <summary>
        /// Builds the editor without attaching it to any tab; tabControl and tabPage remain null.
        /// </summary>
        public Gen_MiniDocumentEditor_UserControl()
        {
            InitializeComponent();
        }
        private ToolStrip toolStrip;
        private ToolStripButton boldBtn, italicBtn, underlineBtn, openBtn, saveBtn, colorBtn;
        private ToolStripButton aiSummarizeBtn, aiImproveBtn, aiSuggestBtn;
        private ToolStripComboBox fontBox, sizeBox;
        private RichTextBox editor;
        private RichTextBox aiPanel;

        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;

            // Toolbar setup
            toolStrip = new ToolStrip();
            boldBtn = new ToolStripButton("B"); boldBtn.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            italicBtn = new ToolStripButton("I"); italicBtn.Font = new Font("Segoe UI", 9, FontStyle.Italic);
            underlineBtn = new ToolStripButton("U"); underlineBtn.Font = new Font("Segoe UI", 9, FontStyle.Underline);
            colorBtn = new ToolStripButton("Color");
            openBtn = new ToolStripButton("📂 Open");
            saveBtn = new ToolStripButton("💾 Save");

            aiSummarizeBtn = new ToolStripButton("🪄 Summarize");
            aiImproveBtn = new ToolStripButton("✍️ Improve");
            aiSuggestBtn = new ToolStripButton("💡 Suggest");

            fontBox = new ToolStripComboBox();
            fontBox.Items.AddRange(new[] { "Segoe UI", "Calibri", "Times New Roman", "Arial", "Consolas" });
            fontBox.Text = "Segoe UI";

            sizeBox = new ToolStripComboBox();
            for (int i = 8; i <= 32; i += 2) sizeBox.Items.Add(i.ToString());
            sizeBox.Text = "12";

            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                boldBtn, italicBtn, underlineBtn, new ToolStripSeparator(),
                fontBox, sizeBox, colorBtn, new ToolStripSeparator(),
                openBtn, saveBtn, new ToolStripSeparator(),
                aiSummarizeBtn, aiImproveBtn, aiSuggestBtn
            });

            // Toolbar events
            boldBtn.Click += (s, e) => ToggleStyle(FontStyle.Bold);
            italicBtn.Click += (s, e) => ToggleStyle(FontStyle.Italic);
            underlineBtn.Click += (s, e) => ToggleStyle(FontStyle.Underline);
            colorBtn.Click += (s, e) => PickColor();
            fontBox.SelectedIndexChanged += (s, e) => ChangeFont();
            sizeBox.SelectedIndexChanged += (s, e) => ChangeFont();
            openBtn.Click += (s, e) => OpenDocx();
            saveBtn.Click += (s, e) => SaveDocx();

            aiSummarizeBtn.Click += async (s, e) => await AIAssist("summarize");
            aiImproveBtn.Click += async (s, e) => await AIAssist("improve");
            aiSuggestBtn.Click += async (s, e) => await AIAssist("suggest");

            // Editor
            editor = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12),
                AcceptsTab = true
            };

            aiPanel = new RichTextBox
            {
                Dock = DockStyle.Right,
                Width = 300,
                ReadOnly = true,
                Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(245, 245, 248),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Layout
            Panel main = new Panel { Dock = DockStyle.Fill };
            main.Controls.Add(editor);
            main.Controls.Add(aiPanel);
            main.Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;

            this.Controls.Add(main);
        }

        // --- FONT + COLOR OPS ---
        private void ToggleStyle(FontStyle style)
        {
            // SelectionFont is null when the selection mixes fonts; such selections are left
            // unchanged.
            if (editor.SelectionFont == null) return;
            var newStyle = editor.SelectionFont.Style;
            // Flips one flag and keeps the others. For example, Bold|Italic toggled with Bold
            // becomes Italic, while Italic toggled with Bold becomes Bold|Italic.
            if (editor.SelectionFont.Style.HasFlag(style))
                newStyle &= ~style;
            else
                newStyle |= style;
            editor.SelectionFont = new Font(editor.SelectionFont, newStyle);
        }

        private void ChangeFont()
        {
            if (editor.SelectionFont == null) return;
            string font = fontBox.Text;
            // A size that does not parse keeps the selection's current size; the existing style is
            // carried over into the new font.
            float size = float.TryParse(sizeBox.Text, out float s) ? s : editor.SelectionFont.Size;
            editor.SelectionFont = new Font(font, size, editor.SelectionFont.Style);
        }

        private void PickColor()
        {
            using (var cd = new ColorDialog())
                if (cd.ShowDialog() == DialogResult.OK)
                    editor.SelectionColor = cd.Color;
        }

        // --- OPEN/SAVE DOCX ---
        private void SaveDocx()
        {
            using (SaveFileDialog sd = new SaveFileDialog() { Filter = "Word Document (*.docx)|*.docx" })
            {
                if (sd.ShowDialog() == DialogResult.OK)
                {
                    // Only the plain Text is passed, so bold, italic, fonts and colours are not
                    // written.
                    ExportToDocx(editor.Text, sd.FileName);
                    MessageBox.Show("Document saved successfully!", "Briladex Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void OpenDocx()
        {
            using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Word Document (*.docx)|*.docx" })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    string text = ImportFromDocx(ofd.FileName);
                    if (text != null) editor.Text = text;
                }
            }
        }

        private void ExportToDocx(string text, string filePath)
        {
            // The old file is deleted so the package is built from scratch rather than merged into
            // an existing one.
            if (File.Exists(filePath)) File.Delete(filePath);
            using (Package package = Package.Open(filePath, FileMode.Create))
            {
                var partUri = new Uri("/word/document.xml", UriKind.Relative);
                var part = package.CreatePart(partUri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");

                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                // The whole text goes into a single paragraph with a single run and text element.
                XDocument doc = new XDocument(
                    new XElement(w + "document",
                        new XElement(w + "body",
                            new XElement(w + "p",
                                new XElement(w + "r",
                                    new XElement(w + "t", text))))));
                using (StreamWriter sw = new StreamWriter(part.GetStream()))
                {
                    doc.Save(sw);
                }
                package.CreateRelationship(partUri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
        }

        private string ImportFromDocx(string filePath)
        {
            try
            {
                using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    Uri docUri = new Uri("/word/document.xml", UriKind.Relative);
                    // Returns a placeholder message instead of throwing when the main document
                    // part is absent, and that message then appears in the editor.
                    if (!package.PartExists(docUri)) return "(Document structure invalid)";
                    PackagePart part = package.GetPart(docUri);
                    using (var stream = part.GetStream())
                    {
                        XDocument doc = XDocument.Load(stream);
                        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                        var text = new System.Text.StringBuilder();
                        // Text elements are joined within each paragraph and a line break follows
                        // each one. For example, paragraphs "Hi" and "there" give
                        // "Hi\r\nthere\r\n".
                        foreach (var p in doc.Descendants(w + "p"))
                        {
                            foreach (var t in p.Descendants(w + "t"))
                                text.Append(t.Value);
                            text.AppendLine();
                        }
                        return text.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading .docx: " + ex.Message);
                // After the error dialog null leaves the editor's contents as they were.
                return null;
            }
        }

        // --- AI FEATURES ---
        private async Task AIAssist(string mode)
        {
            // A non-empty selection takes priority; otherwise the whole document is used.
            string input = editor.SelectedText.Length > 0 ? editor.SelectedText : editor.Text;
            if (string.IsNullOrWhiteSpace(input)) { MessageBox.Show("No text to process."); return; }

            // Shows the mode in upper case, for example "SUMMARIZE in progress...".
            aiPanel.Text = $"🔮 {mode.ToUpper()} in progress...\n\n";

            // Each known mode puts its instruction before the input text; any other mode uses the
            // input unchanged.
            string prompt = mode switch
            {
                "summarize" => $"Summarize this text:\n{input}",
                "improve" => $"Improve the clarity and engagement of this writing:\n{input}",
                "suggest" => $"Suggest the next logical continuation of this content:\n{input}",
                _ => input
            };

            string reply = await Gen_OpenAIAdapter.CallOpenAIAsync("You are a helpful writing assistant.", prompt);
            aiPanel.AppendText(reply);
        }
    }
}
