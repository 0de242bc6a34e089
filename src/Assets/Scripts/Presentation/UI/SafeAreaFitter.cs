using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>Keeps its RectTransform inside the screen's safe area (display cutouts,
    /// rounded corners), re-fitting whenever the safe area changes.</summary>
    public sealed class SafeAreaFitter : MonoBehaviour
    {
        Rect _fitted;

        void Update()
        {
            var safe = Screen.safeArea;
            if (safe == _fitted || Screen.width <= 0 || Screen.height <= 0) return;
            _fitted = safe;
            var rt = (RectTransform)transform;
            rt.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
            rt.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
        }
    }
}
