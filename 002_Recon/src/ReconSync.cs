/*
 * Handles syncing with a website: data shapes for upload records, the saved sync state and server
 * replies, plus the code that sends and stores them. SyncTransport accepts only one HTTPS origin,
 * or loopback HTTP in test mode, and posts JSON with an optional bearer token, capping the size of
 * the response. SyncProtection encrypts the token with Windows DPAPI for the current user and
 * saves state through a temporary file, keeping a backup of the previous file. SyncChecks runs a
 * local self-test that makes no network calls, and it imports a pairing reply read from stdin into
 * a new state file with uploads left off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Recon
{
    public sealed class UploadEvent { public string kind; public string killer; public string victim; }

    public sealed class UploadRecord
    {
        public string id;
        public string kind;
        public string block_id;
        public string observed_utc;
        public string reader_version;
        public Dictionary<string,int> stats;
        public UploadEvent @event;
    }

    /// <summary>
    /// A new state has Enabled and IncludeFeed false, which the self-test checks after a save and
    /// reload.
    /// </summary>
    public sealed class WebsiteSyncState
    {
        public int Schema = 1;
        public bool Enabled;
        public string Origin = "https://companion.example";
        public string DeviceId = "";
        public string PlayerName = "";
        public string ProfileUrl = "";
        // Windows current-user DPAPI protected token; never plaintext.
        public string ProtectedToken = "";
        public bool IncludeFeed = false;
        public string SinceUtc = "";
        public string LastSuccessUtc = "";
        public List<string> Acknowledged = new List<string>();
        public List<string> Pending = new List<string>();
    }

    /// <summary>
    /// Used both for website replies in Post and for the pairing line read by ImportPairing; fields
    /// missing from the JSON keep their default values.
    /// </summary>
    public sealed class SyncReply
    {
        public bool ok;
        public int protocol;
        public string token;
        public string device_id;
        public string player_name;
        public string profile_url;
        public string expires_utc;
        public int expires_in;
        public bool published;
        public List<string> acknowledged;
        public string received_utc;
        public string detail;
    }

    /// <summary>
    /// Carries the HTTP status code so callers can tell a rejected request apart from an I/O or
    /// parse error.
    /// </summary>
    public sealed class SyncFailure : Exception
    {
        public readonly int Status;
        public SyncFailure(int status, string message): base(message) { Status = status; }
    }

    public sealed class SyncTransport : IDisposable
    {
        private readonly HttpClient client;
        public SyncTransport()
        {
            // The OR adds TLS 1.2 to the process-wide protocol setting and keeps any protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are turned off so a request carrying the bearer token is never sent on to
            // another location; cookies and default Windows credentials are off too.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false });
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EVTENOR-Companion/0.3.0");
            client.Timeout = TimeSpan.FromSeconds(15);
        }

        public static string Origin(string origin, bool test=false)
        {
            Uri u;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out u) || u.UserInfo.Length>0 || u.Query.Length>0 || u.Fragment.Length>0 || u.AbsolutePath != "/" ||
                ((u.Scheme != "https" || u.Host != "companion.example" || u.Port != 443) && (!test || u.Scheme != "http" || !u.IsLoopback)))
                throw new InvalidOperationException("Use the official RECON HTTPS origin. Test HTTP is allowed only on loopback.");
            return u.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The path is appended straight to the checked origin, so it must begin with "/". A
        /// failing status throws SyncFailure, and a success whose body does not parse throws
        /// IOException.
        /// </summary>
        public async Task<SyncReply> Post(string origin, string path, string json, string token, bool test=false)
        {
            using(HttpRequestMessage r = new HttpRequestMessage(HttpMethod.Post, Origin(origin, test) + path))
            {
                r.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (!String.IsNullOrEmpty(token)) r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using(HttpResponseMessage res = await client.SendAsync(r, HttpCompletionOption.ResponseContentRead))
                {
                    // ContentLength can be null, in which case this comparison is false; the
                    // length check after reading still enforces the 131072 limit.
                    if (res.Content.Headers.ContentLength > 128*1024) throw new IOException("Website response exceeded its size limit.");
                    string body = await res.Content.ReadAsStringAsync();
                    if (body.Length > 128*1024) throw new IOException("Website response exceeded its size limit.");
                    SyncReply reply = null;
                    // Parse errors are swallowed so an error status is still reported, with the
                    // server's detail only when the body parsed.
                    try{ reply = Store.Json().Deserialize<SyncReply>(body); }catch{ }
                    if (!res.IsSuccessStatusCode)
                        throw new SyncFailure((int)res.StatusCode, (reply != null && !String.IsNullOrEmpty(reply.detail)) ? reply.detail.Substring(0,Math.Min(200,reply.detail.Length)) : ("Website request failed (HTTP " + (int)res.StatusCode + "). No records were discarded."));
                    if (reply == null) throw new IOException("Website returned an invalid response. No records were acknowledged.");
                    return reply;
                }
            }
        }

        /// <summary>
        /// Pending requests are cancelled before the client is disposed.
        /// </summary>
        public void Dispose() { client.CancelPendingRequests(); client.Dispose(); }
    }

    public static class SyncProtection
    {
        /// <summary>
        /// Passed to DPAPI as extra entropy, so Unprotect must use the same bytes to decrypt.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("EVTENOR-companion-v1");

        /// <summary>
        /// The result can only be decrypted by the same Windows user, through Unprotect with the
        /// same salt.
        /// </summary>
        public static string Protect(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Salt, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string value)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Salt, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The file is first written to a .tmp file, so a failed write leaves the current file
        /// intact. When a file already exists, File.Replace swaps the new one in and keeps the old
        /// one as .bak. The text is UTF-8 without a byte-order mark.
        /// </summary>
        public static void Write(string path, WebsiteSyncState state)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Store.Json().Serialize(state), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
        }
    }

    public static class SyncChecks
    {
        public static int Run(string report)
        {
            List<string> log = new List<string>();
            Action<bool,string> ok = delegate(bool b, string s) { if(!b) throw new Exception(s); log.Add("PASS: " + s); };
            // A unique temporary path keeps runs apart, and the finally block deletes both the
            // file and its .bak.
            string path = Path.Combine(Path.GetTempPath(), "recon-sync-test-" + Util.Id() + ".json");
            try
            {
                ok(SyncTransport.Origin("https://companion.example/") == "https://companion.example", "canonical HTTPS destination accepted");
                // Each value must throw: plain HTTP, a different host, user info, a query, and
                // loopback HTTP without the test flag.
                string[] bad = { "http://companion.example", "https://companion.example.attacker.invalid", "https://user@companion.example", "https://companion.example/?token=x", "http://127.0.0.1:5300" };
                foreach(string value in bad)
                {
                    bool rejected=false;
                    try{ SyncTransport.Origin(value); }catch{ rejected=true; }
                    ok(rejected, "unsafe destination rejected: " + value);
                }
                ok(SyncTransport.Origin("http://127.0.0.1:5300", true) == "http://127.0.0.1:5300", "explicit test mode permits only loopback HTTP");

                string token = "test-token-" + Util.Id();
                string protected_token = SyncProtection.Protect(token);
                ok(protected_token != token && !protected_token.Contains(token), "token is not stored in plaintext");
                ok(SyncProtection.Unprotect(protected_token) == token, "Windows current-user token protection round trips");
                WebsiteSyncState state = new WebsiteSyncState { ProtectedToken = protected_token };
                SyncProtection.Write(path, state);
                state.Pending.Add("{}");
                // The second Write finds the file already there, so it takes the File.Replace
                // branch that creates the .bak checked below.
                SyncProtection.Write(path, state);
                WebsiteSyncState loaded = Store.Json().Deserialize<WebsiteSyncState>(File.ReadAllText(path));
                ok(!loaded.Enabled && !loaded.IncludeFeed, "new pairing defaults to no uploads or feed sharing");
                ok(loaded.Pending.Count == 1 && File.Exists(path + ".bak"), "durable outbox save preserves previous backup");
                ok(!File.ReadAllText(path).Contains(token), "serialized sync file contains no plaintext test token");
                log.Add("All " + log.Count + " website-sync checks passed. No network requests or real credentials used.");
                File.WriteAllLines(report, log);
                return 0;
            }
            catch(Exception ex)
            {
                log.Add("FAIL: " + ex); File.WriteAllLines(report, log); return 1;
            }
            finally
            {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            }
        }

        // Local-only import: the token is supplied on stdin, never argv.
        public static int ImportPairing()
        {
            // Reads one JSON line so the token never appears in the process arguments. It returns
            // 0 after saving, or 1 with the error message on stderr.
            try
            {
                string raw = Console.In.ReadLine();
                // ReadLine returns null when input ends; lines longer than 131072 characters are
                // refused.
                if (raw == null || raw.Length > 128*1024) throw new InvalidDataException("Invalid pairing input.");
                SyncReply reply = Store.Json().Deserialize<SyncReply>(raw);
                // Requires protocol 1, a non-blank name of at most 80 characters, a 32-character
                // lowercase hex device id, a token of 40 to 100 characters, and a profile URL
                // built exactly from the device id.
                if (reply.protocol != 1 || String.IsNullOrWhiteSpace(reply.player_name) || reply.player_name.Length > 80 ||
                    !Regex.IsMatch(reply.device_id ?? "", "^[a-f0-9]{32}$") || String.IsNullOrWhiteSpace(reply.token) || reply.token.Length < 40 || reply.token.Length > 100 ||
                    reply.profile_url != "https://stats-portal.example/companion?player=" + reply.device_id) throw new InvalidDataException("Invalid pairing result.");
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WardogsReconCompanion");
                string path = Path.Combine(folder, "website-sync.json"); Directory.CreateDirectory(folder);
                // An existing file is never overwritten here, which keeps its settings and pending
                // outbox.
                if (File.Exists(path)) throw new InvalidOperationException("A pairing/settings file already exists. Use the application UI to replace it.");
                // Enabled and IncludeFeed keep their default of false, so nothing is uploaded
                // until it is turned on.
                WebsiteSyncState state = new WebsiteSyncState {
                    DeviceId=reply.device_id, PlayerName=reply.player_name, ProfileUrl=reply.profile_url,
                    ProtectedToken=SyncProtection.Protect(reply.token)
                };
                SyncProtection.Write(path, state);
                Console.Out.WriteLine("Pairing saved with uploads OFF. Device " + reply.device_id);
                return 0;
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine("Pairing import failed: " + ex.Message); return 1;
            }
        }
    }
}
