// Stand-in for the Unity API (UnityEngine): not a Unity type; the host's pointer and eyes on the UI, dispatching
// pointer and select events the way Unity's EventSystem and input module do.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>Not a Unity type: lets the host (a text-driven player, tests) click, point and read the UI.</summary>
    public static class UIHost
    {
        const float Unseen = 0.01f;
        static GameObject s_Hovered;

        static UIHost() => Engine.Resetting += () => s_Hovered = null;

        /// <summary>
        /// A left click (press and release) at the middle of target. It lands on the topmost graphic that takes
        /// raycasts there: one of target's own unless another one is drawn over it (for a target without any, such
        /// as a label, whatever is under its middle, which counts as reaching target when it has the same click
        /// handler). Enter/exit, down, up and click go to the handlers as Unity sends them, so a
        /// Button runs onClick and a Toggle flips when they are interactable. True when the click reached target,
        /// false when target is inactive, takes no raycasts (CanvasGroup.blocksRaycasts, no GraphicRaycaster) or
        /// is covered; then the click still lands wherever it would, which on empty space clears the selection.
        /// As in Unity, nothing happens without an enabled EventSystem.
        /// </summary>
        public static bool Click(GameObject target)
        {
            var system = EventSystem.current;
            if (system == null) return false;
            GameObject landed = Land(target, out bool reached);
            MovePointer(landed);
            var data = new PointerEventData { button = PointerEventData.InputButton.Left };
            if (UIEvents.GetEventHandler<ISelectHandler>(landed) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null);
            if (landed == null) return false;
            GameObject pressed = UIEvents.ExecuteHierarchy<IPointerDownHandler>(landed, h => h.OnPointerDown(data));
            GameObject clickHandler = UIEvents.GetEventHandler<IPointerClickHandler>(landed);
            if (pressed == null) pressed = clickHandler;
            if (pressed == null) return reached;
            UIEvents.Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            if (pressed == UIEvents.GetEventHandler<IPointerClickHandler>(landed))
                UIEvents.Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
            return reached;
        }

        /// <summary>The texts a player would see: active, enabled, non-empty, not faded out by their colour or CanvasGroups; top to bottom, left to right.</summary>
        public static IEnumerable<TMP_Text> VisibleTexts()
            => InReadingOrder(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Where(IsVisible));

        /// <summary>The Selectables a click would work: visible, interactable and reached by the pointer; in reading order.</summary>
        public static IEnumerable<Selectable> Clickables()
            => InReadingOrder(Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None).Where(s =>
            {
                if (!s.IsActive() || !s.IsInteractable() || CanvasGroup.Alpha(s.transform) <= Unseen) return false;
                Land(s.gameObject, out bool reached);
                return reached;
            }));

        /// <summary>Whether a graphic shows: active and enabled in an enabled canvas, with colour and CanvasGroup alpha above 0.01, not scaled to nothing, and (for text) non-empty.</summary>
        public static bool IsVisible(Graphic graphic)
        {
            if (graphic == null || !graphic.isActiveAndEnabled) return false;
            if (graphic is TMP_Text text && string.IsNullOrWhiteSpace(text.text)) return false;
            if (graphic.color.a <= Unseen || CanvasGroup.Alpha(graphic.transform) <= Unseen) return false;
            Vector3 scale = graphic.transform.lossyScale;
            if (Mathf.Abs(scale.x) < 1e-4f || Mathf.Abs(scale.y) < 1e-4f) return false;
            bool inCanvas = false;
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas == null) continue;
                if (!canvas.enabled) return false;
                inCanvas = true;
            }
            return inCanvas;
        }

        // ---- pointer ----

        static void MovePointer(GameObject target)
        {
            GameObject old = s_Hovered;
            if (old == target) return;
            var data = new PointerEventData();
            // Everything from the old object up to the root both share gets exit, and from the new one enter.
            Transform common = null;
            if (old != null && target != null)
                for (Transform t = target.transform; t != null && common == null; t = t.parent)
                    if (old.transform.IsChildOf(t)) common = t;
            if (old != null)
                foreach (Transform t in Chain(old.transform, common))
                    UIEvents.Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
            s_Hovered = target;
            if (target != null)
                foreach (Transform t in Chain(target.transform, common))
                    UIEvents.Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
        }

        static List<Transform> Chain(Transform from, Transform until)
        {
            var chain = new List<Transform>();
            for (Transform t = from; t != null && t != until; t = t.parent) chain.Add(t);
            return chain;
        }

        // ---- raycasts ----

        // The object a pointer at target's middle lands on; reached is false when that is not target's own graphic.
        static GameObject Land(GameObject target, out bool reached)
        {
            reached = false;
            if (target == null || !target.activeInHierarchy) return null;
            var own = target.GetComponentsInChildren<Graphic>().Where(Raycastable).ToList();
            var all = Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None).Where(Raycastable).ToList();
            if (own.Count == 0)
            {
                // Nothing of its own takes raycasts (a label, say): what is under its middle does, and the click
                // reaches target when that goes to the same click handler.
                if (!(target.transform is RectTransform rt) || Canvas.RootAbove(rt) == null) return null;
                Vector2 middle = Middle(rt);
                Graphic under = Topmost(all.Where(g => Contains(g, middle)));
                if (under == null) return null;
                GameObject handler = UIEvents.GetEventHandler<IPointerClickHandler>(target);
                reached = handler != null && handler == UIEvents.GetEventHandler<IPointerClickHandler>(under.gameObject);
                return under.gameObject;
            }
            Vector2 point = Middle(target.transform as RectTransform ?? own[0].rectTransform);
            Graphic hit = Topmost(own.Where(g => Contains(g, point))) ?? Topmost(own);
            Graphic cover = Topmost(all.Where(g => !own.Contains(g) && Contains(g, point) && Compare(g.transform, hit.transform) > 0));
            reached = cover == null;
            return (cover ?? hit).gameObject;
        }

        static bool Raycastable(Graphic g)
        {
            if (g == null || !g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) return false;
            var canvas = g.GetComponentInParent<Canvas>();
            if (canvas == null || !canvas.enabled || Canvas.RootAbove(g.transform) == null) return false;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            return raycaster != null && raycaster.isActiveAndEnabled && CanvasGroup.BlocksRaycasts(g.transform);
        }

        static bool Contains(Graphic g, Vector2 screen)
            => RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, screen, null, out Vector2 local)
               && g.rectTransform.rect.Contains(local);

        internal static Vector2 Middle(RectTransform rt)
        {
            Rect r = rt.rect;
            return RectTransformUtility.LocalPointToScreenPoint(rt, new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f));
        }

        static Graphic Topmost(IEnumerable<Graphic> graphics)
        {
            Graphic top = null;
            foreach (var g in graphics)
                if (top == null || Compare(g.transform, top.transform) > 0) top = g;
            return top;
        }

        // Above 0 when a is drawn over b: overlay canvases over camera ones, then by sorting order, then later in the
        // hierarchy over earlier. Root canvases that tie are not ordered (0).
        static int Compare(Transform a, Transform b)
        {
            Canvas ca = Canvas.RootAbove(a), cb = Canvas.RootAbove(b);
            if (ca != cb)
            {
                int overlay = (ca.renderMode == RenderMode.ScreenSpaceOverlay).CompareTo(cb.renderMode == RenderMode.ScreenSpaceOverlay);
                return overlay != 0 ? overlay : ca.sortingOrder.CompareTo(cb.sortingOrder);
            }
            List<int> pa = Path(a, ca.transform), pb = Path(b, cb.transform);
            for (int i = 0; i < pa.Count && i < pb.Count; i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return pa.Count.CompareTo(pb.Count);
        }

        static List<int> Path(Transform t, Transform root)
        {
            var path = new List<int>();
            for (; t != null && t != root; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }

        // ---- order ----

        // Top to bottom by the middles on screen; middles less than 12 pixels apart in height make one row, read left to right.
        static IEnumerable<T> InReadingOrder<T>(IEnumerable<T> items) where T : Component
        {
            var placed = items.Select(c => (c, at: c.transform is RectTransform rt && Canvas.RootAbove(rt) != null ? Middle(rt) : Vector2.zero))
                .OrderByDescending(e => e.at.y).ToList();
            var ordered = new List<T>();
            for (int start = 0, end; start < placed.Count; start = end)
            {
                for (end = start + 1; end < placed.Count && placed[end - 1].at.y - placed[end].at.y < 12f; end++) { }
                ordered.AddRange(placed.GetRange(start, end - start).OrderBy(e => e.at.x).Select(e => e.c));
            }
            return ordered;
        }
    }
}
