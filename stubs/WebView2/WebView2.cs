/*
 * STAND-IN for the Microsoft.Web.WebView2 browser engine (a renderer, not rebuilt here). The real
 * control calls user32 and fails under Mono, so this plain control keeps only the members SoldaVik
 * calls. It loads file://, http(s):// and about:blank addresses, shows the page's text in a
 * read-only text box, keeps a back/forward history, answers the two scripts the program runs
 * (page text and selection) and prints the text to a small one-page PDF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly TextBox textBox;
        private readonly List<Uri> history = new List<Uri>();
        private int historyIndex = -1;
        private int navigationId;
        private double zoomFactor = 1;
        private CoreWebView2 core;

        public WebView2()
        {
            textBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(textBox);
        }

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 => core;
        internal string DocumentTitle { get; private set; } = "";
        internal string DocumentText => textBox.Text;

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                zoomFactor = value;
                textBox.Font = new Font(Font.FontFamily, (float)(Font.Size * value));
            }
        }

        /// <summary>Setting it loads the address and adds it to the history.</summary>
        public Uri Source
        {
            get => historyIndex >= 0 ? history[historyIndex] : null;
            set
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(value);
                historyIndex = history.Count - 1;
                Navigate(value);
            }
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            core ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        public void GoBack()
        {
            if (historyIndex > 0) Navigate(history[--historyIndex]);
        }

        public void GoForward()
        {
            if (historyIndex < history.Count - 1) Navigate(history[++historyIndex]);
        }

        /// <summary>Answers the page-text and selection scripts as JSON; any other script gives null.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            string value = null;
            if (script.Contains("document.body.innerText")) value = textBox.Text;
            else if (script.Contains("getSelection")) value = textBox.SelectedText;
            if (value == null) return Task.FromResult("null");
            return Task.FromResult(JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        /// <summary>Mono's TextBox can take back its first height when shown, so the fill is laid out again.</summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            PerformLayout();
        }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// Fetches the page off the UI thread; the await returns to it, so the text box and the
        /// NavigationCompleted handlers run there. Only the newest navigation is shown.
        /// </summary>
        private async void Navigate(Uri uri)
        {
            _ = EnsureCoreWebView2Async();
            int id = ++navigationId;
            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            bool ok = true;
            string html;
            try
            {
                html = await Task.Run(() => Fetch(uri));
            }
            catch (Exception ex)
            {
                ok = false;
                html = "Could not load " + uri + ": " + (ex.InnerException ?? ex).Message;
            }
            if (id != navigationId) return;
            Match title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = (title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "") is { Length: > 0 } text ? text : uri.ToString();
            textBox.Text = HtmlToText(html).Replace("\n", "\r\n");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        private static string Fetch(Uri uri)
        {
            if (uri.IsFile) return File.ReadAllText(uri.LocalPath);
            if (uri.Scheme == "http" || uri.Scheme == "https") return http.GetStringAsync(uri).GetAwaiter().GetResult();
            return "";
        }

        /// <summary>Drops head, script and style, turns block ends into line breaks, strips tags and decodes entities.</summary>
        private static string HtmlToText(string html)
        {
            string s = Regex.Replace(html, @"<(head|title|script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|h[1-6]|li|tr)>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            var lines = new List<string>();
            foreach (string line in s.Split('\n'))
            {
                string t = Regex.Replace(line, @"\s+", " ").Trim();
                if (t.Length > 0) lines.Add(t);
            }
            return string.Join("\n", lines);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
        }

        public string DocumentTitle => view.DocumentTitle;
        public CoreWebView2Environment Environment { get; }

        public Task<string> ExecuteScriptAsync(string script) => view.ExecuteScriptAsync(script);

        /// <summary>Writes a one-page PDF (Helvetica, WinAnsi) holding the title and the page's text lines.</summary>
        public Task<bool> PrintToPdfAsync(string path, CoreWebView2PrintSettings settings)
        {
            var lines = new List<string> { DocumentTitle, "" };
            lines.AddRange(view.DocumentText.Replace("\r", "").Split('\n'));
            var content = new StringBuilder("BT /F1 11 Tf 14 TL 50 800 Td\n");
            for (int i = 0; i < lines.Count && i < 54; i++)
                content.Append('(').Append(Regex.Replace(lines[i], @"[\\()]", @"\$0")).Append(") '\n");
            content.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            // Characters outside Latin-1 become '?', so one char is one byte and the offsets hold.
            string latin = Regex.Replace(pdf.ToString(), @"[^\u0000-\u00FF]", "?");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(latin));
            return Task.FromResult(true);
        }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public class CoreWebView2CreationProperties { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs { }
}
