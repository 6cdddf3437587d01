// Stand-in for the ShelfCMS backend: the HTTP server on 127.0.0.1 answering every call ShelfCmsBackend makes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace ShelfCmsServer
{
    /// <summary>
    /// Builds the catalog and payloads into {data folder}/www, keeps its state in
    /// {data folder}/state.json and serves until disposed.
    /// </summary>
    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly CatalogData data;
        readonly Store store;
        readonly string www;
        // Payload links handed out by getCDNCodes: token -> payload file.
        readonly Dictionary<string, string> cdnTokens = new Dictionary<string, string>();

        public string BaseUrl { get; }
        public string DataFolder { get; }

        /// <summary>
        /// Set by tests only: while true, a payload is sent up to its middle and the rest waits, as
        /// over a slow link, so that a download is seen running.
        /// </summary>
        public bool HoldPayloads { get; set; }

        /// <summary>
        /// Port 0 takes a free loopback port; BaseUrl tells which. The data folder defaults to
        /// ShelfCmsServer in the temp folder.
        /// </summary>
        public static Server Start(int port, string dataFolder = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new Server(port, dataFolder ?? Path.Combine(Path.GetTempPath(), "ShelfCmsServer"));
        }

        Server(int port, string dataFolder)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            data = CatalogData.Load();
            store = new Store(Path.Combine(DataFolder, "state.json"), data);
            www = Path.Combine(DataFolder, "www");
            Builder.Build(data, www, BaseUrl);

            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Called by tests only: the CMS edits what it publishes (a new version of an item, a
        /// catalog key); the catalog served from then on carries the change.
        /// </summary>
        public void Publish(Action<CatalogData> edit)
        {
            lock (store)
            {
                edit(data);
                File.Delete(Path.Combine(www, "catalog.sqlite"));
                CatalogDb.Write(data, Path.Combine(www, "catalog.sqlite"), BaseUrl + "covers/", Path.Combine(www, "payloads"));
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        async Task Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            try
            {
                var path = ctx.Request.Url.AbsolutePath.Trim('/');
                if (ctx.Request.HttpMethod == "GET" || ctx.Request.HttpMethod == "HEAD")
                {
                    Get(ctx, path);
                }
                else if (ctx.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    lock (store)
                        Post(ctx, path, HttpUtility.ParseQueryString(body));
                }
                else
                {
                    Json(ctx, 405, Error("method not allowed"));
                }
            }
            catch (Exception e)
            {
                try
                {
                    Json(ctx, 500, Error(e.Message));
                }
                catch (Exception) { }
            }
        }

        void Get(HttpListenerContext ctx, string path)
        {
            var segments = path.Split('/');
            string file = null;
            if (path == "catalog.sqlite")
                file = Path.Combine(www, path);
            else if (segments.Length == 2 && segments[0] == "covers")
                file = Path.Combine(www, "covers", segments[1]);
            else if (segments.Length == 3 && segments[0] == "cdn")
            {
                lock (store)
                {
                    if (cdnTokens.TryGetValue(segments[1], out string name) && name == segments[2])
                        file = Path.Combine(www, "payloads", name);
                }
            }
            if (file == null || !File.Exists(file))
            {
                Json(ctx, 404, Error("not found"));
                return;
            }
            var type = Path.GetExtension(file) switch
            {
                ".png" => "image/png",
                ".zip" => "application/zip",
                ".pdf" => "application/pdf",
                _ => "application/octet-stream"
            };
            var bytes = File.ReadAllBytes(file);
            if (segments[0] == "cdn" && HoldPayloads)
            {
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length / 2);
                ctx.Response.OutputStream.Flush();
                while (HoldPayloads)
                    System.Threading.Thread.Sleep(50);
                ctx.Response.OutputStream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                ctx.Response.Close();
                return;
            }
            Send(ctx, 200, type, bytes);
        }

        void Post(HttpListenerContext ctx, string path, NameValueCollection form)
        {
            var segments = path.Split('/');
            if (form["app_code"] != null && form["app_code"] != data.App)
            {
                Json(ctx, 404, Error("unknown app"));
                return;
            }
            if (segments.Length == 4 && segments[0] == "catalog")
            {
                Catalog(ctx, segments[1], segments[2], segments[3]);
                return;
            }
            if (segments.Length == 4 && segments[0] == "lanrovan" && segments[2] == "issue" && (segments[1] == "getCDNCodes" || segments[1] == "getProofCDNCodes"))
            {
                PayloadUrl(ctx, form, Uri.UnescapeDataString(segments[3]), segments[1] == "getProofCDNCodes");
                return;
            }
            switch (path)
            {
                case "user/register": Register(ctx, form); break;
                case "user/login": Login(ctx, form); break;
                case "user/delete": DeleteUser(ctx, form); break;
                case "user/authorizations": Authorizations(ctx, form, false); break;
                case "v2/user/authorizations": Authorizations(ctx, form, true); break;
                case "user/external/hookexists": ExternalUser(ctx, form); break;
                case "lanrovan/user/recoverPassword": RecoverPassword(ctx, form); break;
                case "lanrovan/user/edit/password": EditPassword(ctx, form); break;
                case "coupon/redeem": RedeemCoupon(ctx, form); break;
                case "v2/user/receipt": StoreReceipt(ctx, form); break;
                case "v2/subscription/android/get": SubscriptionExpiration(ctx, form); break;
                case "pushnotification/token/register": RegisterPushToken(ctx, form); break;
                default: Json(ctx, 404, Error("no such call")); break;
            }
        }

        // catalog/{app}/{platform}/{environment}: the catalog's URL on the host the request came to.
        void Catalog(HttpListenerContext ctx, string app, string platform, string environment)
        {
            if (app != data.App || (platform != "and" && platform != "ios") || (environment != "production" && environment != "test"))
            {
                Json(ctx, 404, Error("no catalog for " + app + "/" + platform + "/" + environment));
                return;
            }
            Json(ctx, 200, new Dictionary<string, string> { { "status", "OK" }, { "result", "http://" + ctx.Request.Url.Authority + "/catalog.sqlite" } });
        }

        void Register(HttpListenerContext ctx, NameValueCollection form)
        {
            var username = form["username"]?.Trim();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(form["password"]) || form["privacy"] != "true")
            {
                Json(ctx, 400, Error("username, password and privacy consent are required"));
                return;
            }
            if (store.FindUser(username) != null || store.FindUser(form["user_email"]) != null)
            {
                Json(ctx, 403, Error("user already registered"));
                return;
            }
            var user = store.AddUser(username, form["password"], "", form["privacy3rd"] == "true");
            user.Email = string.IsNullOrEmpty(form["user_email"]) ? username : form["user_email"];
            store.Save();
            Json(ctx, 200, Ok(new { username = user.Username, userid = user.UserId }));
        }

        void Login(HttpListenerContext ctx, NameValueCollection form)
        {
            var user = store.FindUser(form["username"]);
            if (user == null)
            {
                Json(ctx, 404, Error("unknown user"));
                return;
            }
            if (!store.PasswordMatches(user, form["password"]))
            {
                Json(ctx, 403, Error("wrong password"));
                return;
            }
            var token = store.NewSession(user);
            store.Save();
            Json(ctx, 200, Ok(new { username = user.Username, userid = user.UserId, session_token = token, tag = user.Tag }));
        }

        void DeleteUser(HttpListenerContext ctx, NameValueCollection form)
        {
            var user = store.SessionUser(form["username"], form["session_token"]);
            if (user == null)
            {
                Json(ctx, 403, Error("not logged in"));
                return;
            }
            store.DeleteUser(user);
            store.Save();
            Json(ctx, 200, Ok(null));
        }

        // user/authorizations: the SKUs; v2/user/authorizations: products with their expiration.
        void Authorizations(HttpListenerContext ctx, NameValueCollection form, bool v2)
        {
            var user = store.SessionUser(form["username"], form["session_token"]);
            if (user == null)
            {
                Json(ctx, 403, Error("not logged in"));
                return;
            }
            var authorizations = store.Authorizations(user.Username, null);
            if (v2)
                Json(ctx, 200, Ok(new { products = authorizations.Select(a => new { sku = a.Sku, expiration = a.Expiration?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), fingerprint = (string)null }) }));
            else
                Json(ctx, 200, Ok(authorizations.Select(a => a.Sku)));
        }

        void ExternalUser(HttpListenerContext ctx, NameValueCollection form)
        {
            if (string.IsNullOrEmpty(form["externalsystem"]) || (string.IsNullOrEmpty(form["username"]) && string.IsNullOrEmpty(form["email"])))
            {
                Json(ctx, 400, Error("externalsystem and username or email are required"));
                return;
            }
            store.State.ExternalUsers.RemoveAll(u => u.System == form["externalsystem"] && u.Username == form["username"] && u.Email == form["email"]);
            store.State.ExternalUsers.Add(new ExternalUser { System = form["externalsystem"], Username = form["username"], Email = form["email"], Data = form["externalsystem_data"], Date = DateTime.UtcNow });
            store.Save();
            Json(ctx, 200, Ok(null));
        }

        void RecoverPassword(HttpListenerContext ctx, NameValueCollection form)
        {
            var user = store.FindUser(form["username"]);
            if (user == null)
            {
                Json(ctx, 403, Error("unknown user"));
                return;
            }
            store.State.Recoveries.Add(new PasswordRecovery { Username = user.Username, Language = form["language"], Date = DateTime.UtcNow });
            store.Save();
            Json(ctx, 200, Ok(new { email = user.Email }));
        }

        void EditPassword(HttpListenerContext ctx, NameValueCollection form)
        {
            var user = store.FindUser(form["username"]);
            if (user == null || !store.PasswordMatches(user, form["old_password"]))
            {
                Json(ctx, 403, Error("wrong username or password"));
                return;
            }
            if (string.IsNullOrEmpty(form["new_password"]))
            {
                Json(ctx, 400, Error("new password is empty"));
                return;
            }
            store.SetPassword(user, form["new_password"]);
            store.Save();
            Json(ctx, 200, Ok(null));
        }

        // coupon/redeem: a code from the data file grants its SKUs, once per user.
        void RedeemCoupon(HttpListenerContext ctx, NameValueCollection form)
        {
            var user = store.SessionUser(form["username"], form["session_token"]);
            if (user == null)
            {
                Json(ctx, 403, Error("not logged in"));
                return;
            }
            var coupon = data.Coupons.FirstOrDefault(c => string.Equals(c.Code, form["coupon_code"]?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (coupon == null)
            {
                Json(ctx, 403, Error("unknown coupon"));
                return;
            }
            if (store.State.Redemptions.Any(r => r.Code == coupon.Code && r.Username == user.Username))
            {
                Json(ctx, 403, Error("coupon already redeemed"));
                return;
            }
            store.State.Redemptions.Add(new Redemption { Code = coupon.Code, Username = user.Username, Date = DateTime.UtcNow });
            store.Save();
            Json(ctx, 200, Ok(coupon.Skus));
        }

        // v2/user/receipt: keeps the receipt for the user (or, without a login, the device) and so
        // grants its SKU; a receipt already kept for another user is refused with that user's name.
        void StoreReceipt(HttpListenerContext ctx, NameValueCollection form)
        {
            var sku = form["sku"];
            if (data.Items.All(i => i.Sku != sku) && store.Subscription(sku) == null)
            {
                Json(ctx, 404, Error("unknown sku"));
                return;
            }
            User user = null;
            if (!string.IsNullOrEmpty(form["username"]))
            {
                user = store.SessionUser(form["username"], form["session_token"]);
                if (user == null)
                {
                    Json(ctx, 401, Error("not logged in"));
                    return;
                }
            }
            var text = ReceiptText(form["body"]);
            if (string.IsNullOrEmpty(text))
            {
                Json(ctx, 400, Error("empty receipt"));
                return;
            }
            var receipt = store.State.Receipts.FirstOrDefault(r => r.Text == text);
            if (receipt != null && receipt.Username != null && receipt.Username != user?.Username)
            {
                Json(ctx, 403, Error(receipt.Username));
                return;
            }
            if (receipt == null)
            {
                receipt = new Receipt { Text = text, Date = DateTime.UtcNow };
                store.State.Receipts.Add(receipt);
            }
            receipt.Sku = sku;
            receipt.Username = user?.Username;
            receipt.DeviceId = form["device_id"];
            receipt.Store = form["store"];
            receipt.IsSubscription = form["isSubscription"] == "true";
            store.Save();
            Json(ctx, 200, Ok(new { sku, expiration = store.Expiration(receipt)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }));
        }

        // Store receipts come as [{"receipt": base64, "type": "1"}]; other bodies are the receipt itself.
        static string ReceiptText(string body)
        {
            try
            {
                var receipt = JsonNode.Parse(body)?[0]?["receipt"];
                if (receipt != null)
                    return Encoding.UTF8.GetString(Convert.FromBase64String((string)receipt));
            }
            catch (Exception) { }
            return body;
        }

        // v2/subscription/android/get: when the subscription runs out, from the stored receipt,
        // or from the purchase the receipt describes when it is not stored yet.
        void SubscriptionExpiration(HttpListenerContext ctx, NameValueCollection form)
        {
            var text = form["subscriptionReceipt"];
            var receipt = store.State.Receipts.FirstOrDefault(r => r.Text == text && r.IsSubscription);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string sku = receipt?.Sku;
            DateTime start = receipt?.Date ?? DateTime.UtcNow;
            if (receipt == null)
            {
                try
                {
                    var purchase = JsonNode.Parse(text);
                    sku = (string)purchase["ProductId"];
                    if (purchase["TransactionDateUtc"] != null)
                        start = DateTime.Parse((string)purchase["TransactionDateUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    else if (purchase["PurchaseTime"] != null)
                        start = epoch.AddMilliseconds((long)purchase["PurchaseTime"]);
                }
                catch (Exception)
                {
                    Json(ctx, 400, Error("unreadable receipt"));
                    return;
                }
            }
            var subscription = store.Subscription(sku);
            if (subscription == null)
            {
                Json(ctx, 404, Error("not a subscription"));
                return;
            }
            Json(ctx, 200, Ok(new { sku, expirytimemillis = (long)(start.AddDays(subscription.Days) - epoch).TotalMilliseconds }));
        }

        // lanrovan/get[Proof]CDNCodes/issue/{id}: a payload link, as plain text, for whoever may open the item.
        void PayloadUrl(HttpListenerContext ctx, NameValueCollection form, string id, bool proof)
        {
            var item = data.Item(id);
            if (item == null || (proof && !item.Proof))
            {
                Text(ctx, 404, "No such item");
                return;
            }
            if (item.NeedsAuthorization && !store.MayOpen(item, form["user_id"], form["device_id"]))
            {
                Text(ctx, 403, "This item is locked");
                return;
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            cdnTokens[token] = item.PayloadFile(proof);
            Text(ctx, 200, "http://" + ctx.Request.Url.Authority + "/cdn/" + token + "/" + item.PayloadFile(proof));
        }

        void RegisterPushToken(HttpListenerContext ctx, NameValueCollection form)
        {
            if (string.IsNullOrEmpty(form["devuuid"]) || string.IsNullOrEmpty(form["pushreg"]))
            {
                Json(ctx, 400, Error("devuuid and pushreg are required"));
                return;
            }
            store.State.PushTokens[form["devuuid"]] = new PushToken { Token = form["pushreg"], Platform = form["devptf"], PackageName = form["package_name"], Date = DateTime.UtcNow };
            store.Save();
            Json(ctx, 200, Ok(null));
        }

        static object Ok(object result)
        {
            return new { status = "OK", result };
        }

        static object Error(string message)
        {
            return new { status = "error", message };
        }

        static void Json(HttpListenerContext ctx, int status, object body)
        {
            Send(ctx, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
        }

        static void Text(HttpListenerContext ctx, int status, string text)
        {
            Send(ctx, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        static void Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            if (ctx.Request.HttpMethod != "HEAD")
                ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
        }
    }
}
