/*
 * Shows a points wallet for the current user: a header with the balance and action buttons, a
 * ledger grid with a running balance, and a side panel with totals and a two-bar chart. All data
 * comes from the static WalletManager, and the control keeps no transactions of its own. Each
 * action opens a small modal dialog that calls a WalletManager method, closes only on success and
 * then calls LoadAndRenderWallet, which reloads the wallet and refreshes every view. The chart
 * reads transactions again on each paint, so it shows whatever WalletManager holds at repaint
 * time.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SoldaVik
{
    public class Gen_AIPointsWallet_UserControl : UserControl
    {
        // UI
        private Label lblTitle;
        private Label lblUserId;
        private Label lblBalance;
        private Button btnAddPoints;
        private Button btnTransfer;
        private Button btnRedeem;
        private Button btnRefresh;
        private DataGridView dgvLedger;
        private Panel analyticsPanel;
        private Label lblEarnedTotal, lblSpentTotal, lblAvailable;

        private TabPage tabPage;
        private TabControl tabControl;

        /// <summary>
        /// This is read on every access, so a change of WalletManager.CurrentUserId shows at the
        /// next render or action without rebuilding the control.
        /// </summary>
        private string currentUserId => WalletManager.CurrentUserId;

        /// <summary>
        /// Builds the UI only, and the caller must place the control in a container itself.
        /// </summary>
        public Gen_AIPointsWallet_UserControl() => InitializeComponent();

        // Constructor used in Form1.cs
        public Gen_AIPointsWallet_UserControl(TabControl tabControl)
        {
            // InitializeComponent already loads the wallet, so any load error message appears
            // before the tab exists.
            InitializeComponent();
            this.tabControl = tabControl;

            tabPage = new TabPage("💳 Points Wallet")
            {
                BackColor = Color.FromArgb(20, 20, 30)
            };

            this.Dock = DockStyle.Fill;
            // The control fills a new tab page, which is added to the given TabControl and
            // selected at once, so constructing the control is enough to show the wallet.
            tabPage.Controls.Add(this);
            tabControl.Controls.Add(tabPage);
            tabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// Docked controls added later claim their edge first, so the order of the Controls.Add
        /// calls matters. The header is added last and takes the full top width, analyticsPanel
        /// then takes the right side, and the container is added first so its Fill gets only the
        /// space left over. Inside the header, lblBalance takes the right side, actions takes the
        /// bottom, then lblTitle sits above lblUserId. The method ends with LoadAndRenderWallet, so
        /// the control holds data from construction on.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(18, 18, 28);
            Padding = new Padding(12);

            // header panel
            var header = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.Transparent };

            lblTitle = new Label
            {
                Text = "Briladex • Points Wallet",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 230, 220),
                Dock = DockStyle.Top,
                Height = 30
            };

            lblUserId = new Label
            {
                Text = $"User: {currentUserId}",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.LightGray,
                Dock = DockStyle.Top,
                Height = 20
            };

            lblBalance = new Label
            {
                Text = "Balance: 0",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = Color.FromArgb(102, 252, 241), // teal highlight
                Dock = DockStyle.Right,
                Width = 260,
                TextAlign = ContentAlignment.MiddleRight
            };

            // action buttons
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.LeftToRight };
            btnAddPoints = new Button { Text = "➕ Add Points", Width = 120, Height = 34 };
            btnTransfer = new Button { Text = "↔ Transfer", Width = 100, Height = 34 };
            btnRedeem = new Button { Text = "🎟 Redeem / Spend", Width = 140, Height = 34 };
            btnRefresh = new Button { Text = "🔄 Refresh", Width = 90, Height = 34 };
            btnAddPoints.FlatStyle = btnTransfer.FlatStyle = btnRedeem.FlatStyle = btnRefresh.FlatStyle = FlatStyle.Flat;
            btnAddPoints.FlatAppearance.BorderSize = btnTransfer.FlatAppearance.BorderSize = btnRedeem.FlatAppearance.BorderSize = btnRefresh.FlatAppearance.BorderSize = 0;

            actions.Controls.AddRange(new Control[] { btnAddPoints, btnTransfer, btnRedeem, btnRefresh });
            actions.Padding = new Padding(6, 4, 0, 0);

            header.Controls.Add(lblUserId);
            header.Controls.Add(lblTitle);
            header.Controls.Add(actions);
            header.Controls.Add(lblBalance);

            // Ledger grid
            dgvLedger = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.FromArgb(22, 22, 30),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvLedger.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", Name = "Date", FillWeight = 18 });
            dgvLedger.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Activity", Name = "Activity", FillWeight = 40 });
            dgvLedger.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", Name = "Type", FillWeight = 12 });
            dgvLedger.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Points", Name = "Points", FillWeight = 10 });
            dgvLedger.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Balance", Name = "Balance", FillWeight = 12 });

            // Right panel for analytics (small chart + totals)
            analyticsPanel = new Panel { Dock = DockStyle.Right, Width = 320, Padding = new Padding(10) };
            lblEarnedTotal = new Label { Text = "Earned (30d): 0", ForeColor = Color.LightGreen, Dock = DockStyle.Top, Height = 20 };
            lblSpentTotal = new Label { Text = "Spent (30d): 0", ForeColor = Color.Orange, Dock = DockStyle.Top, Height = 20 };
            lblAvailable = new Label { Text = "Balance: 0", ForeColor = Color.LightBlue, Dock = DockStyle.Top, Height = 20 };

            // Mini bar chart panel
            var chartPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 14) };
            chartPanel.Paint += MiniBar_Paint; // simple GDI bar chart

            analyticsPanel.Controls.Add(chartPanel);
            analyticsPanel.Controls.Add(lblAvailable);
            analyticsPanel.Controls.Add(lblSpentTotal);
            analyticsPanel.Controls.Add(lblEarnedTotal);

            // container layout
            var container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            container.Controls.Add(dgvLedger);

            Controls.Add(container);
            Controls.Add(analyticsPanel);
            Controls.Add(header);

            // wire events
            btnAddPoints.Click += BtnAddPoints_Click;
            btnTransfer.Click += BtnTransfer_Click;
            btnRedeem.Click += BtnRedeem_Click;
            btnRefresh.Click += BtnRefresh_Click;

            // initial load
            LoadAndRenderWallet();
        }

        // ---------------- Mini chart drawing ----------------
        private void MiniBar_Paint(object sender, PaintEventArgs e)
        {
            // The empty catch keeps a failed wallet read, or an overflow in Sum, from escaping the
            // Paint event, and the panel is left as drawn up to that point.
            try
            {
                var g = e.Graphics;
                g.Clear(((Control)sender).BackColor);
                int width = ((Control)sender).Width - 20;
                int height = ((Control)sender).Height - 20;
                // Sets a 10-pixel margin on each side, and Math.Max keeps the area size from going
                // negative on a panel smaller than 20 pixels.
                Rectangle area = new Rectangle(10, 10, Math.Max(0, width), Math.Max(0, height));

                // Uses the same GetTransactions(30) set that fills the Earned and Spent labels,
                // without calling Load, so it shows whatever WalletManager last loaded.
                var txs = WalletManager.GetTransactions(30).ToList();
                var earned = txs.Where(t => t.Points > 0).Sum(t => t.Points);
                var spent = txs.Where(t => t.Points < 0).Sum(t => -t.Points);

                // The larger total sets the full bar width, and the floor of 1 avoids dividing by
                // zero when both totals are 0.
                int max = Math.Max(1, Math.Max(earned, spent));

                // For example, earned 300, spent 150 and an area width of 280 give max 300, an
                // earnedWidth of 280 and a spentWidth of 140; the cast truncates toward zero.
                int earnedWidth = (int)(area.Width * ((double)earned / max));
                int spentWidth = (int)(area.Width * ((double)spent / max));

                // upper bar
                Rectangle earnedBar = new Rectangle(area.X, area.Y + 10, earnedWidth, (area.Height / 2) - 15);
                // The earned bar sits in the upper half and the spent bar below the midpoint, each
                // (area.Height / 2) - 15 pixels tall.
                using (var b = new SolidBrush(Color.FromArgb(60, 200, 150))) g.FillRectangle(b, earnedBar);

                Rectangle spentBar = new Rectangle(area.X, area.Y + (area.Height / 2) + 5, spentWidth, (area.Height / 2) - 15);
                using (var b2 = new SolidBrush(Color.FromArgb(220, 150, 80))) g.FillRectangle(b2, spentBar);

                // frame
                using (var p = new Pen(Color.FromArgb(40, 40, 50)))
                    g.DrawRectangle(p, area);
            }
            catch { }
        }

        // ---------------- Action handlers ----------------
        private void BtnRefresh_Click(object sender, EventArgs e) => LoadAndRenderWallet();

        private void BtnRedeem_Click(object sender, EventArgs e)
        {
            using var form = new Form { Text = "Redeem / Spend Points", Size = new System.Drawing.Size(420, 220), StartPosition = FormStartPosition.CenterParent };
            var lbl = new Label { Text = "Redeem for (description):", Top = 14, Left = 12, Width = 360 };
            var descBox = new TextBox { Top = 36, Left = 12, Width = 380 };
            var lbl2 = new Label { Text = "Points to spend:", Top = 70, Left = 12 };
            var amtBox = new NumericUpDown { Top = 90, Left = 12, Width = 120, Minimum = 1, Maximum = 1000000 };
            var btn = new Button { Text = "Confirm Spend", Top = 130, Left = 260, Width = 120, BackColor = Color.FromArgb(220, 80, 60), ForeColor = Color.White };

            // The dialog closes only after a successful spend, so a missing description or a
            // failed spend leaves it open with the entered values for another try.
            btn.Click += (s, ev) =>
            {
                var desc = descBox.Text.Trim();
                // Minimum and Maximum keep pts between 1 and 1,000,000, which is within int range
                // for the cast.
                var pts = (int)amtBox.Value;
                if (string.IsNullOrEmpty(desc))
                {
                    MessageBox.Show("Please enter a description.");
                    return;
                }

                bool ok;
                // A wallet file that cannot be read throws rather than be saved over.
                try { ok = WalletManager.SpendPoints(currentUserId, pts, "Redeem: " + desc); }
                catch (Exception ex) { MessageBox.Show("Wallet load error: " + ex.Message); return; }
                // Any false return is reported as insufficient points, and no other cause is told
                // apart here.
                if (ok)
                {
                    MessageBox.Show("✅ Redeem successful.");
                    form.Close();
                    // Reloads and redraws after the change, so the header, the grid and the chart
                    // all show the new balance.
                    LoadAndRenderWallet();
                }
                else
                {
                    MessageBox.Show("Insufficient points.");
                }
            };

            form.Controls.AddRange(new Control[] { lbl, descBox, lbl2, amtBox, btn });
            form.ShowDialog();
        }

        private void BtnTransfer_Click(object sender, EventArgs e)
        {
            using var form = new Form { Text = "Transfer Points (P2P)", Size = new System.Drawing.Size(420, 240), StartPosition = FormStartPosition.CenterParent };
            var lbl = new Label { Text = "Recipient User ID:", Top = 12, Left = 12 };
            var toBox = new TextBox { Top = 34, Left = 12, Width = 380, PlaceholderText = "User_abc123" };
            var lbl2 = new Label { Text = "Amount to transfer:", Top = 70, Left = 12 };
            var amtBox = new NumericUpDown { Top = 92, Left = 12, Width = 120, Minimum = 1, Maximum = 1000000 };
            var lbl3 = new Label { Text = "Note (optional):", Top = 126, Left = 12 };
            var noteBox = new TextBox { Top = 148, Left = 12, Width = 380 };
            var btn = new Button { Text = "Send", Top = 180, Left = 260, Width = 120, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White };

            btn.Click += (s, ev) =>
            {
                var to = toBox.Text.Trim();
                var amt = (int)amtBox.Value;
                // An empty note still produces the activity text "P2P: ".
                var note = noteBox.Text.Trim();

                if (string.IsNullOrEmpty(to)) { MessageBox.Show("Enter recipient ID."); return; }

                bool ok;
                // currentUserId is the sender, and the recipient ID is passed as typed, trimmed,
                // with no other check here.
                try { ok = WalletManager.TransferPoints(currentUserId, to, amt, "P2P: " + note); }
                catch (Exception ex) { MessageBox.Show("Wallet load error: " + ex.Message); return; }
                if (ok)
                {
                    MessageBox.Show("✅ Transfer completed.");
                    form.Close();
                    LoadAndRenderWallet();
                }
                else
                {
                    // As in the redeem dialog, every false result gets the insufficient-funds
                    // message.
                    MessageBox.Show("Transfer failed: insufficient funds.");
                }
            };

            form.Controls.AddRange(new Control[] { lbl, toBox, lbl2, amtBox, lbl3, noteBox, btn });
            form.ShowDialog();
        }

        private void BtnAddPoints_Click(object sender, EventArgs e)
        {
            using var form = new Form { Text = "Add Points (Manual / Admin)", Size = new System.Drawing.Size(380, 200), StartPosition = FormStartPosition.CenterParent };
            var lbl = new Label { Text = "Reason:", Top = 12, Left = 12 };
            var reasonBox = new TextBox { Top = 34, Left = 12, Width = 340 };
            var lbl2 = new Label { Text = "Points to add:", Top = 70, Left = 12 };
            // The amount starts at 100, so an award needs only a reason unless the amount is
            // changed.
            var amtBox = new NumericUpDown { Top = 92, Left = 12, Width = 120, Minimum = 1, Maximum = 1000000, Value = 100 };
            var btn = new Button { Text = "Add Points", Top = 130, Left = 220, Width = 120, BackColor = Color.FromArgb(30, 180, 120), ForeColor = Color.White };

            btn.Click += (s, ev) =>
            {
                var reason = reasonBox.Text.Trim();
                var amt = (int)amtBox.Value;
                if (string.IsNullOrEmpty(reason)) { MessageBox.Show("Enter reason for awarding points."); return; }
                // AwardPoints returns no success flag, so reaching the next line counts as
                // success.
                try { WalletManager.AwardPoints(currentUserId, amt, reason); }
                catch (Exception ex) { MessageBox.Show("Wallet load error: " + ex.Message); return; }
                MessageBox.Show("✅ Points added.");
                form.Close();
                LoadAndRenderWallet();
            };

            form.Controls.AddRange(new Control[] { lbl, reasonBox, lbl2, amtBox, btn });
            form.ShowDialog();
        }

        // ---------------- Render ----------------
        private void LoadAndRenderWallet()
        {
            try
            {
                // Load runs before every read below, so the header, the ledger and the totals all
                // come from one fresh load.
                WalletManager.Load();

                lblUserId.Text = $"User: {currentUserId}";
                lblBalance.Text = $"Balance: {WalletManager.GetBalance(currentUserId):N0}";

                // The rows are rebuilt from scratch on each call, so repeated refreshes never
                // duplicate entries.
                dgvLedger.Rows.Clear();

                var txs = WalletManager.GetTransactions();

                var txsDesc = txs.OrderByDescending(t => t.Date).ToList();

                // The ascending copy is sorted from the descending list, and both sorts are
                // stable, so transactions with equal dates keep their original relative order in
                // both lists.
                var txsAsc = txsDesc.OrderBy(t => t.Date).ToList();
                var balByTx = new System.Collections.Generic.Dictionary<Guid, long>();
                // The running balance starts at 0 and sums the listed transactions oldest first:
                // +100, -30 and +50 give 100, 70 and 120, shown in the grid as 120, 70 and 100.
                long running = 0;
                foreach (var t in txsAsc)
                {
                    running += t.Points;
                    // Balances are keyed by Id, so two transactions that share an Id both show the
                    // later running value.
                    balByTx[t.Id] = running;
                }

                foreach (var t in txsDesc)
                {
                    long bal = balByTx.ContainsKey(t.Id) ? balByTx[t.Id] : WalletManager.GetBalanceAt(t.Date);
                    // Points and balance are added as strings, so the grid shows and compares them
                    // as text.
                    dgvLedger.Rows.Add(
                        t.Date.ToString("yyyy-MM-dd HH:mm"),
                        t.Activity,
                        t.Type,
                        t.Points.ToString(),
                        bal.ToString()
                    );
                }

                var txs30 = WalletManager.GetTransactions(30).ToList();
                var earned = txs30.Where(t => t.Points > 0).Sum(t => t.Points);
                // Spent is summed as a positive number by negating negative points, so -30 and -20
                // give 50.
                var spent = txs30.Where(t => t.Points < 0).Sum(t => -t.Points);
                lblEarnedTotal.Text = $"Earned (30d): {earned:N0}";
                lblSpentTotal.Text = $"Spent (30d): {spent:N0}";
                // lblAvailable starts as "Balance: 0" and shows the "Available" caption from the
                // first render on.
                lblAvailable.Text = $"Available: {WalletManager.GetBalance(currentUserId):N0}";

                // Invalidating with children included repaints the chart panel, so MiniBar_Paint
                // redraws the bars from the new data.
                analyticsPanel.Invalidate(true);
            }
            catch (Exception ex)
            {
                // A failure after the rows are cleared leaves the grid empty or partly filled,
                // while labels not yet reached keep their previous text.
                MessageBox.Show("Wallet load error: " + ex.Message);
            }
        }
    }
}
