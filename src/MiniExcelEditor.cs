/*
 * Hosts a ten-column, twenty-row grid that keeps simple formulas and reads and writes a one-sheet
 * xlsx package. When an edit ends, a value starting with "=" is stored raw in the cell's Tag, and
 * Value is replaced by its evaluated result, so Tag holds the formula and Value holds what is
 * shown. Only a SUM over a rectangle and arithmetic passed to DataTable.Compute are evaluated.
 * Export writes Tag without "=" as the formula and Value as the cached result. Import restores
 * both and puts "=" back in front of the formula.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SoldaVik
{
    public class MiniExcelEditor : UserControl
    {
        private DataGridView grid;
        private ToolStrip toolStrip;
        private ToolStripButton openBtn, saveBtn, clearBtn;

        private TabControl tabControl;
        private TabPage tabPage;

        /// <summary>
        /// Places the editor in a new tab of the given TabControl and selects it; the parameterless
        /// constructor builds the same controls but leaves both tab fields null.
        /// </summary>
        public MiniExcelEditor(TabControl tabControl)
        {
            InitializeComponent();
            this.tabControl = tabControl;
            tabPage = new TabPage("New Sheet");
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        public MiniExcelEditor() { InitializeComponent(); }

        /// <summary>
        /// Columns are named A to J and rows are labelled 1 to 20, matching the one-letter,
        /// one-based addresses that ParseCellAddress and the formula code expect. Clear resets both
        /// Value and Tag, so no old formula is exported afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;

            toolStrip = new ToolStrip();
            openBtn = new ToolStripButton("📂 Open");
            saveBtn = new ToolStripButton("💾 Save");
            clearBtn = new ToolStripButton("🧹 Clear");
            toolStrip.Items.AddRange(new ToolStripItem[] { openBtn, saveBtn, clearBtn });

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                AllowUserToResizeRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };

            for (int i = 0; i < 10; i++)
            {
                grid.Columns.Add(((char)('A' + i)).ToString(), ((char)('A' + i)).ToString());
                grid.Columns[i].Width = 80;
            }

            for (int r = 0; r < 20; r++)
                grid.Rows.Add();

            grid.RowHeadersWidth = 60;
            for (int r = 0; r < grid.Rows.Count; r++)
                grid.Rows[r].HeaderCell.Value = (r + 1).ToString();

            grid.CellEndEdit += Grid_CellEndEdit;

            openBtn.Click += (s, e) => OpenXlsx();
            saveBtn.Click += (s, e) => SaveXlsx();
            clearBtn.Click += (s, e) =>
            {
                foreach (DataGridViewRow row in grid.Rows)
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        cell.Value = null;
                        cell.Tag = null;
                    }
            };

            var panel = new Panel { Dock = DockStyle.Fill };
            panel.Controls.Add(grid);
            panel.Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;
            Controls.Add(panel);
        }

        // =====================================================
        // 🧮 Formula Engine
        // =====================================================
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            var cell = grid[e.ColumnIndex, e.RowIndex];
            string value = cell.Value?.ToString();

            // Blank input returns here and leaves Tag untouched; export skips empty cells, so such
            // a Tag is never written.
            if (string.IsNullOrWhiteSpace(value))
                return;

            if (value.StartsWith("="))
            {
                // Tag keeps the leading "=" so export and import can tell formula cells from plain
                // ones; the result is computed once, when this edit ends.
                cell.Tag = value; // store raw formula
                try
                {
                    cell.Value = EvaluateFormula(value.Substring(1));
                }
                catch
                {
                    // Any exception from evaluation shows "#ERR" while Tag still holds the
                    // formula.
                    cell.Value = "#ERR";
                }
            }
            else
            {
                // A plain value drops any earlier formula, so export writes it as text.
                cell.Tag = null;
            }
        }

        private object EvaluateFormula(string formula)
        {
            // Upper-casing lets "=sum(a1:b2)" and "=a1+b1" take the same paths as their capital
            // forms.
            formula = formula.ToUpper().Trim();

            if (formula.StartsWith("SUM("))
            {
                // Strips "SUM(" and the last character; "SUM(A1:B3)" has length 10, so
                // Substring(4, 5) gives "A1:B3".
                var range = formula.Substring(4, formula.Length - 5);
                return SumRange(range);
            }
            else if (formula.Contains("+") || formula.Contains("-") || formula.Contains("*") || formula.Contains("/"))
            {
                // Replace cell refs like A1 with values
                string expr = formula;
                // Only A1 through J20 are substituted. Rows run from 20 down so two-digit
                // addresses are replaced first; replacing A1 before A10 would turn "A10" into A1's
                // value followed by "0".
                foreach (int c in Enumerable.Range(0, 10))
                {
                    for (int r = 19; r >= 0; r--)
                    {
                        var cellAddress = $"{(char)('A' + c)}{r + 1}";
                        expr = expr.Replace(cellAddress, GetCellValue(cellAddress));
                    }
                }

                try
                {
                    var dt = new System.Data.DataTable();
                    // Compute evaluates the substituted text as arithmetic; with A1 = 3 and B2 =
                    // 4, "A1+B2*2" becomes "3+4*2" and yields 11. Errors in that text come back as
                    // "#ERR" rather than as an exception.
                    return dt.Compute(expr, null);
                }
                catch
                {
                    return "#ERR";
                }
            }
            else
            {
                // Text with no SUM prefix and no operator, such as "=A1" or "=5", shows "#N/A".
                return "#N/A";
            }
        }

        private string GetCellValue(string addr)
        {
            // An empty cell (null Value) and an address outside the grid both read as "0".
            var (r, c) = ParseCellAddress(addr);
            if (r < grid.Rows.Count && c < grid.Columns.Count)
                return grid[c, r].Value?.ToString() ?? "0";
            return "0";
        }

        private (int r, int c) ParseCellAddress(string addr)
        {
            // Expects one column letter followed by a one-based row number: "C12" gives row 11,
            // column 2. A non-numeric row makes int.Parse throw, which callers turn into "#ERR" or
            // the import error message.
            int col = addr[0] - 'A';
            int row = int.Parse(addr.Substring(1)) - 1;
            return (row, col);
        }

        private double SumRange(string range)
        {
            // Both corners are inclusive; if the first comes after the second on either axis, the
            // loops run zero times and the sum is 0.
            var parts = range.Split(':');
            var start = ParseCellAddress(parts[0]);
            var end = ParseCellAddress(parts[1]);

            double total = 0;
            for (int r = start.r; r <= end.r; r++)
                for (int c = start.c; c <= end.c; c++)
                {
                    double val;
                    // Text that does not parse as a number, including empty cells, adds 0; a range
                    // holding 1, 2, "x" and an empty cell sums to 3.
                    total += double.TryParse(grid[c, r].Value?.ToString(), out val) ? val : 0;
                }
            return total;
        }

        // =====================================================
        // 📂 File I/O (XLSX)
        // =====================================================
        private void SaveXlsx()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    ExportToXlsx(sfd.FileName);
                    MessageBox.Show("Sheet saved successfully!", "Briladex Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void OpenXlsx()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    ImportFromXlsx(ofd.FileName);
                }
            }
        }

        private void ExportToXlsx(string filePath)
        {
            // Any existing file is removed first so FileMode.Create starts from an empty package.
            if (File.Exists(filePath))
                File.Delete(filePath);

            using (var package = System.IO.Packaging.Package.Open(filePath, FileMode.Create))
            {
                // Only one worksheet part is written, at the same URI that ImportFromXlsx reads.
                Uri uri = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);

                var part = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");

                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                var sheetData = new XElement(ns + "sheetData");

                // Every grid row gets a row element, even an empty one, but only non-empty cells
                // are written.
                for (int r = 0; r < grid.Rows.Count; r++)
                {
                    var rowElem = new XElement(ns + "row", new XAttribute("r", r + 1));
                    for (int c = 0; c < grid.Columns.Count; c++)
                    {
                        string value = grid[c, r].Value?.ToString();
                        string formula = grid[c, r].Tag as string;

                        if (!string.IsNullOrEmpty(value))
                        {
                            string addr = $"{(char)('A' + c)}{r + 1}";
                            XElement cellElem;

                            // Formula cells keep the formula without "=" in f and the shown result
                            // in v, so the cached value is readable without evaluating.
                            if (formula != null) // Save formula
                            {
                                cellElem = new XElement(ns + "c",
                                    new XAttribute("r", addr),
                                    new XElement(ns + "f", formula.Substring(1)),
                                    new XElement(ns + "v", value));
                            }
                            else
                            {
                                // Everything else, numbers included, is written as an inline
                                // string, so those values come back as text on import.
                                cellElem = new XElement(ns + "c",
                                    new XAttribute("r", addr),
                                    new XAttribute("t", "inlineStr"),
                                    new XElement(ns + "is", new XElement(ns + "t", value)));
                            }
                            rowElem.Add(cellElem);
                        }
                    }
                    sheetData.Add(rowElem);
                }

                var doc = new XDocument(new XElement(ns + "worksheet", sheetData));
                using (StreamWriter w = new StreamWriter(part.GetStream()))
                    doc.Save(w);

                // The package writes its own [Content_Types].xml when it closes.
                package.CreateRelationship(uri, System.IO.Packaging.TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet");
            }
        }

        private void ImportFromXlsx(string filePath)
        {
            try
            {
                using (var package = System.IO.Packaging.Package.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    Uri uri = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);
                    // A package without this part loads nothing and shows no message.
                    if (!package.PartExists(uri)) return;

                    var part = package.GetPart(uri);
                    using (var s = part.GetStream())
                    {
                        var doc = XDocument.Load(s);
                        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                        var rows = doc.Descendants(ns + "row");

                        foreach (var r in rows)
                        {
                            int rowIndex = int.Parse(r.Attribute("r").Value) - 1;
                            foreach (var cell in r.Elements(ns + "c"))
                            {
                                // A cell's position comes from its own address, not from the row
                                // element; a cell without an address lands in A1.
                                string addr = cell.Attribute("r")?.Value ?? "A1";
                                var (rr, cc) = ParseCellAddress(addr);

                                var f = cell.Element(ns + "f");
                                var v = cell.Element(ns + "v");
                                var t = cell.Descendants(ns + "t").FirstOrDefault();

                                // Cells with an f element get it as their Tag; other cells lose
                                // any formula the grid held, so it is not saved with their value.
                                grid[cc, rr].Tag = f != null ? "=" + f.Value : null;
                                // The shown value prefers inline-string text, then the cached v,
                                // then empty.
                                grid[cc, rr].Value = t?.Value ?? v?.Value ?? "";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A bad package, an unparsable address or an address outside the grid ends the
                // import here; cells read before the failure stay loaded.
                MessageBox.Show("Error reading Excel: " + ex.Message);
            }
        }
    }
}
