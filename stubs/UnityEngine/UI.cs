// Stand-in for Unity's UI (uGUI) components: plain objects that hold their settings and render nothing.
// Layout work the game reads back is done for real: the root canvas is sized to the screen through
// its CanvasScaler, AspectRatioFitter fits its rectangle, ScrollRect moves its content, Text estimates
// its preferred size, and GraphicRaycaster finds the graphics under a screen point.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas => ParentCanvas(transform.parent) == null;
        public Canvas rootCanvas => isRootCanvas ? this : ParentCanvas(transform.parent).rootCanvas;

        internal static Canvas ParentCanvas(Transform from)
        {
            for (var t = from; t != null; t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled) return canvas;
            }
            return null;
        }

        /// <summary>Lays out every active canvas now: root canvases take the screen, then fitters run.</summary>
        public static void ForceUpdateCanvases()
        {
            // Unity's version runs the full layout and graphic rebuild. This one only sizes root
            // canvases and re-runs the AspectRatioFitters, so nothing else is laid out.
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude))
                if (canvas.isActiveAndEnabled && canvas.isRootCanvas) canvas.FitScreen();
            var fitters = new List<UI.AspectRatioFitter>(Object.FindObjectsByType<UI.AspectRatioFitter>(FindObjectsInactive.Exclude));
            // Parents before children, so a child fits inside its parent's fitted size.
            fitters.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (var fitter in fitters) fitter.Fit();
        }

        private static int Depth(Transform t)
        {
            var depth = 0;
            for (; t.parent != null; t = t.parent) depth++;
            return depth;
        }

        /// <summary>An overlay root canvas covers the screen: its size is the screen over the scale factor.</summary>
        internal void FitScreen()
        {
            // Screen-space camera canvases are sized and placed like overlay ones here. In Unity
            // they sit at the camera's plane distance, so their world position is not in screen
            // pixels.
            if (renderMode == RenderMode.WorldSpace || !(transform is RectTransform rect)) return;
            var scaler = GetComponent<UI.CanvasScaler>();
            scaleFactor = scaler != null && scaler.enabled ? scaler.ScaleFactorFor(Screen.width, Screen.height) : 1f;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width, Screen.height) / scaleFactor;
            rect.localScale = new Vector3(scaleFactor, scaleFactor, scaleFactor);
            rect.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rectangle's local space (overlay canvases: world space is screen pixels).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // The camera argument is ignored, so the point is read as a world position in screen
            // pixels. Unity uses the camera for screen-space camera and world-space canvases.
            var local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, camera, out var local) && rect.rect.Contains(local);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => Canvas.ParentCanvas(transform);
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public Text() { color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f); }

        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        // Estimates for a monospace face: a glyph is 0.6 em wide and a line is 1.15 em tall.
        private string Visible => supportRichText ? Tags.Replace(text ?? "", "") : text ?? "";
        private float CharWidth => fontSize * 0.6f;

        /// <summary>
        /// Font, fontStyle and best-fit settings don't enter these sizes here, unlike Unity, where
        /// the font's glyph metrics set them.
        /// </summary>
        public float preferredWidth
        {
            get
            {
                var widest = 0;
                foreach (var line in Visible.Split('\n')) widest = Math.Max(widest, line.Length);
                return widest * CharWidth;
            }
        }

        public float preferredHeight
        {
            get
            {
                var width = rectTransform != null ? rectTransform.rect.width : 0f;
                var perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Math.Max(1, (int)(width / CharWidth)) : int.MaxValue;
                var lines = 0;
                foreach (var line in Visible.Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private Graphic target;

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>Unset, it is the Graphic on the same object, as Unity's editor would wire it.</summary>
        public Graphic targetGraphic
        {
            get => target != null ? target : GetComponent<Graphic>();
            set => target = value;
        }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        /// <summary>Interactable, and no CanvasGroup above it turns interaction off.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) break;
                }
            }
            return true;
        }

        /// <summary>
        /// Unity's Selectable keeps IsActive as active-and-enabled, and its Button checks
        /// IsInteractable separately. Here IsActive also requires interactability, so a
        /// non-interactable selectable reads as inactive.
        /// </summary>
        public override bool IsActive() => base.IsActive() && IsInteractable();
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Unity's Button also fires onClick on a submit event; this one answers only a left
            // click.
            if (eventData.button == PointerEventData.InputButton.Left && IsActive()) onClick.Invoke();
        }
    }

    /// <summary>Scrolls its content inside the viewport on wheel and drag; position is clamped to the content's ends.</summary>
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic behaves like Clamped here: MoveTo stops at the ends, with no spring back and no
        /// inertia, unlike Unity.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        /// <summary>0 at the bottom of the content, 1 at the top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                var range = content != null ? content.rect.height - View.rect.height : 0f;
                return range <= 0f ? 1f : 1f - content.anchoredPosition.y / range;
            }
            set
            {
                if (content == null) return;
                var range = Mathf.Max(0f, content.rect.height - View.rect.height);
                MoveTo(new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * range));
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (content == null) return;
            var delta = eventData.scrollDelta * scrollSensitivity;
            // Wheel up moves the content down, showing what lies above.
            MoveTo(content.anchoredPosition + new Vector2(horizontal ? -delta.x : 0f, vertical ? -delta.y : 0f));
        }

        /// <summary>
        /// Empty, unlike Unity, which records where the drag starts. OnDrag here instead adds each
        /// event's delta, divided by the viewport's lossy x scale.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) { }

        /// <summary>
        /// Any mouse button drags here; Unity's ScrollRect ignores drags that are not made with the
        /// left button.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (content == null) return;
            var scale = View.lossyScale.x == 0f ? 1f : View.lossyScale.x;
            var delta = eventData.delta / scale;
            MoveTo(content.anchoredPosition + new Vector2(horizontal ? delta.x : 0f, vertical ? delta.y : 0f));
        }

        private void MoveTo(Vector2 position)
        {
            if (movementType != MovementType.Unrestricted)
            {
                var spare = content.rect.size - View.rect.size;
                // Top-pinned content (pivot y 1) moves up with positive y, between 0 and its overhang.
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, spare.y));
                position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, spare.x), 0f);
            }
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            // Unity passes normalizedPosition on both axes; here the x of the value is always 0.
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        private AspectMode mode;
        private float ratio = 1f;

        public AspectMode aspectMode { get => mode; set { mode = value; Fit(); } }
        public float aspectRatio { get => ratio; set { ratio = value; Fit(); } }

        protected virtual void Update() => Fit();

        /// <summary>Sizes the rectangle to the ratio; the parent modes centre it in the parent.</summary>
        internal void Fit()
        {
            if (!(transform is RectTransform rect) || mode == AspectMode.None || ratio <= 0f) return;
            var size = rect.rect.size;
            switch (mode)
            {
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.x / ratio);
                    return;
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.y * ratio);
                    return;
            }
            if (!(rect.parent is RectTransform parent)) return;
            var area = parent.rect.size;
            if (area.x <= 0f || area.y <= 0f) return;
            var fitWidth = mode == AspectMode.FitInParent ? area.y * ratio > area.x : area.y * ratio < area.x;
            var target = fitWidth ? new Vector2(area.x, area.x / ratio) : new Vector2(area.y * ratio, area.y);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = target - area;
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        protected virtual void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.isActiveAndEnabled && canvas.isRootCanvas) canvas.FitScreen();
        }

        internal float ScaleFactorFor(float width, float height)
        {
            // ConstantPhysicalSize falls back to the fixed scaleFactor here; Unity derives that
            // mode's factor from the screen's dpi.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return scaleFactor;
            var w = width / referenceResolution.x;
            var h = height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                // Matching blends width and height in log space: 0 follows width, 1 height.
                default: return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
            }
        }
    }

    /// <summary>Hits every raycast-target graphic of its canvas whose rectangle holds the point.</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            if (canvas.isRootCanvas) canvas.FitScreen();
            var order = 0;
            Walk(transform, eventData.position, canvas, true, ref order, resultAppendList);
        }

        // Depth-first in sibling order, which is drawing order: a higher depth is drawn on top.
        private void Walk(Transform node, Vector2 point, Canvas canvas, bool blocks, ref int order, List<RaycastResult> hits)
        {
            if (!node.gameObject.activeInHierarchy) return;
            var group = node.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) blocks = (blocks || group.ignoreParentGroups) && group.blocksRaycasts;
            var mask = node.GetComponent<RectMask2D>();
            // Points outside a RectMask2D hit nothing inside it.
            if (mask != null && mask.enabled && node is RectTransform clip && !RectTransformUtility.RectangleContainsScreenPoint(clip, point)) return;
            var graphic = node.GetComponent<Graphic>();
            order++;
            // A graphic is hit on its rectangle alone. Unity's Graphic.Raycast also asks
            // ICanvasRaycastFilter components on the object and its parents.
            if (blocks && graphic != null && graphic.isActiveAndEnabled && graphic.raycastTarget && node is RectTransform rect
                && RectTransformUtility.RectangleContainsScreenPoint(rect, point))
            {
                hits.Add(new RaycastResult
                {
                    gameObject = node.gameObject, module = this, depth = order, sortingOrder = canvas.sortingOrder, screenPosition = point
                });
            }
            for (var i = 0; i < node.childCount; i++)
            {
                var child = node.GetChild(i);
                var nested = child.GetComponent<Canvas>();
                // A nested canvas with its own raycaster casts its own part.
                if (nested != null && nested.enabled && child.GetComponent<GraphicRaycaster>() != null) continue;
                Walk(child, point, canvas, blocks, ref order, hits);
            }
        }
    }

    /// <summary>
    /// Stand-in only: lets the host and tests press UI without a pointer. Buttons listed are live
    /// (active in the hierarchy, enabled, interactable and not blocked by a CanvasGroup).
    /// </summary>
    public static class UiFeed
    {
        public static IEnumerable<Button> ActiveButtons()
        {
            foreach (var button in Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude))
                if (button.IsActive()) yield return button;
        }

        /// <summary>Invokes the button's onClick when it is live; returns whether it was.</summary>
        public static bool Click(Button button)
        {
            if (button == null || !button.IsActive()) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Sends one pointer event to the first handler at or above the object, e.g.
        /// Send(stick, data, ExecuteEvents.pointerDownHandler); returns the object that handled it.
        /// </summary>
        public static GameObject Send<T>(GameObject target, PointerEventData data, ExecuteEvents.EventFunction<T> call)
            where T : class, IEventSystemHandler => ExecuteEvents.ExecuteHierarchy(target, data, call);

        /// <summary>The live UI objects under a screen point, topmost first.</summary>
        public static List<RaycastResult> Raycast(Vector2 screenPosition)
        {
            var hits = new List<RaycastResult>();
            EventSystem.current?.RaycastAll(new PointerEventData(EventSystem.current) { position = screenPosition }, hits);
            return hits;
        }
    }
}
