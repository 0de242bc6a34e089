// Engine stand-in (Unity): EventSystem, pointer events, input module and raycaster bases.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _all = new();
        GameObject _selected;

        public static EventSystem current
        {
            get
            {
                for (int i = _all.Count - 1; i >= 0; i--)
                    if (_all[i] != null && _all[i].isActiveAndEnabled) return _all[i];
                return null;
            }
        }

        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;

        public void SetSelectedGameObject(GameObject selected) => _selected = selected;

        // Whether the pointer (the mouse; the stand-in has no touches) is over a UI graphic that takes raycasts.
        public bool IsPointerOverGameObject(int pointerId)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            return mouse != null && UIScreenSource.Raycast(mouse.position.ReadValue()) != null;
        }

        internal override void OnStandInAttached() { base.OnStandInAttached(); _all.Add(this); }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); _all.Remove(this); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    // Drives pointer events from the mouse: enter/exit while hovering, down/up/drag, and a press and
    // release on the same button clicks it (and selects it; a press on nothing clears the selection).
    public class InputSystemUIInputModule : BaseInputModule
    {
        readonly List<GameObject> _hovered = new();
        GameObject _downTarget, _dragTarget, _clickTarget;
        Vector2 _lastPos = new Vector2(float.NaN, float.NaN);

        void Update()
        {
            var es = GetComponent<EventSystem>();
            var mouse = Mouse.current;
            if (mouse == null || es == null || es != EventSystem.current) return;
            var pos = mouse.position.ReadValue();
            bool pressed = mouse.leftButton.wasPressedThisFrame, released = mouse.leftButton.wasReleasedThisFrame;
            bool moved = pos.x != _lastPos.x || pos.y != _lastPos.y;
            if (!moved && !pressed && !released) return;
            var data = new PointerEventData(es)
            {
                pointerId = -1, position = pos,
                delta = float.IsNaN(_lastPos.x) ? Vector2.zero : new Vector2(pos.x - _lastPos.x, pos.y - _lastPos.y),
            };
            _lastPos = pos;

            var hit = UIScreenSource.Raycast(pos);
            var chain = new List<GameObject>();
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var g in _hovered.ToArray())
                if (g != null && !chain.Contains(g)) Send<IPointerExitHandler>(g, h => h.OnPointerExit(data));
            foreach (var g in chain)
                if (!_hovered.Contains(g)) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
            _hovered.Clear(); _hovered.AddRange(chain);

            // Drags go to the first drag handler found at the press, on every move while the
            // button is held, with no drag threshold and no begin or end drag events as in Unity.
            if (pressed)
            {
                _downTarget = chain.Find(g => Has<IPointerDownHandler>(g));
                _dragTarget = chain.Find(g => Has<IDragHandler>(g));
                _clickTarget = chain.Find(g => g.GetComponent<Button>() != null);
                var selectable = chain.Find(g => g.GetComponent<Selectable>() != null);
                es.SetSelectedGameObject(selectable);
                selectable?.GetComponent<InputField>()?.ActivateInputField();
                if (_downTarget != null) Send<IPointerDownHandler>(_downTarget, h => h.OnPointerDown(data));
            }
            else if (moved && mouse.leftButton.isPressed && _dragTarget != null)
                Send<IDragHandler>(_dragTarget, h => h.OnDrag(data));

            if (released)
            {
                if (_downTarget != null) Send<IPointerUpHandler>(_downTarget, h => h.OnPointerUp(data));
                // Clicks reach Buttons only, through onClick directly; no IPointerClickHandler
                // events are sent as in Unity, so other click handlers never run here.
                var button = _clickTarget != null && chain.Contains(_clickTarget) ? _clickTarget.GetComponent<Button>() : null;
                _downTarget = _dragTarget = _clickTarget = null;
                if (button != null && button.isActiveAndEnabled && button.interactable && UIScreenSource.GroupsInteractable(button.transform))
                    button.onClick.Invoke();
            }
        }

        static bool Has<T>(GameObject g) where T : class
        {
            foreach (var c in g.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.enabled)) return true;
            return false;
        }

        static void Send<T>(GameObject g, System.Action<T> call) where T : class
        {
            foreach (var c in g.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.enabled)) call(h);
        }
    }
}
