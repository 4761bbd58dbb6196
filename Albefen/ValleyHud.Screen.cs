/*
 * Builds a whole screen-space interface in the constructor and then drives it through public
 * calls. The constructor creates a canvas scaled against 1024×576 with a safe-area root, then adds
 * the battle scene, both bars, an optional touch pad, the map panel, the dialogue box, the choice
 * menu and the title screen beneath that root, and finally calls Hide. Show, ShowChoices,
 * ShowBattle and ShowMap all pass through ShowCore, which closes the other overlays, sizes the
 * dialogue box from the message and rebuilds the choice rows; Splash reuses Show and then swaps
 * the box for the title screen. The control scheme, field prompt and preview state are shared
 * fields read by RefreshHints, which World and SetScheme call after changing them. Tap and
 * PreviewBeforeUse together give touch a two-tap confirm, and FogTexture lazily builds one cached
 * tileable texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace Albefen
{
    internal sealed partial class ValleyHud
    {
        private readonly Button[] atlasCommands = new Button[2];
        private int atlasGoal = -1;
        private readonly List<BestiaryTile> bestiaryTiles = new List<BestiaryTile>();
        private readonly Button[] bestiaryTabs = new Button[4];
        private readonly List<Image> medalSlots = new List<Image>();
        private readonly List<TypeRow> typeRows = new List<TypeRow>();
        private readonly Dictionary<string, Sprite> typeIcons = new Dictionary<string, Sprite>();
        public Color Daylight = Color.white;
        private readonly List<(RectTransform, Vector2, Vector2, bool, bool, bool)> bleeds =
            new List<(RectTransform, Vector2, Vector2, bool, bool, bool)>();
        /// <summary>
        /// One slot for each entry in Skies, so the array length always matches that table.
        /// </summary>
        private readonly Texture2D[] skyTextures = new Texture2D[Skies.Length];
        /// <summary>
        /// The dialogue box's click handler reads this list's count and confirms only when it holds
        /// exactly one entry.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        private readonly List<Action> handlers = new List<Action>();
        private int columns = 1;
        /// <summary>
        /// Index of the option a first touch tap has focused; -1 matches no index, so the first tap
        /// on a previewable option only previews it.
        /// </summary>
        private int previewed = -1;
        /// <summary>
        /// Shown as the touch hint in the menu case, but only while previewUpTo is above zero.
        /// </summary>
        private string previewHint = "";
        /// <summary>
        /// A template whose {A} and {MOVE} placeholders RefreshHints replaces with the keys of the
        /// current scheme.
        /// </summary>
        private string fieldPrompt = "";

        public bool HasTouch => touchEnabled;

        /// <summary>
        /// The interact action drives the use button and the touch pad, menuAction drives the menu
        /// chip, and direction is only wired when useTouch is set, because the pad is only built
        /// then.
        /// </summary>
        public ValleyHud(Transform owner, Action interact, Action menuAction,
            Action<Vector2Int, bool> direction, bool useTouch)
        {
            touchEnabled = useTouch;
            // A new HUD starts on touch or keyboard; the pad scheme is only reached through
            // SetScheme.
            scheme = useTouch ? ControlScheme.Touch : ControlScheme.Keyboard;
            // Tries the listed system monospace fonts at size 16 and falls back to Unity's
            // built-in runtime font when that lookup yields null.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New", "DejaVu Sans Mono", "Menlo" }, 16)
                ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            var canvasObject = New("Solronia HUD", owner, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in sorting order, so this canvas renders above overlay
            // canvases with a lower value.
            canvas.sortingOrder = 10;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1024, 576);
            // A match of 0.5 weighs width and height equally when the canvas is scaled away from
            // 1024×576.
            scaler.matchWidthOrHeight = 0.5f;
            // The event system is only added when none exists, so building a second HUD does not
            // create a duplicate input module.
            if (EventSystem.current == null)
                New("Input", owner, typeof(EventSystem), typeof(InputSystemUIInputModule));
            // Local imagery and topographic data: names the attribution required.
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsInactive.Include))
                if (text.text.Contains("OpenStreetMap") && !text.text.Contains("Wikipedia"))
                    text.text += "  ·  Wikipedia (CC BY-SA)";

            // Every panel built below is parented under this rectangle, so fitting it to the safe
            // area moves all of them together.
            safeArea = New("Safe area", canvasObject.transform).GetComponent<RectTransform>();
            Attach(safeArea, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            FitSafeArea();

            // The battle scene: a sky above the meadow, two platforms, the two creatures and their boards.
            scene = New("Battle screen", safeArea).GetComponent<RectTransform>();
            // The scene begins under the top bar, so names and boards are never covered by it.
            Attach(scene, Vector2.zero, Vector2.one, new Vector2(0, BarHeight), new Vector2(0, -BarHeight));
            sky = New("Sky", scene, typeof(RawImage)).GetComponent<RawImage>();
            // With raycasting off, the sky does not take taps meant for the controls on top of it.
            sky.raycastTarget = false;
            Attach(sky.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Bleed(sky.rectTransform, true, false, false);
            ground = Box("Meadow", scene, Color.green);
            // The meadow covers the lower 37.5 percent of the scene.
            Attach(ground.rectTransform, Vector2.zero, new Vector2(1, 0.375f), Vector2.zero, Vector2.zero);
            Bleed(ground.rectTransform, true, false, false);
            // The first values of these platforms line up with the Art calls below: 0.72 for the
            // opponent and 0.24 for the companion.
            Platform(0.72f, 0.56f, 0.17f, 0.05f);
            Platform(0.24f, 0.27f, 0.2f, 0.06f);
            foeArt = Art("Opponent", 0.72f, 0.70f, 0.40f);
            allyArt = Art("Companion", 0.24f, 0.42f, 0.48f);
            // The companion is mirrored, back turned.
            allyArt.rectTransform.localScale = new Vector3(-1, 1, 1);

            var foePanel = BattlePanel("Opponent card", 0.03f, 0.78f, 0.38f, 0.95f);
            foeName = Label("Name", foePanel, 15, Ink, true);
            // Name and level share the same vertical band and overlap from 0.60 to 0.80;
            // right-aligning the level keeps it at the card's right edge.
            Place(foeName.rectTransform, foePanel, 0.05f, 0.55f, 0.80f, 0.95f);
            foeLevel = Label("Level", foePanel, 14, Ink, true);
            foeLevel.alignment = TextAnchor.MiddleRight;
            Place(foeLevel.rectTransform, foePanel, 0.60f, 0.55f, 0.95f, 0.95f);
            // The opponent's type badge.
            foeBadge = Box("Type", foePanel, Color.gray);
            Place(foeBadge.rectTransform, foePanel, 0.05f, 0.14f, 0.32f, 0.42f);
            foeType = Label("Type name", foeBadge.transform, 11, Color.white, true);
            foeType.alignment = TextAnchor.MiddleCenter;
            Attach(foeType.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            foeBar = Bar("Vitality", foePanel, 0.36f, 0.2f, 0.94f, 0.36f, true);
            foeCaught = Box("Caught", foePanel, Color.white);
            foeCaught.sprite = BallSprite(false);
            foeCaught.preserveAspect = true;
            foeCaught.raycastTarget = false;
            // The caught marker sits at 0.72 to 0.79 across, between the name and the
            // right-aligned level.
            Place(foeCaught.rectTransform, foePanel, 0.72f, 0.58f, 0.79f, 0.9f);

            var allyPanel = BattlePanel("Companion card", 0.44f, 0.28f, 0.72f, 0.48f);
            allyName = Label("Name", allyPanel, 15, Ink, true);
            Place(allyName.rectTransform, allyPanel, 0.05f, 0.66f, 0.80f, 0.96f);
            allyLevel = Label("Level", allyPanel, 14, Ink, true);
            allyLevel.alignment = TextAnchor.MiddleRight;
            Place(allyLevel.rectTransform, allyPanel, 0.60f, 0.66f, 0.95f, 0.96f);
            var vitality = Label("PV", allyPanel, 11, Brown, isBold: true);
            vitality.text = "PV";
            Place(vitality.rectTransform, allyPanel, 0.05f, 0.40f, 0.27f, 0.62f);
            allyBar = Bar("Vitality", allyPanel, 0.29f, 0.47f, 0.94f, 0.58f, true);
            allyHp = Label("Vitality points", allyPanel, 13, Ink, true);
            allyHp.alignment = TextAnchor.MiddleRight;
            Place(allyHp.rectTransform, allyPanel, 0.4f, 0.17f, 0.95f, 0.43f);
            // The experience bar is a thin strip along the card's bottom, from 0.09 to 0.15 in
            // height.
            allyExperience = Bar("Experience", allyPanel, 0.05f, 0.09f, 0.94f, 0.15f, false);
            foeStatus = StatusChip(scene);
            // Unlike the companion's chip, the opponent's chip is parented to the scene and
            // anchored in scene fractions instead of card fractions.
            Attach(foeStatus.rectTransform, new Vector2(0.39f, 0.87f), new Vector2(0.49f, 0.93f), Vector2.zero, Vector2.zero);
            allyStatus = StatusChip(allyPanel);
            Place(allyStatus.rectTransform, allyPanel, 0.05f, 0.18f, 0.36f, 0.40f);
            battleEffects = CreateBattleEffects();
            // The scene starts hidden; ShowCore hides it again unless it is called with
            // keepBattle, which only ShowBattle sets.
            scene.gameObject.SetActive(false);

            // The place, task and menu button sit in the top bar; the prompt and use button along the bottom.
            var top = topBar = NavyBar("Top bar", safeArea, top: true);
            location = Label("Place", top, 19, Teal, isBold: true);
            location.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit lets a long place name shrink from 19 down to 10 points instead of
            // overflowing the left 42 percent of the bar.
            location.resizeTextForBestFit = true;
            location.resizeTextMinSize = 10;
            location.resizeTextMaxSize = 19;
            Attach(location.rectTransform, Vector2.zero, new Vector2(0.42f, 1), new Vector2(14, 9), new Vector2(0, -9));
            objective = Label("Objective", top, 13, Mist, isBold: false);
            // The objective stops 196 units short of the right edge, leaving room for the menu
            // chip, which spans from -188 to -10.
            Attach(objective.rectTransform, new Vector2(0.42f, 0), Vector2.one, new Vector2(4, 0), new Vector2(-196, 0));
            menuButton = Chip("Quadernet", top, menuAction);
            Attach(menuButton.GetComponent<RectTransform>(), new Vector2(1, 0), Vector2.one, new Vector2(-188, 7), new Vector2(-10, -7));

            var bottom = lowerBar = NavyBar("Bottom bar", safeArea, top: false);
            hint = Label("Prompt", bottom, 14, Mist, isBold: false);
            // The prompt stops at -170, just left of the use chip at -160 to -10.
            Attach(hint.rectTransform, Vector2.zero, Vector2.one, new Vector2(14, 0), new Vector2(-170, 0));
            useButton = Chip("Duvra", bottom, interact);
            Attach(useButton.GetComponent<RectTransform>(), Vector2.right, Vector2.one, new Vector2(-160, 7), new Vector2(-10, -7));
            if (touchEnabled)
                directionPad = CreateDirectionPad(safeArea, direction, interact);

            survey = Frame("Map", safeArea);
            Attach(survey, Vector2.zero, Vector2.one, new Vector2(Gap, 166), new Vector2(-Gap, -52));
            surveyContent = New("Map content", survey).GetComponent<RectTransform>();
            Attach(surveyContent, Vector2.zero, Vector2.one, new Vector2(12, 12), new Vector2(-12, -12));
            surveyImage = New("Zone terrain", surveyContent, typeof(Image), typeof(AspectRatioFitter)).GetComponent<Image>();
            surveyImage.raycastTarget = false;
            surveyFit = surveyImage.GetComponent<AspectRatioFitter>();
            // FitInParent keeps the terrain image at its aspect ratio inside the content area.
            surveyFit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Scenery is a child of the terrain image, so it follows the image's fitted size and
            // not the full content area.
            surveyScenery = New("Local scenery", surveyImage.transform).GetComponent<RectTransform>();
            Attach(surveyScenery, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            mapPins = New("Map markers", surveyContent).GetComponent<RectTransform>();
            Attach(mapPins, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            mapDetails = Label("Map details", survey, 15, Ink, isBold: false);
            mapDetails.alignment = TextAnchor.UpperLeft;
            mapDetails.resizeTextForBestFit = true;
            mapDetails.resizeTextMinSize = 10;
            mapDetails.resizeTextMaxSize = 15;
            // The details text takes the right third of the map frame, from 0.66 across.
            Attach(mapDetails.rectTransform, new Vector2(0.66f, 0), Vector2.one, new Vector2(8, 12), new Vector2(-14, -16));
            survey.gameObject.SetActive(false);

            // The dialogue box spans the lower screen.
            box = Frame("Text box", safeArea);
            boxButton = box.gameObject.AddComponent<Button>();
            // With no transition and no navigation, the box neither tints on press nor takes
            // keyboard or pad focus away from the menu rows.
            boxButton.transition = Selectable.Transition.None;
            boxButton.navigation = new Navigation { mode = Navigation.Mode.None };
            // This acts only when there is exactly one option and the menu frame is hidden, as
            // ShowCore leaves it for a lone continue choice.
            boxButton.onClick.AddListener(() => { if (buttons.Count == 1 && !menu.gameObject.activeSelf) Confirm(); });
            speaker = Label("Speaker", box, 13, Brown, isBold: true);
            Attach(speaker.rectTransform, Vector2.up, Vector2.one, new Vector2(18, -30), new Vector2(-18, -9));
            body = Label("Text", box, 18, Ink, isBold: true);
            body.alignment = TextAnchor.UpperLeft;
            body.lineSpacing = 1.10f;
            portrait = New("Creature portrait", box, typeof(Image)).GetComponent<Image>();
            portrait.preserveAspect = true;
            portrait.raycastTarget = false;
            // The portrait fills a strip from 16 to 92; ShowCore moves the body's left edge to 102
            // whenever an icon is given.
            Attach(portrait.rectTransform, Vector2.zero, Vector2.up, new Vector2(16, 10), new Vector2(92, -10));
            next = Label("Next", box, 18, Red, isBold: true);
            next.text = "▼";
            next.alignment = TextAnchor.LowerRight;
            // The arrow spans -40 to -14 from the right, which is why ShowCore pulls the body's
            // right edge in to -44 for a lone continue.
            Attach(next.rectTransform, Vector2.right, Vector2.right, new Vector2(-40, 8), new Vector2(-14, 34));
            next.gameObject.AddComponent<ValleyBlink>();

            menu = Frame("Menu", safeArea);
            menuTitle = Label("Menu title", menu, 12, Brown, isBold: true);
            Attach(menuTitle.rectTransform, Vector2.up, Vector2.one, new Vector2(16, -30), new Vector2(-16, -10));
            // ShowCore finds this line by its name "Rule" with transform.Find, so renaming it
            // would break that lookup.
            Attach(Box("Rule", menu, Tan).rectTransform, Vector2.up, Vector2.one, new Vector2(14, -33), new Vector2(-14, -31));
            rows = New("Options", menu).GetComponent<RectTransform>();
            // A top offset of -38 clears the title and rule; ShowCore reapplies these offsets with
            // -8 in compact mode, where both are hidden.
            Attach(rows, Vector2.zero, Vector2.one, new Vector2(10, 10), new Vector2(-10, -38));

            // The title screen covers the whole window.
            splashBack = Box("Title screen", safeArea, new Color(Night.r, Night.g, Night.b, 0.95f));
            splash = splashBack.rectTransform;
            Attach(splash, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The logo board takes the upper part of the screen when the logo is in use.
            var logoFrame = New("Logo box", splash, typeof(ValleyFloat)).GetComponent<RectTransform>();
            Attach(logoFrame, new Vector2(0.12f, 0.60f), new Vector2(0.88f, 0.95f), Vector2.zero, Vector2.zero);
            splashLogo = New("Logo", logoFrame, typeof(RawImage), typeof(AspectRatioFitter)).GetComponent<RawImage>();
            splashLogo.raycastTarget = false;
            splashLogo.texture = Resources.Load<Texture2D>("ValPesio/logo");
            // Without a loaded logo the fitter is left unset; Splash also checks for the texture
            // and then shows the written title instead.
            if (splashLogo.texture != null)
            {
                var fit = splashLogo.GetComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // The ratio is width over height, so a 512×256 logo gives 2 and is fitted twice as
                // wide as it is tall.
                fit.aspectRatio = (float)splashLogo.texture.width / splashLogo.texture.height;
            }
            Attach(splashLogo.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            logoFrame.gameObject.SetActive(false);
            splashTitle = Label("Title", splash, 56, Gold, true);
            splashTitle.alignment = TextAnchor.MiddleCenter;
            var titleShadow = splashTitle.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = Hex("#93262f");
            titleShadow.effectDistance = new Vector2(4, -4);
            Attach(splashTitle.rectTransform, new Vector2(0, 0.62f), new Vector2(1, 0.82f), Vector2.zero, Vector2.zero);
            splashSubtitle = Label("Subtitle", splash, 24, Cream, true);
            splashSubtitle.alignment = TextAnchor.MiddleCenter;
            var subtitleShadow = splashSubtitle.gameObject.AddComponent<Shadow>();
            subtitleShadow.effectColor = Hex("#93262f");
            subtitleShadow.effectDistance = new Vector2(2, -2);
            Attach(splashSubtitle.rectTransform, new Vector2(0, 0.53f), new Vector2(1, 0.62f), Vector2.zero, Vector2.zero);
            splashText = Label("Text", splash, 17, Mist, false);
            splashText.alignment = TextAnchor.UpperCenter;
            var textOutline = splashText.gameObject.AddComponent<Outline>();
            textOutline.effectColor = new Color(Night.r, Night.g, Night.b, 0.85f);
            textOutline.effectDistance = new Vector2(1.5f, -1.5f);
            Attach(splashText.rectTransform, new Vector2(0.15f, 0.36f), new Vector2(0.85f, 0.52f), Vector2.zero, Vector2.zero);
            splashButtons = New("Choices", splash).GetComponent<RectTransform>();
            Attach(splashButtons, new Vector2(0.30f, 0.10f), new Vector2(0.70f, 0.34f), Vector2.zero, Vector2.zero);
            CreateFlow();
            CreateMoments();
            CreateWeather();
            CreateVeduta();
            // Hide runs last, once every panel it may touch exists.
            Hide();
        }

        /// <summary>
        /// The texture is static and built once, so every HUD shares one instance; later calls
        /// return the cached one.
        /// </summary>
        private static Texture2D FogTexture()
        {
            if (fogTexture != null)
                return fogTexture;
            fogTexture = NewTile(64, 32, true);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Blending towards the noise one tile to the left lets the texture repeat seamlessly.
                    float noise = Mathf.PerlinNoise(x / 9f, y / 6f) * 0.7f + Mathf.PerlinNoise(x / 4f + 30f, y / 3f) * 0.3f;
                    // The same two octaves are sampled 64 columns to the left; at x = 0 the lerp
                    // weight is 0 and at x = 63 it is 1, so the last column takes the pattern of
                    // column -1, which flows straight into column 0.
                    float wrapped = Mathf.PerlinNoise((x - 64) / 9f, y / 6f) * 0.7f + Mathf.PerlinNoise((x - 64) / 4f + 30f, y / 3f) * 0.3f;
                    noise = Mathf.Lerp(noise, wrapped, x / 63f);
                    // The weights 0.7 and 0.3 keep noise roughly between 0 and 1; alpha is zero up
                    // to 0.35 and full from about 0.80, so 0.6 gives 0.55.
                    fogTexture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((noise - 0.35f) * 2.2f)));
                }
            }
            // Apply uploads the pixels set above; without it the texture would not show them.
            fogTexture.Apply();
            return fogTexture;
        }

        /// <summary>
        /// A fresh Color32 array is all zeros, so every pixel becomes transparent black; nothing
        /// here calls Apply, so the caller must.
        /// </summary>
        private static void Clear(Texture2D texture)
        {
            var empty = new Color32[texture.width * texture.height];
            texture.SetPixels32(empty);
        }

        public void SetStick(bool on)
        {
            if (stickArea != null)
                stickArea.SetActive(on);
        }

        /// <summary>
        /// The watcher is called at once with the current selection, so it starts in step without
        /// waiting for the next move.
        /// </summary>
        public void WatchFocus(Action<int> watcher)
        {
            focusWatcher = watcher;
            watcher?.Invoke(selected);
        }

        /// <summary>
        /// Options with an index below count need two taps on touch. Setting previewed to the
        /// current selection means a tap on the already focused option uses it at once.
        /// </summary>
        public void PreviewBeforeUse(int count, string touchHint)
        {
            previewUpTo = count;
            previewed = selected;
            previewHint = touchHint;
            RefreshHints();
        }

        /// <summary>
        /// With previewUpTo 3 and option 0 selected, tapping 2 only focuses it, and a second tap on
        /// 2 chooses it; tapping 3 or above, or any tap on keyboard or pad, chooses at once.
        /// </summary>
        private void Tap(int index)
        {
            // On touch, the first tap on a previewable option only focuses it; a second tap uses it.
            if (scheme == ControlScheme.Touch && index < previewUpTo && index != previewed)
            {
                previewed = index;
                Sound?.Invoke("select");
                selected = index;
                Highlight();
                focusWatcher?.Invoke(selected);
                return;
            }
            Choose(index);
        }

        /// <summary>
        /// Only the message text is replaced through the typewriter, with the continue flag off;
        /// the layout and choices are left as they were.
        /// </summary>
        public void Retell(string message)
        {
            typewriter.Show(message, false);
        }

        /// <summary>
        /// Availability shows or hides the touch pad, menu chip and use chip together, and
        /// RefreshHints then uses the field prompt only while it is true.
        /// </summary>
        public void World(string place, string task, string prompt, bool available)
        {
            location.text = place;
            objective.text = task;
            fieldPrompt = prompt;
            fieldAvailable = available;
            if (directionPad != null)
                directionPad.SetActive(available);
            menuButton.gameObject.SetActive(available);
            useButton.gameObject.SetActive(available);
            RefreshHints();
        }

        public void SetScheme(ControlScheme value)
        {
            // An unchanged scheme returns early, so repeated reports of the same device do not
            // redo hints and highlighting.
            if (value == scheme)
                return;
            scheme = value;
            RefreshHints();
            Highlight();
        }

        /// <summary>
        /// The checks run in priority order: field prompt, atlas, bestiary, types or medals, then
        /// the plain menu. Touch gets empty text in every case except the menu case, where it falls
        /// back to the preview hint. A prompt "Apri{A}" becomes "Apri  [E]" on keyboard, "Apri
        /// (A)" on pad and "Apri" on touch.
        /// </summary>
        private void RefreshHints()
        {
            bool keyboard = scheme == ControlScheme.Keyboard;
            bool pad = scheme == ControlScheme.Pad;
            string useKey = keyboard ? "  [E]" : pad ? "  (A)" : "";
            string moveKeys = keyboard ? "WASD · Camina   [Shift] Cur   [M] Carta   "
                : pad ? "Levetta · Camina   (B) Cur   (Select) Carta   " : "";
            if (fieldAvailable)
                hint.text = fieldPrompt.Replace("{A}", useKey).Replace("{MOVE}", moveKeys);
            else if (AtlasOpen)
                hint.text = keyboard ? "Frece · sern     Enter · cunferma     Esc · turna"
                    : pad ? "Crus · sern     (A) cunferma     (B) turna" : "";
            else if (BestiaryOpen)
                hint.text = keyboard ? "Frece · sern     Enter · filtra     Esc · turna"
                    : pad ? "Crus · sern     (A) filtra     (B) turna" : "";
            else if (TypesOpen || MedalsOpen)
                hint.text = keyboard ? "Frece · sern     Esc · turna"
                    : pad ? "Crus · sern     (B) turna" : "";
            else
                hint.text = keyboard ? "Frece · sern     Enter · cunferma     Esc · turna"
                    : pad ? "Crus · sern     (A) cunferma     (B) turna"
                    : previewUpTo > 0 ? previewHint : "";
            // Captions also carry the key for the scheme, so "Quadernet" becomes "Quadernet
            // [Tab]" on keyboard.
            SetCaption(menuButton, "Quadernet" + (keyboard ? "  [Tab]" : pad ? "  (Start)" : ""));
            SetCaption(useButton, "Duvra" + useKey);
        }

        public void Show(string title, string message, params (string, Action)[] actions)
        {
            // Plain tuples become choices with null as their third value.
            ShowCore(title, message, null, false, false,
                actions.Select(action => new ValleyChoice(action.Item1, action.Item2, null)).ToArray());
        }

        public void ShowChoices(string title, string message, Sprite icon, params ValleyChoice[] actions)
        {
            ShowCore(title, message, icon, false, false, actions);
        }

        public void ShowBattle(string title, string message, params ValleyChoice[] actions)
        {
            // Compact mode that also keeps the battle scene visible behind the box.
            ShowCore(title, message, null, true, true, actions);
        }

        public void ShowMap(string title, string message, params ValleyChoice[] actions)
        {
            // Compact like the battle call, but the battle scene is hidden.
            ShowCore(title, message, null, true, false, actions);
        }

        private void ShowCore(string title, string message, Sprite icon, bool compact, bool keepBattle, ValleyChoice[] actions)
        {
            // Every other overlay is closed first, so only the dialogue layer remains open.
            CloseBestiary();
            CloseAtlas();
            CloseTypes();
            CloseMedals();
            splashMode = false;
            splash.gameObject.SetActive(false);
            ShowBars();
            if (!keepBattle)
                scene.gameObject.SetActive(false);
            survey.gameObject.SetActive(false);
            box.gameObject.SetActive(true);
            portrait.sprite = icon;
            portrait.gameObject.SetActive(icon != null);

            // A lone "continue" is answered by tapping the box itself, so no menu is shown for it.
            bool onlyContinue = actions.Length == 1 && CleanCaption(actions[0].Label) == "Cuntinüa";
            // An empty action list gives no menu either; Splash relies on this when it calls Show
            // without actions.
            bool hasMenu = !onlyContinue && actions.Length != 0;
            // When a full-size menu is shown, its title line carries the title, so the speaker
            // line is left empty.
            speaker.text = hasMenu && !compact ? "" : title;
            if (compact)
                typewriter.Show(message, onlyContinue);
            else
                typewriter.Play(message, onlyContinue);
            menuTitle.text = title;

            int lines = 0;
            foreach (var line in message.Split('\n'))
                lines += 1 + line.Length / 78;
            float height = compact
                ? Mathf.Clamp(20 + lines * 23, 106, 220)
                : Mathf.Clamp(30 + lines * 23 + (speaker.text.Length > 0 ? 20 : 0), 96, 330);
            // Outside the story view the box sits 52 units up, clear of the bottom bar.
            float bottom = storyView ? Gap : 52;
            // A compact box with a menu narrows to the left 53 percent, leaving the right side for
            // the choices.
            Attach(box, Vector2.zero, new Vector2(compact && hasMenu ? 0.53f : 1, 0), new Vector2(Gap, bottom), new Vector2(-Gap, bottom + height));
            Attach(body.rectTransform, Vector2.zero, Vector2.one, new Vector2(icon == null ? 18 : 102, 12),
                new Vector2(onlyContinue ? -44 : -18, speaker.text.Length > 0 ? -30 : -12));
            // Rows are rebuilt before RefreshHints, so the hint sees the new menu state.
            Rebuild(actions, rows, hasMenu, height, compact);
            RefreshHints();
            menuTitle.gameObject.SetActive(!compact);
            menu.transform.Find("Rule").gameObject.SetActive(!compact);
            // Compact mode hides the title and rule, so the rows move up to within 8 units of the
            // top.
            Attach(rows, Vector2.zero, Vector2.one, new Vector2(10, 10), new Vector2(-10, compact ? -8 : -38));
            menu.gameObject.SetActive(hasMenu);
        }

        public void Splash(string title, string subtitle, string text, params (string, Action)[] actions)
        {
            // Show runs without actions, so the bars and overlays are reset exactly as for a
            // dialogue; the box and menu are then hidden.
            Show(title, text);
            box.gameObject.SetActive(false);
            menu.gameObject.SetActive(false);
            splashMode = true;
            splash.gameObject.SetActive(true);
            // The game's own title screen shows the logo in place of the written title.
            bool showLogo = title == "CEREAMON" && splashLogo.texture != null;
            splashLogo.transform.parent.gameObject.SetActive(showLogo);
            topBar.gameObject.SetActive(!showLogo);
            splashTitle.gameObject.SetActive(!showLogo);
            // With the logo, the background alpha drops to 0, so the title screen does not darken
            // what lies behind it.
            splashBack.color = new Color(Night.r, Night.g, Night.b, showLogo ? 0 : 0.95f);
            splashTitle.text = title;
            splashSubtitle.text = subtitle;
            splashText.text = text;
            // Choices go into the title screen's own container, always as a menu, with a height of
            // 0 and without compact mode.
            Rebuild(actions.Select(action => new ValleyChoice(action.Item1, action.Item2, null)).ToArray(),
                splashButtons, true, 0, false);
        }
    }
}
