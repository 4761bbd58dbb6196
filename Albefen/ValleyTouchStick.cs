/*
 * One pointer at a time is tracked on a ring, and its position becomes one of eight grid
 * directions plus a run flag, reported through the callback given to Bind. Pointer down claims the
 * stick, and drags or releases from other pointers are ignored. Follow moves the knob and applies
 * the dead zone, snapping and holding. Set recolours the labels and knob and invokes the callback
 * only when the direction or run flag changes. Release, on pointer up or disable, recentres
 * everything.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>The valley's on-screen thumbstick. It reads eight directions around a centre, ignores
    /// a push inside the dead zone, reports running when pushed to the rim, and keeps the direction
    /// already held through a little drift.</summary>
    internal sealed class ValleyTouchStick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// DeadZone and RunAt are fractions of the ring's radius, where 1 is the rim.
        /// </summary>
        private const float DeadZone = 0.22f;
        private const float RunAt = 0.92f;
        private const float Sticky = 8f; // extra degrees the held direction keeps

        private RectTransform ring;
        private RectTransform knob;
        private Image knobImage;
        private Text[] arrows;
        private Color idle;
        private Color lit;
        private Color runColour;
        private Color knobColour;
        private System.Action<Vector2Int, bool> callback;
        /// <summary>
        /// Id of the pointer holding the stick, or null while it is free.
        /// </summary>
        private int? pointer;
        private Vector2Int current;
        private bool running;

        public void Bind(RectTransform ringRect, RectTransform knobRect, Text[] arrowLabels,
            Color arrowIdle, Color arrowLit, Color knobRun,
            System.Action<Vector2Int, bool> onChange)
        {
            ring = ringRect;
            knob = knobRect;
            knobImage = knob.GetComponent<Image>();
            knobColour = knobImage.color;
            arrows = arrowLabels;
            idle = arrowIdle;
            lit = arrowLit;
            runColour = knobRun;
            callback = onChange;
        }

        public void OnPointerDown(PointerEventData data)
        {
            // A second finger is ignored while one already holds the stick.
            if (pointer.HasValue)
            {
                return;
            }

            pointer = data.pointerId;
            if (knobImage != null)
            {
                knobImage.color = Color.white;
            }

            Follow(data);
        }

        public void OnDrag(PointerEventData data)
        {
            if (pointer == data.pointerId)
            {
                Follow(data);
            }
        }

        public void OnPointerUp(PointerEventData data)
        {
            if (pointer == data.pointerId)
            {
                Release();
            }
        }

        private void OnDisable()
        {
            Release();
        }

        private void Follow(PointerEventData data)
        {
            // Converts the screen point into the ring's local space and gives up for this event if
            // that fails.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ring, data.position, data.pressEventCamera, out var local))
            {
                return;
            }

            // The ring's half-width is used as its radius. With width 200, a finger 50 right of
            // centre gives a distance of 0.5: past the dead zone but short of running.
            var radius = ring.rect.width * 0.5f;
            var offset = local - ring.rect.center;
            var unit = offset / radius;
            var distance = unit.magnitude;

            // The knob follows the finger but stays inside the ring.
            var travel = radius - knob.rect.width * 0.5f;
            // Travel stops the knob's edge at the ring's edge.
            knob.anchoredPosition = Vector2.ClampMagnitude(offset, travel);

            Vector2Int next;
            // Degrees with 0 to the right and 90 up, from −180 to 180.
            var angle = Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg;
            if (distance < DeadZone)
            {
                // Inside the dead zone the stick reads as centred.
                next = Vector2Int.zero;
            }
            else
            {
                // Rounds to the nearest multiple of 45°: for example, 100° becomes 2, which is
                // straight up.
                var snapped = Mathf.RoundToInt(angle / 45f);
                if (current != Vector2Int.zero)
                {
                    // Close to the direction already held, keep it, so small wobbles don't flip
                    // between neighbouring directions.
                    var held = Mathf.Atan2(-current.y, current.x) * Mathf.Rad2Deg;
                    // The held angle undoes the flipped y. The window is 22.5 + 8 = 30.5°, so
                    // while holding right, a finger at 28° stays right instead of rounding to
                    // up-right.
                    if (Mathf.Abs(Mathf.DeltaAngle(angle, held)) < 180f / 8f + Sticky)
                    {
                        snapped = Mathf.RoundToInt(held / 45f);
                    }
                }

                var chosen = snapped * 45f * Mathf.Deg2Rad;
                // The cos and sin of a multiple of 45° round to −1, 0 or 1, because a diagonal's
                // 0.707 rounds to 1. The y is negated so that up on screen is −1.
                next = new Vector2Int(
                    Mathf.RoundToInt(Mathf.Cos(chosen)),
                    -Mathf.RoundToInt(Mathf.Sin(chosen)));
            }

            // Running needs both a direction and a push to at least 0.92 of the radius.
            Set(next, next != Vector2Int.zero && distance >= RunAt);
        }

        private void Release()
        {
            // Safe to reach before Bind, because the knob, image, label and callback are each
            // checked for null.
            pointer = null;
            if (knob != null)
            {
                knob.anchoredPosition = Vector2.zero;
            }

            if (knobImage != null)
            {
                knobImage.color = knobColour;
            }

            Set(Vector2Int.zero, false);
        }

        private void Set(Vector2Int next, bool run)
        {
            // If nothing changed, the labels are not recoloured and the callback is not repeated.
            if (next == current && run == running)
            {
                return;
            }

            current = next;
            running = run;

            if (arrows != null)
            {
                // Up, right, down, left - the order the four cardinal labels sit in the ring.
                var faces = new[] { new Vector2Int(0, -1), Vector2Int.right, new Vector2Int(0, 1), Vector2Int.left };
                // The faces array has four entries, so there can be no more than four arrow
                // labels.
                for (var index = 0; index < arrows.Length; index++)
                {
                    // Each label compares only its own axis, so a diagonal such as (1, −1) lights
                    // both the right and the up labels.
                    var along = faces[index].x != 0 ? faces[index].x == current.x : faces[index].y == current.y;
                    arrows[index].color = current != Vector2Int.zero && along ? lit : idle;
                }
            }

            if (knobImage != null)
            {
                // The run colour wins over everything, then white while held, then the colour the
                // knob had when bound.
                knobImage.color = run ? runColour : pointer.HasValue ? Color.white : knobColour;
            }

            callback?.Invoke(current, running);
        }

        /// <summary>Round sprites drawn in code, so the stick needs no art asset to look round.
        /// Pixels outside the circle are left fully transparent.</summary>
        public static Sprite Disc(int size, Color fill, Color rim, int rimWidth)
        {
            // Point filtering keeps the rim's stepped edge sharp.
            var texture = new Texture2D(size, size) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            var centre = size * 0.5f;
            for (var row = 0; row < size; row++)
            {
                for (var col = 0; col < size; col++)
                {
                    // Distance runs from each pixel's centre. With size 64 and rimWidth 4, pixels
                    // beyond 32 are transparent, 28 to 32 are rim, and the rest is fill.
                    var distance = Mathf.Sqrt((col + 0.5f - centre) * (col + 0.5f - centre) + (row + 0.5f - centre) * (row + 0.5f - centre));
                    pixels[row * size + col] = distance > centre ? new Color32(0, 0, 0, 0)
                        : distance > centre - rimWidth ? (Color32)rim : (Color32)fill;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            // The pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, size, size), Vector2.one * 0.5f, 100f);
        }
    }
}
