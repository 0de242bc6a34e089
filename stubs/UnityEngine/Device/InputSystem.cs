// Engine stand-in (Unity): the Input System's devices and controls, reading the device stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal Func<TValue> reader;
        /// <summary>
        /// ReadValue gives the type's default for controls built without a reader, such as
        /// IntegerControl and TouchPhaseControl, where Unity reads device state instead.
        /// </summary>
        public TValue ReadValue() => reader != null ? reader() : default;
    }

    public class InputDevice : InputControl { }

    public enum TouchPhase { None, Began, Moved, Stationary }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard instance = new Keyboard();
        /// <summary>
        /// Keyboard.current and Mouse.current are never null in this stub, whereas Unity gives null
        /// when no such device is connected.
        /// </summary>
        public static Keyboard current => instance;

        static KeyControl K(string name) => new KeyControl(DeviceInput.KeyState(name));

        public KeyControl escapeKey { get; } = K("escape");
        public KeyControl tabKey { get; } = K("tab");
        public KeyControl f11Key { get; } = K("f11");
        public KeyControl rKey { get; } = K("r");
        public KeyControl qKey { get; } = K("q");
        public KeyControl eKey { get; } = K("e");
        public KeyControl leftArrowKey { get; } = K("leftArrow");
        public KeyControl rightArrowKey { get; } = K("rightArrow");
        public KeyControl upArrowKey { get; } = K("upArrow");
        public KeyControl downArrowKey { get; } = K("downArrow");
        public KeyControl commaKey { get; } = K("comma");
        public KeyControl periodKey { get; } = K("period");
        public KeyControl equalsKey { get; } = K("equals");
        public KeyControl minusKey { get; } = K("minus");
        public KeyControl numpadPlusKey { get; } = K("numpadPlus");
        public KeyControl numpadMinusKey { get; } = K("numpadMinus");
        public KeyControl leftBracketKey { get; } = K("leftBracket");
        public KeyControl rightBracketKey { get; } = K("rightBracket");
        public KeyControl leftShiftKey { get; } = K("leftShift");
        public KeyControl leftAltKey { get; } = K("leftAlt");
        public KeyControl rightAltKey { get; } = K("rightAlt");
    }

    public class Pointer : InputDevice
    {
        internal Pointer(Func<Vector2> position, Func<Vector2> delta)
        {
            this.position = new Vector2Control(position);
            this.delta = new DeltaControl(delta);
        }

        public Vector2Control position { get; }
        public DeltaControl delta { get; }
    }

    public class Mouse : Pointer
    {
        static readonly Mouse instance = new Mouse();
        public static Mouse current => instance;

        Mouse() : base(() => DeviceInput.MousePosition, () => DeviceInput.MouseDelta) { }

        public ButtonControl leftButton { get; } = new ButtonControl(DeviceInput.LeftButton);
        public ButtonControl rightButton { get; } = new ButtonControl(DeviceInput.RightButton);
        public ButtonControl middleButton { get; } = new ButtonControl(DeviceInput.MiddleButton);
        public DeltaControl scroll { get; } = new DeltaControl(() => DeviceInput.MouseScroll);
    }

    // No touch command exists, so there is never a touchscreen.
    public class Touchscreen : Pointer
    {
        public static Touchscreen current => null;

        Touchscreen() : base(() => default, () => default) { }

        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(Array.Empty<TouchControl>());
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct TouchState { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        readonly DeviceInput.ButtonState state;

        internal ButtonControl(DeviceInput.ButtonState state)
        {
            this.state = state;
            reader = () => state.Pressed ? 1f : 0f;
        }

        public bool isPressed => state.Pressed;
        public bool wasPressedThisFrame => state.Down;
        public bool wasReleasedThisFrame => state.Up;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(DeviceInput.ButtonState state) : base(state) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(Func<Vector2> read) { reader = read; }
    }

    public class DeltaControl : Vector2Control
    {
        internal DeltaControl(Func<Vector2> read) : base(read) { }
    }

    public class IntegerControl : InputControl<int> { }

    public class TouchPhaseControl : InputControl<TouchPhase> { }

    public class TouchControl : InputControl<TouchState>
    {
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public IntegerControl touchId { get; } = new IntegerControl();
        /// <summary>
        /// Every control of a touch reads as zero or default in this stub, because none of them has
        /// a source of values.
        /// </summary>
        public Vector2Control position { get; } = new Vector2Control(() => default);
        public DeltaControl delta { get; } = new DeltaControl(() => default);
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array ?? Array.Empty<TValue>(); }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
