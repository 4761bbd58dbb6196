/*
 * A RectTransform is pushed to a random offset each frame until a deadline passes, then held at
 * the position it had when Shake was first called. The offset is written in LateUpdate, after the
 * frame's other Update calls.
 */
using UnityEngine;

namespace Albefen
{
    /// <summary>Jolts a rect-transform off its resting place for a moment. It acts after layout so
    /// the UI can't settle it back to rest mid-shake.</summary>
    internal sealed class ValleyShaker : MonoBehaviour
    {
        private RectTransform rect;
        private Vector2 rest;
        private float until;
        private float strength;

        public void Shake(float duration, float amount)
        {
            // The rest position is captured only on the first Shake, so a shake started mid-shake
            // still returns to the original spot.
            if (rect == null)
            {
                rect = (RectTransform)transform;
                rest = rect.anchoredPosition;
            }

            // A new call replaces the remaining time and strength instead of adding to them.
            until = Time.unscaledTime + duration;
            strength = amount;
        }

        private void LateUpdate()
        {
            if (rect == null)
            {
                return;
            }

            if (Time.unscaledTime >= until)
            {
                // Once the shake ends, the rest position is written again every frame.
                rect.anchoredPosition = rest;
            }
            else
            {
                // Each frame picks a new point within a circle of radius strength around the rest
                // position.
                rect.anchoredPosition = rest + Random.insideUnitCircle * strength;
            }
        }
    }
}
