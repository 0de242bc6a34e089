using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Local, device-persistent player settings (name, server, volume, power meter speed) backed by
    /// PlayerPrefs — the in-app Settings panel owns editing them so no deploy is needed to route traffic or
    /// rename. Static facade, no asset: safe to read from anywhere in the client after boot.</summary>
    public static class GameSettings
    {
        /// <summary>
        /// These key strings are the on-device storage identity; renaming one makes the stored
        /// value read back as its default.
        /// </summary>
        const string KName = "tornerex.displayName";
        const string KServer = "tornerex.serverUrl";
        const string KVolume = "tornerex.volume";
        const string KPowerSpeed = "tornerex.powerSpeed";

        public const string DefaultServer = "https://game-server.example";

        /// <summary>The name shown on the match bar. Editable in-game.</summary>
        public static string DisplayName
        {
            get => PlayerPrefs.GetString(KName, "Player");
            // Blank or whitespace input stores "Player" instead of an empty name, and stored names
            // are always trimmed.
            set => PlayerPrefs.SetString(KName, string.IsNullOrWhiteSpace(value) ? "Player" : value.Trim());
        }

        /// <summary>The server root the client connects to (no trailing slash). Editable in-game.</summary>
        public static string ServerUrl
        {
            get => PlayerPrefs.GetString(KServer, DefaultServer);
            set => PlayerPrefs.SetString(KServer, string.IsNullOrWhiteSpace(value) ? DefaultServer : value.Trim());
        }

        /// <summary>Master volume 0..1 applied as Unity's audio listener volume.</summary>
        public static float Volume
        {
            get => PlayerPrefs.GetFloat(KVolume, 0.8f);
            set => PlayerPrefs.SetFloat(KVolume, Mathf.Clamp01(value));
        }

        /// <summary>Speed of the oscillating power meter. 1.3 = the default (one 0→1 sweep / ~0.77 s); higher = a
        /// faster, harder-to-read peak. Clamped to [0.4, 3].</summary>
        public static float PowerSpeed
        {
            // Default 1.3 gives one 0→1 sweep in 1/1.3 ≈ 0.77 s. Only the setter clamps; the
            // getter returns whatever is stored.
            get => PlayerPrefs.GetFloat(KPowerSpeed, 1.3f);
            set => PlayerPrefs.SetFloat(KPowerSpeed, Mathf.Clamp(value, 0.4f, 3f));
        }

        /// <summary>
        /// The setters write PlayerPrefs in memory; this flushes them to disk now.
        /// </summary>
        public static void Save() => PlayerPrefs.Save();

        /// <summary>Applies the loaded settings to the live runtime (volume). Call once at boot.</summary>
        public static void Apply()
        {
            // A Volume change made after boot reaches the listener only if this runs again; the
            // setter does not touch AudioListener.
            AudioListener.volume = Volume;
        }
    }
}
