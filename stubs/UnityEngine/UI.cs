/*
 * Stand-in for the Unity engine's UI and TextMeshPro types, written from this project's calls.
 * Nothing is drawn or laid out. A Toggle keeps its state: setting isOn tells onValueChanged when
 * the value changes, SetIsOnWithoutNotify does not.
 */
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray()) listener(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public sealed class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// A new Selectable in this stub starts with navigation mode None, which is the struct's
        /// default, while in Unity it starts at Automatic.
        /// </summary>
        public Navigation navigation { get; set; }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; } = new();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// This stub only stores the value, while Unity's version also fades graphic in or out, as
        /// its isOn setter does.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, MidlineLeft }
    public enum TextWrappingModes { NoWrap, Normal }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
