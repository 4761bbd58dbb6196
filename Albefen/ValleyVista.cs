/*
 * Shows a 384×216 pixel postcard of a view, loaded from Resources, and keeps it moving while it
 * fades in and out. ShowScene loads the picture and its credit, then Compose sorts pixels by the
 * marker their alpha carries, tints the stored picture to the hour and weather, and lists the
 * motions for this view. Update then renders at most 14 times a second: it copies the tinted still
 * into a frame buffer, lets each motion overwrite pixels in turn, and uploads the result to the
 * texture. The marker lists, the motion list and the hour's colours are shared state that every
 * Compose rebuilds. Bind must run first, since it creates the texture and the frame that the rest
 * writes into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>
    /// The postcard from a view: an 8-bit photograph held up to the real weather and to
    /// the time of day, and left breathing while it is up.
    /// </summary>
    internal sealed class ValleyVista : MonoBehaviour
    {
        /// <summary>
        /// Every loaded picture must be exactly this size, and Load rejects any other.
        /// </summary>
        public const int W = 384, H = 216;
        /// <summary>
        /// Only rendering is held to this rate; the fade and the pan still move on every Update.
        /// </summary>
        const float FramesPerSecond = 14f;
        /// <summary>
        /// FallSpeed is the rows per second that the waterfall pattern descends, and PoolShade
        /// darkens its gaps. MoveEvery is how many times a second the water sparkles repick, and
        /// CrestEvery is the steps per second through the 256-entry sway table, so one wave passes
        /// in about three seconds.
        /// </summary>
        const float FallSpeed = 70f, PoolShade = 0.86f, MoveEvery = 5f, CrestEvery = 86f;
        /// <summary>
        /// This is the texture Bind creates, and each Render rewrites its pixels in place.
        /// </summary>
        public Texture2D Texture => texture;

        // Where the view really is, who took it and the licence, as a caption
        public string Caption { get; private set; } = "";

        /// <summary>
        /// Loaded on the first lookup and shared by every instance.
        /// </summary>
        static Dictionary<string, Credit> credits;

        Texture2D texture;
        /// <summary>
        /// still is the loaded picture after the hour's wash and keeps its alpha markers; frame is
        /// rebuilt from it on each render.
        /// </summary>
        Color32[] still, frame;
        /// <summary>
        /// clock counts unscaled seconds since the card was shown and drives the pan and every
        /// motion; leaving holds the time Dismiss was called, or -1 while the card stays up.
        /// </summary>
        float clock, nextFrame, shownAt, leaving = -1f;
        CanvasGroup group;
        RectTransform picture;
        /// <summary>
        /// The credit's vertical point of interest on the pivot's 0..1 axis, or 0.5 without a
        /// credit.
        /// </summary>
        float focus;

        // What the sky and the view were last time, so that showing the same view again
        // with the same read of them carries on from where it is; and the wash the
        // picture tints to.
        string sceneKey, sceneWeather;
        float sceneHour;
        Color32 skyTop, skyLow, light;
        /// <summary>
        /// Set from the hour alone, from 20:00 to before 06:00, and not from the table's colours;
        /// it chooses the stars, the darker storm sky and the darker mist veil.
        /// </summary>
        bool night;

        // the pixels the motion knows by name
        readonly List<int> falling = new List<int>(), rippling = new List<int>(), glowing = new List<int>();
        /// <summary>
        /// Each motion gets the clock and draws into frame. They run in the order they were added,
        /// so later ones paint over earlier ones.
        /// </summary>
        readonly List<Action<float>> moving = new List<Action<float>>();

        /// <summary>
        /// A 4×4 ordered-dither matrix with thresholds 0..15, read at (y &amp; 3) * 4 + (x &amp;
        /// 3).
        /// </summary>
        static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        // what the artwork's alpha marks a pixel as; a movement is per-pixel, and only
        // where the artwork already marked it
        const byte Sky = 254, Fall = 253, Water = 252, Glow = 251;

        // The sky's top, its low edge and the light over the picture at each hour,
        // midnight..midnight.
        static readonly (float, string, string, string)[] Hours =
        {
            (0f,  "#070b22", "#1d2550", "#8593d6"),
            (5f,  "#0b1030", "#2b3366", "#8896d8"),
            (6.5f, "#3b4f93", "#f4a27a", "#e8b49a"), // dawn
            (8.5f, "#4f93dc", "#c6e6f7", "#ffffff"),
            (16.5f,"#4a8fd8", "#cfe8f6", "#ffffff"),
            (18.5f,"#4b3c80", "#f59157", "#f0ad88"),
            (20.5f,"#141a44", "#3a3a70", "#929ede"),
            (24f, "#070b22", "#1d2550", "#8593d6"),
        };

        /// <summary>
        /// Sway holds -1, 0 or 1 and Bend holds -80..80, each over one sine period of 256 steps,
        /// filled by the static constructor.
        /// </summary>
        static readonly int[] Sway = new int[256], Bend = new int[256]; // prebuilt
        /// <summary>
        /// Parsed colours kept by their hex string, so the per-pixel calls to Hex inside the
        /// motions cost a lookup instead of a parse.
        /// </summary>
        static readonly Dictionary<string, Color32> colours = new Dictionary<string, Color32>();

        /// <summary>
        /// Must run once before ShowScene or Update, because group, picture, texture and frame are
        /// used from then on with no check that they exist.
        /// </summary>
        public void Bind(CanvasGroup canvasGroup, RectTransform pictureRect)
        {
            group = canvasGroup; picture = pictureRect;
            texture = new Texture2D(W, H, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            frame = new Color32[W * H];
        }

        /// <summary>The view under the sky of this hour, with this weather over it.</summary>
        public void ShowScene(string key, float hour, int month, string weather)
        {
            // Null weather counts as clear, the same as an empty string. In the check below, a
            // change of month alone never redraws, and an hour within a quarter hour of the last
            // one counts as unchanged.
            weather = weather ?? "";
            // Asked again for the view it is already showing, under a sky and a light that
            // did not change, the picture carries on where it is.
            if (gameObject.activeSelf && leaving < 0f && key == sceneKey && weather == sceneWeather && Mathf.Abs(hour - sceneHour) < 0.25f) return;
            // A missing or wrongly sized picture fades the card out if it is up, and the previous
            // still stays loaded.
            if (!Load(key)) { Debug.LogWarning("No postcard for the view " + key); Dismiss(); return; }
            // The key must be stored before Compose, which looks up the credit by it.
            sceneKey = key; sceneHour = hour; sceneWeather = weather;
            Compose(hour, month, weather);
            // Restarting the clock restarts the pan and every motion, and a nextFrame of zero lets
            // the next Update render at once.
            clock = nextFrame = 0f;
            // Clearing leaving cancels a fade-out in progress, and resetting shownAt starts the
            // fade in again from transparent.
            shownAt = Time.unscaledTime; leaving = -1f;
            gameObject.SetActive(true);
            Slide(); Render(); // the first frame before the card has shown one
        }

        public void Dismiss()
        {
            // Further calls during a fade do not restart it.
            if (!gameObject.activeSelf || leaving >= 0f) return;
            leaving = Time.unscaledTime;   // held until the page has turned away
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // away runs from 0 to 1 over half a second after Dismiss. The alpha is the eased
            // 0.35-second fade in times what is left of it, so 0.25 s into a fade-out the card is
            // at half its alpha.
            float away = leaving < 0f ? 0f : Mathf.Clamp01((now - leaving) / 0.5f);
            group.alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - shownAt) / 0.35f)) * (1f - away);
            // Deactivating stops Update until ShowScene activates the object again.
            if (away >= 1f) { gameObject.SetActive(false); return; }
            clock += Time.unscaledDeltaTime;
            // Slide eases the pivot's y from the end opposite the focus (1 when focus is below
            // 0.5, otherwise 0) to the focus. It starts 0.4 s after showing and arrives 5 s later,
            // so a focus of 0.5 moves from 0 to 0.5.
            Slide();
            // The next render is set 1/14 s after now, so slow frames delay rendering rather than
            // queue catch-up renders.
            if (now >= nextFrame) { nextFrame = now + 1f / FramesPerSecond; Render(); }
        }

        // the picture pans toward where its credit puts the focus
        void Slide() { picture.pivot = new Vector2(0.5f, Mathf.Lerp(focus < 0.5f ? 1f : 0f, focus, Mathf.SmoothStep(0f, 1f, (clock - 0.4f) / 5f))); }

        /// <summary>The view as this frame: the still picture, then every motion over it.</summary>
        void Render()
        {
            // still already holds the hour's wash, so each frame starts clean and no motion has to
            // undo the last frame.
            Array.Copy(still, frame, still.Length);
            foreach (Action<float> move in moving) move(clock);
            texture.SetPixels32(frame); texture.Apply(false);
        }

        bool Load(string key)
        {
            // Each view is a text asset whose bytes are an encoded image, found under this folder
            // by its key.
            TextAsset asset = Resources.Load<TextAsset>("ValPesio/views/" + key);
            if (asset == null) return false;
            // LoadImage resizes this 2×2 placeholder to the image's own size, which is then
            // checked against W×H.
            Texture2D picture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            bool ok = picture.LoadImage(asset.bytes) && picture.width == W && picture.height == H;
            // GetPixels32 returns rows from the bottom up, so i / W counts rows from the bottom in
            // still and frame, while Put, Blend and Mist flip their y to count from the top.
            if (ok) still = picture.GetPixels32();
            // Only the pixel array is kept; the temporary texture and the asset are released.
            Destroy(picture);
            Resources.UnloadAsset(asset);
            return ok;
        }

        static Credit CreditOf(string key)
        {
            if (credits == null)
            {
                credits = new Dictionary<string, Credit>();
                TextAsset table = Resources.Load<TextAsset>("ValPesio/views/credits");
                // A missing table leaves the dictionary empty, so no view gets a credit, and the
                // table is not looked for again.
                foreach (string line in (table != null ? table.text : "").Split('\n'))
                {
                    // Each line is key|where|author|license|scene with an optional focus. The \r
                    // trim lets CRLF files parse, lines with fewer than five fields are skipped,
                    // and a repeated key keeps its last line.
                    string[] field = line.Trim('\r').Split('|');
                    if (field.Length < 5) continue;
                    float focus;
                    // focus falls back to 0.5 when it is absent or fails to parse in invariant
                    // culture, so "0.3" parses but "0,3" does not.
                    credits[field[0]] = new Credit
                    {
                        where = field[1], author = field[2], license = field[3], scene = field[4],
                        focus = field.Length > 5 && float.TryParse(field[5], NumberStyles.Float, CultureInfo.InvariantCulture, out focus) ? focus : 0.5f
                    };
                }
            }
            // Null for an unknown key, which Compose treats as no caption, no scene and a centred
            // focus.
            return credits.TryGetValue(key, out Credit c) ? c : null;
        }

        sealed class Credit { public string where, author, license, scene; public float focus = 0.5f; }

        void Compose(float hour, int month, string weather)
        {
            Credit credit = CreditOf(sceneKey);
            Caption = credit != null ? "Foto: " + credit.where + " · " + credit.author + " · " + credit.license : "";
            string scene = credit != null ? credit.scene ?? "" : "";
            focus = credit != null ? credit.focus : 0.5f;
            // Every list is rebuilt because the motions close over the pixel lists and colours of
            // this view.
            moving.Clear(); falling.Clear(); rippling.Clear(); glowing.Clear();
            // the artwork marked what each pixel is in its alpha
            for (int i = 0; i < still.Length; i++)
                switch (still[i].a)
                {
                case Fall: falling.Add(i); break;
                case Water: rippling.Add(i); break;
                case Glow: glowing.Add(i); break;
                } // anything else only gets the light
            // Daylight must come before Relight and the motions, which read skyTop, skyLow, light
            // and night.
            Daylight(hour, weather);
            // Relight rewrites still in place, which works only because ShowScene reloads the
            // picture before every Compose. Indoor views keep their drawn colours.
            if (scene != "indoor") Relight(weather);
            // The pixel motions run even indoors and use the hour's light for spray and sparkle.
            if (falling.Count > 0) moving.Add(RunDown);
            if (rippling.Count > 0) moving.Add(Ripple);
            if (glowing.Count > 0) moving.Add(Flicker);
            if (scene == "indoor") return; // a wall has no weather outside it
            // Stars appear only on a clear night.
            if (night && weather == "") Stars();
            // Leaves fall only from September through December.
            if (scene == "leaves" && month >= 9 && month <= 12) Leaves(14);
            if (scene == "mist") Mist(130, 46, 0.45f);
            Weather(weather);
        }

        /// <summary>The colours of this hour, between the two nearest hours of the table,
        /// and greyed over when there is weather.</summary>
        void Daylight(float hour, string weather)
        {
            // Finds the last table row at or below hour, stopping at the second-to-last row so
            // that row + 1 stays in range. For example, 7.5 stops at the 6.5 row and f = (7.5 -
            // 6.5) / (8.5 - 6.5) = 0.5, halfway from dawn to morning. Hours below 0 or from 24 up
            // clamp to the ends of the table.
            int row = 0;
            while (row < Hours.Length - 2 && hour >= Hours[row + 1].Item1) row++;
            float f = Mathf.InverseLerp(Hours[row].Item1, Hours[row + 1].Item1, hour);
            skyTop = Color32.Lerp(Hex(Hours[row].Item2), Hex(Hours[row + 1].Item2), f);
            skyLow = Color32.Lerp(Hex(Hours[row].Item3), Hex(Hours[row + 1].Item3), f);
            light = Color32.Lerp(Hex(Hours[row].Item4), Hex(Hours[row + 1].Item4), f);
            night = hour >= 20f || hour < 6f;
            // rain, snow and fog grey the sky, darker at night
            if (weather == "") return;
            // Only the sky colours are greyed; light keeps the hour's colour and still tints the
            // ground.
            skyTop = Color32.Lerp(skyTop, Hex(night ? "#22283a" : "#9aa4b0"), 0.7f);
            skyLow = Color32.Lerp(skyLow, Hex(night ? "#323848" : "#c4cad0"), 0.7f);
        }

        /// <summary>The wash of an hour, over the whole picture at once. In weather the
        /// colour is bleached toward grey first, and the sky is dithered between its top
        /// and low colours.</summary>
        void Relight(string weather)
        {
            // Any non-empty weather counts as stormy here, including names that Weather draws
            // nothing for.
            bool stormy = weather != "";
            // In clear weather the sky wash follows how dim the light is. White noon light gives 0
            // and leaves the drawn sky as it is, while midnight light #8593d6 gives (255 - 133) /
            // 255 × 1.25 ≈ 0.6.
            float alpha = stormy ? 0.75f :
                Mathf.Clamp01((255 - Mathf.Min(light.r, light.b)) / 255f * 1.25f);
            float bleach = stormy ? 0.4f : 0f; // the last of the colour goes in storm or fog
            // The horizon is the lowest row, counted from the bottom, that holds any sky pixel.
            // Without sky it stays H, and no pixel gets the sky wash.
            int horizon = H;
            for (int i = 0; i < still.Length; i++)
                if (still[i].a == Sky) { horizon = i / W; break; }
            for (int y = 0; y < H; y++)
            {
                // position is 0 at the top row and 8 at the horizon row, so the top takes skyTop
                // and the horizon takes skyLow.
                float position = Mathf.InverseLerp(H - 1, horizon, y) * 8; // measured from the bottom to the horizon
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    Color32 c = still[i];
                    byte a = c.a;
                    if (bleach > 0f)
                    {
                        // The weights 77, 150 and 29 sum to 256, so shifting by 8 gives a weighted
                        // average in 0..255.
                        byte lum = (byte)((c.r * 77 + c.g * 150 + c.b * 29) >> 8);
                        c = Color32.Lerp(c, new Color32(lum, lum, lum, 255), bleach);
                    }
                    // Each channel is multiplied by the light and divided by 255, so 200 under a
                    // light of 133 becomes 104. The original alpha is put back so the markers
                    // survive.
                    c = new Color32((byte)(c.r * light.r / 255), (byte)(c.g * light.g / 255),
                        (byte)(c.b * light.b / 255), a);
                    // The fractional part, scaled to 0..16, is compared with the Bayer threshold.
                    // At position 3.5 the cells with thresholds below 8 take shade 4 and the rest
                    // take shade 3, half and half.
                    if (a == Sky && alpha > 0f)
                    {
                        // dithered to eight whole shades
                        float p = Mathf.Floor(position) + (((position - Mathf.Floor(position)) * 16f > Bayer[(y & 3) * 4 + (x & 3)]) ? 1f : 0);
                        c = Color32.Lerp(c, Color32.Lerp(skyTop, skyLow, p / 8f), alpha);
                        // The lerp also blends alpha, so the marker is restored here.
                        c.a = a;
                    }
                    still[i] = c;
                }
            }
        }

        void Stars()
        {
            List<int> stars = new List<int>();
            for (int n = 0; n < 240; n++)
            {
                // Star places come from fixed hash seeds, so a view shows the same stars every
                // night; of 240 tries, only those that land on sky pixels are kept.
                int i = (int)(Hash(n * 7 + 3) * still.Length);
                if (still[Mathf.Min(i, still.Length - 1)].a == Sky) stars.Add(i);
            }
            // one star dips now and then, unevenly
            const string cold = "#c9d3fa", warm = "#fff3c4";
            moving.Add(t =>
            {
                // A star is hidden while its sine is at or below -0.6, about 30% of each cycle, at
                // 1.3 to 5.3 radians a second. Every seventh star takes the warm colour.
                for (int k = 0; k < stars.Count; k++)
                    if (Mathf.Sin(t * (1.3f + k % 5) + k) > -0.6f) frame[stars[k]] = (k % 7 == 0 ? Hex(warm) : Hex(cold));
            });
        }

        void RunDown(float t)
        {
            // The spray pattern is sampled fall rows higher as time passes. Because rows count
            // from the bottom, the pattern slides down 70 rows a second.
            int fall = (int)(t * FallSpeed);
            foreach (int i in falling)
            {
                int x = i % W, y = i / W + fall;
                // Hash(x) × 40 staggers each column so the streaks don't line up, and dividing by
                // 7 makes bands seven rows tall. About a third of the pixels flash and a fifth
                // darken.
                float n = Hash(x * 131 + (y + (int)(Hash(x) * 40f)) / 7 * 977);
                if (n > 0.66f) frame[i] = Color32.Lerp(still[i], light, 0.45f);   // a flash of spray
                else if (n < 0.2f) frame[i] = Shade(still[i], PoolShade);          // the dark between
            }
        }

        void Ripple(float t)
        {
            int pick = (int)(t * MoveEvery) * 31; // the sparkles repick only now and then
            int wind = (int)(t * CrestEvery);
            foreach (int i in rippling)
            {
                int x = i % W, y = i / W;
                // Each water pixel copies its left neighbour, itself or its right neighbour. The
                // table index mixes the row, the wind and a per-pixel bend, and the mask keeps it
                // in 0..255 and also wraps negative sums.
                int from = i + Sway[y * 57 / 2 + wind + Bend[y * 8 + x & 255] & 255];
                // The neighbour is used only if it is in range and is also water, so shore colours
                // never leak into the water.
                Color32 c = still[from >= 0 && from < still.Length && still[from].a == Water ? from : i];
                // x / 2 makes each sparkle two pixels wide; about 1.2% of water pixels sparkle,
                // repicked five times a second.
                frame[i] = Hash(x / 2 * 71 + y * 1237 + pick) > 0.988f ? Color32.Lerp(c, light, 0.5f) : c;
            }
        }

        void Flicker(float t)
        {
            // glimmer wanders around 0.9..1.1 for all lamps together. Each pixel adds about ±0.11
            // from a noise field that scrolls with time, and Shade caps the channels at 255.
            float glimmer = 0.9f + 0.2f * Mathf.PerlinNoise(t * 3.2f, 0.5f); // drifting, never a beat
            foreach (int i in glowing)
                frame[i] = Shade(still[i], glimmer + 0.22f * (Mathf.PerlinNoise((i % W) * 0.12f, (i / W) * 0.12f - t * 2.4f) - 0.5f));
        }

        /// <summary>Falling autumn leaves in three colours.</summary>
        void Leaves(int count)
        {
            moving.Add(t =>
            {
                for (int k = 0; k < count; k++)
                {
                    // Each leaf drifts right at 9 to 18 pixels a second with a ±6 sway and falls
                    // at 13 to 25 a second, wrapping at the edges; Put counts y from the top.
                    int x = (int)Mathf.Repeat(Hash(k * 11) * W + t * (9 + k % 4 * 3) + Mathf.Sin(t * 1.7f + k) * 6, W);
                    int y = (int)Mathf.Repeat(Hash(k * 5) * H + t * (13 + k % 5 * 3), H);
                    Color32 c = Hex(k % 3 == 0 ? "#f2b33a" : k % 3 == 1 ? "#d9772b" : "#b5532a");
                    Put(x, y, c);
                    // A second, darker pixel shows on two steps of every three, switching six
                    // times a second.
                    if (((int)(t * 6) + k) % 3 != 0) Put(x + 1, y, Shade(c, 0.82f));
                }
            });
        }

        /// <summary>A drifting bank of haze around a row of the view, thickest at that row,
        /// dithered with the Bayer pattern.</summary>
        void Mist(int y, int depth, float strength)
        {
            Color32 veil = Hex(night ? "#7f8ab0" : "#e8edf2");
            // One noise sample every 8 pixels, enough that bank[m + 1] stays in range at x = 383.
            // The same array is reused for each row and frame.
            float[] bank = new float[50];
            moving.Add(t =>
            {
                for (int row = Mathf.Max(0, y - depth); row < Mathf.Min(H, y + depth); row++)
                {
                    // width is measured in tenths of the full veil and peaks at row y: 4.5 tenths
                    // for Mist(130, 46, 0.45f) and 9.5 for fog.
                    float width = strength * (1f - Mathf.Abs(row - y) / (float)depth) * 10;
                    for (int col = 0; col < 50; col++)
                        bank[col] = width * Mathf.Clamp01(Mathf.PerlinNoise(col * 8 * 0.011f + t * 0.06f, row * 0.035f + t * 0.02f) * 1.7f - 0.3f);
                    // row counts from the top, so it is flipped to a buffer row counted from the
                    // bottom.
                    int left = (H - 1 - row) * W;
                    for (int x = 0; x < W; x++)
                    {
                        int m = x / 8;
                        // Interpolates between the two nearest samples and adds a Bayer fraction
                        // before truncating, so a value of 4.5 becomes 4 or 5 depending on the
                        // cell. The pixel then moves strength8 tenths of the way toward the veil.
                        int strength8 = (int)(bank[m] + (bank[m + 1] - bank[m]) * (x % 8) / 8 + Bayer[(row & 3) * 4 + (x & 3)] / 16f);
                        if (strength8 < 1) continue;
                        Color32 cc = frame[left + x];
                        frame[left + x] = new Color32((byte)(cc.r + (veil.r - cc.r) * strength8 / 10),
                            (byte)(cc.g + (veil.g - cc.g) * strength8 / 10), (byte)(cc.b + (veil.b - cc.b) * strength8 / 10), 255);
                    }
                }
            });
        }

        /// <summary>Rain or snow falling over the frame; fog is a thick mist.</summary>
        void Weather(string weather)
        {
            // Weather with no case here draws nothing, but it has already greyed the sky and
            // bleached the picture.
            switch (weather)
            {
            case "rain":
                moving.Add(t =>
                {
                    for (int k = 0; k < 150; k++)
                    {
                        // Drops move right 30 and down 150 pixels a second, and the two fainter
                        // pixels trail up and to the left of the head.
                        int x = (int)Mathf.Repeat(Hash(k * 17) * W + t * 30, W);
                        int y = (int)Mathf.Repeat(Hash(k * 29) * H + t * 150, H);
                        Blend(x, y, Hex("#d4e2f0"), 0.7f);
                        Blend(x - 1, y - 2, Hex("#d4e2f0"), 0.5f);
                        Blend(x - 1, y - 3, Hex("#d4e2f0"), 0.35f);
                    }
                });
                break;
            case "snow":
                moving.Add(t =>
                {
                    for (int k = 0; k < 130; k++)
                    {
                        // Flakes fall at 12 to 24 pixels a second and sway ±4 around a fixed
                        // column; every fourth flake is two pixels wide.
                        int y = (int)Mathf.Repeat(Hash(k * 29) * H + t * (12 + k % 5 * 3), H);
                        int x = (int)Mathf.Repeat(Hash(k * 17) * W + Mathf.Sin(t + k) * 4, W);
                        Put(x, y, Hex("#ffffff"));
                        if (k % 4 == 0) Put(x + 1, y, Hex("#e6ecf6"));
                    }
                });
                break;
            case "fog":
                // Fog covers rows 0 to 209 from the top, and where the noise is strong it can veil
                // the view fully.
                Mist(100, 110, 0.95f);
                break;
            }
        }

        /// <summary>
        /// The uint casts turn negative coordinates into large ones, so one comparison rejects both
        /// edges; y counts from the top.
        /// </summary>
        void Put(int x, int y, Color32 c) // over whatever is there, one pixel, in the open
        { if ((uint)x >= W || (uint)y >= H) return; frame[(H - 1 - y) * W + x] = c; }

        /// <summary>
        /// Uses the same bounds and flip as Put, and mixes a of the new colour into what the frame
        /// already holds.
        /// </summary>
        void Blend(int x, int y, Color32 c, float a)
        {
            if ((uint)x >= W || (uint)y >= H) return;
            int i = (H - 1 - y) * W + x; frame[i] = Color32.Lerp(frame[i], c, a);
        }

        /// <summary>
        /// Scales the colour, capping each channel at 255 for factors above 1, and sets alpha to
        /// 255.
        /// </summary>
        static Color32 Shade(Color32 c, float f) =>
            new Color32((byte)Mathf.Min(255, c.r * f), (byte)Mathf.Min(255, c.g * f), (byte)Mathf.Min(255, c.b * f), 255);

        /// <summary>
        /// Maps n to 0..1 with an integer hash. The multiplications wrap in unchecked arithmetic
        /// and the mask drops the sign bit, so the same n gives the same value on every run.
        /// </summary>
        static float Hash(int n) { n = (n << 13) ^ n; return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647f; }

        static Color32 Hex(string hex)
        {
            if (colours.TryGetValue(hex, out Color32 c)) return c;
            ColorUtility.TryParseHtmlString(hex, out Color parsed);
            return colours[hex] = parsed;
        }

        static ValleyVista()
        {
            // One sine period over 256 entries. Sway is 1 where 1.15 × sin reaches 0.5, -1 at the
            // mirror of that, and 0 elsewhere.
            for (int i = 0; i < 256; i++)
            {
                float breath = Mathf.Sin(i * Mathf.PI / 128f);
                Sway[i] = Mathf.RoundToInt(breath * 1.15f);
                Bend[i] = Mathf.RoundToInt(breath * 80f);
            }
        }
    }
}
