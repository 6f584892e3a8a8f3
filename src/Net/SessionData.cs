/*
 * Defines the JSON shapes that JsonUtility reads from the auth endpoints, and the session built
 * from a successful login, which fills the WebSocket URL template.
 */
using System;
using UnityEngine;

namespace HotUpdate.Net
{
    // AuthResponse / AuthError 保持 [Serializable]：供 JsonUtility 解析。
    [Serializable]
    public class AuthResponse
    {
        public string token;
        public long pid;
    }

    [Serializable]
    public class AuthError
    {
        public string error;
    }

    /// <summary>游戏 HTTP 登录产物。</summary>
    public sealed class SessionData
    {
        public string Username;
        public string Token;
        public long Pid;
        public string DeviceId;

        /// <summary>
        /// A session counts as valid only with a non-empty token and a positive pid.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Token) && Pid > 0;

        /// <summary>替换 {pid}/{token}。</summary>
        public string BuildWsUrl(string template = null)
        {
            var tpl = string.IsNullOrEmpty(template) ? AuthApi.DefaultWsTemplate : template;
            // {pid} is written in decimal and {token} is URL-escaped. For example, pid 7 and token
            // "a+b" give "pid=7&token=a%2Bb".
            return tpl
                .Replace("{pid}", Pid.ToString())
                .Replace("{token}", Uri.EscapeDataString(Token ?? string.Empty));
        }
    }
}
