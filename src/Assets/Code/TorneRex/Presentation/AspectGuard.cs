using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Windowed mode: keep the client size and aspect within sane bounds.
    /// Fullscreen uses the native monitor aspect and is never touched.
    /// </summary>
    public sealed class AspectGuard : MonoBehaviour
    {
        public int minWidth = 1024, minHeight = 576;
        public float minAspect = 16f / 10f;
        public float maxAspect = 21f / 9f;

        private void Update()
        {
            if (Application.isEditor || Screen.fullScreen) return;   // windowed only
            int w = Screen.width, h = Screen.height;
            if (w <= 0 || h <= 0) return;
            // Enforce the minimum size first, then shrink one side to fit the aspect. For example,
            // 1024x768 is 1.33, below 1.6, so the height becomes 640.
            int nw = Mathf.Max(w, minWidth), nh = Mathf.Max(h, minHeight);
            float a = (float)nw / nh;
            if (a < minAspect) nh = Mathf.RoundToInt(nw / minAspect);
            else if (a > maxAspect) nw = Mathf.RoundToInt(nh * maxAspect);
            // The 1-pixel tolerance absorbs rounding, so SetResolution is not called again on
            // every frame.
            if (Mathf.Abs(nw - w) > 1 || Mathf.Abs(nh - h) > 1)
                Screen.SetResolution(nw, nh, FullScreenMode.Windowed);
        }
    }
}
