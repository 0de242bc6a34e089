// Engine stand-in (Unity): uGUI layout, fitters, masks, scaler, raycaster and ScrollRect; layout only keeps values.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// Content moves only when a normalized position is set; unlike Unity's ScrollRect, it takes no
    /// drag or scroll-wheel input and applies no elasticity, inertia or clamping of its own.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }

        readonly float[] _normalized = { 0f, 1f };

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(0, value); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(1, value); }

        // Position of the content inside the view along an axis, 0 = left/bottom, 1 = right/top; kept as a plain
        // value while the content is no larger than the view.
        float GetNormalized(int axis)
        {
            if (!Extents(axis, out float viewMin, out float contentMin, out float excess)) return _normalized[axis];
            return Mathf.Clamp01((viewMin - contentMin) / excess);
        }

        void SetNormalized(int axis, float value)
        {
            value = Mathf.Clamp01(value);
            _normalized[axis] = value;
            if (!Extents(axis, out float viewMin, out float contentMin, out float excess)) return;
            float delta = viewMin - excess * value - contentMin;
            var p = content.anchoredPosition;
            content.anchoredPosition = axis == 0 ? new Vector2(p.x + delta, p.y) : new Vector2(p.x, p.y + delta);
        }

        bool Extents(int axis, out float viewMin, out float contentMin, out float excess)
        {
            viewMin = contentMin = excess = 0f;
            var view = viewport != null ? viewport : transform as RectTransform;
            if (content == null || view == null) return false;
            var v = view.StandInScreenRect();
            var c = content.StandInScreenRect();
            viewMin = axis == 0 ? v.x : v.y;
            contentMin = axis == 0 ? c.x : c.y;
            excess = axis == 0 ? c.width - v.width : c.height - v.height;
            return excess > 0.01f;
        }
    }
}
