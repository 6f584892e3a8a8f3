/*
 * Runs guest login and registration over HTTP as coroutines. Register and Login both hand off to
 * PostJson, which POSTs a JSON body with username and password and reports through one callback
 * either a parsed response holding a token or an error string. EnsureAccount chains them: it tries
 * login, then register, then login again, and stops at the first response that carries a token.
 * Callers must run these with StartCoroutine or yield them from another coroutine, because the
 * result only arrives through the callback.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace HotUpdate.Net
{
    /// <summary>登录/注册 HTTP 接口，基于 UnityWebRequest 的协程调用。</summary>
    public static class AuthApi
    {
        public const string DefaultHttpBase = "https://api.example:15888";
        public const string DefaultWsTemplate = "wss://api.example:15888/ws?pid={pid}&token={token}";

        public static IEnumerator Register(string httpBase, string username, string password, Action<AuthResponse, string> onDone)
        {
            // When run by StartCoroutine, yielding the nested IEnumerator makes Unity finish
            // PostJson before this coroutine resumes, so onDone has already fired when Register
            // ends.
            yield return PostJson(httpBase, "/register", username, password, onDone);
        }

        public static IEnumerator Login(string httpBase, string username, string password, Action<AuthResponse, string> onDone)
        {
            yield return PostJson(httpBase, "/login", username, password, onDone);
        }

        /// <summary>guest 账号：尝试 login；不存在则 register；已存在则再 login。</summary>
        public static IEnumerator EnsureAccount(string httpBase, string username, string password, Action<AuthResponse, string> onDone)
        {
            AuthResponse ok = null;
            string err = null;

            // A coroutine cannot return a value, so each step stores its result in locals through
            // a closure and checks them after the yield.
            yield return Login(httpBase, username, password, (r, e) => { ok = r; err = e; });
            if (ok != null && !string.IsNullOrEmpty(ok.token)) { onDone?.Invoke(ok, null); yield break; }

            AuthResponse regOk = null;
            string regErr = null;
            // Register is only tried when login produced no token, for example when the account
            // does not exist yet.
            yield return Register(httpBase, username, password, (r, e) => { regOk = r; regErr = e; });
            if (regOk != null && !string.IsNullOrEmpty(regOk.token)) { onDone?.Invoke(regOk, null); yield break; }

            AuthResponse reloginOk = null;
            string reloginErr = null;
            // A register that gave no token is followed by one more login, which covers an account
            // that already exists, as the summary says.
            yield return Login(httpBase, username, password, (r, e) => { reloginOk = r; reloginErr = e; });
            if (reloginOk != null && !string.IsNullOrEmpty(reloginOk.token)) { onDone?.Invoke(reloginOk, null); yield break; }

            // Every error is kept in the message, for example "auth failed login=401 bad|401 bad
            // register=409 taken".
            onDone?.Invoke(null, $"auth failed login={err}|{reloginErr} register={regErr}");
        }

        static IEnumerator PostJson(string httpBase, string path, string username, string password, Action<AuthResponse, string> onDone)
        {
            var url = (httpBase ?? DefaultHttpBase).TrimEnd('/') + path;
            var body = JsonUtility.ToJson(new AuthBody { username = username, password = password });
            var bytes = Encoding.UTF8.GetBytes(body);

            using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(bytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The timeout is in seconds. A timeout ends with a non-success result and takes
                // the error branch below.
                req.timeout = 15;
                yield return req.SendWebRequest();

                var ok = req.result == UnityWebRequest.Result.Success;
                var text = req.downloadHandler?.text;
                if (!ok)
                {
                    var msg = req.error;
                    if (!string.IsNullOrEmpty(text))
                    {
                        try
                        {
                            // An error body shaped as {"error": "..."} replaces the transport
                            // error text. Parse failures are ignored, so req.error stays as the
                            // message.
                            var e = JsonUtility.FromJson<AuthError>(text);
                            if (!string.IsNullOrEmpty(e?.error)) msg = e.error;
                        }
                        catch { }
                    }
                    // The HTTP status code prefixes the message. It is 0 when no response arrived.
                    onDone?.Invoke(null, $"{(int)req.responseCode} {msg}");
                    yield break;
                }

                AuthResponse parsed = null;
                try { parsed = JsonUtility.FromJson<AuthResponse>(text); }
                catch (Exception e) { onDone?.Invoke(null, "parse auth: " + e.Message); yield break; }
                // A success status without a token still counts as a failure, so a non-null
                // response passed to onDone always has a non-empty token.
                if (parsed == null || string.IsNullOrEmpty(parsed.token)) { onDone?.Invoke(null, "auth response missing token"); yield break; }
                onDone?.Invoke(parsed, null);
            }
        }

        /// <summary>
        /// JsonUtility writes the public fields of a [Serializable] class, so these field names
        /// become the JSON keys.
        /// </summary>
        [Serializable]
        class AuthBody
        {
            public string username;
            public string password;
        }
    }
}
