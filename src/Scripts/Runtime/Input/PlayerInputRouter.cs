using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace TorneRex.Input
{
    /// <summary>Raw input → intent flags. Gameplay/movement read these, never Keyboard directly.
    /// Pointer sources: mouse (PC) or up to two touches (mobile/tablet; pinch zoom, two-finger drag orbit).</summary>
    public sealed class PlayerInputRouter : MonoBehaviour
    {
        /// True when the active pointer is a touchscreen (so the UI can show the orbit widget).
        public static bool TouchMode => UnityEngine.InputSystem.Mouse.current == null
                                     && UnityEngine.InputSystem.Touchscreen.current != null;

        public Vector2 PointerPosition { get; private set; }
        public Vector2 PointerDelta    { get; private set; }
        /// Mouse wheel, or pinch on touch.
        public float ScrollDelta       { get; private set; }
        /// Left click or the UI charge pad — launch/charge.
        public bool ChargeHeld         { get; private set; }
        /// Secondary drag (right click) — spin.
        public bool SpinDragHeld       { get; private set; }
        /// Left Shift held.
        public bool SpinModifierHeld   { get; private set; }

        public bool OrbitHeld          { get; private set; }

        /// Held tilts (pitch): E ↑ / Q ↓, combined with the UI tilt buttons.
        public bool AngleUpHeld  { get; private set; }
        public bool AngleDownHeld{ get; private set; }

        /// Arrow keys spin; period / comma curl right / left.
        public bool SpinRightHeld{ get; private set; }
        public bool SpinLeftHeld { get; private set; }
        public bool SpinUpHeld    { get; private set; }
        public bool SpinDownHeld  { get; private set; }
        public bool CurlRightHeld { get; private set; }
        public bool CurlLeftHeld  { get; private set; }

        /// Held axes. = and numpad+ zoom in; − and numpad− zoom out. [ and ] orbit the camera.
        public bool ZoomInHeld  { get; private set; }
        public bool ZoomOutHeld { get; private set; }
        public bool OrbitLeftHeld  { get; private set; }
        public bool OrbitRightHeld { get; private set; }

        /// Modifier for orbit: Alt (either).
        public bool OrbitModifierHeld { get; private set; }

        public event Action ChargeStarted, ChargeReleased, ResetRequested, ThrowCancelled;

        void Update()
        {
            // With a mouse present, touches are ignored completely, even on devices that have
            // both.
            var m = UnityEngine.InputSystem.Mouse.current;
            if (m != null)
            {
                PointerPosition = m.position.ReadValue();
                PointerDelta    = m.delta.ReadValue();
                ScrollDelta     = m.scroll.ReadValue().y;
                SpinDragHeld    = m.rightButton.isPressed;
                OrbitHeld       = m.middleButton.isPressed;
                if (m.leftButton.wasPressedThisFrame) { ChargeHeld = true; ChargeStarted?.Invoke(); }
                // Release only fires while ChargeHeld is true, so a release without a matching
                // press fires nothing. A mouse release can also end a charge started by the UI
                // pad.
                if (m.leftButton.wasReleasedThisFrame && ChargeHeld) { ChargeHeld = false; ChargeReleased?.Invoke(); }
            }
            else if (UnityEngine.InputSystem.Touchscreen.current != null)
            {
                var ts = UnityEngine.InputSystem.Touchscreen.current;
                var es = EventSystem.current;
                int captured = 0;
                var p0 = Vector2.zero; var p1 = Vector2.zero;
                var d0 = Vector2.zero; var d1 = Vector2.zero;

                // Touches over the UI (joystick, buttons, panels) must never steer aim, orbit, or fire a throw.
                _liveTouchIds.Clear();
                foreach (var t in ts.touches)
                {
                    var phase = t.phase.ReadValue();
                    bool active = phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
                    if (!active) continue;
                    int id = t.touchId.ReadValue();
                    _liveTouchIds.Add(id);
                    // A touch is classified once and the result is kept for its whole life. A
                    // finger that started on UI stays UI even after it is dragged off it.
                    if (!_touchIsUi.TryGetValue(id, out bool uiTouch))
                    {
                        // A touch is neither classified nor used on its Began frame. It is
                        // classified on its first Moved or Stationary frame.
                        if (phase == TouchPhase.Began) continue;
                        uiTouch = es != null && es.IsPointerOverGameObject(id);
                        _touchIsUi[id] = uiTouch;
                    }
                    if (uiTouch) continue;
                    // Only the first two non-UI touches, in the order given by touches, are read.
                    // Extra touches still raise captured.
                    if (captured == 0) { p0 = t.position.ReadValue(); d0 = t.delta.ReadValue(); }
                    else if (captured == 1) { p1 = t.position.ReadValue(); d1 = t.delta.ReadValue(); }
                    captured++;
                }
                // Forget touches that ended.
                _endedIds.Clear();
                foreach (var kv in _touchIsUi)
                    if (!_liveTouchIds.Contains(kv.Key)) _endedIds.Add(kv.Key);
                foreach (var id in _endedIds) _touchIsUi.Remove(id);

                // These reset every touch frame. With zero fingers captured, PointerPosition keeps
                // its last one-finger value.
                ScrollDelta = 0f;
                OrbitHeld = false;
                PointerDelta = Vector2.zero;

                if (captured == 1)
                {
                    PointerPosition = p0; PointerDelta = d0;
                }
                else if (captured >= 2)
                {
                    float distPrev = (p1 - p0).magnitude;
                    // Position minus delta gives last frame's position. Fingers 100 px apart last
                    // frame and 160 px now give (160 − 100)/30 = 2, so spreading is positive and
                    // pinching is negative.
                    float distNow  = ((p1 - d1) - (p0 - d0)).magnitude;
                    ScrollDelta = (distPrev - distNow) / 30f;          // pinch → zoom
                    OrbitHeld = true;                                  // two-finger drag → orbit
                    // Two-finger orbit uses the average of both fingers' movement.
                    PointerDelta = (d0 + d1) * 0.5f;
                }
            }

            // UI charge button drives the same charge path.
            if (UiChargeHeld && !_uiChargePrev) { ChargeHeld = true; ChargeStarted?.Invoke(); }
            if (!UiChargeHeld && _uiChargePrev && ChargeHeld) { ChargeHeld = false; ChargeReleased?.Invoke(); }
            _uiChargePrev = UiChargeHeld;

            // Keyboard axes.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                SpinModifierHeld = kb.leftShiftKey.isPressed;
                AngleUpHeld   = kb.eKey.isPressed;
                AngleDownHeld = kb.qKey.isPressed;
                SpinRightHeld  = kb.rightArrowKey.isPressed;
                SpinLeftHeld   = kb.leftArrowKey.isPressed;
                SpinUpHeld     = kb.upArrowKey.isPressed;
                SpinDownHeld   = kb.downArrowKey.isPressed;
                CurlRightHeld  = kb.periodKey.isPressed;
                CurlLeftHeld   = kb.commaKey.isPressed;
                ZoomInHeld = kb.equalsKey.isPressed || kb.numpadPlusKey.isPressed;
                ZoomOutHeld = kb.minusKey.isPressed || kb.numpadMinusKey.isPressed;
                OrbitLeftHeld  = kb.leftBracketKey.isPressed;
                OrbitRightHeld = kb.rightBracketKey.isPressed;
                OrbitModifierHeld = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
                if (kb.rKey.wasPressedThisFrame)      ResetRequested?.Invoke();
                if (kb.escapeKey.wasPressedThisFrame) ThrowCancelled?.Invoke();
            }
            else
            {
                // Cleared here so the UI tilt OR below starts from false when there is no
                // keyboard.
                AngleUpHeld = AngleDownHeld = false;
            }
            // UI held-tilt flags OR with keyboard.
            AngleUpHeld   |= UiTiltUp;
            AngleDownHeld |= UiTiltDown;
        }

        // UI-descended flag per tracked touch (forgotten when the finger lifts).
        readonly Dictionary<int, bool> _touchIsUi = new();
        readonly HashSet<int> _liveTouchIds = new();
        readonly List<int> _endedIds = new();

        // UI-driven held flags.
        [NonSerialized] public bool UiChargeHeld;
        [NonSerialized] public bool UiTiltUp;
        [NonSerialized] public bool UiTiltDown;
        bool _uiChargePrev;
    }
}
