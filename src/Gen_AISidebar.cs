/*
 * Builds a dark side panel that reads the visible text of the page in a WebView2 control. It sends
 * that text to Gen_AISummarizer for a summary or for an answer to a typed question. Replies stream
 * back as chunks through a callback and are appended to a read-only output box. A provider combo
 * saves its choice through Gen_SecureStore, and a status label reports progress.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;

namespace SoldaVik
{
    public class Gen_AISidebar : UserControl
    {
        /// <summary>
        /// Not readonly, because AttachWebView can change which browser the panel reads from after
        /// construction.
        /// </summary>
        private WebView2 _webView;

        private readonly TextBox txtUserInput;
        private readonly RichTextBox txtAIOutput;
        private readonly Button btnSummarize;
        private readonly Button btnAsk;
        private readonly ComboBox cmbProvider;
        private readonly Label lblStatus;

        /// <summary>
        /// Lets the host point the panel at another browser. Later page reads use whichever
        /// WebView2 was attached last.
        /// </summary>
        public void AttachWebView(WebView2 webView) => _webView = webView;

        public Gen_AISidebar(WebView2 webView)
        {
            _webView = webView;
            Dock = DockStyle.Left;
            Width = 360;
            BackColor = Color.FromArgb(25, 25, 35);
            Padding = new Padding(12);

            // Add header
            Label lblHeader = new Label
            {
                Text = "⚡ Briladex AI Assistant",
                Dock = DockStyle.Top,
                Height = 40,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 255, 200),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblHeader);

            cmbProvider = new ComboBox
            {
                Dock = DockStyle.Top,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(40, 40, 55),
                ForeColor = Color.Cyan,
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };
            cmbProvider.Items.AddRange(new object[] { "OpenAI (Cloud)", "Ollama (Local)" });
            // The saved provider is applied before the change handler is attached, so startup does
            // not write it back. A value matching neither item leaves the combo with no selection.
            cmbProvider.SelectedItem = Gen_SecureStore.LoadProvider();
            // The handler reads lblStatus, which is assigned later in the constructor. It only
            // runs on a later change, by which time the label exists.
            cmbProvider.SelectedIndexChanged += (s, e) => {
                Gen_SecureStore.SaveProvider(cmbProvider.SelectedItem.ToString());
                lblStatus.Text = $"🔄 Using {cmbProvider.SelectedItem}";
            };
            Controls.Add(cmbProvider);

            // Output View
            txtAIOutput = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.FromArgb(230, 230, 240),
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9.5f),
                DetectUrls = true
            };
            Controls.Add(txtAIOutput);

            // Bottom container
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 150,
                BackColor = Color.FromArgb(32, 32, 45),
                Padding = new Padding(6)
            };

            // Typing box
            txtUserInput = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = Color.FromArgb(45, 45, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9),
                BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Ask about this page..."
            };
            bottomPanel.Controls.Add(txtUserInput);

            // Buttons grouped in a flow layout
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };

            btnSummarize = CreateModernButton("🧠 Summarize", Color.FromArgb(0, 200, 200));
            // The handlers are async lambdas, so the UI keeps responding while a request streams.
            btnSummarize.Click += async (s, e) => await SummarizePageAsync();
            buttonPanel.Controls.Add(btnSummarize);

            btnAsk = CreateModernButton("💬 Ask", Color.FromArgb(0, 150, 255));
            btnAsk.Click += async (s, e) => await AskAboutPageAsync();
            buttonPanel.Controls.Add(btnAsk);

            bottomPanel.Controls.Add(buttonPanel);

            // Status bar, centered
            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                TextAlign = ContentAlignment.MiddleCenter
            };
            bottomPanel.Controls.Add(lblStatus);

            AttachWebView(webView);

            Controls.Add(bottomPanel);
        }

        // Creates a uniform, consistently styled button with consistent padding and color treatment
        private Button CreateModernButton(string text, Color baseColor)
        {
            Button btn = new Button
            {
                Text = text,
                Width = 140,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = baseColor,
                Cursor = Cursors.Hand,
                Margin = new Padding(6, 4, 0, 0)
            };
            btn.FlatAppearance.BorderSize = 0;
            // The hover colour is a lighter shade of the button's base colour, so each button
            // keeps its own hue.
            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(baseColor);
            return btn;
        }

        /// <summary>
        /// ExecuteScriptAsync returns the script result as JSON, so the text comes back quoted and
        /// escaped, and is decoded in full. For example, the raw result "Hi\n\"x\"" becomes Hi, a
        /// real line break, then "x" in quotes. A failure is shown in the status label and gives
        /// null, so nothing is sent.
        /// </summary>
        private async Task<string> GetPageTextAsync()
        {
            try
            {
                string raw = await _webView.ExecuteScriptAsync("document.body.innerText;");
                return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? "";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌ Error fetching text: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The heading is written before the page text is fetched. Each chunk from SummarizeAsync
        /// goes through AppendOutput as it arrives, and Done is set once the awaited call returns.
        /// </summary>
        private async Task SummarizePageAsync()
        {
            lblStatus.Text = "🧠 Summarizing...";
            txtAIOutput.AppendText("\n\n🧠 Summary:\n");
            string text = await GetPageTextAsync();
            if (text == null) return;

            await Gen_AISummarizer.SummarizeAsync(text, (chunk) =>
            {
                AppendOutput(chunk);
            });

            lblStatus.Text = "✅ Done.";
        }

        private async Task AskAboutPageAsync()
        {
            string question = txtUserInput.Text.Trim();
            // An empty or whitespace-only question returns before any output or status change.
            if (string.IsNullOrEmpty(question)) return;

            lblStatus.Text = "💬 Asking...";
            txtAIOutput.AppendText($"\n\n🧍 You: {question}\n🤖 AI: ");
            string text = await GetPageTextAsync();
            if (text == null) return;

            await Gen_AISummarizer.ChatWithPageAsync(question, text, (chunk) =>
            {
                AppendOutput(chunk);
            });

            // The input is cleared only after the answer finishes streaming, so the question stays
            // visible while it is being answered.
            txtUserInput.Clear();
            lblStatus.Text = "✅ Answer ready.";
        }

        private void AppendOutput(string chunk)
        {
            // When called from a thread other than the control's own, Invoke runs the append on
            // the UI thread and waits for it to finish. ScrollToCaret keeps the newest chunk in
            // view in both branches.
            if (txtAIOutput.InvokeRequired)
            {
                txtAIOutput.Invoke(new Action(() =>
                {
                    txtAIOutput.AppendText(chunk);
                    txtAIOutput.ScrollToCaret();
                }));
            }
            else
            {
                txtAIOutput.AppendText(chunk);
                txtAIOutput.ScrollToCaret();
            }
        }
    }
}
