// Stands in for Unity's UI Slider and TextMesh Pro's text: the value, the label text, and the slider's
// onValueChanged event, which a scene wires to a handler.
using System;

namespace UnityEngine.UI
{
    public class Slider
    {
        public class SliderEvent
        {
            event Action<float> listeners;
            public void AddListener(Action<float> call) => listeners += call;
            internal void Invoke(float value) => listeners?.Invoke(value);
        }

        float current;
        public readonly SliderEvent onValueChanged = new SliderEvent();

        public float value
        {
            get => current;
            set
            {
                if (current == value) return;
                // No minValue or maxValue clamp, unlike Unity.
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text;
    }
}
