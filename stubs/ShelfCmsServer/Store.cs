// Stand-in for the ShelfCMS backend: users, sessions, coupons, receipts and push tokens, kept in memory and in state.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ShelfCmsServer
{
    public class State
    {
        public int NextUserId { get; set; } = 1;
        public List<User> Users { get; set; } = new List<User>();
        public Dictionary<string, string> Sessions { get; set; } = new Dictionary<string, string>();
        public List<Redemption> Redemptions { get; set; } = new List<Redemption>();
        public List<Receipt> Receipts { get; set; } = new List<Receipt>();
        public Dictionary<string, PushToken> PushTokens { get; set; } = new Dictionary<string, PushToken>();
        public List<PasswordRecovery> Recoveries { get; set; } = new List<PasswordRecovery>();
        public List<ExternalUser> ExternalUsers { get; set; } = new List<ExternalUser>();
    }

    public class User
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Salt { get; set; }
        public string PasswordHash { get; set; }
        public string Tag { get; set; }
        public bool Privacy3rd { get; set; }
        public DateTime Created { get; set; }
    }

    public class Redemption
    {
        public string Code { get; set; }
        public string Username { get; set; }
        public DateTime Date { get; set; }
    }

    public class Receipt
    {
        public string Sku { get; set; }
        public string Text { get; set; }
        public string Username { get; set; }
        public string DeviceId { get; set; }
        public string Store { get; set; }
        public bool IsSubscription { get; set; }
        public DateTime Date { get; set; }
    }

    public class PushToken
    {
        public string Token { get; set; }
        public string Platform { get; set; }
        public string PackageName { get; set; }
        public DateTime Date { get; set; }
    }

    public class PasswordRecovery
    {
        public string Username { get; set; }
        public string Language { get; set; }
        public DateTime Date { get; set; }
    }

    public class ExternalUser
    {
        public string System { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Data { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// Every call runs under a lock on the store; each change is written to state.json at once.
    /// </summary>
    public class Store
    {
        readonly string file;
        readonly CatalogData data;

        public State State { get; private set; }

        public Store(string file, CatalogData data)
        {
            this.file = file;
            this.data = data;
            if (File.Exists(file))
            {
                State = JsonSerializer.Deserialize<State>(File.ReadAllText(file), CatalogData.Json);
                return;
            }
            State = new State();
            foreach (var user in data.Users)
                AddUser(user.Username, user.Password, user.Tag, false);
            Save();
        }

        public void Save()
        {
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(State, CatalogData.Json));
            File.Move(file + ".tmp", file, true);
        }

        public User AddUser(string username, string password, string tag, bool privacy3rd)
        {
            var user = new User { UserId = State.NextUserId++, Username = username, Email = username, Salt = Guid.NewGuid().ToString("N"), Tag = tag ?? "", Privacy3rd = privacy3rd, Created = DateTime.UtcNow };
            user.PasswordHash = Hash(user.Salt, password);
            State.Users.Add(user);
            return user;
        }

        public User FindUser(string name)
        {
            return State.Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool PasswordMatches(User user, string password)
        {
            return password != null && Hash(user.Salt, password) == user.PasswordHash;
        }

        public void SetPassword(User user, string password)
        {
            user.Salt = Guid.NewGuid().ToString("N");
            user.PasswordHash = Hash(user.Salt, password);
        }

        /// <summary>
        /// The user whose session the token is, when it is the named user's; otherwise null.
        /// </summary>
        public User SessionUser(string username, string token)
        {
            if (string.IsNullOrEmpty(token) || !State.Sessions.TryGetValue(token, out string owner))
                return null;
            var user = FindUser(owner);
            return user != null && FindUser(username) == user ? user : null;
        }

        public string NewSession(User user)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            State.Sessions[token] = user.Username;
            return token;
        }

        public void DeleteUser(User user)
        {
            State.Users.Remove(user);
            foreach (var token in State.Sessions.Where(s => s.Value == user.Username).Select(s => s.Key).ToList())
                State.Sessions.Remove(token);
            State.Redemptions.RemoveAll(r => r.Username == user.Username);
            State.Receipts.RemoveAll(r => r.Username == user.Username);
        }

        public SubscriptionData Subscription(string sku)
        {
            return data.Subscriptions.FirstOrDefault(s => s.Sku == sku);
        }

        /// <summary>
        /// When a subscription receipt runs out, or null for a receipt that does not expire.
        /// </summary>
        public DateTime? Expiration(Receipt receipt)
        {
            var subscription = receipt.IsSubscription ? Subscription(receipt.Sku) : null;
            return subscription == null ? null : receipt.Date.AddDays(subscription.Days);
        }

        /// <summary>
        /// The SKUs held by a user (coupons redeemed, receipts stored) or by a device (receipts
        /// stored without a login), with their expiration; expired subscriptions are left out.
        /// </summary>
        public List<(string Sku, DateTime? Expiration)> Authorizations(string username, string deviceId)
        {
            var user = string.IsNullOrEmpty(username) ? null : FindUser(username);
            var rslt = new List<(string, DateTime?)>();
            if (user != null)
            {
                foreach (var redemption in State.Redemptions.Where(r => r.Username == user.Username))
                    rslt.AddRange((data.Coupons.FirstOrDefault(c => c.Code == redemption.Code)?.Skus ?? new List<string>()).Select(sku => (sku, (DateTime?)null)));
            }
            foreach (var receipt in State.Receipts.Where(r => (user != null && r.Username == user.Username) || (r.Username == null && !string.IsNullOrEmpty(deviceId) && r.DeviceId == deviceId)))
            {
                var expiration = Expiration(receipt);
                if (expiration == null || expiration > DateTime.UtcNow)
                    rslt.Add((receipt.Sku, expiration));
            }
            return rslt.GroupBy(a => a.Item1).Select(g => g.OrderByDescending(a => a.Item2 ?? DateTime.MaxValue).First()).ToList();
        }

        /// <summary>
        /// An item is open to whoever holds its SKU or an active subscription.
        /// </summary>
        public bool MayOpen(ItemData item, string username, string deviceId)
        {
            return Authorizations(username, deviceId).Any(a => a.Sku == item.Sku || Subscription(a.Sku) != null);
        }

        static string Hash(string salt, string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }
    }
}
