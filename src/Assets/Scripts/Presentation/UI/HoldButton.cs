using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TorneRex.Presentation
{
    /// <summary>A press-and-hold control: onDown when the pointer goes down on it, onUp when
    /// it's released (touch SLAM and tilt buttons).</summary>
    public sealed class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public Action onDown, onUp;

        public void OnPointerDown(PointerEventData eventData) => onDown?.Invoke();
        public void OnPointerUp(PointerEventData eventData) => onUp?.Invoke();
    }
}
