// Stand-in for Unity UI, TextMeshPro, UnityEvents and UnityEngine.Pool: the state a player sees and
// the events a click or a value change raises; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase { internal abstract UnityEventBase Copy(); }
    public partial class UnityEvent : UnityEventBase
    {
        List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => _listeners.Add(a);
        public void Invoke() { foreach (var a in _listeners.ToArray()) a(); }
        internal override UnityEventBase Copy() { var e = (UnityEvent)MemberwiseClone(); e._listeners = new List<UnityAction>(_listeners); return e; }
    }
    public partial class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _listeners.Add(a);
        public void Invoke(T0 v) { foreach (var a in _listeners.ToArray()) a(v); }
        internal override UnityEventBase Copy() { var e = (UnityEvent<T0>)MemberwiseClone(); e._listeners = new List<UnityAction<T0>>(_listeners); return e; }
    }
}

namespace UnityEngine
{
    public partial class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    public partial class Image : Behaviour
    {
        public Color color = Color.white;
        public float fillAmount = 1f;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public partial class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
    }

    /// <summary>Setting a new value raises onValueChanged, as a drag would.</summary>
    public partial class Slider : Behaviour
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue = 0f, maxValue = 1f;
        [SerializeField] float m_Value;
        public float value
        {
            get => m_Value;
            set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public partial class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public partial class TMP_Dropdown : Behaviour
    {
        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<string> options = new List<string>();
        [SerializeField] int m_Value;
        public int value
        {
            get => m_Value;
            set { int v = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1)); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); }
        }
    }

    public partial class TMP_InputField : Behaviour
    {
        public string text = "";
        bool _focused;
        public bool isFocused => _focused && gameObject.activeInHierarchy;
        /// <summary>
        /// Focus is given at once. TextMeshPro's ActivateInputField takes effect on the next
        /// update, so there isFocused stays false for the rest of the frame.
        /// </summary>
        public void ActivateInputField() => _focused = true;
        public void DeactivateInputField() => _focused = false;
        void OnDisable() => _focused = false;
    }
}

namespace UnityEngine.Pool
{
    /// <summary>Real pooling: released items wait in a stack; past maxSize they are destroyed.</summary>
    public partial class ObjectPool<T> where T : class
    {
        readonly Stack<T> _free = new Stack<T>();
        readonly Func<T> _create;
        readonly Action<T> _onGet, _onRelease, _onDestroy;
        readonly bool _check;
        readonly int _max;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        { _create = createFunc; _onGet = actionOnGet; _onRelease = actionOnRelease; _onDestroy = actionOnDestroy; _check = collectionCheck; _max = maxSize; }

        public T Get()
        {
            T item;
            if (_free.Count > 0) item = _free.Pop();
            else item = _create();
            _onGet?.Invoke(item);
            return item;
        }

        public void Release(T item)
        {
            if (_check && _free.Contains(item)) throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _onRelease?.Invoke(item);
            if (_free.Count < _max) _free.Push(item);
            else _onDestroy?.Invoke(item);
        }
    }
}
