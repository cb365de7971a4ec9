/*
 * Sends browser page content to the AI adapter and shows the reply in message boxes. Each public
 * method reads text from a WebView2 through ExecuteScriptAsync and decodes the JSON result with
 * CleanJsResult. It stops early on empty text or a cancelled prompt, then builds a system prompt
 * and a user prompt and awaits Gen_OpenAIAdapter.CallOpenAIAsync. Errors from the script, the
 * decoding or the adapter are caught in each method and shown as a message, not thrown to the
 * caller.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaVik
{
    /// <summary>
    /// All AI features that work directly with WebView2 pages.
    /// </summary>
    public static class Gen_AINewFeatures
    {
        // AI summarize current webpage
        public static async Task SummarizePageAsync(WebView2 webView)
        {
            try
            {
                string pageText = await GetPageTextAsync(webView);
                // Whitespace-only text counts as empty, so a page with blank body text gets this
                // message and never reaches the adapter.
                if (string.IsNullOrWhiteSpace(pageText))
                {
                    MessageBox.Show("No text found on this page.");
                    return;
                }

                string systemPrompt = "You are an expert summarizer. Provide a concise, clear summary of the following webpage text.";
                // The whole innerText goes into the prompt with no trimming or length limit, so
                // prompt size grows with the page.
                string userPrompt = $"Summarize this webpage:\n\n{pageText}";

                var result = await Gen_OpenAIAdapter.CallOpenAIAsync(systemPrompt, userPrompt);

                MessageBox.Show(result, "AI Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error summarizing page: " + ex.Message);
            }
        }

        // AI explain/analyze selected text
        public static async Task ExplainSelectionAsync(WebView2 webView)
        {
            try
            {
                // ExecuteScriptAsync returns the selection JSON-quoted, for example "abc" with its
                // quotes, until CleanJsResult decodes it.
                var selectedText = await webView.ExecuteScriptAsync("window.getSelection().toString();");
                selectedText = CleanJsResult(selectedText);

                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    MessageBox.Show("No text selected in the browser.");
                    return;
                }

                // InputBox returns an empty string when the user cancels, so the check below skips
                // the AI call both on Cancel and on an erased question.
                var question = Microsoft.VisualBasic.Interaction.InputBox(
                    "Ask AI about this text:", "Explain Selection", "Explain this text");

                if (string.IsNullOrWhiteSpace(question)) return;

                string systemPrompt = "You are a helpful AI assistant. Respond based only on the provided selection.";
                // The question comes first and the selection follows under a label, which is the
                // block the system prompt limits the answer to.
                string userPrompt = $"{question}\n\nSelected Text:\n{selectedText}";

                var result = await Gen_OpenAIAdapter.CallOpenAIAsync(systemPrompt, userPrompt);
                MessageBox.Show(result, "AI Explanation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in ExplainSelectionAsync: " + ex.Message);
            }
        }

        // AI extract info from page
        public static async Task AskAIAboutPageAsync(WebView2 webView)
        {
            try
            {
                string pageText = await GetPageTextAsync(webView);
                if (string.IsNullOrWhiteSpace(pageText))
                {
                    MessageBox.Show("Page content is empty or inaccessible.");
                    return;
                }

                var question = Microsoft.VisualBasic.Interaction.InputBox(
                    "Ask a question about this page:", "Ask AI", "What is the main topic of this page?");

                if (string.IsNullOrWhiteSpace(question)) return;

                string systemPrompt = "You are a knowledgeable assistant. Answer the question based only on the provided webpage text.";
                string userPrompt = $"{question}\n\nWebpage Text:\n{pageText}";

                var result = await Gen_OpenAIAdapter.CallOpenAIAsync(systemPrompt, userPrompt);
                MessageBox.Show(result, "AI Answer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in AskAIAboutPageAsync: " + ex.Message);
            }
        }

        public static async Task CompareTabsAsync(WebView2 tab1, WebView2 tab2)
        {
            try
            {
                // The two pages are read one after the other, not concurrently, and an exception
                // from either tab ends the comparison before any prompt is shown.
                string text1 = await GetPageTextAsync(tab1);
                string text2 = await GetPageTextAsync(tab2);

                if (string.IsNullOrWhiteSpace(text1) || string.IsNullOrWhiteSpace(text2))
                {
                    MessageBox.Show("One or both pages have no readable text to compare.");
                    return;
                }

                // This prompt has no empty check, so Cancel yields an empty string and the request
                // still runs, with the user prompt starting at the blank lines before the Page 1
                // header.
                string userQuestion = Microsoft.VisualBasic.Interaction.InputBox(
                    "Enter comparison focus (optional):", "AI Compare Pages", "Compare the key points, tone, and conclusions.");

                string systemPrompt = "You are an expert research assistant. Compare two texts side by side and highlight key similarities, differences, and tone.";
                // For the focus "Tone" and pages "A" and "B", the user prompt is Tone, a blank
                // line, === Page 1 ===, A, a blank line, === Page 2 ===, B.
                string userPrompt = $"{userQuestion}\n\n=== Page 1 ===\n{text1}\n\n=== Page 2 ===\n{text2}";

                var result = await Gen_OpenAIAdapter.CallOpenAIAsync(systemPrompt, userPrompt);
                MessageBox.Show(result, "AI Comparison", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error comparing pages: " + ex.Message);
            }
        }

        // ---------------- Utilities ----------------
        private static async Task<string> GetPageTextAsync(WebView2 webView)
        {
            // The script returns the rendered text of the body, and ExecuteScriptAsync hands it
            // back JSON-encoded, so every caller goes through CleanJsResult.
            var raw = await webView.ExecuteScriptAsync("document.body.innerText;");
            return CleanJsResult(raw);
        }

        /// <summary>
        /// Any result that is not a JSON string or null, such as a number or an object, makes
        /// Deserialize throw, and the callers' own catch blocks report it.
        /// </summary>
        private static string CleanJsResult(string raw)
        {
            // The script result is JSON, so a string is decoded in full; a JSON null gives "".
            return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? "";
        }
    }
}
