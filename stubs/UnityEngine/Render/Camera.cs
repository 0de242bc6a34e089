// Engine stand-in (Unity): cameras and the screen. Values only, except Camera.main and ScreenPointToRay (aiming uses them).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> _cameras = new List<Camera>();

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public static Camera main
        {
            get
            {
                foreach (var c in _cameras)
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        internal override void OnStandInAttached() { base.OnStandInAttached(); _cameras.Add(this); }
        internal override void OnStandInDestroyed() { _cameras.Remove(this); base.OnStandInDestroyed(); }

        /// <summary>
        /// Draws nothing here, while Unity renders the camera's view into its target.
        /// </summary>
        public void Render() { }

        public Ray ScreenPointToRay(Vector2 pos) => ScreenPointToRay(new Vector3(pos.x, pos.y, 0f));

        // Perspective: pixel (0,0) is the bottom-left corner of the screen; the ray starts on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((2f * pos.x / w - 1f) * tan * (w / h), (2f * pos.y / h - 1f) * tan, 1f);
            Quaternion rot = transform.rotation;
            Vector3 origin = transform.position + rot * (local * nearClipPlane);
            return new Ray(origin, (rot * local).normalized);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        const int DisplayWidth = 1920, DisplayHeight = 1080;

        public static int width { get; private set; } = DisplayWidth;
        public static int height { get; private set; } = DisplayHeight;
        // The player keeps the window mode between runs, as Unity's player does.
        public static FullScreenMode fullScreenMode
        {
            get => (FullScreenMode)PlayerPrefs.GetInt("Screenmanager Fullscreen mode", (int)FullScreenMode.Windowed);
            set => PlayerPrefs.SetInt("Screenmanager Fullscreen mode", (int)value);
        }
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static Resolution currentResolution => new Resolution { width = DisplayWidth, height = DisplayHeight };
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        /// <summary>
        /// Width and height change at once here, while Unity applies the new resolution only after
        /// the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }
}
