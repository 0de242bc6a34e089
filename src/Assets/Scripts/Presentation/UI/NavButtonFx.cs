using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    /// <summary>Hover look of a nav button: fades the hover frame in and recolours the
    /// button's texts from their normal to their hover colours while the pointer is over
    /// it (always, when <see cref="alwaysHover"/>).</summary>
    public sealed class NavButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic[] targets;
        public Color[] normal, hover;
        public bool alwaysHover;
        public Image frame;

        const float FadeSeconds = 0.12f;
        bool _over;
        float _t = -1f;   // 0 = normal, 1 = hover; -1 = not drawn yet

        public void OnPointerEnter(PointerEventData eventData) => _over = true;
        public void OnPointerExit(PointerEventData eventData) => _over = false;

        void Update()
        {
            float goal = alwaysHover || _over ? 1f : 0f;
            if (_t == goal) return;
            _t = _t < 0f ? goal : Mathf.MoveTowards(_t, goal, Time.unscaledDeltaTime / FadeSeconds);
            if (frame != null) frame.color = new Color(1f, 1f, 1f, _t);
            if (targets == null || normal == null || hover == null) return;
            for (int i = 0; i < targets.Length && i < normal.Length && i < hover.Length; i++)
                if (targets[i] != null) targets[i].color = Color.Lerp(normal[i], hover[i], _t);
        }
    }
}
