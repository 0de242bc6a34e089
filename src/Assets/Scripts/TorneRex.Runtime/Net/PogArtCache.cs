using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace TorneRex.Sim
{
    /// <summary>
    /// Pog front art by content hash: fetched once from the game server (<c>/art/&lt;hash&gt;.png</c>),
    /// kept for the session, handed to every caller that asked for it. A failed fetch calls back
    /// with null (the caller keeps its placeholder) and is tried again on the next request.
    /// </summary>
    public sealed class PogArtCache : MonoBehaviour
    {
        public string serverUrl = "";

        readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, List<Action<Texture2D>>> _pending = new Dictionary<string, List<Action<Texture2D>>>();

        public void GetTexture(string hash, Action<Texture2D> done)
        {
            if (string.IsNullOrEmpty(hash)) { done?.Invoke(null); return; }
            if (_textures.TryGetValue(hash, out var tex)) { done?.Invoke(tex); return; }
            if (_pending.TryGetValue(hash, out var waiting)) { waiting.Add(done); return; }   // already on its way
            _pending[hash] = new List<Action<Texture2D>> { done };
            StartCoroutine(Fetch(hash));
        }

        IEnumerator Fetch(string hash)
        {
            Texture2D tex = null;
            using (var req = UnityWebRequest.Get(serverUrl + "/art/" + UnityWebRequest.EscapeURL(hash) + ".png"))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    tex = new Texture2D(2, 2);
                    if (!tex.LoadImage(req.downloadHandler.data)) { Destroy(tex); tex = null; }
                }
                else Debug.LogWarning($"[TorneRex][Art] {hash} failed: {req.error}");
            }
            if (tex != null) _textures[hash] = tex;
            var callbacks = _pending[hash];
            _pending.Remove(hash);
            foreach (var cb in callbacks) cb?.Invoke(tex);
        }
    }
}
