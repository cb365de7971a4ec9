/*
 * Drives the document, sheet and slide editors through their toolbar buttons and private fields,
 * on the UI thread that Ui.Run provides. Each test hosts its editor in a newly shown TabControl.
 * It queues answers with Ui.Answer before clicking a button that opens dialogs, then uses Ui.Until
 * to wait for work that finishes later. The AI tests check replies that carry the prompt as
 * "Begins:" and "Ends:" text, after Ui.UseOpenAI saves a key. The last test deletes the key file
 * so those calls fail.
 */
using System.Drawing;
using Xunit;

namespace SoldaVik.Tests
{
    public class OfficeTests
    {
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits with no dashes, so every test file gets its
        /// own name in the shared temp folder.
        /// </summary>
        static string NewPath(string extension) => Path.Combine(Ui.Temp, Guid.NewGuid().ToString("N") + extension);

        /// <summary>Types into a cell as a user does, so the grid raises CellEndEdit.</summary>
        static void Type(DataGridView grid, string address, string text)
        {
            // The first character picks the column and the rest picks the 1-based row, so "A10" is
            // column 0, row 9. Only single-letter columns A to Z can be reached.
            grid.CurrentCell = grid[address[0] - 'A', int.Parse(address.Substring(1)) - 1];
            grid.BeginEdit(true);
            // The text goes through the editing control and not Value, so EndEdit commits it as a
            // user edit and the grid raises CellEndEdit.
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        /// <summary>
        /// An empty cell returns null through the ?. operator, not an empty string.
        /// </summary>
        static string Cell(DataGridView grid, string address) => grid[address[0] - 'A', int.Parse(address.Substring(1)) - 1].Value?.ToString();

        [Fact]
        public void DocumentEditor_FormatsSelection_SavesAndOpensDocx_AndShowsAIReplies() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var doc = new Gen_MiniDocumentEditor_UserControl(Ui.Tabs());
            var editor = Ui.Get<RichTextBox>(doc, "editor");
            var panel = Ui.Get<RichTextBox>(doc, "aiPanel");
            const string text = "Tides rise twice daily. The moon pulls them.";
            editor.Text = text;
            editor.Select(0, 5);
            // Each click toggles one style on the same five-character selection "Tides", so all
            // three end up combined.
            foreach (var style in new[] { "B", "I", "U" }) Ui.Tool(doc, style).PerformClick();
            Ui.Get<ToolStripComboBox>(doc, "sizeBox").SelectedItem = "20";
            Assert.Equal(FontStyle.Bold | FontStyle.Italic | FontStyle.Underline, editor.SelectionFont.Style);
            Assert.Equal(20f, editor.SelectionFont.Size);

            string path = NewPath(".docx");
            // The first answer fills the save dialog and the second presses OK on the box that
            // follows, so a count of 2 means both were shown.
            var boxes = Ui.Answer(Ui.FileName(path), Ui.Ok);
            Ui.Tool(doc, "Save").PerformClick();
            await Ui.Until(() => boxes.Count == 2, "the saved box");
            editor.Text = "";
            // A good open shows no box, so only the file name is queued.
            Ui.Answer(Ui.FileName(path));
            Ui.Tool(doc, "Open").PerformClick();
            Assert.Equal(text, editor.Text.TrimEnd());
            string junk = NewPath(".docx");
            // Plain text under a .docx name is not a zip package, so opening it must show an error
            // and leave the editor text as it was.
            File.WriteAllText(junk, "not a package");
            var error = Ui.Answer(Ui.FileName(junk), Ui.Ok);
            Ui.Tool(doc, "Open").PerformClick();
            await Ui.Until(() => error.Count == 2, "the error box");
            Assert.Equal(text, editor.Text.TrimEnd());

            // With an empty selection, Summarize works on the whole text, as the "Ends:" assertion
            // shows.
            editor.Select(0, 0);
            Ui.Tool(doc, "Summarize").PerformClick();
            await Ui.Until(() => panel.Text.Contains("Ends:"), "the summary");
            Assert.Contains("Begins: Summarize this text:", panel.Text);
            Assert.Contains("Ends: " + text, panel.Text);
            // "The moon pulls them." is exactly 20 characters, so Improve gets the second sentence
            // alone.
            editor.Select(text.IndexOf("The moon"), 20);
            Ui.Tool(doc, "Improve").PerformClick();
            await Ui.Until(() => panel.Text.Contains("Begins: Improve"), "the improvement");
            Assert.Contains("Ends: The moon pulls them.", panel.Text);
        });

