using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>Turns its RectTransform clockwise at a steady rate: the "working" ring.</summary>
    public sealed class UISpinner : MonoBehaviour
    {
        const float DegreesPerSecond = 300f;
        float _angle;

        void Update()
        {
            _angle = (_angle - DegreesPerSecond * Time.unscaledDeltaTime) % 360f;
            transform.localRotation = Quaternion.Euler(0f, 0f, _angle);
        }
    }
}
