// Stands in for the Unity engine's UI packages (UnityEngine.UI, .Events, .EventSystems) and UnityEngine.VFX.
// A plain stand-in: values are kept and events raised; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        /// <summary>Calls each listener; an exception from one is logged, as Unity's event system does.</summary>
        public void Invoke()
        {
            foreach (var listener in _listeners.ToList())
            {
                try
                {
                    listener();
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToList())
            {
                try
                {
                    listener(arg0);
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The first live EventSystem, or null.</summary>
        public static EventSystem current => FindFirstObjectByType<EventSystem>();
    }

    public class PointerEventData
    {
        /// <summary>
        /// The event system argument is dropped in this stub, unlike Unity's PointerEventData,
        /// which keeps it.
        /// </summary>
        public PointerEventData(EventSystem eventSystem)
        {
        }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour, IRectUI
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        /// <summary>The nearest Canvas at or above this object.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Button : MonoBehaviour, IRectUI
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    /// <summary>value stays within 0..maxValue.</summary>
    public class Slider : MonoBehaviour, IRectUI
    {
        private float _maxValue = 1f;
        private float _value;

        public float maxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                this.value = _value;
            }
        }

        public float value
        {
            get { return _value; }
            set { _value = Math.Clamp(value, 0f, Math.Max(0f, _maxValue)); }
        }
    }

    public class CanvasScaler : MonoBehaviour, IRectUI
    {
    }

    public class GraphicRaycaster : MonoBehaviour, IRectUI
    {
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which rebuilds the layout under layoutRoot at
        /// once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        internal bool playing;

        /// <summary>
        /// Play and Stop only set the playing flag in this stub, while Unity's VisualEffect starts
        /// and stops the effect itself.
        /// </summary>
        public void Play() => playing = true;
        public void Stop() => playing = false;
    }
}
