/*
 * Keeps a per-user points ledger in memory and mirrors it to a JSON file in the roaming app-data
 * folder. The static constructor loads it once. Each award, spend or transfer appends signed
 * transactions, adjusts the stored balance and rewrites the whole file. Users are created the
 * first time they are referenced, and null or blank ids fall back to CurrentUserId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SoldaVik
{
    /// <summary>
    /// Simple local wallet for loyalty points, referrals and transactions.
    /// Persists state to AppData\BriladexAI\wallet.json so it survives restarts.
    /// </summary>
    public static class WalletManager
    {
        /// <summary>
        /// One ledger entry. Points is signed: positive for Earn and TransferIn, negative for Spend
        /// and TransferOut, so adding up a user's entries gives a net balance.
        /// </summary>
        public class WalletTransaction
        {
            public Guid Id { get; set; }
            public DateTime Date { get; set; }
            public string? Activity { get; set; }
            public int Points { get; set; }
            public string? Type { get; set; } // e.g., Earn, Spend
            public string? Counterparty { get; set; } // for transfers
        }

        private class WalletUser
        {
            public string? UserId { get; set; }
            public long Balance { get; set; } = 0;
            public List<WalletTransaction> Transactions { get; set; } = new();
        }

        private class WalletData
        {
            public Dictionary<string, WalletUser> Users { get; set; } = new();
        }

        /// <summary>
        /// Whole ledger. Load replaces it outright and Save serializes it in full.
        /// </summary>
        private static WalletData _wallet;
        private static readonly string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriladexAI");
        private static readonly string walletFile = Path.Combine(appDataPath, "wallet.json");
        public static string CurrentUserId { get; set; } = "User_Local_001";

        /// <summary>
        /// The folder is created first because Load writes a fresh file into it when none exists.
        /// A first load that fails is tried again on first use.
        /// </summary>
        static WalletManager()
        {
            Directory.CreateDirectory(appDataPath);
            try { Load(); } catch { }
        }

        /// <summary>
        /// A missing file gives an empty ledger that is written to disk at once, and one that
        /// deserializes to null gives an empty ledger but writes nothing. An unreadable file, such
        /// as a locked or damaged one, leaves no ledger at all and the error is thrown, so nothing
        /// is saved over it; each later use tries to load it again and throws until it can.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(walletFile))
                {
                    _wallet = new WalletData { Users = new Dictionary<string, WalletUser>() };
                    Save();
                    return;
                }
                var json = File.ReadAllText(walletFile);
                _wallet = JsonSerializer.Deserialize<WalletData>(json) ?? new WalletData { Users = new Dictionary<string, WalletUser>() };
            }
            catch
            {
                _wallet = null;
                throw;
            }
        }

        private static void Save()
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_wallet, options);
            File.WriteAllText(walletFile, json);
        }

        /// <summary>
        /// Adds the user in memory only. The entry reaches the file with the next Save, so a plain
        /// balance read writes nothing to disk.
        /// </summary>
        private static WalletUser EnsureUser(string userId)
        {
            if (_wallet == null) Load();
            if (string.IsNullOrWhiteSpace(userId)) userId = CurrentUserId;
            if (!_wallet.Users.ContainsKey(userId))
            {
                _wallet.Users[userId] = new WalletUser { UserId = userId, Balance = 0, Transactions = new List<WalletTransaction>() };
            }
            return _wallet.Users[userId];
        }

        public static long GetBalance(string? userId = null)
        {
            var user = EnsureUser(userId ?? CurrentUserId);
            return user.Balance;
        }

        /// <summary>
        /// Sums the signed Points of entries dated at or before the given time and ignores the
        /// stored Balance. After +100 then -30, a time after both gives 70, and a time before
        /// either gives 0.
        /// </summary>
        public static long GetBalanceAt(DateTime at, string? userId = null)
        {
            var user = EnsureUser(userId ?? CurrentUserId);
            return user.Transactions.Where(t => t.Date <= at).Sum(t => t.Points);
        }

        /// <summary>
        /// A days value of zero or less returns the full history. A positive value keeps entries
        /// from now minus that many days, newest first, and the query reads the live list each time
        /// it is enumerated.
        /// </summary>
        public static IEnumerable<WalletTransaction> GetTransactions(int days = 0, string? userId = null)
        {
            var user = EnsureUser(userId ?? CurrentUserId);
            var enumerable = user.Transactions.AsEnumerable();
            if (days > 0)
            {
                var since = DateTime.Now.AddDays(-days);
                enumerable = enumerable.Where(t => t.Date >= since);
            }
            return enumerable.OrderByDescending(t => t.Date);
        }

        public static void AwardPoints(string userId, int points, string activity)
        {
            // Non-positive amounts are dropped silently and no entry is written.
            if (points <= 0) return;
            var user = EnsureUser(userId);
            var tx = new WalletTransaction { Id = Guid.NewGuid(), Date = DateTime.Now, Activity = activity, Points = points, Type = "Earn" };
            user.Transactions.Add(tx);
            user.Balance += points;
            Save();
        }

        public static bool SpendPoints(string userId, int points, string activity)
        {
            if (points <= 0) return false;
            var user = EnsureUser(userId);
            // An insufficient balance returns false before anything is recorded, so this path
            // never takes the balance below zero.
            if (user.Balance < points) return false;
            var tx = new WalletTransaction { Id = Guid.NewGuid(), Date = DateTime.Now, Activity = activity, Points = -points, Type = "Spend" };
            user.Transactions.Add(tx);
            user.Balance -= points;
            Save();
            return true;
        }

        public static bool TransferPoints(string fromUserId, string toUserId, int points, string note = "")
        {
            // Blank ids are rejected here instead of falling back to CurrentUserId as EnsureUser
            // would.
            if (points <= 0) return false;
            if (string.IsNullOrWhiteSpace(fromUserId) || string.IsNullOrWhiteSpace(toUserId)) return false;
            var from = EnsureUser(fromUserId);
            var to = EnsureUser(toUserId);
            // Both users already exist in memory at this point, so a refused transfer can still
            // leave a new, unsaved recipient entry.
            if (from.Balance < points) return false;

            var outTx = new WalletTransaction { Id = Guid.NewGuid(), Date = DateTime.Now, Activity = $"Transfer to {toUserId}: {note}", Points = -points, Type = "TransferOut", Counterparty = toUserId };
            from.Transactions.Add(outTx);
            from.Balance -= points;

            var inTx = new WalletTransaction { Id = Guid.NewGuid(), Date = DateTime.Now, Activity = $"Transfer from {fromUserId}: {note}", Points = points, Type = "TransferIn", Counterparty = fromUserId };
            to.Transactions.Add(inTx);
            to.Balance += points;
            // One Save covers both sides, so the file records the debit and the credit together.
            Save();
            return true;
        }

        /// <summary>
        /// Each side goes through AwardPoints and saves separately. A non-positive amount skips
        /// only that side.
        /// </summary>
        public static void AwardReferral(string referrerId, string refereeId, int referrerPoints = 100, int refereePoints = 50)
        {
            AwardPoints(referrerId, referrerPoints, $"Referral bonus: referred {refereeId}");
            AwardPoints(refereeId, refereePoints, $"Referral new-user bonus from {referrerId}");
        }
    }
}
