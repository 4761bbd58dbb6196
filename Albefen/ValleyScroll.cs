/*
 * The texture of a RawImage drifts by moving its uvRect each frame, so the image repeats across
 * its own rect and the rect itself never moves. Update does nothing until Set has supplied an
 * image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>Drifting and swaying motion for a tiled image. The sway keeps the tiles from
    /// drifting in one mechanical line.</summary>
    internal sealed class ValleyScroll : MonoBehaviour
    {
        private RawImage image;
        private float tile;
        private float sway;
        private Vector2 speed;
        private Vector2 offset;

        public void Set(RawImage target, float tileSize, Vector2 velocity, float swayAmount)
        {
            image = target;
            tile = tileSize;
            speed = velocity;
            sway = swayAmount;
        }

        private void Update()
        {
            if (image == null)
            {
                return;
            }

            var area = ((RectTransform)transform).rect;
            // The velocity's y is flipped before it is added to the UV offset.
            offset += new Vector2(speed.x, -speed.y) * Time.unscaledDeltaTime;
            // The sway is added only to the drawn x and never to offset, so it swings around the
            // drift with a period of 2π/1.3 ≈ 4.8 s.
            var horizontal = offset.x + Mathf.Sin(Time.unscaledTime * 1.3f) * sway;
            // The UV size counts tiles across the rect: 400 units wide with tile 64 gives 6.25
            // repeats. Max(1) keeps a collapsed rect from producing a zero UV size.
            image.uvRect = new Rect(horizontal, offset.y, Mathf.Max(1f, area.width) / tile, Mathf.Max(1f, area.height) / tile);
        }
    }
}
