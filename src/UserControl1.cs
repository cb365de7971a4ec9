/*
 * Hosts one browser page inside a tab of a TabControl supplied by the caller, and connects a
 * toolbar of address box, navigation, zoom, close, PDF and AI buttons to the embedded WebView2.
 * The two-argument constructor creates the TabPage, adds itself to it, selects it and keeps both
 * references, which the close and navigation-completed handlers depend on. The parameterless
 * constructor only builds the controls. Navigation results come back through NavigationCompleted,
 * which renames the tab after the page title. PDF export and the AI buttons read the live page
 * through CoreWebView2.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SoldaVik;

public class UserControl1 : UserControl
{
    public WebView2 WebView
    {
        get
        {
            return this.webView21;
        }
    }

    public UserControl1()
    {
        InitializeComponent();

    }
    public WebView2 getWebView() { return this.webView21; }


    /// <summary>
    /// Starts navigation to url, then places this control, docked to fill, in a new selected
    /// TabPage captioned with the url until the title arrives. new Uri throws UriFormatException
    /// for text that is not an absolute address, and this happens before any tab is added.
    /// </summary>
    public UserControl1(string url, TabControl tabControl)
    {
        InitializeComponent();
        this.Dock = DockStyle.Fill;
        TextBox_URL_TextBox.Text = url;
        // Kept as the tab caption to fall back on when a loaded page has no title.
        this.url = url;
        this.toolStripStatusLabel1.Text = "Loading :" + url;
        this.Refresh();
        // Both references are kept before navigating: under Mono a quick page can complete while
        // the tab is being added below, and the completed handler renames this tab.
        TabPage newTab = new TabPage(url);
        this.tabControl = tabControl;
        this.tabPage = newTab;
        this.webView21.EnsureCoreWebView2Async(null);
        this.webView21.Source= new Uri(url);
        newTab.Controls.Add(this);
        tabControl.Controls.Add(newTab);
        tabControl.SelectedTab = newTab;
        this.toolStripStatusLabel1.Text= "Load completed :" + url;

    }

    private void Button_Go_Button_Click(object sender, EventArgs e)
    {
        // The address is used exactly as typed; text that is not an absolute address, such as a
        // bare host without a scheme, is refused in the status bar.
        string url = this.TextBox_URL_TextBox.Text;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            this.toolStripStatusLabel1.Text = "❌ Not a full address: " + url;
            return;
        }
        this.webView21.Source = uri;
    }

    private void Button_Back_Button_Click(object sender, EventArgs e)
    {
        this.webView21.GoBack();
    }

    private void Button_Forward_Button_Click(object sender, EventArgs e)
    {
        this.webView21.GoForward();
    }

    /// <summary>
    /// Removing the page detaches this control from the TabControl, and disposing the page then
    /// releases it with this control and its browser.
    /// </summary>
    private void Button_Close_Button_Click(object sender, EventArgs e)
    {
        tabControl.Focus();
        tabControl.Controls.Remove(tabPage);
        tabPage.Dispose();
    }
    private void BUTTON_ZOOM_PLUS_Click(object sender, EventArgs e)
    {
        // Each click scales the current factor, so steps compound: 1.0 becomes 1.1, then 1.21. One
        // plus followed by one minus gives 0.99, not 1.0.
        webView21.ZoomFactor *= 1.1;

    }
    private void BUTTON_ZOOM_MINUS_Click(object sender, EventArgs e)
    {
        webView21.ZoomFactor *= 0.9;
    }
    private void BUTTON_PDF_Click(object sender, EventArgs e)
    {
        pdf_click(sender,e);
    }

    /// <summary>
    /// This is async void so the click can await WebView2 calls. Any exception raised inside the
    /// try ends up in the status bar instead of propagating.
    /// </summary>
    private async void pdf_click(object sender, EventArgs e)
    {
        // Ensure WebView2 is ready
        if (webView21.CoreWebView2 == null)
        {
            MessageBox.Show("WebView not initialized yet. Please wait until the page loads.");
            return;
        }

        try
        {
            toolStripStatusLabel1.Text = "🖨️ Exporting PDF...";
            await Task.Delay(300); // small delay to allow DOM rendering

            // --- Configure PDF print settings ---
            CoreWebView2PrintSettings settings =
                webView21.CoreWebView2.Environment.CreatePrintSettings();

            settings.ShouldPrintBackgrounds = true;       // includes colors/background
            settings.ShouldPrintHeaderAndFooter = false;  // cleaner output

            // --- Determine output path ---
            string title = webView21.CoreWebView2.DocumentTitle ?? "WebPage";
            // Splitting on every invalid filename character and rejoining with underscores turns a
            // title such as a/b:c into a_b_c.
            string safeTitle = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));

            // The timestamp has one-second resolution, so repeated exports of the same page get
            // distinct names unless they fall within the same second.
            string pdfPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"{safeTitle}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            );

            // --- Scroll to the top and let the body expand before exporting ---
            await webView21.ExecuteScriptAsync("window.scrollTo(0, 0);");
            // Resetting a fixed body height and hidden overflow lets content that only scrolled
            // inside the body be laid out for printing.
            await webView21.ExecuteScriptAsync(
                "document.body.style.height = 'auto'; document.body.style.overflow = 'visible';");

            // --- Execute PDF export ---
            bool success = await webView21.CoreWebView2.PrintToPdfAsync(pdfPath, settings);

            if (success)
            {
                toolStripStatusLabel1.Text = "✅ PDF saved: " + pdfPath;
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{pdfPath}\"");
            }
            else
            {
                toolStripStatusLabel1.Text = "❌ PDF export failed. Try again.";
            }
        }
        catch (Exception ex)
        {
            toolStripStatusLabel1.Text = "❌ PDF error: " + ex.Message;
        }
    }

    private void webView21_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
    }

    private void webView21_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var title = webView21.CoreWebView2.DocumentTitle;
        // When the title is blank, this falls back to the address the tab was opened with, not the
        // current one.
        this.tabPage.Text = string.IsNullOrWhiteSpace(title) ? this.url : title;
        this.toolStripStatusLabel1.Text = e.IsSuccess ? "✅ Loaded: " + title : "❌ Could not load: " + webView21.Source;
    }

    private void webView21_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
    {

    }

    private void webView21_Click(object sender, EventArgs e)
    {

    }
    /// <summary>
    /// Like pdf_click, any exception, such as a browser core not yet there, ends up in the status
    /// bar instead of escaping this async void handler.
    /// </summary>
    private async void BUTTON_SUMMARIZE_Click(object sender, EventArgs e)
    {
        try
        {
            // Extract DOM text
            string json = await webView21.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
            // ExecuteScriptAsync returns the script result as JSON, so the page text arrives as a
            // quoted, escaped string and must be deserialized back to plain text.
            string pageText = System.Text.Json.JsonSerializer.Deserialize<string>(json);

            toolStripStatusLabel1.Text = "🧠 Summarizing...";

            // The returned text is shown unchanged in the message box below.
            string summary = await Gen_AISummarizer.SummarizeAsync(pageText, null);

            toolStripStatusLabel1.Text = "✅ Summary Ready";
            MessageBox.Show(summary, "AI Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            toolStripStatusLabel1.Text = "❌ Summary error: " + ex.Message;
        }
    }
    private async void BUTTON_ASK_OPENAI_Click(object sender, EventArgs e)
    {
        await Gen_OpenAIAdapter.AskAIAboutPage(this.webView21);
    }


    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        panel1 = new Panel();
        BUTTON_SUMMARIZE = new Button();
        BUTTON_PDF = new Button();
        BUTTON_ZOOM_MINUS = new Button();
        BUTTON_ZOOM_PLUS = new Button();
        Button_Close_Button = new Button();
        Button_Forward_Button = new Button();
        Button_Back_Button = new Button();
        Button_Go_Button = new Button();
        TextBox_URL_TextBox = new TextBox();
        statusStrip1 = new StatusStrip();
        toolStripStatusLabel1 = new ToolStripStatusLabel();
        panel2 = new Panel();
        webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
        BUTTON_ASK_OPENAI = new Button();
        panel1.SuspendLayout();
        statusStrip1.SuspendLayout();
        panel2.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.webView21).BeginInit();
        SuspendLayout();
        // 
        // panel1
        // 
        panel1.BackColor = SystemColors.ActiveCaption;
        panel1.Controls.Add(BUTTON_ASK_OPENAI);
        panel1.Controls.Add(BUTTON_SUMMARIZE);
        panel1.Controls.Add(BUTTON_PDF);
        panel1.Controls.Add(BUTTON_ZOOM_MINUS);
        panel1.Controls.Add(BUTTON_ZOOM_PLUS);
        panel1.Controls.Add(Button_Close_Button);
        panel1.Controls.Add(Button_Forward_Button);
        panel1.Controls.Add(Button_Back_Button);
        panel1.Controls.Add(Button_Go_Button);
        panel1.Controls.Add(TextBox_URL_TextBox);
        panel1.Dock = DockStyle.Top;
        panel1.Location = new Point(0, 0);
        panel1.Name = "panel1";
        panel1.Size = new Size(714, 32);
        panel1.TabIndex = 0;
        // 
        // BUTTON_SUMMARIZE
        // 
        BUTTON_SUMMARIZE.Location = new Point(586, 7);
        BUTTON_SUMMARIZE.Name = "BUTTON_SUMMARIZE";
        BUTTON_SUMMARIZE.Size = new Size(82, 22);
        BUTTON_SUMMARIZE.TabIndex = 8;
        BUTTON_SUMMARIZE.Text = "AI Summary";
        BUTTON_SUMMARIZE.UseVisualStyleBackColor = true;
        BUTTON_SUMMARIZE.Click += BUTTON_SUMMARIZE_Click;
        // 
        // BUTTON_PDF
        // 
        BUTTON_PDF.Location = new Point(547, 7);
        BUTTON_PDF.Name = "BUTTON_PDF";
        BUTTON_PDF.Size = new Size(36, 23);
        BUTTON_PDF.TabIndex = 7;
        BUTTON_PDF.Text = "PDF";
        BUTTON_PDF.UseVisualStyleBackColor = true;
        BUTTON_PDF.Click += BUTTON_PDF_Click;
        // 
        // BUTTON_ZOOM_MINUS
        // 
        BUTTON_ZOOM_MINUS.Location = new Point(516, 7);
        BUTTON_ZOOM_MINUS.Name = "BUTTON_ZOOM_MINUS";
        BUTTON_ZOOM_MINUS.Size = new Size(25, 23);
        BUTTON_ZOOM_MINUS.TabIndex = 6;
        BUTTON_ZOOM_MINUS.Text = "-";
        BUTTON_ZOOM_MINUS.UseVisualStyleBackColor = true;
        BUTTON_ZOOM_MINUS.Click += BUTTON_ZOOM_MINUS_Click;
        // 
        // BUTTON_ZOOM_PLUS
        // 
        BUTTON_ZOOM_PLUS.Location = new Point(484, 7);
        BUTTON_ZOOM_PLUS.Name = "BUTTON_ZOOM_PLUS";
        BUTTON_ZOOM_PLUS.Size = new Size(28, 23);
        BUTTON_ZOOM_PLUS.TabIndex = 5;
        BUTTON_ZOOM_PLUS.Text = "+";
        BUTTON_ZOOM_PLUS.UseVisualStyleBackColor = true;
        BUTTON_ZOOM_PLUS.Click += BUTTON_ZOOM_PLUS_Click;
        // 
        // Button_Close_Button
        // 
        Button_Close_Button.Location = new Point(452, 7);
        Button_Close_Button.Name = "Button_Close_Button";
        Button_Close_Button.Size = new Size(29, 23);
        Button_Close_Button.TabIndex = 4;
        Button_Close_Button.Text = "X";
        Button_Close_Button.UseVisualStyleBackColor = true;
        Button_Close_Button.Click += Button_Close_Button_Click;
        // 
        // Button_Forward_Button
        // 
        Button_Forward_Button.Location = new Point(416, 6);
        Button_Forward_Button.Name = "Button_Forward_Button";
        Button_Forward_Button.Size = new Size(31, 23);
        Button_Forward_Button.TabIndex = 3;
        Button_Forward_Button.Text = ">";
        Button_Forward_Button.UseVisualStyleBackColor = true;
        Button_Forward_Button.Click += Button_Forward_Button_Click;
        // 
        // Button_Back_Button
        // 
        Button_Back_Button.Location = new Point(382, 6);
        Button_Back_Button.Name = "Button_Back_Button";
        Button_Back_Button.Size = new Size(28, 23);
        Button_Back_Button.TabIndex = 2;
        Button_Back_Button.Text = "<";
        Button_Back_Button.UseVisualStyleBackColor = true;
        Button_Back_Button.Click += Button_Back_Button_Click;
        // 
        // Button_Go_Button
        // 
        Button_Go_Button.Location = new Point(347, 6);
        Button_Go_Button.Name = "Button_Go_Button";
        Button_Go_Button.Size = new Size(32, 23);
        Button_Go_Button.TabIndex = 1;
        Button_Go_Button.Text = "Go";
        Button_Go_Button.UseVisualStyleBackColor = true;
        Button_Go_Button.Click += Button_Go_Button_Click;
        // 
        // TextBox_URL_TextBox
        // 
        TextBox_URL_TextBox.Location = new Point(3, 6);
        TextBox_URL_TextBox.Name = "TextBox_URL_TextBox";
        TextBox_URL_TextBox.Size = new Size(338, 23);
        TextBox_URL_TextBox.TabIndex = 0;
        // 
        // statusStrip1
        // 
        statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel1 });
        statusStrip1.Location = new Point(0, 339);
        statusStrip1.Name = "statusStrip1";
        statusStrip1.Size = new Size(714, 22);
        statusStrip1.TabIndex = 1;
        statusStrip1.Text = "statusStrip1";
        // 
        // toolStripStatusLabel1
        // 
        toolStripStatusLabel1.Name = "toolStripStatusLabel1";
        toolStripStatusLabel1.Size = new Size(57, 17);
        toolStripStatusLabel1.Text = "Welcome";
        // 
        // panel2
        // 
        panel2.BackColor = Color.Pink;
        panel2.Controls.Add(webView21);
        panel2.Dock = DockStyle.Fill;
        panel2.Location = new Point(0, 32);
        panel2.Name = "panel2";
        panel2.Size = new Size(714, 307);
        panel2.TabIndex = 2;
        // 
        // webView21
        // 
        webView21.AllowExternalDrop = true;
        webView21.CreationProperties = null;
        webView21.DefaultBackgroundColor = Color.White;
        webView21.Dock = DockStyle.Fill;
        webView21.Location = new Point(0, 0);
        webView21.Name = "webView21";
        webView21.Size = new Size(714, 307);
        webView21.TabIndex = 0;
        webView21.ZoomFactor = 1D;
        webView21.NavigationCompleted += webView21_NavigationCompleted;
        webView21.WebMessageReceived += webView21_WebMessageReceived;
        webView21.ContentLoading += webView21_ContentLoading;
        webView21.Click += webView21_Click;
        // 
        // BUTTON_ASK_OPENAI
        // 
        BUTTON_ASK_OPENAI.Location = new Point(672, 7);
        BUTTON_ASK_OPENAI.Name = "BUTTON_ASK_OPENAI";
        BUTTON_ASK_OPENAI.Size = new Size(39, 23);
        BUTTON_ASK_OPENAI.TabIndex = 9;
        BUTTON_ASK_OPENAI.Text = "Ask";
        BUTTON_ASK_OPENAI.UseVisualStyleBackColor = true;
        BUTTON_ASK_OPENAI.Click += BUTTON_ASK_OPENAI_Click;
        // 
        // UserControl1
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(panel2);
        Controls.Add(statusStrip1);
        Controls.Add(panel1);
        Name = "UserControl1";
        Size = new Size(714, 361);
        panel1.ResumeLayout(false);
        panel1.PerformLayout();
        statusStrip1.ResumeLayout(false);
        statusStrip1.PerformLayout();
        panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.webView21).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private string url;
    private WebView2 webView2;
    private TabControl tabControl;
    private TabPage tabPage;
    private Panel panel1;
    private Button Button_Forward_Button;
    private Button Button_Back_Button;
    private Button Button_Go_Button;
    private TextBox TextBox_URL_TextBox;
    private Button Button_Close_Button;
    private StatusStrip statusStrip1;
    private Panel panel2;
    private WebView2 webView21;
    private Button BUTTON_ZOOM_PLUS;
    private Button BUTTON_ZOOM_MINUS;
    private ToolStripStatusLabel toolStripStatusLabel1;
    private Button BUTTON_PDF;
    private Button BUTTON_SUMMARIZE;
    private Button BUTTON_ASK_OPENAI;

    /// <summary>
    /// This stays null, so Dispose skips it and leaves disposal of the child controls to
    /// base.Dispose.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
}
