/*
 * Drives the screen overlay's map, battle and bestiary views. Map labels are placed in priority
 * order against a growing list of occupied rectangles, and routes are painted as dashed lines into
 * a freshly built texture. The battle coroutines move the two fighter images and share one pool of
 * effect images, written by Effect and Burst and cleared by ResetActor. Effect sprites come from a
 * static per-pattern texture cache. ShowBestiary builds the bestiary once, sets the tab counts,
 * then FilterBestiary fills the tiles and hands off to the layout and selection refresh.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Albefen
{
    internal sealed partial class ValleyHud
    {
        /// <summary>
        /// Lays out map labels in priority order: the selected place, then the goal, then the
        /// remaining landmarks. Each label takes the first free spot it finds among five vertical
        /// offsets on either side of its pin.
        /// </summary>
        private void LayoutAtlasLabels()
        {
            atlasLabelSize = atlasPlot.rect.size;
            // Scales the positions by the plot size, so the anchors stay in 0..1 plot units and
            // the pins are in the pixels the label widths and the plot edge are measured in.
            Vector2[] pins = atlasPositions.Select(position => Vector2.Scale(position, atlasLabelSize)).ToArray();
            // Reserves three corner areas before any label is placed: 42x28 at the top left, 86x24
            // at the bottom right, and a bottom-left strip whose width is plot width * 5 /
            // atlasData.widthKm + 12.
            List<Rect> occupied = new List<Rect>
            {
                new Rect(3f, atlasLabelSize.y - 30f, 42f, 28f),
                new Rect(3f, 0f, atlasLabelSize.x * 5f / atlasData.widthKm + 12f, 24f),
                new Rect(atlasLabelSize.x - 86f, 0f, 86f, 24f)
            };
            // Hides every label first, so a label only shows if this pass places it.
            foreach (Image plate in atlasLabels) { plate.gameObject.SetActive(false); }
            List<int> order = new List<int> { atlasSelected };
            // The goal is only added when it is a valid label index and not already first as the
            // selected place.
            if (atlasGoal >= 0 && atlasGoal < atlasLabels.Length && atlasGoal != atlasSelected) { order.Add(atlasGoal); }
            // Landmarks skip the locked place and anything already queued, so no id is queued
            // twice; the selected place is still queued even when it is the locked one.
            order.AddRange(AtlasLandmarks.Where(id => id != atlasLocked && id != atlasSelected && id != atlasGoal));
            foreach (int id in order)
            {
                Image plate = atlasLabels[id];
                Vector2 anchor = atlasPositions[id], pin = pins[id];
                float width = plate.GetComponentInChildren<Text>(true).preferredWidth + 8f;
                // Starts on the left when a right-side label would run past the plot edge. For
                // example, pin.x 300, width 60 and plot width 360 give 300 + 60 + 10 = 370 > 360,
                // so left is tried first.
                bool preferLeft = pin.x + width + 10f > atlasLabelSize.x;
                // Vertical shifts are tried nearest first: 0, then 13 above and below, then 26. At
                // each shift the preferred side is tried before the other side.
                int[] offsets = { 0, 13, -13, 26, -26 };
                bool placed = false;
                foreach (int offset in offsets)
                {
                    if (PlaceAtlasLabel(id, anchor, pin, width, preferLeft, offset, occupied) ||
                        PlaceAtlasLabel(id, anchor, pin, width, !preferLeft, offset, occupied)) { placed = true; break; }
                }
                // Only the selected place is forced onto the map when every spot failed. Other
                // unplaced labels stay hidden.
                if (!placed && id == atlasSelected)
                {
                    // The forced label sits 7 px beside the pin and runs 16 px tall, from -7 to 9.
                    // It ignores the occupied areas and is tinted Picked.
                    float x = preferLeft ? -width - 7f : 7f;
                    Attach(plate.rectTransform, anchor, anchor, new Vector2(x, -7f), new Vector2(x + width, 9f));
                    plate.color = Picked;
                    plate.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the route overlay as a width x height texture and draws each exit between two
        /// zones as a dashed line about 3.6 px wide.
        /// </summary>
        private void DrawAtlasRoutes(int width, int height)
        {
            // Destroys the previous texture before replacing it, so repeated redraws don't keep
            // old textures alive.
            if (atlasRouteTexture != null) { Destroy(atlasRouteTexture); }
            atlasRouteTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            atlasRouteTexture.filterMode = FilterMode.Bilinear;
            atlasRouteTexture.wrapMode = TextureWrapMode.Clamp;
            // Color32 defaults to all zeros, so every pixel left unpainted is fully transparent.
            Color32[] pixels = new Color32[width * height];
            // Treats atlasPositions as normalized 0..1 coordinates: 0 lands on the first pixel and
            // 1 on pixel width-1 or height-1.
            Vector2 scale = new Vector2(width - 1, height - 1);
            foreach (Zone area in atlasZones)
            {
                // Only draws an exit from its lower-id zone, so a link listed by both zones is
                // painted once. An exit listed only by the higher-id zone is not drawn.
                foreach (Exit exit in area.exits.Where(exit => area.id < exit.id))
                {
                    Vector2 a = Vector2.Scale(atlasPositions[area.id], scale);
                    Vector2 b = Vector2.Scale(atlasPositions[exit.id], scale);
                    Vector2 delta = b - a;
                    float length = delta.magnitude;
                    Vector2 direction = delta.normalized;
                    // A route touching the locked place is drawn in a dimmer, more transparent
                    // grey instead of green.
                    Color32 color = area.id == atlasLocked || exit.id == atlasLocked
                        ? new Color32(105, 104, 96, 188) : new Color32(45, 80, 60, 225);
                    // Scans only the segment's bounding box, padded by 3 px and clamped to the
                    // texture, rather than the whole image.
                    int left = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - 3f));
                    int right = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + 3f));
                    int bottom = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - 3f));
                    int top = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + 3f));
                    for (int y = bottom; y <= top; y++)
                    {
                        for (int x = left; x <= right; x++)
                        {
                            Vector2 offset = new Vector2(x, y) - a;
                            // along is the pixel's distance along the segment from a. across is
                            // its perpendicular distance from the line, taken from the 2D cross
                            // product with the unit direction.
                            float along = Vector2.Dot(offset, direction), across = Mathf.Abs(offset.x * direction.y - offset.y * direction.x);
                            // Dashes repeat every 13 px: 8 px painted and 5 px gap. Pixels within
                            // 1.8 px of the line on either side are painted.
                            if (along >= 0f && along <= length && along % 13f < 8f && across < 1.8f) { pixels[y * width + x] = color; }
                        }
                    }
                }
            }
            atlasRouteTexture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, which is why each redraw builds
            // a new texture instead of editing this one.
            atlasRouteTexture.Apply(false, true);
            atlasLinks.texture = atlasRouteTexture;
        }

        /// <summary>
        /// Makes six centred, non-raycasting effect images under the scene, all starting disabled.
        /// Burst spreads particles over the whole battleEffects array, while move trails use
        /// indices 0 to 3 and status effects use 0 to 2.
        /// </summary>
        private RawImage[] CreateBattleEffects()
        {
            RawImage[] effects = new RawImage[6];
            for (int index = 0; index < effects.Length; index++)
            {
                RawImage effect = New("Battle effect " + index, scene, typeof(RawImage)).GetComponent<RawImage>();
                effect.raycastTarget = false;
                effect.rectTransform.anchorMin = effect.rectTransform.anchorMax = Vector2.one * .5f;
                effect.enabled = false;
                effects[index] = effect;
            }
            return effects;
        }

        public void HideFighter(bool ally) { (ally ? allyArt : foeArt).enabled = false; }

        /// <summary>
        /// Pops a fighter in over 0.32 s of unscaled time, so it still plays when Time.timeScale is
        /// 0. The fighter grows from 55% scale, slides in from a side offset and fades up, with a
        /// burst below it.
        /// </summary>
        public IEnumerator SendOut(bool ally)
        {
            Image actor = ally ? allyArt : foeArt;
            Vector3 scale = actor.rectTransform.localScale;
            Vector2 origin = actor.rectTransform.localPosition;
            actor.enabled = true;
            const float duration = .32f;
            for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
            {
                // Quadratic ease-out: at t = 0.5, eased = 1 - 0.25 = 0.75, so most of the motion
                // happens early.
                float t = time / duration, eased = 1f - (1f - t) * (1f - t);
                actor.rectTransform.localScale = scale * Mathf.Lerp(.55f, 1f, eased);
                // Starts 64 px outward (left for the ally, right for the foe) and 24 px down,
                // reaching the rest position when eased = 1.
                actor.rectTransform.anchoredPosition = new Vector2(ally ? -64 : 64, -24) * (1f - eased);
                actor.color = new Color(1f, 1f, 1f, eased);
                Burst("NURMAL", origin + Vector2.down * 26f, t, 34f);
                yield return null;
            }
            // Restores the scale saved at the start; ResetActor then clears the offset and tint
            // and hides every effect image.
            actor.rectTransform.localScale = scale;
            ResetActor(actor);
        }

        /// <summary>
        /// Plays a move from the user toward the other fighter. Heal and def+ moves become a status
        /// animation on the user. Melee moves lunge, and other moves send a trail of four particles
        /// along an arc.
        /// </summary>
        public IEnumerator MoveAnimation(bool ally, Move move, bool landed)
        {
            Image actor = ally ? allyArt : foeArt, target = ally ? foeArt : allyArt;
            Vector2 from = actor.rectTransform.localPosition, targetPoint = target.rectTransform.localPosition;
            Vector2 forward = (targetPoint - from).normalized;
            // These self-targeted effects skip the lunge entirely; landed only decides whether the
            // tint and particles appear.
            if (move.effect == "heal" || move.effect == "def+") { yield return StatusAnimation(actor, move.effect, landed); yield break; }
            // Types without an entry in EffectPatterns, including a null type, fall back to
            // "NURMAL".
            string pattern = EffectPatterns.ContainsKey(move.type ?? "") ? move.type : "NURMAL";
            bool melee = pattern == "NURMAL" && string.IsNullOrEmpty(move.effect);
            // Peak height of the particle arc in px: 57 for ROCA, 40 for ARIA or BOSCH, 16
            // otherwise.
            float arc = pattern == "ROCA" ? 57 : pattern == "ARIA" || pattern == "BOSCH" ? 40 : 16;
            // When the move did not land, the trail overshoots past the target by 44 px along
            // the attack direction and ends 26 px higher.
            Vector2 endpoint = landed ? targetPoint : targetPoint + forward * 44f + Vector2.up * 26f;
            float duration = melee ? .26f : .38f;
            for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
            {
                float t = time / duration, wave = Mathf.Sin(t * Mathf.PI);
                // Lunge follows sin(πt), peaking at t = 0.5: 54 px for melee, 18 px otherwise.
                actor.rectTransform.anchoredPosition = forward * wave * (melee ? 54 : 18);
                // On a move that did not land, the target is pushed back along the attack line
                // from t = 0.47 to the end, up to 19 px at about t = 0.73.
                if (!landed && t > .47f)
                {
                    float impact = Mathf.Sin((t - .47f) / .53f * Mathf.PI) * 19f;
                    target.rectTransform.anchoredPosition = -forward * impact;
                }
                if (!melee)
                {
                    for (int index = 0; index < 4; index++)
                    {
                        // Each trailing particle starts 0.09 later, and t * 1.15 lets the lead
                        // particle arrive at t ≈ 0.87. Sizes run 34, 29, 24, 19 and opacities 1,
                        // 0.81, 0.62, 0.43.
                        float local = Mathf.Clamp01(t * 1.15f - index * .09f);
                        Vector2 point = Vector2.Lerp(from, endpoint, local) + Vector2.up * (Mathf.Sin(local * Mathf.PI) * arc);
                        Effect(index, pattern, point, 34 - index * 5, 1f - index * .19f, local * (pattern == "ROCA" ? 190 : 35));
                    }
                }
                yield return null;
            }
            ResetActor(actor);
            ResetActor(target);
            // A landed atk- move adds a status animation on the target after both fighters are
            // reset.
            if (landed && move.effect == "atk-") { yield return StatusAnimation(target, "atk-", true); }
        }

        /// <summary>
        /// Bobs the actor over 0.42 s. When landed, it also tints the actor toward the pattern
        /// colour by up to 55% and shows pattern particles; otherwise only the bob plays.
        /// </summary>
        private IEnumerator StatusAnimation(Image actor, string pattern, bool landed)
        {
            Vector2 center = actor.rectTransform.localPosition;
            float duration = .42f;
            for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
            {
                float t = time / duration, amount = Mathf.Sin(t * Mathf.PI);
                if (landed)
                {
                    Color tint = EffectPatterns[pattern].color;
                    actor.color = Color.Lerp(Color.white, tint, amount * .55f);
                    if (pattern == "def+")
                    {
                        // def+ shows one effect that grows from 48 to 86 px while fading in and
                        // out.
                        Effect(0, pattern, center, 48 + t * 38, amount, 0f);
                    }
                    else
                    {
                        for (int index = 0; index < 3; index++)
                        {
                            // Heal particles rise with time; any other pattern here falls.
                            float local = pattern == "heal" ? t : 1f - t;
                            // Three particles sit at x = -25, 0 and 25, and the middle one is
                            // lifted 16 px. For example, at t = 0 with heal, y runs -24, -8, -24.
                            Vector2 point = new Vector2((index - 1) * 25, -24 + local * 66 + index % 2 * 16);
                            Effect(index, pattern, center + point, 17 + amount * 5, amount, 0f);
                        }
                    }
                }
                // atk- dips the actor by 9 px, while other patterns lift it by 9 px.
                actor.rectTransform.anchoredPosition = Vector2.up * amount * (pattern == "atk-" ? -9 : 9);
                yield return null;
            }
            ResetActor(actor);
        }

        /// <summary>
        /// Flashes the hit fighter for 0.38 s with a burst of the attack type's pattern. A fainting
        /// fighter sinks and fades; otherwise it shakes and then settles.
        /// </summary>
        public IEnumerator HitAnimation(bool ally, bool fainted, string type)
        {
            Image target = ally ? allyArt : foeArt;
            Vector2 center = target.rectTransform.localPosition;
            string pattern = EffectPatterns.ContainsKey(type ?? "") ? type : "NURMAL";
            // Re-enables the target first, so a hidden fighter is still visible while it is hit.
            target.enabled = true;
            const float duration = .38f;
            for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
            {
                float t = time / duration;
                Burst(pattern, center, t, 50f);
                // A faint sinks 34 px linearly. Otherwise the target makes three full horizontal
                // shakes of 10 px that die out toward t = 1.
                target.rectTransform.anchoredPosition = fainted ? Vector2.down * (34f * t)
                    : Vector2.right * Mathf.Sin(t * 6f * Mathf.PI) * 10f * (1f - t);
                // The tint starts at the pattern colour and returns to white by the end.
                Color tint = Color.Lerp(Color.white, EffectPatterns[pattern].color, 1f - t);
                tint.a = fainted ? 1f - t : 1f;
                target.color = tint;
                yield return null;
            }
            // A fainted fighter stays hidden after the animation.
            target.enabled = !fainted;
            ResetActor(target);
        }

        /// <summary>
        /// Spreads every pooled effect image evenly around center (60° apart with six images). As t
        /// runs 0 to 1, they move out from 8 to 8 + radius px, shrink from 24 to 12 px, fade out
        /// and spin.
        /// </summary>
        private void Burst(string pattern, Vector2 center, float t, float radius)
        {
            for (int index = 0; index < battleEffects.Length; index++)
            {
                float angle = index * 2 * Mathf.PI / battleEffects.Length;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Effect(index, pattern, center + direction * (8 + radius * t), 24 - t * 12, 1f - t, index * 37 + t * 60f);
            }
        }

        /// <summary>
        /// Disabling all effect images here also clears particles from any other animation still
        /// running, since the pool is shared.
        /// </summary>
        private void ResetActor(Image actor)
        {
            actor.rectTransform.anchoredPosition = Vector2.zero;
            actor.color = Color.white;
            foreach (RawImage effect in battleEffects) { effect.enabled = false; }
        }

        /// <summary>
        /// Reuses the pooled image at index for one frame of a particle. Later calls with the same
        /// index overwrite it.
        /// </summary>
        private void Effect(int index, string pattern, Vector2 point, float size, float opacity, float angle)
        {
            RawImage effect = battleEffects[index];
            effect.texture = EffectTexture(pattern);
            effect.color = new Color(1f, 1f, 1f, opacity);
            effect.rectTransform.anchoredPosition = point;
            effect.rectTransform.sizeDelta = Vector2.one * size;
            effect.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
            effect.enabled = true;
        }

        private static Texture2D EffectTexture(string pattern)
        {
            // The null check also catches a cached texture that has since been destroyed, which
            // then gets rebuilt.
            if (EffectTextures.TryGetValue(pattern, out Texture2D cached) && cached != null) { return cached; }
            var template = EffectPatterns[pattern]; Color color = template.color; string[] rows = template.rows;
            // Width comes from the first row, so every row is expected to be the same length.
            Texture2D texture = new Texture2D(rows[0].Length, rows.Length) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < rows.Length; y++)
            {
                for (int x = 0; x < rows[0].Length; x++)
                {
                    // Rows are listed top first, while texture y counts from the bottom, so row 0
                    // is written to the top line. '#' is opaque pattern colour and anything else
                    // is transparent.
                    texture.SetPixel(x, rows.Length - y - 1, rows[y][x] == '#' ? color : Color.clear);
                }
            }
            // Uploads without mipmaps and frees the CPU copy before caching the texture under its
            // pattern name.
            texture.Apply(false, true); EffectTextures[pattern] = texture; return texture;
        }

        private bool BestiaryOpen { get { return bestiaryRoot != null && bestiaryRoot.gameObject.activeSelf; } }

        /// <summary>
        /// Hides the other screens, builds the bestiary on first use, stores the entries and back
        /// action, writes the counts into the first three tabs, then opens on filter 0.
        /// </summary>
        public void ShowBestiary(BestiaryEntry[] entries, System.Action back)
        {
            Hide();
            if (bestiaryRoot == null) { BuildBestiary(); }
            bestiaryBack = back; bestiaryEntries = entries;
            bestiaryRoot.gameObject.SetActive(true);
            bestiaryTabs[0].GetComponentInChildren<Text>().text = "Tüte " + entries.Length;
            bestiaryTabs[1].GetComponentInChildren<Text>().text = "Viste " + entries.Count(entry => entry.seen);
            bestiaryTabs[2].GetComponentInChildren<Text>().text = "Ciapà " + entries.Count(entry => entry.caught);
            // Clears the column count and tab focus before filtering, so FilterBestiary can set
            // focus again when the list is empty.
            bestiaryColumns = 0; bestiaryTabFocus = -1; FilterBestiary(0); RefreshHints();
        }

        private void CloseBestiary()
        {
            if (bestiaryRoot == null) { return; }
            bestiaryRoot.gameObject.SetActive(false);
            bestiaryBack = null;
        }

        /// <summary>
        /// Builds the bestiary hierarchy once: the title and count line, a row of four tabs, a
        /// scrolling tile grid with a position thumb and empty message, and a species card with
        /// portrait and details.
        /// </summary>
        private void BuildBestiary()
        {
            bestiaryRoot = Box("Bestiary", safeArea, Night).rectTransform;
            Attach(bestiaryRoot, Vector2.zero, Vector2.one, new Vector2(0, BarHeight), new Vector2(0, -BarHeight));
            Attach(BestiaryLabel("Bestiari dla valada", bestiaryRoot, 26, Cream).rectTransform,
                Vector2.up, Vector2.one, new Vector2(16f, -46f), new Vector2(-16f, -10f));
            bestiaryCount = BestiaryLabel("", bestiaryRoot, 13, Mist);
            Attach(bestiaryCount.rectTransform, Vector2.up, Vector2.one, new Vector2(16f, -67f), new Vector2(-16f, -47f));

            RectTransform filters = New("Filters", bestiaryRoot).GetComponent<RectTransform>();
            Attach(filters, Vector2.up, Vector2.one, new Vector2(16f, -112), new Vector2(-16f, -75));
            for (int index = 0; index < bestiaryTabs.Length; index++)
            {
                // Copies the loop index so each button's callback keeps its own tab number rather
                // than the loop variable's final value.
                int filter = index;
                // Only the fourth tab gets a fixed label here; ShowBestiary writes the other
                // three.
                Button button = MakeButton(index == 3 ? "Turna" : "", filters, () => UseBestiaryTab(filter), Navy, Mist, 15);
                bestiaryTabs[index] = button; FitBestiaryLabel(button.GetComponentInChildren<Text>(), 10, 15);
                // Each tab fills a quarter of the row, with a 5 px gap on its right except the
                // last.
                Attach(button.image.rectTransform, new Vector2(index * .25f, 0), new Vector2((index + 1) * .25f, 1),
                    new Vector2(0, 0), new Vector2(index == 3 ? 0 : -5, 0));
            }

            RectTransform main = New("Collection and species", bestiaryRoot).GetComponent<RectTransform>();
            Attach(main, Vector2.zero, Vector2.one, new Vector2(16f, 14f), new Vector2(-16f, -122f));
            bestiaryGrid = New("Species grid", main, typeof(Image), typeof(RectMask2D), typeof(ScrollRect)).GetComponent<RectTransform>();
            bestiaryGrid.GetComponent<Image>().color = Color.clear;
            bestiaryTileArea = New("Species tiles", bestiaryGrid).GetComponent<RectTransform>();
            // The top pivot keeps the tile area pinned to the top of the grid and lets it grow
            // downward.
            bestiaryTileArea.pivot = new Vector2(.5f, 1f);
            Attach(bestiaryTileArea, Vector2.up, Vector2.one, Vector2.zero, Vector2.zero);
            bestiaryScroll = bestiaryGrid.GetComponent<ScrollRect>();
            bestiaryScroll.content = bestiaryTileArea; bestiaryScroll.viewport = bestiaryGrid;
            // Vertical scrolling only, and content cannot be dragged past its ends.
            bestiaryScroll.horizontal = false; bestiaryScroll.movementType = ScrollRect.MovementType.Clamped;
            bestiaryScroll.scrollSensitivity = 37;
            // Moves the thumb on every scroll change, including drags and wheel input.
            bestiaryScroll.onValueChanged.AddListener(_ => PlaceBestiaryThumb());
            Image thumb = Box("Scroll position", bestiaryGrid, Teal);
            thumb.raycastTarget = false;
            bestiaryThumb = thumb.rectTransform;
            bestiaryEmpty = BestiaryLabel("", bestiaryGrid, 17, Mist, TextAnchor.MiddleCenter);
            Attach(bestiaryEmpty.rectTransform, Vector2.zero, Vector2.one, new Vector2(12, 12), new Vector2(-12, -12));

            bestiaryCard = Box("Species card", main, Cream).rectTransform;
            bestiaryDisplay = Box("Portrait display", bestiaryCard, Navy).rectTransform;
            Attach(Box("Portrait base", bestiaryDisplay, NavyLine).rectTransform,
                new Vector2(.16f, .1f), new Vector2(.84f, .12f), Vector2.zero, Vector2.zero);
            bestiaryPortrait = New("Species portrait", bestiaryDisplay, typeof(Image)).GetComponent<Image>();
            bestiaryPortrait.preserveAspect = true; bestiaryPortrait.raycastTarget = false;
            Attach(bestiaryPortrait.rectTransform, Vector2.zero, Vector2.one, new Vector2(8, 12), new Vector2(-8, -8));
            bestiaryUnknown = BestiaryLabel("?", bestiaryDisplay, 56, Mist, TextAnchor.MiddleCenter);
            Attach(bestiaryUnknown.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            bestiaryDetails = New("Species description", bestiaryCard).GetComponent<RectTransform>();
            bestiaryStatus = BestiaryLabel("", bestiaryDetails, 12, Brown);
            Attach(bestiaryStatus.rectTransform, Vector2.up, Vector2.one, new Vector2(0, -20), Vector2.zero);
            bestiaryName = BestiaryLabel("", bestiaryDetails, 24, Ink);
            Attach(bestiaryName.rectTransform, Vector2.up, Vector2.one, new Vector2(0, -49), new Vector2(0, -22));
            bestiaryTypeBadge = Box("Species type", bestiaryDetails, Navy);
            Attach(bestiaryTypeBadge.rectTransform, Vector2.up, Vector2.up, new Vector2(0, -75), new Vector2(110, -53));
            bestiaryType = BestiaryLabel("", bestiaryTypeBadge.transform, 12, Cream, TextAnchor.MiddleCenter);
            Attach(bestiaryType.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            bestiaryLore = BestiaryLabel("", bestiaryDetails, 15, Ink, TextAnchor.UpperLeft);
            bestiaryLore.fontStyle = FontStyle.Normal;
            Attach(bestiaryLore.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -82));
        }

        private Text BestiaryLabel(string value, Transform parent, int size, Color tint, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // Passes "Text" to Label when the value is empty, then sets the real value right
            // after.
            Text text = Label(string.IsNullOrEmpty(value) ? "Text" : value, parent, size, tint, true);
            // The minimum best-fit size is capped at 10, so labels at or under size 10 never
            // shrink.
            text.text = value; text.alignment = alignment; FitBestiaryLabel(text, Mathf.Min(size, 10), size);
            return text;
        }

        private static void FitBestiaryLabel(Text label, int min, int max)
        {
            label.resizeTextForBestFit = true; label.resizeTextMinSize = min; label.resizeTextMaxSize = max;
        }

        /// <summary>
        /// Rebuilds the visible list for a tab (0 all, 1 seen, anything else caught) and keeps the
        /// same species selected when it is still visible. It then refreshes tiles, counts, the
        /// empty message, layout and selection.
        /// </summary>
        private void FilterBestiary(int filter)
        {
            // Remembers the selected species by number, since its index changes with the filter.
            int previous = bestiaryVisible != null && bestiarySelected >= 0 && bestiarySelected < bestiaryVisible.Length
                ? bestiaryVisible[bestiarySelected].number : -1;
            bestiaryFilter = filter;
            bestiaryVisible = bestiaryEntries.Where(entry => filter == 0 || (filter == 1 ? entry.seen : entry.caught)).ToArray();
            // FindIndex gives -1 when the remembered species is not in the new list.
            bestiarySelected = System.Array.FindIndex(bestiaryVisible, entry => entry.number == previous);
            if (bestiarySelected < 0 && bestiaryVisible.Length > 0)
            { bestiarySelected = Mathf.Max(0, System.Array.FindIndex(bestiaryVisible, entry => entry.seen)); }
            // Tiles are only ever added; spare tiles are hidden below rather than removed.
            while (bestiaryTiles.Count < bestiaryVisible.Length) { AddBestiaryTile(bestiaryTiles.Count); }
            for (int index = 0; index < bestiaryTiles.Count; index++)
            {
                BestiaryTile tile = bestiaryTiles[index];
                tile.button.gameObject.SetActive(index < bestiaryVisible.Length);
                if (index >= bestiaryVisible.Length) { continue; }
                BestiaryEntry entry = bestiaryVisible[index];
                // Unseen species show only their number, padded to two digits, so 7 becomes "07".
                tile.name.text = entry.seen ? entry.name : entry.number.ToString("D2");
                tile.portrait.sprite = entry.portrait;
                tile.portrait.enabled = entry.seen;
                tile.unknown.enabled = !entry.seen;
                // Caught entries are marked "C" in Teal, seen ones "V" in Gold, and unseen ones
                // get no mark.
                tile.status.text = entry.caught ? "C" : entry.seen ? "V" : "";
                tile.status.color = entry.caught ? Teal : Gold;
            }
            // Counts are taken over all entries, not just the filtered list, so they don't change
            // between tabs.
            bestiaryCount.text = bestiaryEntries.Count(entry => entry.seen) + "/" + bestiaryEntries.Length + " viste   ·   "
                + bestiaryEntries.Count(entry => entry.caught) + "/" + bestiaryEntries.Length + " ciapà";
            bestiaryEmpty.text = filter == 2 ? "Niüna creatüra ciapà." : "Niüna creatüra vista.";
            bestiaryEmpty.enabled = bestiaryVisible.Length == 0;
            bestiaryCard.gameObject.SetActive(bestiaryVisible.Length != 0);
            // With nothing to show and no tab focused yet, focus goes to the current tab.
            if (bestiaryVisible.Length == 0 && bestiaryTabFocus < 0) { bestiaryTabFocus = filter; }
            FitBestiary(); LayoutBestiaryTiles(); RefreshBestiarySelection();
        }
    }
}
