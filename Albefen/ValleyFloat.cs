/*
 * Offsets the element from the position captured in Awake by a sine wave of amplitude height and
 * one cycle per period seconds, rounded to whole units. It is driven by unscaled time, so it keeps
 * moving while time is scaled to zero.
 */
using UnityEngine;

namespace Albefen
{
    /// <summary>
    /// Bobs a UI element up and down around its rest position.
    /// </summary>
    internal sealed class ValleyFloat : MonoBehaviour
    {
        public float height = 6f;
        public float period = 3.2f;
        private RectTransform rect;
        private Vector2 rest;

        private void Awake()
        {
            this.rect = (RectTransform)this.transform;
            this.rest = this.rect.anchoredPosition;
        }

        private void Update()
        {
            var wave = Mathf.Round(Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / this.period) * this.height);
            this.rect.anchoredPosition = this.rest + new Vector2(0f, wave);
        }
    }
}
