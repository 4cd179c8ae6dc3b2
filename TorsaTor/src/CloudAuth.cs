/*
 * Signs users in, registers them, requests password-reset emails and refreshes sessions against
 * the Firebase Identity Toolkit and Google securetoken REST endpoints, reporting every outcome
 * through a Result instead of throwing. SignIn, SignUp and SendReset build a JSON body and share
 * Post, while RefreshSession sends a form-encoded body and repeats the same request and response
 * handling inline. For a non-2xx reply the error body is kept in Raw, its message is pulled out by
 * RawError, and Friendly turns it into user-facing text. Base URLs come from the IdentityUrl and
 * TokenUrl app settings, with Google's public endpoints as defaults.
 */
using System;
using System.Net;
using System.Text;

namespace TorsaTor
{
    /// <summary>
    /// Firebase Identity Toolkit (email + password) over REST.
    /// </summary>
    public static class CloudAuth
    {
        public const string API_KEY = "YOUR_FIREBASE_API_KEY";
        /// <summary>
        /// Read once when the type initializes, so a later change to IdentityUrl in the
        /// configuration is not seen by this class.
        /// </summary>
        static readonly string IDENTITY = System.Configuration.ConfigurationManager.AppSettings["IdentityUrl"] ?? "https://identitytoolkit.googleapis.com/v1";

        /// <summary>
        /// A static constructor runs before any member is used, so TLS 1.2 is added to the
        /// process-wide protocol set before the first request; the |= keeps protocols already
        /// enabled, and a failure is swallowed so the type still initializes.
        /// </summary>
        static CloudAuth()
        {
            // Turn on TLS 1.2 for the Google calls.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Ok is set only for a 2xx reply; on failure Error holds the friendly text and Raw the
        /// response body, which SendReset inspects.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string IdToken = "", RefreshToken = "", LocalId = "", Email = "";
            public long ExpiresAt;          // epoch seconds
            public string Error = "";       // friendly message
            public string Raw = "";
        }

        public static Result SignIn(string email, string pass)
        {
            return Post(IDENTITY + "/accounts:signInWithPassword?key=" + API_KEY, CredsBody(email, pass));
        }
        public static Result SignUp(string email, string pass)
        {
            return Post(IDENTITY + "/accounts:signUp?key=" + API_KEY, CredsBody(email, pass));
        }
        public static Result SendReset(string email)
        {
            // The address is trimmed before escaping here, while CredsBody escapes the email
            // exactly as given.
            var r = Post(IDENTITY + "/accounts:sendOobCode?key=" + API_KEY,
                "{\"requestType\":\"PASSWORD_RESET\",\"email\":\"" + Json.Escape(email.Trim()) + "\"}");
            // Don't reveal whether the address exists.
            if (!r.Ok && (r.Raw != null) && r.Raw.IndexOf("EMAIL_NOT_FOUND", StringComparison.OrdinalIgnoreCase) >= 0)
            { r.Ok = true; r.Error = ""; }
            return r;
        }

        /// <summary>Refresh an expired id token with a refresh token (securetoken endpoint).</summary>
        public static Result RefreshSession(string refreshToken)
        {
            var r = new Result();
            try
            {
                // An empty or null token returns at once with Ok false and makes no network call.
                if (string.IsNullOrEmpty(refreshToken)) { r.Error = "No refresh token"; return r; }
                string body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);
                // Unlike IDENTITY, TokenUrl is looked up from configuration on every call.
                var req = (HttpWebRequest)WebRequest.Create((System.Configuration.ConfigurationManager.AppSettings["TokenUrl"] ?? "https://securetoken.googleapis.com/v1/token") + "?key=" + API_KEY);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "application/json";
                // Twenty seconds each for getting the response and for reads and writes on the
                // streams.
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                HttpWebResponse resp;
                // GetResponse throws WebException for 4xx and 5xx replies; its Response still
                // carries the error body, so it is read like a success. It is null when no reply
                // arrived at all, for example on a timeout.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) { r.Error = "Network error - no response"; return r; }

                string raw;
                using (var s = resp.GetResponseStream()) using (var rd = new System.IO.StreamReader(s, Encoding.UTF8)) raw = rd.ReadToEnd();
                int http = (int)resp.StatusCode; resp.Close();

                if (http >= 200 && http < 300)
                {
                    // The securetoken endpoint returns snake_case fields.
                    var j = Json.Parse(raw);
                    r.Ok = true;
                    r.IdToken = Json.S(j, "access_token", "");
                    r.RefreshToken = Json.S(j, "refresh_token", "");
                    r.LocalId = Json.S(j, "user_id", "");
                    // A reply without expires_in keeps the 3600-second default.
                    long exp = 3600; object e = Json.Get(j, "expires_in");
                    if (e != null) long.TryParse(e.ToString(), out exp);
                    // ExpiresAt is epoch seconds 30 s before the server's expiry: with now at
                    // 1,700,000,000 and exp 3600 it is 1,700,003,570.
                    r.ExpiresAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + exp - 30;
                }
                else { r.Raw = raw; r.Error = Friendly(RawError(raw)); }
            }
            catch (Exception ex) { r.Error = "Network error: " + ex.Message; }
            return r;
        }

