/*
 * Plays the catch and evolution animations as coroutines timed with unscaled time. It also builds
 * and lays out a type chart from (attacker, defender, factor) triples, puts a full-screen still
 * with a credit line over the field, and scrolls procedurally drawn weather tiles. The chart's
 * frame is built on the first ShowTypes. Its rows are rebuilt on every call and placed by
 * FitTypes, which lays them out again only when the table's measured size changes, while PickType
 * recolours the bands and fills the footer. ShowVeduta and HideVeduta switch the still, the bars
 * (through storyView) and the weather layers together, and CreateVeduta touches the weather
 * layers, so CreateWeather must run first. Rain and snow tiles are drawn once from fixed seeds and
 * cached in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>The whole field HUD plus the full-screen battle/evolution presentation.</summary>
    internal sealed partial class ValleyHud
    {
        /// <summary>The ball's throw, the foe folding into it, the shakes, and then either the
        /// catch or the break-out.</summary>
        public IEnumerator CatchAnimation(bool gold, int shakes, bool caught, Action shakeSound)
        {
            // Every phase advances with Time.unscaledDeltaTime or WaitForSecondsRealtime, so the
            // animation plays even while Time.timeScale is zero. With three shakes, the time
            // before the outcome is 0.45 + 0.3 + 0.25 + 0.35 + 3 × (0.38 + 0.3) = 3.39 s, and a
            // catch adds a 0.5 s burst.
            var ballRectangle = ball.rectTransform;
            ball.sprite = BallSprite(gold);
            ball.color = Color.white;
            ball.enabled = true;
            var from = (Vector2) allyArt.rectTransform.localPosition;
            var to = (Vector2) foeArt.rectTransform.localPosition;
            // The ball comes to rest 60 units below the foe's position, and the shakes and the
            // catch burst are centred there.
            var rest = to + Vector2.down * 60;

            // The throw arc: up and over, spinning.
            float time = 0;
            while (time < 0.45f)
            {
                var fraction = time / 0.45f;
                // The Lerp gives the straight path and the sine adds a hump that is zero at both
                // ends and peaks at 120 units at fraction 0.5. The rotation makes two clockwise
                // turns in total, so at fraction 0.5 it stands at -360°.
                ballRectangle.localPosition = Vector2.Lerp(from, to, fraction) + Vector2.up * (Mathf.Sin(fraction * Mathf.PI) * 120);
                ballRectangle.localEulerAngles = new Vector3(0, 0, -fraction * 720);
                yield return null;
                // Time grows after the yield, so the first frame draws fraction 0. The loop stops
                // once time passes 0.45 without drawing fraction 1, and the drop phase then starts
                // from `to` itself.
                time += Time.unscaledDeltaTime;
            }
            ballRectangle.localEulerAngles = Vector3.zero;
            // Recall: the foe folds into the ball.
            var scale = foeArt.rectTransform.localScale;
            time = 0;
            while (time < 0.3f)
            {
                var fraction = time / 0.3f;
                // The foe shrinks linearly to nothing while its alpha falls to 0.5.
                foeArt.rectTransform.localScale = scale * (1 - fraction);
                foeArt.color = new Color(1, 1, 1, 1 - fraction * 0.5f);
                Burst("NURMAL", to, fraction, 40);
                yield return null;
                time += Time.unscaledDeltaTime;
            }
            foeArt.enabled = false;
            // The foe is hidden, but its scale and colour are put back, so the break-out or a
            // later battle starts from its normal look.
            foeArt.rectTransform.localScale = scale;
            foeArt.color = Color.white;
            // Effects are switched off after each burst phase so they do not linger into the next
            // one.
            HideEffects();
            // The drop, then the shakes.
            time = 0;
            while (time < 0.25f)
            {
                var fraction = time / 0.25f;
                // Squaring the fraction eases the drop in like a fall. At fraction 0.5 the ball
                // has covered a quarter of the way, which is 15 of the 60 units.
                ballRectangle.localPosition = Vector2.Lerp(to, rest, fraction * fraction);
                yield return null;
                time += Time.unscaledDeltaTime;
            }
            ballRectangle.localPosition = rest;
            yield return new WaitForSecondsRealtime(0.35f);
            // A shake count of zero goes straight from the pause to the outcome.
            for (var index = 0; index < shakes; index++)
            {
                shakeSound?.Invoke();
                time = 0;
                while (time < 0.38f)
                {
                    var fraction = time / 0.38f;
                    // One full sine period per shake tilts the ball to +24°, back through 0, to
                    // -24° and back, while it slides up to 6 units sideways in step. Because the
                    // loop can end short of fraction 1, both are snapped back below.
                    ballRectangle.localEulerAngles = new Vector3(0, 0, Mathf.Sin(fraction * Mathf.PI * 2) * 24);
                    ballRectangle.localPosition = rest + Vector2.right * (Mathf.Sin(fraction * Mathf.PI * 2) * 6);
                    yield return null;
                    time += Time.unscaledDeltaTime;
                }
                ballRectangle.localEulerAngles = Vector3.zero;
                ballRectangle.localPosition = rest;
                yield return new WaitForSecondsRealtime(0.3f);
            }
            // On a catch the foe stays hidden and the ball stays shown, greyed. On a break-out the
            // ball goes away and the foe grows back in.
            if (caught)
            {
                // Caught: a burst over the ball, which then dims.
                time = 0;
                while (time < 0.5f)
                {
                    Burst("NURMAL", rest, time / 0.5f, 46);
                    yield return null;
                    time += Time.unscaledDeltaTime;
                }
                HideEffects();
                // The grey stays until the next CatchAnimation, which sets the colour back to
                // white when it starts.
                ball.color = new Color(0.75f, 0.75f, 0.75f);
                yield break;
            }
            // Broken out: back into the fray.
            ball.enabled = false;
            foeArt.enabled = true;
            time = 0;
            while (time < 0.25f)
            {
                var fraction = time / 0.25f;
                // The foe grows from 30% of its captured scale back to full size over 0.25 s.
                foeArt.rectTransform.localScale = scale * Mathf.Lerp(0.3f, 1, fraction);
                Burst("NURMAL", to, fraction, 50);
                yield return null;
                time += Time.unscaledDeltaTime;
            }
            foeArt.rectTransform.localScale = scale;
            HideEffects();
        }

        /// <summary>
        /// Turns off every image in battleEffects. The animations call it after each burst phase.
        /// </summary>
        private void HideEffects()
        {
            foreach (var effect in battleEffects) effect.enabled = false;
        }

        /// <summary>Evolution: the old and the new form take turns, ever faster, until a white
        /// cut lands on the new one. The tick plays on every switch.</summary>
        public IEnumerator EvolutionAnimation(Sprite from, Sprite to, Action tick)
        {
            // The flicker runs for 3.2 s, then a white curtain closes in 0.12 s and opens in 0.5
            // s. The panel is left active, so the caller must call CloseEvolution.
            evolution.gameObject.SetActive(true);
            evolutionArt.sprite = from;
            evolutionArt.color = Color.white;
            var rect = evolutionArt.rectTransform;
            float next = 0;
            bool showingNew = false;
            float time = 0;
            while (time < 3.2f)
            {
                var fraction = time / 3.2f;
                // Flickering steps up from slow to frantic.
                float interval = Mathf.Lerp(0.45f, 0.04f, fraction * fraction);
                // `next` starts at 0, so the first frame switches to the new form and ticks at
                // once. Each switch schedules the next one from the interval at that moment.
                if (time >= next)
                {
                    showingNew = !showingNew;
                    evolutionArt.sprite = showingNew ? to : from;
                    next = time + interval;
                    tick?.Invoke();
                }
                // The old form fades further the longer it goes.
                float dither = Mathf.Clamp01(fraction * 1.4f);
                // Only the old form fades. dither reaches 1 at fraction ≈ 0.71 (about 2.3 s), and
                // from then on the old form shows at alpha 0.55. The pulse that follows is scaled
                // by fraction, so it grows to ±4% by the end at roughly 2.9 cycles per second.
                evolutionArt.color = Color.Lerp(Color.white, new Color(1, 1, 1, 0.55f), dither * (showingNew ? 0 : 1));
                // And the sprite pulses harder as it flickers.
                rect.localScale = Vector3.one * (1 + Mathf.Sin(time * 18) * 0.04f * fraction);
                yield return null;
                time += Time.unscaledDeltaTime;
            }
            // The last one lands: a hard white cut to the new form.
            yield return Curtain(Color.white, 0, 1, 0.12f);
            // The sprite swap and the resets happen while the curtain is fully white, so the
            // change cannot be seen.
            evolutionArt.sprite = to;
            evolutionArt.color = Color.white;
            rect.localScale = Vector3.one;
            yield return Curtain(Color.white, 1, 0, 0.5f);
            // The panel stays up until CloseEvolution.
        }

        /// <summary>
        /// The null check lets this be called before the evolution panel exists.
        /// </summary>
        public void CloseEvolution()
        {
            if (evolution != null) evolution.gameObject.SetActive(false);
        }

        /// <summary>Whether the type chart is up.</summary>
        bool TypesOpen => typesRoot != null && typesRoot.gameObject.activeSelf;

        /// <summary>The type chart over the menu: a band per type in the table,
        /// "hits" counted off it and "hit by" counted onto it beside the icons,
        /// the picked one's offence and defence down under it.</summary>
        public void ShowTypes(string[] types, (string, string, float)[] factors, string notes, Action back)
        {
            // The chart's frame is built once; the rows are rebuilt on every call. typeFactors
            // must be set before the rows are made, because MakeTypeRow reads it to fill each
            // row's icons.
            Hide();
            if (typesRoot == null) BuildTypes();
            typesBack = back;
            typeFactors = factors;
            typesNotes.text = notes;
            // Destroy takes effect at the end of the frame, but the list is cleared at once, so
            // layout and picking only ever see the new rows.
            foreach (var row in typeRows) UnityEngine.Object.Destroy(row.band.gameObject);
            typeRows.Clear();
            foreach (var type in types) typeRows.Add(MakeTypeRow(type, typeRows.Count));
            // The selection is set to 0 before PickType(0) so that opening the chart plays no
            // select sound.
            typesSelected = 0;
            // Clearing the remembered size makes FitTypes lay the rows out even when the table's
            // size has not changed.
            typesSize = Vector2.zero; // So the table is fitted to the panel.
            typesRoot.gameObject.SetActive(true);
            // The forced canvas update gives the newly activated table a real rect, so FitTypes
            // does not read a stale or zero size.
            Canvas.ForceUpdateCanvases(); // The fit needs the panel's real size.
            FitTypes();
            PickType(0);
            RefreshHints();
        }

        /// <summary>
        /// Clearing typesBack makes the Back button do nothing once the chart is closed.
        /// </summary>
        void CloseTypes()
        {
            if (typesRoot == null) return;
            typesRoot.gameObject.SetActive(false);
            typesBack = null;
        }

        void BuildTypes()
        {
            // Icons are loaded before any row exists, so TypeIcon can find them in typeIcons.
            LoadTypeIcons();
            typesRoot = Box("Type chart", safeArea, Night).rectTransform;
            Attach(typesRoot, Vector2.zero, Vector2.one, new Vector2(0, BarHeight), new Vector2(0, -BarHeight));
            Attach(TypesLabel("Tipi e debuleze", typesRoot, 26, Cream, TextAnchor.MiddleLeft).rectTransform,
                Vector2.up, Vector2.one, new Vector2(16, -46), new Vector2(-150, -10));
            typesNotes = TypesLabel("", typesRoot, 12, Mist);
            Attach(typesNotes.rectTransform, Vector2.up, Vector2.one, new Vector2(16, -66), new Vector2(-150, -46));
            // The lambda reads typesBack when clicked, so each ShowTypes can supply a new back
            // action without rebuilding the button.
            Attach(MakeButton("Turna", typesRoot, () => { typesBack?.Invoke(); }, Navy, Mist, 15)
                .image.rectTransform, Vector2.one, Vector2.one, new Vector2(-136, -52), new Vector2(-16, -14));
            // The left heading sits over the "hit by" icons and the right one over the "hits"
            // icons. They split at 0.34 and 0.66, the same points FitTypes uses.
            Attach(TypesLabel("Debul cuntra", typesRoot, 14, Gold, TextAnchor.MiddleRight)
                .rectTransform, Vector2.up, new Vector2(0.34f, 1), new Vector2(16, -92), new Vector2(-6, -72));
            Attach(TypesLabel("Fort cuntra", typesRoot, 14, Gold, TextAnchor.MiddleLeft)
                .rectTransform, new Vector2(0.66f, 1), Vector2.one, new Vector2(6, -92), new Vector2(-16, -72));
            // The rows fill the table between the titles and the footer, fitted to its real
            // size once it has one (FitTypes).
            typesTable = New("Types", typesRoot).GetComponent<RectTransform>();
            // The table is left room above for the title, notes and headings, and below for the
            // footer.
            Attach(typesTable, Vector2.zero, Vector2.one, new Vector2(16, 82), new Vector2(-16, -96));
            // The picked type's offence and defence, in a footer under the table.
            var footer = Box("Picked type", typesRoot, Cream).rectTransform;
            Attach(footer, Vector2.zero, Vector2.right, new Vector2(16, 10), new Vector2(-16, 74));
            typesAttack = TypesLabel("", footer, 15, Ink);
            Attach(typesAttack.rectTransform, new Vector2(0, 0.5f), Vector2.one, new Vector2(12, 0), new Vector2(-12, -4));
            typesDefence = TypesLabel("", footer, 15, Ink);
            Attach(typesDefence.rectTransform, Vector2.zero, new Vector2(1, 0.5f), new Vector2(12, 4), new Vector2(-12, 0));
        }

        /// <summary>The type sheet is a strip of 32-pixel icons, in the order of the index
        /// shipped beside it.</summary>
        void LoadTypeIcons()
        {
            var sheet = Resources.Load<Texture2D>("ValPesio/types");
            var names = Resources.Load<TextAsset>("ValPesio/types-index");
            if (sheet == null || names == null) return;
            // Trim also strips carriage returns from CRLF files, and blank lines are dropped so
            // that they use no slot.
            var types = names.text.Split('\n').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            for (var index = 0; index < types.Length; index++)
            {
                // Each icon is cut from the top 32-pixel row of the sheet at x = index × 32, so
                // the third name is read at x 64. A name listed twice keeps its later slot. If the
                // sheet or the index is missing, typeIcons is left as it was.
                typeIcons[types[index]] = Sprite.Create(sheet, new Rect(index * 32, sheet.height - 32, 32, 32), Vector2.one * 0.5f, 32);
            }
        }

        TypeRow MakeTypeRow(string type, int index)
        {
            var row = new TypeRow { type = type };
            // `index` is a parameter, so each band's click picks its own row.
            row.band = MakeButton("", typesTable, () => { PickType(index); }, Navy, Cream, 12).image;
            row.badge = TypeIcon(type, row.band.transform);
            row.name = TypesLabel(type, row.band.transform, 17, Cream);
            // An arrow either side of the badge; the left one is mirrored.
            row.fromArrow = TypeIcon("ARROW", row.band.transform);
            row.fromArrow.transform.localScale = new Vector3(-1, 1, 1);
            row.toArrow = TypeIcon("ARROW", row.band.transform);
            // hitBy collects attackers whose factor against this type is above 1, and hits
            // collects the defenders it beats. A triple ("A", "B", 2) puts an A icon in B's hitBy
            // and a B icon in A's hits. Factors of 1 or below appear in neither, and Distinct
            // drops repeated pairs.
            foreach (var attacker in typeFactors.Where(factor => factor.Item2 == type && factor.Item3 > 1).Select(factor => factor.Item1).Distinct()) row.hitBy.Add(TypeIcon(attacker, row.band.transform));
            foreach (var target in typeFactors.Where(factor => factor.Item1 == type && factor.Item3 > 1).Select(factor => factor.Item2).Distinct()) row.hits.Add(TypeIcon(target, row.band.transform));
            // The dash labels are always created, even when empty, so FitTypes can place them.
            row.noneBy = TypesLabel(row.hitBy.Count == 0 ? "—" : "", row.band.transform, 16, Mist, TextAnchor.MiddleRight);
            row.none = TypesLabel(row.hits.Count == 0 ? "—" : "", row.band.transform, 16, Mist);
            return row;
        }

        /// <summary>A type badge where the sheet holds it, a flat colour otherwise.</summary>
        Image TypeIcon(string type, Transform parent)
        {
            var icon = New("Type " + type, parent, typeof(Image)).GetComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // A type missing from the sheet gets a plain coloured square from TypeColours, or Mist
            // for an unknown type. "ARROW" has a sprite only if the index lists it.
            if (typeIcons.TryGetValue(type, out var sprite)) icon.sprite = sprite;
            else icon.color = TypeColours.TryGetValue(type, out var colour) ? colour : Mist;
            return icon;
        }

        /// <summary>A one-line label that shrinks to fit its space.</summary>
        Text TypesLabel(string value, Transform parent, int size, Color tint, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // An empty value makes the label with the text "Text", then sets the real, empty value
            // straight after.
            var text = Label(string.IsNullOrEmpty(value) ? "Text" : value, parent, size, tint, true);
            text.text = value;
            text.alignment = alignment;
            text.resizeTextForBestFit = true;
            // Best fit can shrink the text down to 10 but never grows it past `size`. For sizes
            // under 10, the minimum and maximum are equal.
            text.resizeTextMinSize = Mathf.Min(size, 10); // One line, smaller if the table is small.
            text.resizeTextMaxSize = size;
            return text;
        }

        /// <summary>Fit the rows to the table's real size, once per size: bands stacked evenly,
        /// "hit by" icons leftwards off one edge, "hits" ones rightwards off the other, the
        /// arrows a little smaller than the badge.</summary>
        public void FitTypes()
        {
            // Nothing happens while the chart is closed or has no rows. A repeat call at an
            // unchanged size returns at the next check, so the method is cheap to call often.
            if (!TypesOpen || typeRows.Count == 0) return;
            var size = typesTable.rect.size;
            if (size == typesSize) return;
            typesSize = size;
            var rows = typeRows.Count;
            // The icon size is the row height less 6, kept between 14 and 44. For a
            // 400-unit table with 18 rows, that is 400/18 − 6 ≈ 16.2, and the gap is max(2, 1.94)
            // = 2.
            float square = Mathf.Clamp(size.y / rows - 6, 14, 44);
            float gap = Mathf.Max(2, square * 0.12f);
            for (var index = 0; index < rows; index++)
            {
                var row = typeRows[index];
                // Row 0 is the top band: band i spans from 1 − (i+1)/rows up to 1 − i/rows, with
                // one unit trimmed top and bottom.
                Attach(row.band.rectTransform, new Vector2(0, 1 - (index + 1f) / rows), new Vector2(1, 1 - (float) index / rows), new Vector2(0, 1), new Vector2(0, -1));
                Square(row.fromArrow, 0.34f, 4, square * 0.8f);
                Square(row.badge, 0.4f, 0, square);
                Attach(row.name.rectTransform, new Vector2(0.4f, 0), new Vector2(0.6f, 1), new Vector2(square + 6, 0), Vector2.zero);
                Square(row.toArrow, 0.6f, 4, square * 0.8f);
                // "Hit by" icons run leftwards from the 0.34 point. Icon i's right edge lies (i+1)
                // × (square + gap) + 2 − square units left of that point. "Hits" icons run
                // rightwards from 0.66, starting 2 units in.
                for (var i = 0; i < row.hitBy.Count; i++) Square(row.hitBy[i], 0.34f, -(i + 1) * (square + gap) - 2, square);
                for (var i = 0; i < row.hits.Count; i++) Square(row.hits[i], 0.66f, i * (square + gap) + 2, square);
                Attach(row.noneBy.rectTransform, Vector2.zero, new Vector2(0.34f, 1), Vector2.zero, new Vector2(-8, 0));
                Attach(row.none.rectTransform, new Vector2(0.66f, 0), Vector2.one, new Vector2(8, 0), Vector2.zero);
            }
        }

        /// <summary>A square icon, vertically centred on the band, placed from a point across it.</summary>
        static void Square(Image image, float anchor, float left, float size)
        {
            // Both anchors are the same point, so the icon keeps its size however wide the band
            // is. `left` is its offset across from that point, and it is centred vertically.
            Attach(image.rectTransform, new Vector2(anchor, 0.5f), new Vector2(anchor, 0.5f), new Vector2(left, -size / 2), new Vector2(left + size, size / 2));
        }

        void PickType(int index)
        {
            if (typeRows.Count == 0) return;
            // The comparison uses the requested index, before clamping.
            if (index != typesSelected) Sound?.Invoke("select");
            // Clamping keeps NavigateTypes at the first or last row when it tries to move past
            // either end.
            typesSelected = Mathf.Clamp(index, 0, typeRows.Count - 1);
            for (var row = 0; row < typeRows.Count; row++) typeRows[row].band.color = row == typesSelected ? NavyLine : Navy;
            var type = typeRows[typesSelected].type;
            // The attack line takes triples where this type attacks, paired with each defender's
            // factor. The defence line takes triples where it defends, paired with each attacker's
            // factor.
            typesAttack.text = Match("In atach", typeFactors.Where(factor => factor.Item1 == type).Select(factor => (factor.Item2, factor.Item3)), "cuntra", "×1 cuntra tüti");
            typesDefence.text = Match("In difeisa", typeFactors.Where(factor => factor.Item2 == type).Select(factor => (factor.Item1, factor.Item3)), "da", "×1 da tüti");
        }

        void NavigateTypes(Vector2Int delta)
        {
            // Only vertical input moves the pick. A positive y goes to a higher index, which is a
            // lower band on screen.
            if (delta.y != 0) PickType(typesSelected + delta.y);
        }

        /// <summary>The full-screen still over the field and its credit line.</summary>
        void CreateVeduta()
        {
            // Full screen; both off until used.
            var canvas = New("Veduta", safeArea.parent, typeof(Image), typeof(CanvasGroup)).GetComponent<RectTransform>();
            // The backing is Night. Neither it, the picture nor the CanvasGroup takes raycasts, so
            // the still never blocks input.
            canvas.GetComponent<Image>().color = Night;
            canvas.GetComponent<Image>().raycastTarget = false;
            Attach(canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var picture = New("View", canvas, typeof(RawImage), typeof(AspectRatioFitter)).GetComponent<RawImage>();
            picture.raycastTarget = false;
            var fit = picture.GetComponent<AspectRatioFitter>();
            // EnvelopeParent at 16:9 makes the picture cover the whole screen, overflowing on
            // whichever axis is too long.
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = 16f / 9;
            var group = canvas.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            veduta = canvas.gameObject.AddComponent<ValleyVista>();
            veduta.Bind(group, picture.rectTransform);
            picture.texture = veduta.Texture;
            vedutaPicture = picture;
            canvas.gameObject.SetActive(false);
            // Just under the safe area, so the bars draw over it.
            canvas.SetSiblingIndex(safeArea.GetSiblingIndex());
            vedutaCredit = Label("Photo credit", safeArea, 11, new Color(1, 1, 1, 0.86f), false);
            vedutaCredit.alignment = TextAnchor.UpperRight;
            vedutaCredit.horizontalOverflow = HorizontalWrapMode.Overflow;
            var shade = vedutaCredit.gameObject.AddComponent<Outline>();
            shade.effectColor = new Color(Night.r, Night.g, Night.b, 0.8f);
            shade.effectDistance = new Vector2(1, -1);
            Attach(vedutaCredit.rectTransform, Vector2.up, Vector2.one, new Vector2(8, -24), new Vector2(-8, -5));
            // The weather layers also move themselves to the front of safeArea's children. This
            // runs after them, so the credit ends up ahead of them.
            vedutaCredit.rectTransform.SetAsFirstSibling(); // Above the still, below the bars it shares a canvas with.
            vedutaCredit.gameObject.SetActive(false);
            // This sets the weather components' `enabled` flag. SetWeather switches their
            // GameObjects separately, and a layer draws only when both are on.
            weatherNear.enabled = weatherFar.enabled = true; // The field's own weather, back.
        }

        /// <summary>Put a picture of a place and time up over the field. <paramref name="dim"/>
        /// shades it darker and keeps the bars up.</summary>
        public void ShowVeduta(string key, float hour, int month, string weather, bool dim = false)
        {
            // Dimming tints the picture a darker blue-grey. Undimmed, it shows at full colour.
            vedutaPicture.color = dim ? new Color(0.66f, 0.66f, 0.74f) : Color.white;
            veduta.ShowScene(key, hour, month, weather);
            // Only an undimmed still counts as a story view and hides the bars; a dimmed still
            // keeps them.
            storyView = !dim;
            ShowBars();
            vedutaCredit.text = veduta.Caption;
            vedutaCredit.gameObject.SetActive(true);
            // The field's weather is switched off while a still shows. HideVeduta switches it back
            // on.
            weatherNear.enabled = weatherFar.enabled = false;
        }

        public void HideVeduta()
        {
            veduta.Dismiss();
            storyView = false;
            ShowBars();
            vedutaCredit.gameObject.SetActive(false);
            weatherNear.enabled = weatherFar.enabled = true;
        }

        /// <summary>Bars down for a story, up for everything else.</summary>
        void ShowBars()
        {
            // Both bars follow storyView, which only ShowVeduta and HideVeduta set.
            topBar.gameObject.SetActive(!storyView);
            lowerBar.gameObject.SetActive(!storyView);
        }

        /// <summary>The field's weather: two layers at the back of the safe area, each a
        /// tiling texture that scrolls.</summary>
        void CreateWeather()
        {
            // Both layers are moved to the front of the safe area's children, so they sit behind
            // the rest of the HUD there. Each starts inactive until SetWeather.
            weatherFar = WeatherLayer("Weather far", out scrollFar);
            weatherNear = WeatherLayer("Weather near", out scrollNear);
        }

        RawImage WeatherLayer(string name, out ValleyScroll scroll)
        {
            var layer = New(name, safeArea, typeof(RawImage)).GetComponent<RawImage>();
            layer.raycastTarget = false;
            Attach(layer.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            layer.rectTransform.SetAsFirstSibling();
            scroll = layer.gameObject.AddComponent<ValleyScroll>();
            layer.gameObject.SetActive(false);
            return layer;
        }

        /// <summary>
        /// A null or empty kind turns both layers off; rain, snow and fog turn both on.
        /// </summary>
        public void SetWeather(string kind)
        {
            weatherNear.gameObject.SetActive(!string.IsNullOrEmpty(kind));
            weatherFar.gameObject.SetActive(kind == "rain" || kind == "snow" || kind == "fog");
            switch (kind)
            {
                // Tile, speed, tint and sway for each layer.
                case "rain":
                    // The near layer gets a larger tile, a faster speed and a stronger tint than
                    // the far one. Snow alone gets sway, and its far layer drifts the opposite way
                    // in x.
                    Configure(weatherNear, scrollNear, RainTexture(), 192, new Vector2(0.35f, 1.9f), new Color(1, 1, 1, 0.75f));
                    Configure(weatherFar, scrollFar, RainTexture(), 128, new Vector2(0.25f, 1.3f), new Color(1, 1, 1, 0.4f));
                    break;
                case "snow":
                    Configure(weatherNear, scrollNear, SnowTexture(), 192, new Vector2(0.06f, 0.28f), new Color(1, 1, 1, 0.9f), 0.05f);
                    Configure(weatherFar, scrollFar, SnowTexture(), 110, new Vector2(-0.03f, 0.16f), new Color(1, 1, 1, 0.55f), 0.03f);
                    break;
                case "fog":
                    Configure(weatherNear, scrollNear, FogTexture(), 600, new Vector2(0.012f, 0), new Color(1, 1, 1, 0.32f));
                    Configure(weatherFar, scrollFar, FogTexture(), 900, new Vector2(-0.007f, 0.002f), new Color(1, 1, 1, 0.22f));
                    break;
            }
        }

        static void Configure(RawImage layer, ValleyScroll scroll, Texture2D texture, float tile, Vector2 speed, Color tint, float sway = 0)
        {
            layer.texture = texture;
            layer.color = tint;
            scroll.Set(layer, tile, speed, sway);
        }

        /// <summary>
        /// Repeat wrapping lets the tiles scroll without seams. Point filtering keeps the rain and
        /// snow pixels sharp, while smooth filtering is left for callers that ask for it.
        /// </summary>
        static Texture2D NewTile(int w, int h, bool smooth)
        {
            var texture = new Texture2D(w, h);
            texture.filterMode = smooth ? FilterMode.Bilinear : FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;
            return texture;
        }

        /// <summary>Rain: short slanted pale-blue streaks, drawn wrapped at the edges so the
        /// repeat stays unbroken.</summary>
        static Texture2D RainTexture()
        {
            // The tile is built once and cached. The fixed seed draws the same 26 streaks on every
            // run.
            if (rainTexture != null) return rainTexture;
            rainTexture = NewTile(64, 64, false);
            Clear(rainTexture);
            var random = new System.Random(3);
            var tint = new Color(0.75f, 0.85f, 1, 0.8f);
            for (var drop = 0; drop < 26; drop++)
            {
                int x = random.Next(64), y = random.Next(64);
                // Each streak covers four pixels: one row up per step, and one column left every
                // two steps (step / 2 gives 0, 0, 1, 1). The +64 keeps x non-negative before the
                // modulo. A drop at (0, 63) covers (0, 63), (0, 0), (63, 1) and (63, 2).
                for (var step = 0; step < 4; step++) rainTexture.SetPixel((x - step / 2 + 64) % 64, (y + step) % 64, tint);
            }
            rainTexture.Apply();
            return rainTexture;
        }

        /// <summary>Snow: scattered white pixels, every third with a neighbour to its right
        /// and one above.</summary>
        static Texture2D SnowTexture()
        {
            // Cached like the rain tile, and seeded at 5 so the same sixteen flakes come out each
            // time.
            if (snowTexture != null) return snowTexture;
            snowTexture = NewTile(64, 64, false);
            Clear(snowTexture);
            var random = new System.Random(5);
            for (var flake = 0; flake < 16; flake++)
            {
                int x = random.Next(64), y = random.Next(64);
                snowTexture.SetPixel(x, y, Color.white);
                // Flakes 0, 3, 6, 9, 12 and 15 (six of the sixteen) get extra pixels. These wrap
                // across the tile edges like the rain streaks.
                if (flake % 3 == 0)
                {
                    snowTexture.SetPixel((x + 1) % 64, y, Color.white);
                    snowTexture.SetPixel(x, (y + 1) % 64, Color.white);
                }
            }
            snowTexture.Apply();
            return snowTexture;
        }

    }
}
