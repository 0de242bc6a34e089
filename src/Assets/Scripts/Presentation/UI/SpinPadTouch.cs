using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TorneRex.Presentation
{
    /// <summary>Touch spin pad: pressing or dragging on it reports where, as an offset from
    /// the pad's centre with its edges at ±1.</summary>
    public sealed class SpinPadTouch : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public Action<Vector2> onSpin;

        public void OnPointerDown(PointerEventData eventData) => Spin(eventData.position);
        public void OnDrag(PointerEventData eventData) => Spin(eventData.position);

        void Spin(Vector2 screenPos)
        {
            var c = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(c);   // overlay canvas: world = screen pixels
            float hw = (c[2].x - c[0].x) * 0.5f, hh = (c[2].y - c[0].y) * 0.5f;
            if (hw <= 0f || hh <= 0f) return;
            onSpin?.Invoke(new Vector2((screenPos.x - (c[0].x + hw)) / hw, (screenPos.y - (c[0].y + hh)) / hh));
        }
    }
}
