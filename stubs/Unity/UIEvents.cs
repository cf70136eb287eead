// Stand-in for the Unity API (UnityEngine.Events, UnityEngine.EventSystems): UnityEvent, EventSystem, event data and handlers.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Calls.Add(call);

        public void Invoke()
        {
            foreach (var call in m_Calls.ToArray()) call?.Invoke();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in m_Calls.ToArray()) call?.Invoke(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public InputButton button { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;
        bool m_Selecting;

        static EventSystem() => Engine.Resetting += () => s_Systems.Clear();

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject currentSelectedGameObject => m_Selected != null ? m_Selected : null;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            if (selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                var data = new BaseEventData();
                UIEvents.Execute<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
                m_Selected = selected;
                UIEvents.Execute<ISelectHandler>(m_Selected, h => h.OnSelect(data));
            }
            finally { m_Selecting = false; }
        }

        // What Unity's input module beside the event system does with its default actions: Submit (Enter, the pad's
        // south button) goes to the selected object, and Navigate (the arrows, the d-pad, the left stick) moves the
        // selection, at once and again after half a second held, then every tenth of a second.
        Vector2 m_Way;
        float m_NextMove;

        void Update()
        {
            if (this != current) return;
            var selected = m_Selected != null && m_Selected.activeInHierarchy ? m_Selected.GetComponent<Selectable>() : null;
            Keyboard keys = Keyboard.current;
            Gamepad pad = Gamepad.current;
            // Submit here reaches the selected object only through its Selectable, by calling
            // Submit on it directly. Unity's input module instead sends a submit event
            // (ISubmitHandler) to the selected object, so any submit handler on it runs, whether
            // or not it is a Selectable.
            if (selected != null && (Pressed(keys, "enter") || Pressed(keys, "numpadEnter") || pad != null && pad.buttonSouth.wasPressedThisFrame))
                selected.Submit();
            Vector2 push = pad != null ? pad.leftStick.ReadValue() + pad.dpad.Vector : Vector2.zero;
            push += new Vector2(Held(keys, "rightArrow") - Held(keys, "leftArrow"), Held(keys, "upArrow") - Held(keys, "downArrow"));
            Vector2 way = Mathf.Abs(push.x) < 0.6f && Mathf.Abs(push.y) < 0.6f ? Vector2.zero
                : Mathf.Abs(push.x) > Mathf.Abs(push.y) ? new Vector2(Mathf.Sign(push.x), 0f) : new Vector2(0f, Mathf.Sign(push.y));
            bool move = way != Vector2.zero && (way != m_Way || Time.unscaledTime >= m_NextMove);
            if (move) m_NextMove = Time.unscaledTime + (way != m_Way ? 0.5f : 0.1f);
            m_Way = way;
            if (!move || selected == null || !selected.IsActive()) return;
            // The selection moves straight to the Selectable's Next in that direction, and no move
            // event is sent. Unity's input module instead sends a move event (IMoveHandler) to the
            // selected object, and its handlers, Selectable among them, choose where the selection
            // goes.
            var next = selected.Next(way);
            if (next != null && next.IsActive() && next.IsInteractable()) SetSelectedGameObject(next.gameObject);
        }

        static bool Pressed(Keyboard keys, string key) => ((InputSystem.Controls.ButtonControl)keys.Find(key)).wasPressedThisFrame;

        static float Held(Keyboard keys, string key) => ((InputSystem.Controls.ButtonControl)keys.Find(key)).ReadValue();

        void OnEnable() => s_Systems.Add(this);

        void OnDisable() => s_Systems.Remove(this);
    }

    /// <summary>Not a Unity type: the dispatch rules of Unity's ExecuteEvents, for this assembly.</summary>
    internal static class UIEvents
    {
        // Every enabled handler on the object itself; true when there was one.
        internal static bool Execute<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool handled = false;
            foreach (var c in target.GetComponents<Component>())
            {
                if (!(c is T handler) || c == null) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                handled = true;
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handled;
        }

        // The first object from target up its parents that can handle T.
        internal static GameObject GetEventHandler<T>(GameObject target) where T : class, IEventSystemHandler
        {
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        internal static bool CanHandle<T>(GameObject go) where T : class, IEventSystemHandler
        {
            if (go == null || !go.activeInHierarchy) return false;
            foreach (var c in go.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        // Runs on the first object up the parents that handles T, and returns it.
        internal static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(target);
            if (handler != null) Execute(handler, call);
            return handler;
        }
    }
}
