// Engine stand-in (Unity): RectTransform geometry (anchors, offsets, rect inside the parent's rect).
namespace UnityEngine
{
    public partial class RectTransform
    {
        public enum Edge { Left, Right, Top, Bottom }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set
            {
                var max = offsetMax;
                _sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                _anchoredPosition = new Vector2(value.x + _sizeDelta.x * _pivot.x, value.y + _sizeDelta.y * _pivot.y);
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set
            {
                var min = offsetMin;
                _sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                _anchoredPosition = new Vector2(min.x + _sizeDelta.x * _pivot.x, min.y + _sizeDelta.y * _pivot.y);
            }
        }

        // The rect in local space (relative to the pivot); a RectTransform whose parent is not one spans the screen.
        public Rect rect
        {
            get
            {
                var size = StandInSize();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 StandInSize()
        {
            if (!(parent is RectTransform p)) return new Vector2(Screen.width, Screen.height);
            var ps = p.StandInSize();
            return new Vector2((_anchorMax.x - _anchorMin.x) * ps.x + _sizeDelta.x, (_anchorMax.y - _anchorMin.y) * ps.y + _sizeDelta.y);
        }

        // The rect in screen pixels (bottom-left origin); rotation and scale are not applied.
        internal Rect StandInScreenRect()
        {
            if (!(parent is RectTransform p)) return new Rect(0f, 0f, Screen.width, Screen.height);
            return StandInScreenRect(p.StandInScreenRect());
        }

        internal Rect StandInScreenRect(Rect pr)
        {
            float w = (_anchorMax.x - _anchorMin.x) * pr.width + _sizeDelta.x;
            float h = (_anchorMax.y - _anchorMin.y) * pr.height + _sizeDelta.y;
            float px = pr.x + (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x) * pr.width + _anchoredPosition.x;
            float py = pr.y + (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y) * pr.height + _anchoredPosition.y;
            return new Rect(px - _pivot.x * w, py - _pivot.y * h, w, h);
        }

        /// <summary>
        /// Corners come from the screen rect, so rotation and scale are ignored and z is 0, unlike
        /// Unity, which transforms the local corners into world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            var r = StandInScreenRect();
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            bool far = edge == Edge.Right || edge == Edge.Top;
            float anchor = far ? 1f : 0f;
            if (horizontal)
            {
                _anchorMin = new Vector2(anchor, _anchorMin.y); _anchorMax = new Vector2(anchor, _anchorMax.y);
                _sizeDelta = new Vector2(size, _sizeDelta.y);
                float x = far ? -(inset + size * (1f - _pivot.x)) : inset + size * _pivot.x;
                _anchoredPosition = new Vector2(x, _anchoredPosition.y);
            }
            else
            {
                _anchorMin = new Vector2(_anchorMin.x, anchor); _anchorMax = new Vector2(_anchorMax.x, anchor);
                _sizeDelta = new Vector2(_sizeDelta.x, size);
                float y = far ? -(inset + size * (1f - _pivot.y)) : inset + size * _pivot.y;
                _anchoredPosition = new Vector2(_anchoredPosition.x, y);
            }
        }
    }
}
