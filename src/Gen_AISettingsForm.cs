/*
 * Dialog for picking a model and an optional API key, both read and written through
 * Gen_SecureStore. At startup the saved model name is matched to a combo entry. The test button
 * passes the key and model to Gen_AISummarizer.TestKey, and saving stores the key, or deletes the
 * key file when the box is empty.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Gen_AISettingsForm : Form
    {
        private TextBox txtApiKey;
        private ComboBox cmbModel;
        private Button btnSave;
        private Button btnTest;
        private Label lblStatus;
        private Label lblHint;

        public Gen_AISettingsForm()
        {
            InitializeComponent();
            LoadStoredValues();
        }

        /// <summary>
        /// The saved model is matched case-insensitively against each entry's name without its
        /// bracketed tag. A saved llama3.1 selects the fifth entry. No match, or no saved model,
        /// selects the first entry.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "AI Settings - Briladex Browser";
            Width = 480;
            Height = 360;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Label lblKey = new Label { Text = "🔑 OpenAI API Key (leave empty for Ollama):", Left = 20, Top = 20, Width = 400 };
            Controls.Add(lblKey);

            txtApiKey = new TextBox { Left = 20, Top = 45, Width = 420, UseSystemPasswordChar = true, Text = Gen_SecureStore.LoadKey() ?? "" };
            Controls.Add(txtApiKey);

            Label lblModel = new Label { Text = "🤖 Choose AI Model:", Left = 20, Top = 90, Width = 200 };
            Controls.Add(lblModel);

            cmbModel = new ComboBox { Left = 20, Top = 115, Width = 420, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbModel.Items.AddRange(new string[] {
                "gpt-4o-mini (OpenAI)",
                "gpt-4o (OpenAI)",
                "gpt-4-turbo (OpenAI)",
                "llama3.2 (Local - Ollama)",
                "llama3.1 (Local - Ollama)",
                "tinydolphin (Local - Ollama)",
                "mistral (Local - Ollama)"
            });

            // Load current saved model or default
            string currentModel = Gen_SecureStore.LoadModel();
            if (!string.IsNullOrEmpty(currentModel))
            {
                int index = -1;
                for (int i = 0; i < cmbModel.Items.Count; i++)
                {
                    if (string.Equals(ExtractModelName(cmbModel.Items[i].ToString()), currentModel, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
                }
                cmbModel.SelectedIndex = index >= 0 ? index : 0;
            }
            else
            {
                cmbModel.SelectedIndex = 0;
            }
            Controls.Add(cmbModel);

            btnTest = new Button { Text = "🧪 Test Connection", Left = 20, Top = 170, Width = 180, Height = 35 };
            btnTest.Click += async (s, e) => await TestConnectionAsync();
            Controls.Add(btnTest);

            btnSave = new Button { Text = "💾 Save Settings", Left = 220, Top = 170, Width = 220, Height = 35 };
            btnSave.Click += (s, e) => SaveSettings();
            Controls.Add(btnSave);

            lblStatus = new Label { Text = "", Left = 20, Top = 220, Width = 420, Height = 40, ForeColor = Color.DodgerBlue };
            Controls.Add(lblStatus);

            lblHint = new Label { Text = "💡 Tip: Leave the API key empty to use Ollama (local models like llama3.2).", Left = 20, Top = 270, Width = 440, Height = 40, ForeColor = Color.Gray };
            Controls.Add(lblHint);
        }

        private void LoadStoredValues()
        {
            txtApiKey.Text = Gen_SecureStore.LoadKey() ?? "";
        }

        private async System.Threading.Tasks.Task TestConnectionAsync()
        {
            string key = txtApiKey.Text.Trim();
            string model = ExtractModelName(cmbModel.SelectedItem.ToString());
            
            lblStatus.Text = "⏳ Testing connection...";
            lblStatus.ForeColor = Color.DarkOrange;
            // Both buttons stay disabled until the test returns, so a save cannot overlap it.
            btnTest.Enabled = false;
            btnSave.Enabled = false;

            string result = await Gen_AISummarizer.TestKey(key, model);
            
            lblStatus.Text = result;
            lblStatus.ForeColor = result.StartsWith("✅", StringComparison.Ordinal) ? Color.ForestGreen : Color.Red;
            btnTest.Enabled = true;
            btnSave.Enabled = true;
        }

        private void SaveSettings()
        {
            string key = txtApiKey.Text.Trim();
            string model = ExtractModelName(cmbModel.SelectedItem.ToString());

            try
            {
                if (!string.IsNullOrEmpty(key))
                    Gen_SecureStore.SaveKey(key);
                else
                {
                    // delete key if empty
                    string keyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriladexAI", "api_key.bin");
                    // File.Delete does not throw when the file is absent, so clearing a key that
                    // was never stored still succeeds.
                    File.Delete(keyFile);
                }
                
                Gen_SecureStore.SaveModel(model);
                lblStatus.Text = "✅ Settings saved!";
                lblStatus.ForeColor = Color.ForestGreen;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌ Error saving: " + ex.Message;
                lblStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Drops the bracketed provider tag, so llama3.2 (Local - Ollama) becomes llama3.2.
        /// </summary>
        private string ExtractModelName(string fullName)
        {
            if (fullName.Contains("("))
                return fullName.Split('(')[0].Trim();
            return fullName.Trim();
        }
    }
}
