/*
 * AuthSession keeps the access token and email in memory only and persists the refresh token
 * through PrefsStore. It persists the token only while RememberMe is on. The Supa classes are
 * serializable shapes with snake_case fields such as access_token and refresh_token.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace TorneRex.Sim
{
    public static class AuthSession
    {
        public static string AccessToken { get; private set; }
        public static string Email { get; private set; }
        /// <summary>
        /// LoggedIn depends only on an in-memory token, so it is false after a restart until Set is
        /// called again.
        /// </summary>
        public static bool LoggedIn => !string.IsNullOrEmpty(AccessToken);
        private const string KRefresh = "tornerex.refreshToken", KRemember = "tornerex.rememberMe";
        public static string RefreshToken => PrefsStore.Get(KRefresh);
        /// <summary>
        /// A missing key reads as "", which is not "0", so RememberMe defaults to true. Turning it
        /// off also deletes any stored refresh token.
        /// </summary>
        public static bool RememberMe { get => PrefsStore.Get(KRemember) != "0"; set { PrefsStore.Set(KRemember, value ? "1" : "0"); if (!value) PrefsStore.Delete(KRefresh); } }
        public static void Set(string accessToken, string refreshToken, string email)
        {
            AccessToken = accessToken; Email = email;
            if (RememberMe && !string.IsNullOrEmpty(refreshToken)) PrefsStore.Set(KRefresh, refreshToken);
        }
        /// <summary>
        /// The refresh token is removed, but the RememberMe choice is kept.
        /// </summary>
        public static void Clear() { AccessToken = null; Email = null; PrefsStore.Delete(KRefresh); }
    }

    /// <summary>
    /// Set and Delete save to disk right away. Get returns "" for a missing key.
    /// </summary>
    internal static class PrefsStore { public static void Set(string k,string v){PlayerPrefs.SetString(k,v);PlayerPrefs.Save();} public static string Get(string k){return PlayerPrefs.GetString(k,"");} public static void Delete(string k){PlayerPrefs.DeleteKey(k);PlayerPrefs.Save();} }

    [Serializable] public class SupaAuthResp { public string access_token, refresh_token; public SupaUser user; public string error_description, msg, error; }
    [Serializable] public class SupaUser { public string id, email; }
    [Serializable] public class SupaCred { public string email, password; }
    [Serializable] public class SupaRecover { public string email; }
    [Serializable] public class SupaRefresh { public string refresh_token; }
}