        [Fact]
        public void SheetEditor_EvaluatesFormulas_Clears_AndRoundTripsXlsxWithFormula() => Ui.Run(async () =>
        {
            var sheet = new MiniExcelEditor(Ui.Tabs());
            var grid = Ui.Get<DataGridView>(sheet, "grid");
            // With A1=3, B1=4, A2=5 and B2=6, SUM(A1:B2) is 18. A1+B2*2 is 3+12=15, because
            // multiplication comes first.
            foreach (var (address, value) in new[] { ("A1", "3"), ("B1", "4"), ("A2", "5"), ("B2", "6") }) Type(grid, address, value);
            Type(grid, "C1", "=SUM(A1:B2)");
            Type(grid, "C2", "=A1+B2*2");
            Type(grid, "C3", "=A1*/");
            Type(grid, "C4", "=A1");
            Assert.Equal(new[] { "18", "15", "#ERR", "#N/A" }, new[] { "C1", "C2", "C3", "C4" }.Select(a => Cell(grid, a)));

            string path = NewPath(".xlsx");
            Ui.Answer(Ui.FileName(path), Ui.Ok);
            Ui.Tool(sheet, "Save").PerformClick();
            // The saved file must be a zip holding exactly one Open Packaging content-types entry.
            using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(path)))
                Assert.Single(zip.Entries, e => e.FullName == "[Content_Types].xml");
            Ui.Tool(sheet, "Clear").PerformClick();
            // A cell's Tag holds its formula, as the assertion on grid[2, 0] later shows, so Clear
            // must empty both the value and the Tag.
            Assert.All(grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).SelectMany(r => r.Cells.Cast<DataGridViewCell>()), c => Assert.True(string.IsNullOrEmpty(c.Value as string) && c.Tag == null));
            Type(grid, "A1", "3");
            // E1 is empty and counts as zero, so 3+0 gives "3".
            Type(grid, "D1", "=A1+E1");
            Assert.Equal("3", Cell(grid, "D1"));
            // This formula is typed after the save, so reopening the file must bring back B2's
            // saved 6 and no formula.
            Type(grid, "B2", "=A1*2");
            Ui.Answer(Ui.FileName(path));
            Ui.Tool(sheet, "Open").PerformClick();
            Assert.Equal("18", Cell(grid, "C1"));
            Assert.Equal("=SUM(A1:B2)", grid[2, 0].Tag);
            Assert.Equal("6", Cell(grid, "B2"));
            Assert.Null(grid[1, 1].Tag);
        });

        [Fact]
        public void SheetFormulas_ReadTwoDigitRows_SkipText_IgnoreCase_AndDropTheFormulaOnPlainInput() => Ui.Run(async () =>
        {
            var sheet = new MiniExcelEditor(Ui.Tabs());
            var grid = Ui.Get<DataGridView>(sheet, "grid");
            Type(grid, "A1", "1");
            Type(grid, "A2", "2");
            Type(grid, "A3", "x");
            // A10 checks that a row number with two digits is parsed.
            Type(grid, "A10", "100");
            Type(grid, "B1", "=A10+A1");
            Type(grid, "B2", "=sum(a1:a4)");
            Type(grid, "B3", "=SUM(A3:A1)");
            // B2 skips the text "x" in A3 and the empty A4, giving 1+2=3. The reversed range A3:A1
            // sums to 0.
            Assert.Equal(new[] { "101", "3", "0" }, new[] { "B1", "B2", "B3" }.Select(a => Cell(grid, a)));
            Type(grid, "B1", "7");
            Assert.Null(grid[1, 0].Tag);
        });

        [Fact]
        public void SlideEditor_EditsSavesOpens_AndMakesSummarizesAndRewritesSlidesWithAI() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var deck = new MiniPowerPointEditor(Ui.Tabs());
            var slides = Ui.Get<List<string>>(deck, "slides");
            var list = Ui.Get<ListBox>(deck, "slideList");
            var editor = Ui.Get<RichTextBox>(deck, "slideEditor");
            // After each New Slide, text set in the editor belongs to that new slide.
            Ui.Tool(deck, "New Slide").PerformClick();
            editor.Text = "Doomed slide";
            Ui.Tool(deck, "New Slide").PerformClick();
            editor.Text = "Tides rise twice daily";
            Ui.Tool(deck, "New Slide").PerformClick();
            editor.Text = "The moon pulls them";
            list.SelectedIndex = 0;
            Ui.Tool(deck, "Delete").PerformClick();
            Assert.Equal(new[] { "Tides rise twice daily", "The moon pulls them" }, slides);

            string path = NewPath(".pptx");
            Ui.Answer(Ui.FileName(path), Ui.Ok);
            Ui.Tool(deck, "Save").PerformClick();
            // This Delete changes only the deck in memory, so Open must bring back both saved
            // slides.
            Ui.Tool(deck, "Delete").PerformClick();
            // A layout part with its own a:t text is added to the saved package, and Open must not
            // read it as a slide.
            using (var pkg = System.IO.Packaging.Package.Open(path, FileMode.Open))
            using (var layout = new StreamWriter(pkg.CreatePart(new Uri("/ppt/slideLayouts/slideLayout1.xml", UriKind.Relative), "application/xml").GetStream()))
                layout.Write("<sldLayout xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:t>Layout</a:t></sldLayout>");
            Ui.Answer(Ui.FileName(path));
            Ui.Tool(deck, "Open").PerformClick();
            Assert.Equal(new[] { "Tides rise twice daily", "The moon pulls them" }, slides);

            var boxes = Ui.Answer(Ui.Ok);
            Ui.Tool(deck, "Summarize Deck").PerformClick();
            await Ui.Until(() => boxes.Count == 1, "the deck summary");
            Assert.Contains("Ends: The moon pulls them", boxes[0]);

            list.SelectedIndex = 1;
            Ui.Tool(deck, "Rewrite Slide").PerformClick();
            await Ui.Until(() => slides[1].StartsWith("Stand-in"), "the rewritten slide");
            Assert.Contains("Ends: The moon pulls them", slides[1]);
            Assert.Equal(slides[1], editor.Text);
            // Picking and editing another slide while the reply is awaited keeps that edit.
            Ui.Tool(deck, "Rewrite Slide").PerformClick();
            list.SelectedIndex = 0;
            editor.Text = "Tides rise twice a day";
            // The second prompt holds the first reply, so its reply contains "Ends: Ends:".
            await Ui.Until(() => slides[1].Contains("Ends: Ends:"), "the second rewrite");
            // The edit stays on slide 0 and in the editor, so the late reply changed only slide 1
            // and did not overwrite what is shown.
            Assert.Equal(new[] { "Tides rise twice a day", "Tides rise twice a day" }, new[] { slides[0], editor.Text });

            Ui.Answer(Ui.Submit("OK", "Ocean tides"));
            Ui.Tool(deck, "AI Assist").PerformClick();
            // The generated deck replaces the old slides, and its first slide is selected.
            await Ui.Until(() => slides.Count == 3 && slides[0].StartsWith("Stand-in"), "the generated deck");
            Assert.Equal("Begins: Generate 5 concise PowerPoint slides about 'Ocean tides'.", slides[1]);
            Assert.Equal(0, list.SelectedIndex);
        });

        [Fact]
        public void SlideEditor_KeepsTheDeck_WhenTheAICallFails() => Ui.Run(async () =>
        {
            // Without the saved key file, each AI call fails and the adapter shows a message
            // asking for an OpenAI key.
            File.Delete(Path.Combine(Ui.AppData, "api_key.bin"));
            var deck = new MiniPowerPointEditor(Ui.Tabs());
            var slides = Ui.Get<List<string>>(deck, "slides");
            Ui.Tool(deck, "New Slide").PerformClick();
            Ui.Get<RichTextBox>(deck, "slideEditor").Text = "Keep me";

            // The topic prompt is answered first, then each failure box gets an OK. That is why
            // the check skips the first collected text.
            var boxes = Ui.Answer(Ui.Submit("OK", "Ocean tides"), Ui.Ok, Ui.Ok);
            Ui.Tool(deck, "AI Assist").PerformClick();
            await Ui.Until(() => boxes.Count == 2, "the adapter's message");
            Ui.Tool(deck, "Rewrite Slide").PerformClick();
            await Ui.Until(() => boxes.Count == 3, "the adapter's message");
            Assert.All(boxes.Skip(1), text => Assert.Contains("enter your OpenAI API key", text));
            // Neither failed call changes the deck.
            Assert.Equal(new[] { "Keep me" }, slides);
        });
    }
}
