/*
 * Exercises the points wallet, the referral screens and the registration flow through their
 * controls and through WalletManager, asserting on labels, grids, dialog texts and the JSON files
 * written under the app data folder. Each wallet test starts from a fresh id made by NewUser, so
 * balances left by other tests never mix in. The expected dialogs are set up with Ui.Answer before
 * the button that opens them is pressed, and the texts collected there are checked afterwards. The
 * damaged-file test relies on WalletManager re-reading wallet.json on each call, which is why an
 * award fails while the file is broken and the old balance returns once it is restored.
 */
using System.Text.Json;
using Xunit;

namespace SoldaVik.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Keeps the first eight hex digits of a fresh GUID, so each call gives a distinct id and
        /// no test sees another's points.
        /// </summary>
        static string NewUser() => "User_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Fills a wallet dialog's first text box and amount, then presses its button.</summary>
        static Action<Form> WalletDialog(string button, params object[] fields) => form =>
        {
            var boxes = Ui.All(form).OfType<TextBox>().ToList();
            // Every field but the last is a string placed into the text boxes in form order, so
            // Send with (friend, "lunch", 30) puts the recipient in the first box and the note in
            // the second.
            for (int i = 0; i < fields.Length - 1; i++) boxes[i].Text = (string)fields[i];
            // The last field must be a boxed int, because unboxing it to int throws for any other
            // type.
            Ui.All(form).OfType<NumericUpDown>().First().Value = (int)fields[fields.Length - 1];
            Ui.Button(form, button).PerformClick();
            // Closes the dialog only when the click did not already dispose it, so the handler
            // always returns with the dialog gone.
            if (!form.IsDisposed) form.Close();
        };

        [Fact]
        public void PointsWallet_AddsTransfersAndRedeems_ShowsRunningLedgerAndTotals_AndRefusesShortFunds() => Ui.Run(async () =>
        {
            // Set before the control is built, so the control shows this fresh user's empty
            // ledger.
            WalletManager.CurrentUserId = NewUser();
            string friend = NewUser();
            var wallet = new Gen_AIPointsWallet_UserControl(Ui.Tabs());
            // Each wallet dialog is paired with an Ok for the message box that follows it; the
            // 1000-point redeem must fail because only 70 points are left at that point.
            var boxes = Ui.Answer(WalletDialog("Add Points", "Signup bonus", 100), Ui.Ok,
                WalletDialog("Send", friend, "lunch", 30), Ui.Ok,
                WalletDialog("Confirm Spend", "Yacht", 1000), Ui.Ok,
                WalletDialog("Confirm Spend", "Coffee", 20), Ui.Ok);
            // Transfer opens the dialog whose button is Send and Redeem the one whose button is
            // Confirm Spend, so this order matches the handlers above one for one.
            foreach (var button in new[] { "Add Points", "Transfer", "Redeem", "Redeem" }) Ui.Button(wallet, button).PerformClick();

            // The odd positions hold the four message box texts; the even ones belong to the
            // wallet dialogs themselves.
            Assert.Equal(new[] { "✅ Points added.", "✅ Transfer completed.", "Insufficient points.", "✅ Redeem successful." }, boxes.Where((_, i) => i % 2 == 1));
            var balance = Ui.Get<Label>(wallet, "lblBalance");
            // 100 added, minus 30 sent, minus 20 redeemed gives 50, and the refused 1000 leaves no
            // trace.
            Assert.Equal("Balance: 50", balance.Text);
            Assert.True(balance.Height > 0);
            var ledger = Ui.Get<DataGridView>(wallet, "dgvLedger").Rows.Cast<DataGridViewRow>();
            // Rows run newest first, each with the change and the balance just after it: 100 to
            // 100, then -30 to 70, then -20 to 50.
            Assert.Equal(new[] { "-20 50", "-30 70", "100 100" }, ledger.Select(r => r.Cells["Points"].Value + " " + r.Cells["Balance"].Value));
            Assert.Equal("Earned (30d): 100", Ui.Get<Label>(wallet, "lblEarnedTotal").Text);
            // The 30 points sent count as spent along with the 20 redeemed: 30 + 20 = 50.
            Assert.Equal("Spent (30d): 50", Ui.Get<Label>(wallet, "lblSpentTotal").Text);
            // The transfer also credits the friend's own ledger, not only debits the sender.
            Assert.Equal(30, WalletManager.GetBalance(friend));
        });

        [Fact]
        public void WalletManager_RefusesNonPositivePointsShortFundsAndBlankIds_AndDatesTheBalance()
        {
            string user = NewUser(), other = NewUser();
            WalletManager.AwardPoints(user, 0, "nothing");
            WalletManager.AwardPoints(user, -5, "less than nothing");
            // Zero and negative awards add no transaction at all, not even a zero-value row.
            Assert.Empty(WalletManager.GetTransactions(0, user));
            WalletManager.AwardPoints(user, 40, "start");
            // Taken after the award is stored, so it marks a moment when the balance was 40.
            DateTime afterAward = DateTime.Now;

            // 41 is one more than the 40 held, so this checks the refusal right at the boundary.
            Assert.False(WalletManager.SpendPoints(user, 41, "too much"));
            Assert.False(WalletManager.SpendPoints(user, 0, "zero"));
            Assert.False(WalletManager.TransferPoints(user, other, 41));
            // Blank ids on either side are refused even though the sender has enough points.
            Assert.False(WalletManager.TransferPoints(user, " ", 10));
            Assert.False(WalletManager.TransferPoints("", other, 10));
            // None of the refused calls moved either balance.
            Assert.Equal(40, WalletManager.GetBalance(user));
            Assert.Equal(0, WalletManager.GetBalance(other));

            // Makes the spend's timestamp fall clearly after afterAward; with a shared clock
            // reading, GetBalanceAt(afterAward) could already include the spend.
            Thread.Sleep(20);
            Assert.True(WalletManager.SpendPoints(user, 15, "snack"));
            // Only entries up to the given time count: 40 before the 15-point spend, 40 - 15 = 25
            // after it.
            Assert.Equal(40, WalletManager.GetBalanceAt(afterAward, user));
            Assert.Equal(25, WalletManager.GetBalanceAt(DateTime.Now, user));
            // Still reading 25 after reloading from disk shows the spend was written to the file,
            // not only held in memory.
            WalletManager.Load();
            Assert.Equal(25, WalletManager.GetBalance(user));

            // A damaged file is neither replaced by an empty ledger nor saved over; it is read again once whole.
            string file = Path.Combine(Ui.AppData, "wallet.json"), whole = File.ReadAllText(file), damaged = whole.Substring(0, whole.Length / 2);
            File.WriteAllText(file, damaged);
            // Half of the JSON no longer parses, and the error reaches the caller instead of being
            // swallowed.
            Assert.ThrowsAny<JsonException>(() => WalletManager.Load());
            // An award reads the file first as well, so it fails the same way before anything is
            // written.
            Assert.ThrowsAny<JsonException>(() => WalletManager.AwardPoints(user, 5, "while damaged"));
            Assert.Equal(damaged, File.ReadAllText(file));
            File.WriteAllText(file, whole);
            // Back at 25 after the whole text is restored, so the failed award of 5 never landed.
            Assert.Equal(25, WalletManager.GetBalance(user));
        }

        [Fact]
        public void ReferralSystem_GeneratesCopiesAddsSavesLoads_AndStreamsAIInBothModes() => Ui.Run(async () =>
        {
            Ui.UseOpenAI();
            var tabs = Ui.Tabs();
            // JSON cut off inside a string, so the control meets unreadable data while it is being
            // built.
            File.WriteAllText(Path.Combine(Ui.AppData, "referral_data.json"), "{\"ReferralCode\": \"AB");
            var unreadable = Ui.Answer(Ui.Ok);
            var referral = new Gen_ReferralSystem_UserControl(tabs);
            // The bad file is reported in exactly one message box and the control still opens.
            Assert.StartsWith("Could not read the referral data", Assert.Single(unreadable));
            Ui.Button(referral, "Generate Code").PerformClick();
            string code = Ui.Get<Label>(referral, "codeLabel").Text.Substring("Referral Code: ".Length);
            // Read back from the label after its fixed prefix: eight uppercase hexadecimal
            // characters.
            Assert.Matches("^[0-9A-F]{8}$", code);
            var boxes = Ui.Answer(Ui.Ok);
            Ui.Button(referral, "Copy Link").PerformClick();
            // The copy confirmation is awaited before the clipboard is read.
            await Ui.Until(() => boxes.Count == 1, "the copied box");
            // The link is a fixed address with the generated code as its last path segment.
            Assert.Equal("http://referrals.example/briladex/ref/" + code, Clipboard.GetText());

            var inner = Ui.Get<TabControl>(referral, "innerTabs");
            inner.SelectedIndex = 1;
            Ui.Answer(Ui.Submit("Add", "Ada", "ada@example.org"));
            Ui.Button(referral, "Add Referral").PerformClick();
            // A second control on the same tabs reads the saved file, so both the generated code
            // and the added referral must have been persisted.
            var reloaded = new Gen_ReferralSystem_UserControl(tabs);
            Assert.Equal("Referral Code: " + code, Ui.Get<Label>(reloaded, "codeLabel").Text);
            // A new referral starts as Pending; only the first three columns are compared.
            Assert.Equal(new[] { "Ada", "ada@example.org", "Pending" },
                Ui.Get<ListView>(reloaded, "referralList").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(i => i.Text));

            tabs.SelectedIndex = 0;
            inner.SelectedIndex = 2;
            var output = Ui.Get<RichTextBox>(referral, "aiOutputBox");
            Ui.Button(referral, "Analyze with AI").PerformClick();
            await Ui.Until(() => output.Text.Contains("Analysis Complete"), "the analysis");
            // In cloud mode the reply must quote the analyst instructions as the start of the
            // prompt.
            Assert.Contains("Begins: You are Briladex’s referral analyst.", output.Text);
            Ui.Get<ComboBox>(referral, "aiModeSelector").SelectedItem = "Local Ollama";
            // The bad key is saved while local mode is selected, so a finished answer shows that
            // path does not use the cloud key.
            Gen_SecureStore.SaveKey("bad");
            Ui.Get<TextBox>(referral, "aiQueryBox").Text = "Who is pending?";
            Ui.Button(referral, "Ask AI").PerformClick();
            await Ui.Until(() => output.Text.Contains("✅ Done."), "the answer");
            // The prompt ends with the typed question after a User query prefix.
            Assert.Contains("Ends: User query: Who is pending?", output.Text);
        });

        [Fact]
        public void ReferralEntry_AppliesAListedCodeOnce_AwardsCredits_AndRefusesUnknownAndUsedCodes() => Ui.Run(async () =>
        {
            string referrer = NewUser();
            WalletManager.CurrentUserId = referrer;
            string records = Path.Combine(Ui.AppData, "referrals.json");
            // Seeds one unused code owned by the referrer; RefereeId is typed as a nullable string
            // so it serializes as null.
            File.WriteAllText(records, JsonSerializer.Serialize(new[] { new { Code = "TIDE42", ReferrerId = referrer, RefereeId = (string?)null, UsedOn = DateTime.MinValue, IsUsed = false } }));
            var tabs = Ui.Tabs();
            Ui.Button(new Gen_ReferralSystem_UserControl(tabs), "Generate Code").PerformClick();
            var entry = new Gen_ReferralEntry_UserControl(tabs);
            var box = Ui.Get<TextBox>(entry, "referralCodeBox");
            var status = Ui.Get<Label>(entry, "statusLabel");
            string Apply(string code)
            {
                box.Text = code;
                Ui.Button(entry, "Apply Code").PerformClick();
                return status.Text;
            }

            // Surrounding spaces and lowercase are accepted: " tide42 " matches the stored TIDE42.
            Assert.Equal("✅ Referral applied successfully! Credits awarded.", Apply(" tide42 "));
            var used = JsonDocument.Parse(File.ReadAllText(records)).RootElement[0];
            Assert.True(used.GetProperty("IsUsed").GetBoolean());
            // The referee id is whatever the control recorded, so it is read back from the file
            // rather than predicted.
            string referee = used.GetProperty("RefereeId").GetString();
            Assert.Equal(100, WalletManager.GetBalance(referrer));
            // One use pays 100 to the referrer and 50 to the referee.
            Assert.Equal(50, WalletManager.GetBalance(referee));
            // The newest log line names both awards with their amounts and ids.
            Assert.EndsWith($"+100 credits to {referrer}, +50 credits to {referee}", File.ReadAllLines(Path.Combine(Ui.AppData, "credit_awards.log")).Last());

            // Reusing the code, an unknown code and blank input each get their own message.
            Assert.Equal("⚠️ This referral code has already been used.", Apply("TIDE42"));
            Assert.Equal("❌ Invalid referral code.", Apply("NOPE99"));
            Assert.Equal("⚠️ Please enter a referral code.", Apply("  "));
            // A fresh wallet control for the referrer still shows 100, so the refused attempts
            // paid nothing.
            Assert.Equal("Balance: 100", Ui.Get<Label>(new Gen_AIPointsWallet_UserControl(tabs), "lblBalance").Text);
        });

        [Fact]
        public void Registration_SendsAWellFormedEmail_ThenTheLicenceServerRefusesAnyToken() => Ui.Run(async () =>
        {
            var registration = new Gen_UserRegistration_UserControl(Ui.Tabs());
            var status = Ui.Get<Label>(registration, "statusLabel");
            // Two message boxes are expected over the whole flow; the count is checked only after
            // verifying.
            var boxes = Ui.Answer(Ui.Ok, Ui.Ok);
            Ui.Get<TextBox>(registration, "emailBox").Text = "ada@example.org";
            Ui.Button(registration, "Next").PerformClick();
            // Registration finishes asynchronously, so the test waits for a success mark on the
            // status label.
            await Ui.Until(() => status.Text.StartsWith("✅", StringComparison.Ordinal), "registration");
            // After a successful registration the token box shows and Next is disabled.
            Assert.True(Ui.Get<TextBox>(registration, "tokenBox").Visible);
            Assert.False(Ui.Button(registration, "Next").Enabled);

            Ui.Get<TextBox>(registration, "tokenBox").Text = "ANY-TOKEN-123";
            Ui.Button(registration, "Verify").PerformClick();
            // The test expects the licence server to refuse any token it is given.
            await Ui.Until(() => status.Text == "❌ Invalid token.", "the refusal");
            Assert.Equal(2, boxes.Count);
            // A refused token leaves no config file behind.
            Assert.False(File.Exists(Path.Combine(Ui.AppData, "config.json")));
        });

        [Fact]
        public void Registration_RefusesMissingOrMalformedEmailAndMissingToken() => Ui.Run(async () =>
        {
            var registration = new Gen_UserRegistration_UserControl(Ui.Tabs());
            var status = Ui.Get<Label>(registration, "statusLabel");
            Ui.Button(registration, "Next").PerformClick();
            // An empty email is caught at once, before any dialog, so none is set up for it.
            Assert.Equal("⚠️ Please enter your email.", status.Text);

            var boxes = Ui.Answer(Ui.Ok);
            Ui.Get<TextBox>(registration, "emailBox").Text = "abc";
            Ui.Button(registration, "Next").PerformClick();
            // A malformed address still goes the asynchronous way and ends in a failure status.
            await Ui.Until(() => status.Text.StartsWith("❌ Registration failed", StringComparison.Ordinal), "the refusal");
            // After a failed registration the token step stays hidden.
            Assert.False(Ui.Get<TextBox>(registration, "tokenBox").Visible);

            // With the token step hidden, the verification method is called directly to check its
            // empty-token guard.
            Ui.Call(registration, "VerifyLicenseAsync");
            Assert.Equal("⚠️ Please enter your license token.", status.Text);
        });
    }
}
