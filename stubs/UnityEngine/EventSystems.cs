// Stand-in for Unity's EventSystems and the Input System UI module: pointer events, UI raycasts against
// RectTransform rectangles, and the module that turns the fed pointer (InputFeed) into handler calls.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Imitates Unity's UI event routing for one fed pointer. The input module raycasts each frame
    /// and sends pointer events through ExecuteEvents to the first handling object up the
    /// hierarchy. Select, submit, move, drop and potential-drag events have no counterpart here.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem?.GetComponent<BaseInputModule>(); }
        public BaseInputModule currentInputModule { get; }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public bool dragging { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        // Overlay canvases need no camera.
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
        public bool isValid => gameObject != null;
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            // Here the most recently enabled or assigned system is current, whereas Unity keeps
            // the earliest enabled one at the front of its list unless current is assigned.
            get => systems.Count > 0 ? systems[systems.Count - 1] : null;
            set { if (value != null) { systems.Remove(value); systems.Add(value); } }
        }

        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;

        protected virtual void OnEnable()
        {
            systems.Remove(this);
            systems.Add(this);
        }

        protected virtual void OnDisable() => systems.Remove(this);

        /// <summary>
        /// Only stores the object; unlike Unity, it sends no deselect or select events to the old
        /// and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>Every raycast target under the point, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in Object.FindObjectsByType<BaseRaycaster>(FindObjectsInactive.Exclude))
                if (raycaster.IsActive()) raycaster.Raycast(eventData, raycastResults);
            // Sorts by sortingOrder, then by depth, both descending; Unity's comparer also weighs
            // raycaster priorities, sorting layer and distance.
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder)
                : b.depth.CompareTo(a.depth));
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// Ignores pointerId and raycasts afresh at the position of Pointer.current; Unity instead
        /// asks the current input module about the pointer's last processed state.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var pointer = InputSystem.Pointer.current;
            if (pointer == null) return false;
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = pointer.position.ReadValue() }, hits);
            return hits.Count > 0;
        }
    }

    /// <summary>Sends events up the hierarchy to the first object with a live handler, as Unity does.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<in T>(T handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, d) => h.OnScroll((PointerEventData)d);

        private static List<T> Handlers<T>(GameObject target) where T : class, IEventSystemHandler
        {
            var found = new List<T>();
            if (target == null || !target.activeInHierarchy) return found;
            foreach (var component in target.GetComponents<Component>())
                if (component is T handler && (!(component is Behaviour b) || b.isActiveAndEnabled)) found.Add(handler);
            return found;
        }

        public static bool CanHandle<T>(GameObject target) where T : class, IEventSystemHandler => Handlers<T>(target).Count > 0;

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : class, IEventSystemHandler
        {
            // Here a handler's exception reaches the caller, whereas Unity catches and logs each
            // one and carries on with the remaining handlers.
            var handlers = Handlers<T>(target);
            foreach (var handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : class, IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target != null) Execute(target, eventData, functor);
            return target;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>
    /// Each frame reads Pointer.current and sends enter/exit, down, drag, up, click and scroll events
    /// to the UI under it, so a fed pointer press on a Button clicks it.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        private readonly List<RaycastResult> hits = new List<RaycastResult>();
        private readonly List<GameObject> hovered = new List<GameObject>();
        private PointerEventData data;
        private GameObject clickTarget;

        protected virtual void Update()
        {
            var system = GetComponent<EventSystem>();
            var pointer = Pointer.current;
            if (system == null || pointer == null) return;
            data ??= new PointerEventData(system);
            data.pointerId = pointer is Touchscreen ? 0 : -1;
            data.position = pointer.position.ReadValue();
            data.delta = pointer.delta.ReadValue();
            system.RaycastAll(data, hits);
            var hit = hits.Count > 0 ? hits[0] : default;
            data.pointerCurrentRaycast = hit;
            Hover(pointer is Touchscreen && !pointer.press.isPressed && !pointer.press.wasReleasedThisFrame ? null : hit.gameObject);

            var press = pointer.press;
            if (press.wasPressedThisFrame)
            {
                data.pressPosition = data.position;
                data.pointerPressRaycast = hit;
                data.clickCount = 1;
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(hit.gameObject, data, ExecuteEvents.pointerDownHandler);
                clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit.gameObject);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(hit.gameObject);
                data.dragging = false;
            }
            // A drag begins on the first frame with any movement while pressed; Unity waits until
            // the pointer has moved past the event system's pixel drag threshold.
            if (data.pointerDrag != null && (press.isPressed || press.wasReleasedThisFrame) && data.delta != Vector2.zero)
            {
                if (!data.dragging)
                {
                    data.dragging = true;
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
            if (press.wasReleasedThisFrame)
            {
                if (data.pointerPress != null) ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (clickTarget != null && clickTarget == ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit.gameObject))
                    ExecuteEvents.Execute(clickTarget, data, ExecuteEvents.pointerClickHandler);
                if (data.dragging && data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.pointerPress = data.pointerDrag = clickTarget = null;
                data.dragging = false;
            }
            var scroll = pointer is Mouse mouse ? mouse.scroll.ReadValue() : Vector2.zero;
            if (scroll != Vector2.zero)
            {
                data.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy(hit.gameObject, data, ExecuteEvents.scrollHandler);
            }
        }

        /// <summary>Exit for objects the pointer left, enter for the ones it entered, hit and its parents.</summary>
        private void Hover(GameObject target)
        {
            var chain = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var old in hovered)
                if (old != null && !chain.Contains(old)) ExecuteEvents.Execute(old, data, ExecuteEvents.pointerExitHandler);
            for (var i = chain.Count - 1; i >= 0; i--)
                if (!hovered.Contains(chain[i])) ExecuteEvents.Execute(chain[i], data, ExecuteEvents.pointerEnterHandler);
            hovered.Clear();
            hovered.AddRange(chain);
            data.pointerEnter = target;
        }
    }
}