        static string CredsBody(string email, string pass)
        {
            // returnSecureToken true asks the endpoint to include idToken and refreshToken in the
            // reply that Post reads.
            return "{\"email\":\"" + Json.Escape(email) + "\",\"password\":\"" + Json.Escape(pass) + "\",\"returnSecureToken\":true}";
        }

        static Result Post(string url, string json)
        {
            var r = new Result();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                byte[] d = Encoding.UTF8.GetBytes(json);
                req.ContentLength = d.Length;
                using (var s = req.GetRequestStream()) s.Write(d, 0, d.Length);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) { r.Error = "Network error - no response"; return r; }

                string raw;
                using (var s = resp.GetResponseStream()) using (var rd = new System.IO.StreamReader(s, Encoding.UTF8)) raw = rd.ReadToEnd();
                int http = (int)resp.StatusCode; resp.Close();

                // Identity Toolkit replies use camelCase names (idToken, expiresIn), unlike the
                // snake_case ones RefreshSession reads, and also include the email.
                if (http >= 200 && http < 300)
                {
                    object j = Json.Parse(raw);
                    r.Ok = true;
                    r.IdToken = Json.S(j, "idToken", "");
                    r.RefreshToken = Json.S(j, "refreshToken", "");
                    r.LocalId = Json.S(j, "localId", "");
                    r.Email = Json.S(j, "email", "");
                    long exp = 3600; object e = Json.Get(j, "expiresIn");
                    if (e != null) long.TryParse(e.ToString(), out exp);
                    r.ExpiresAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + exp - 30;
                }
                else { r.Raw = raw; r.Error = Friendly(RawError(raw)); }
            }
            catch (Exception ex) { r.Error = "Network error: " + ex.Message; }
            return r;
        }

        /// <summary>
        /// Firebase errors look like {"error":{"message":"EMAIL_EXISTS"}}; if there is no nested
        /// message the top-level "error" value is tried, and if parsing throws the whole body is
        /// returned unchanged.
        /// </summary>
        static string RawError(string body)
        {
            try
            {
                object j = Json.Parse(body);
                object e = Json.Get(j, "error");
                string m = Json.S(e, "message", "");
                if (m.Length == 0) m = Json.S(j, "error", "");
                return m;
            }
            catch { return body; }
        }

        /// <summary>
        /// Checks run in order and the first match wins; comparison is on the upper-cased text, so
        /// case does not matter. "WEAK_PASSWORD : Password should be at least 6 characters" becomes
        /// the weak-password text, an unknown non-empty message passes through as it is, and an
        /// empty one becomes "Request failed".
        /// </summary>
        static string Friendly(string m)
        {
            if (m == null) m = "";
            string u = m.ToUpperInvariant();
            if (u.Contains("EMAIL_EXISTS")) return "This email is already registered";
            if (u.Contains("INVALID_LOGIN") || u.Contains("INVALID_PASSWORD") || u.Contains("EMAIL_NOT_FOUND")) return "Wrong email or password";
            if (u.Contains("WEAK_PASSWORD")) return "Password too weak (min 6 characters)";
            if (u.Contains("OPERATION_NOT_ALLOWED")) return "Email sign-in is disabled in Firebase";
            if (u.Contains("TOO_MANY_ATTEMPTS")) return "Too many attempts - try again later";
            return m.Length > 0 ? m : "Request failed";
        }
    }
}
