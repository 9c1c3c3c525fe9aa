// A stand-in for the Unity engine: the UI components, events and text that the launcher uses.

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        event UnityAction listeners;

        public void AddListener(UnityAction call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T>
    {
        event UnityAction<T> listeners;

        public void AddListener(UnityAction<T> call) => listeners += call;
        public void Invoke(T value) => listeners?.Invoke(value);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : Component
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Component
    {
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        bool value;

        // Fires onValueChanged when the state changes
        public bool isOn
        {
            get => value;
            set
            {
                if (this.value == value)
                    return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class CanvasScaler : Component
    {
        public float scaleFactor = 1;
    }
}

namespace TMPro
{
    public enum FontStyles
    {
        Normal,
        Bold
    }

    /// <summary>
    /// In TextMeshPro, TMP_Text is abstract and added as a concrete subclass; this stub makes it a
    /// concrete component that the scene adds directly.
    /// </summary>
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public FontStyles fontStyle;
    }
}
