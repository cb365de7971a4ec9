/*
 * Answers questions about a WebView2 page and serves the slide editor's prompts by posting
 * chat-completion requests. AskAIAboutPage chains the steps: read the page's visible text, ask the
 * user a question, send both, then show the reply. Every failure is reported in a message box by
 * the method that hit it and becomes an empty string, so callers only check for empty text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace SoldaVik
{
    public static class Gen_OpenAIAdapter
    {
        public static async Task AskAIAboutPage(WebView2 webView)
        {
            string pageText = await GetPageTextAsync(webView);
            if (string.IsNullOrWhiteSpace(pageText))
            {
                System.Windows.Forms.MessageBox.Show("Could not extract page text. Try again after the page loads.");
                return;
            }

            string userQuestion = Microsoft.VisualBasic.Interaction.InputBox(
                "Ask a question about this page:",
                "Ask AI",
                "Summarize this page");

            // Cancelling the InputBox returns an empty string, which ends the request here.
            if (string.IsNullOrWhiteSpace(userQuestion))
                return;

            // The question comes first and the page text follows under a label; the whole text is
            // sent, however long.
            string response = await CallOpenAIAsync(
                "You are a helpful web assistant. Answer based only on the provided webpage text.",
                userQuestion + "\n\nWebpage Text:\n" + pageText);

            // An empty reply means an error was already shown.
            if (!string.IsNullOrWhiteSpace(response))
                ShowAIResponse(response);
        }

        public static async Task<string> GetPageTextAsync(WebView2 webView)
        {
            try
            {
                // JavaScript to extract visible text. ExecuteScriptAsync returns the result as
                // JSON, so a string arrives quoted and escaped.
                string raw = await webView.ExecuteScriptAsync("document.body.innerText;");

                // The JSON string is decoded in full; "\"Hi\\nthere\"" becomes Hi, a line break,
                // there, and a JSON null gives "".
                return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? "";
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error reading page text: " + ex.Message);
                return "";
            }
        }

        public static async Task<string> CallOpenAIAsync(string systemPrompt, string userPrompt)
        {
            try
            {
                string apiKey = Gen_SecureStore.LoadKey();
                string model = Gen_SecureStore.LoadModel();

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    System.Windows.Forms.MessageBox.Show("Please enter your OpenAI API key in Settings first.");
                    return "";
                }

                // A new client per call carries the Bearer header for this one request.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);

                // One system and one user message, with the reply capped at 800 tokens.
                var body = new
                {
                    model = model,
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    max_tokens = 800
                };

                string json = JsonSerializer.Serialize(body);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(Gen_AISummarizer.OpenAIBaseUrl + "/chat/completions", content);
                string result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    System.Windows.Forms.MessageBox.Show("OpenAI API Error:\n" + result,
                        "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return "";
                }

                // Parse JSON
                using var doc = JsonDocument.Parse(result);
                // The reply is the first choice's message content; a missing property throws and
                // lands in the catch below.
                var answer = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString();

                return answer.Trim();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("OpenAI call failed: " + ex.Message);
                return "";
            }
        }

        public static void ShowAIResponse(string response)
        {
            System.Windows.Forms.MessageBox.Show(response, "AI Answer",
               System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
