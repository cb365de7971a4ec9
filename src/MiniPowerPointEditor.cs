/*
 * Keeps a deck as a list of plain-text slides, one string per slide. A ListBox of labels is kept
 * in step with the list by index, and a RichTextBox edits the slide at currentSlideIndex. Editor
 * text is copied back into the list only by SaveCurrentSlide, which runs before switching, saving
 * or rewriting. Any code that changes the selection therefore first sets currentSlideIndex to -1
 * when the editor no longer belongs to that slide. Decks are written as a minimal pptx with one
 * text run per slide, and read back by collecting every text run of each slide part, in the
 * order the presentation lists them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Net.Http;

namespace SoldaVik
{
    public class MiniPowerPointEditor : UserControl
    {
        private ToolStrip toolStrip;
        private ToolStripButton newSlideBtn, deleteSlideBtn, openBtn, saveBtn;
        private ToolStripButton aiAssistBtn, aiSummarizeBtn, aiRewriteBtn;
        private ListBox slideList;
        private RichTextBox slideEditor;

        private TabControl tabControl;
        private TabPage tabPage;

        /// <summary>
        /// Slide texts by position; index i matches slideList.Items[i].
        /// </summary>
        private List<string> slides = new List<string>();
        /// <summary>
        /// Index of the slide shown in the editor, or -1 when the editor belongs to no slide and
        /// must not be saved back.
        /// </summary>
        private int currentSlideIndex = -1;

        // ===============================
        // 🧱 Initialization
        // ===============================
        public MiniPowerPointEditor(TabControl tabControl)
        {
            InitializeComponent();
            this.tabControl = tabControl;
            tabPage = new TabPage("New Presentation");
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        public MiniPowerPointEditor() { InitializeComponent(); }

        /// <summary>
        /// Selecting a list entry is the only way the editor switches slides; every selection
        /// change, by user or code, runs LoadSelectedSlide.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;

            // Toolbar
            toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.FromArgb(245, 245, 248) };
            newSlideBtn = new ToolStripButton("➕ New Slide");
            deleteSlideBtn = new ToolStripButton("🗑 Delete");
            openBtn = new ToolStripButton("📂 Open");
            saveBtn = new ToolStripButton("💾 Save");
            aiAssistBtn = new ToolStripButton("🤖 AI Assist");
            aiSummarizeBtn = new ToolStripButton("🧠 Summarize Deck");
            aiRewriteBtn = new ToolStripButton("✨ Rewrite Slide");

            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                newSlideBtn, deleteSlideBtn, new ToolStripSeparator(),
                openBtn, saveBtn, new ToolStripSeparator(),
                aiAssistBtn, aiSummarizeBtn, aiRewriteBtn
            });

            // Left Panel - Slide list
            slideList = new ListBox
            {
                Dock = DockStyle.Left,
                Width = 200,
                BackColor = Color.WhiteSmoke
            };

            // Right panel - Editor
            slideEditor = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12),
                BorderStyle = BorderStyle.None
            };

            Panel right = new Panel { Dock = DockStyle.Fill };
            right.Controls.Add(slideEditor);
            right.Controls.Add(slideList);
            Controls.Add(right);
            Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;

            // Events
            newSlideBtn.Click += (s, e) => AddNewSlide();
            deleteSlideBtn.Click += (s, e) => DeleteSlide();
            openBtn.Click += (s, e) => OpenPptx();
            saveBtn.Click += (s, e) => SavePptx();
            aiAssistBtn.Click += (s, e) => GenerateWithAI();
            aiSummarizeBtn.Click += (s, e) => SummarizeDeck();
            aiRewriteBtn.Click += (s, e) => RewriteSlide();
            slideList.SelectedIndexChanged += (s, e) => LoadSelectedSlide();
        }

        // ===============================
        // 🧱 Slide Operations
        // ===============================
        private void AddNewSlide()
        {
            slides.Add("");
            slideList.Items.Add($"Slide {slides.Count}");
            // Selecting the new last entry raises SelectedIndexChanged, which saves the editor
            // into the previous slide and then shows the empty new one.
            slideList.SelectedIndex = slides.Count - 1;
        }

        private void DeleteSlide()
        {
            if (currentSlideIndex >= 0 && slides.Count > 0)
            {
                slides.RemoveAt(currentSlideIndex);
                slideList.Items.RemoveAt(currentSlideIndex);
                if (slides.Count > 0)
                {
                    // The slide after the deleted one takes its index, or the new last slide is
                    // chosen when the last was removed. currentSlideIndex is cleared first so
                    // LoadSelectedSlide does not write the deleted slide's editor text over it.
                    int next = Math.Min(currentSlideIndex, slides.Count - 1);
                    currentSlideIndex = -1;
                    // The labels after the deleted slide move up one place, so all are numbered again.
                    for (int i = 0; i < slides.Count; i++) slideList.Items[i] = $"Slide {i + 1}";
                    slideList.SelectedIndex = next;
                }
                else
                {
                    // With no slides left, the editor is emptied and tied to no slide.
                    slideEditor.Clear();
                    currentSlideIndex = -1;
                }
            }
        }

        private void LoadSelectedSlide()
        {
            // Clearing the list raises the event with -1, which is ignored.
            if (slideList.SelectedIndex < 0) return;
            // Order matters: the editor text is saved into the old index before currentSlideIndex
            // moves.
            SaveCurrentSlide();
            currentSlideIndex = slideList.SelectedIndex;
            slideEditor.Text = slides[currentSlideIndex];
        }

        private void SaveCurrentSlide()
        {
            // The bounds check covers an index left over from a list that has since shrunk.
            if (currentSlideIndex >= 0 && currentSlideIndex < slides.Count)
                slides[currentSlideIndex] = slideEditor.Text;
        }

        // ===============================
        // 💾 Save / Open
        // ===============================
        private void SavePptx()
        {
            // Flushes unsaved edits so the exported file includes them.
            SaveCurrentSlide();

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "PowerPoint Presentation (*.pptx)|*.pptx";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    ExportToPptx(sfd.FileName);
                    tabPage.Text = Path.GetFileName(sfd.FileName);
                    MessageBox.Show("Presentation saved successfully!", "Briladex Presentation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void OpenPptx()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "PowerPoint Presentation (*.pptx)|*.pptx";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    ImportFromPptx(ofd.FileName);
                    tabPage.Text = Path.GetFileName(ofd.FileName);
                }
            }
        }

        private void ExportToPptx(string filePath)
        {
            if (File.Exists(filePath)) File.Delete(filePath);

            using (Package pkg = Package.Open(filePath, FileMode.Create))
            {
                Uri uri = new Uri("/ppt/presentation.xml", UriKind.Relative);
                PackagePart part = pkg.CreatePart(uri, "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml");

                XNamespace ns = "http://schemas.openxmlformats.org/presentationml/2006/main";
                XNamespace ds = "http://schemas.openxmlformats.org/drawingml/2006/main";
                XNamespace rs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // Each sldId gets id 256 + i and relationship id "rId" + (i + 1), the same id
                // given below to the link to slide i + 1; three slides give 256–258 and rId1–rId3.
                XDocument doc = new XDocument(
                    new XElement(ns + "presentation",
                        new XElement(ns + "sldIdLst",
                            slides.Select((s, i) => new XElement(ns + "sldId",
                                new XAttribute("id", 256 + i),
                                new XAttribute(rs + "id", "rId" + (i + 1)))))));
                using (StreamWriter w = new StreamWriter(part.GetStream()))
                    doc.Save(w);

                // Add each slide part
                for (int i = 0; i < slides.Count; i++)
                {
                    Uri slideUri = new Uri($"/ppt/slides/slide{i + 1}.xml", UriKind.Relative);
                    PackagePart slidePart = pkg.CreatePart(slideUri, "application/vnd.openxmlformats-officedocument.presentationml.slide+xml");

                    // The whole slide text, line breaks included, goes into one shape, one
                    // paragraph and one run.
                    XDocument slideDoc = new XDocument(
                        new XElement(ns + "sld",
                            new XElement(ns + "cSld",
                                new XElement(ns + "spTree",
                                    new XElement(ns + "sp",
                                        new XElement(ns + "txBody",
                                            new XElement(ds + "p",
                                                new XElement(ds + "r",
                                                    new XElement(ds + "t", slides[i])))))))));
                    using (StreamWriter sw = new StreamWriter(slidePart.GetStream()))
                        slideDoc.Save(sw);

                    part.CreateRelationship(slideUri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide", "rId" + (i + 1));
                }

                // The root relationship marks presentation.xml as the package's main document.
                pkg.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
        }

        private void ImportFromPptx(string filePath)
        {
            // State is reset before reading, so the old deck is discarded even if reading fails
            // partway.
            slides.Clear();
            slideList.Items.Clear();
            currentSlideIndex = -1;
            using (Package pkg = Package.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                // The slides are the parts that presentation.xml lists in sldIdLst, in that order,
                // each found through the presentation part's relationship named by its r:id.
                XNamespace ns = "http://schemas.openxmlformats.org/presentationml/2006/main";
                XNamespace rs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                Uri presUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), pkg.GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument").First().TargetUri);
                PackagePart pres = pkg.GetPart(presUri);
                XDocument presDoc;
                using (Stream ps = pres.GetStream()) presDoc = XDocument.Load(ps);
                var parts = presDoc.Descendants(ns + "sldId").Select(id => pkg.GetPart(PackUriHelper.ResolvePartUri(presUri, pres.GetRelationship((string)id.Attribute(rs + "id")).TargetUri)));
                foreach (var p in parts)
                {
                    using (Stream s = p.GetStream())
                    {
                        XDocument doc = XDocument.Load(s);
                        XNamespace ds = "http://schemas.openxmlformats.org/drawingml/2006/main";
                        // All text runs of a part are joined with line breaks, so its paragraphs
                        // and shapes become lines of one slide text.
                        string text = string.Join("\n", doc.Descendants(ds + "t").Select(t => t.Value));
                        slides.Add(text);
                        slideList.Items.Add($"Slide {slides.Count}");
                    }
                }

                if (slides.Count > 0)
                {
                    // currentSlideIndex is -1 here, so this selection loads slide 0 without saving
                    // anything back.
                    slideList.SelectedIndex = 0;
                    slideEditor.Text = slides[0];
                }
            }
        }

        // ===============================
        // 🤖 AI Integration
        // ===============================
        private async void GenerateWithAI()
        {
            string topic = Microsoft.VisualBasic.Interaction.InputBox("Enter topic for AI-generated slides:", "Briladex AI Assist", "");
            // An empty or cancelled topic returns before any request is sent.
            if (string.IsNullOrWhiteSpace(topic)) return;

            string response = await Gen_OpenAIAdapter.CallOpenAIAsync("You are a helpful assistant.", $"Generate 5 concise PowerPoint slides about '{topic}'. Each slide should have a title and 2-3 bullet points.");
            // An empty reply means the adapter already reported the failure; the deck stays.
            if (string.IsNullOrWhiteSpace(response)) return;
            // Each non-empty line of the reply becomes its own slide, so a title and its bullet
            // points land on separate slides.
            var generated = response.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            // The deck is replaced without saving the editor, and currentSlideIndex is reset so
            // selecting slide 0 does not copy old editor text into it.
            slides.Clear();
            slideList.Items.Clear();
            currentSlideIndex = -1;
            foreach (var g in generated)
            {
                slides.Add(g);
                slideList.Items.Add($"Slide {slides.Count}");
            }
            slideList.SelectedIndex = 0;
        }

        private async void SummarizeDeck()
        {
            // Flushes the editor so the joined text includes unsaved edits.
            SaveCurrentSlide();
            if (slides.Count == 0)
            {
                MessageBox.Show("No slides to summarize.", "Briladex AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string allText = string.Join("\n", slides);
            string summary = await Gen_OpenAIAdapter.CallOpenAIAsync("You are a helpful assistant.", $"Summarize this presentation:\n{allText}");
            if (!string.IsNullOrWhiteSpace(summary))
                MessageBox.Show(summary, "Briladex AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async void RewriteSlide()
        {
            SaveCurrentSlide();
            // Stops when no slide is tied to the editor, such as after the last slide was deleted.
            if (currentSlideIndex < 0 || currentSlideIndex >= slides.Count)
            {
                MessageBox.Show("Select a slide first.", "Briladex AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The slide is kept by index and text, since the user may pick another slide or type
            // during the request.
            int index = currentSlideIndex;
            string text = slides[index];
            string response = await Gen_OpenAIAdapter.CallOpenAIAsync("You are a helpful assistant.", $"Rewrite this PowerPoint slide text for clarity and impact:\n{text}");
            if (string.IsNullOrWhiteSpace(response)) return;

            // Edits made to that slide during the request win over a reply written for its old text.
            SaveCurrentSlide();
            if (index >= slides.Count || slides[index] != text) return;
            // The reply replaces that slide's text in the list, and in the editor only while it
            // still shows that slide, so a later SaveCurrentSlide keeps it.
            slides[index] = response;
            if (currentSlideIndex == index) slideEditor.Text = response;
        }
    }
}
