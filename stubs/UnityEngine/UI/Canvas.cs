// Engine stand-in (Unity): Canvas, CanvasGroup and the UI enums.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        internal static readonly List<Canvas> All = new();

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        /// <summary>
        /// Does nothing here, unlike Unity, which runs pending layout and graphic rebuilds on every
        /// canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }

        internal override void OnStandInAttached()
        {
            base.OnStandInAttached();
            All.Add(this);
            UIScreenSource.EnsureRegistered();
        }

        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); All.Remove(this); }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
