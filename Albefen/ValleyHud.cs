/*
 * Builds, lays out and drives the regional atlas screen inside the HUD's safe area. ShowAtlas
 * stores the geography, zones, callbacks and pin positions, builds the widgets once through
 * BuildAtlas, then calls FitAtlas and UpdateAtlasSelection. FitAtlas picks a side-by-side or
 * stacked arrangement and a directory column count. Pointer picks (SelectAtlasPin) and key moves
 * (NavigateAtlas, ConfirmAtlas) change atlasSelected or atlasCommand, and UpdateAtlasSelection
 * redraws pins, rings, colours and the details box from that shared state. The partial class also
 * declares fields for its other HUD screens.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Albefen
{
    internal sealed partial class ValleyHud
    {
        /// <summary>
        /// Opens the atlas. Positions are filled from geography.anchors as fractions of the plot,
        /// so they serve directly as RectTransform anchors; zones is stored before BuildAtlas runs
        /// because the widget arrays are sized from it.
        /// </summary>
        public void ShowAtlas(
            AtlasGeography geography, Texture2D terrain, Zone[] zones,
            int current, int locked, int goal, Action local, Action back)
        {
            atlasGoal = goal;
            Hide();
            atlasData = geography;
            atlasZones = zones;
            // The route texture is drawn again only when none exists yet or the locked zone has
            // changed since the last call.
            bool replace = atlasRouteTexture == null || atlasLocked != locked;
            atlasSelected = atlasCurrent = current;
            atlasLocked = locked;
            atlasLocal = local; atlasBack = back;
            // Focus starts in the places list. Resetting atlasLayout to zero makes the next
            // FitAtlas call lay out the directory grid again, because its comparison can no longer
            // match.
            atlasCommand = -1; atlasColumns = 0;
            atlasLayout = Vector3.zero;
            // A zone with no anchor keeps the default (0,0) here, which puts its pin at the plot's
            // bottom-left corner.
            atlasPositions = new Vector2[zones.Length];
            foreach (AtlasAnchor anchor in geography.anchors)
                atlasPositions[anchor.zone] = geography.Position(anchor);
            // Widgets are created only on the first call and reused afterwards.
            if (atlasRoot == null) BuildAtlas();
            atlasTerrain.texture = terrain;
            // Matching the terrain's aspect ratio to the area in kilometres keeps horizontal and
            // vertical distances at the same scale on screen.
            atlasFit.aspectRatio = geography.widthKm / geography.heightKm;
            if (replace) DrawAtlasRoutes(terrain.width, terrain.height);
            for (int index = 0; index < atlasPins.Length; index++) PlaceAtlasPin(index);
            // The scale bar's right anchor is five kilometres as a fraction of the map width; with
            // widthKm 20 it ends at 0.25 of the plot width.
            Attach(atlasScale, Vector2.zero,
                new Vector2(5f / geography.widthKm, 0f), new Vector2(9f, 8f), new Vector2(9f, 26f));
            atlasRoot.gameObject.SetActive(true);
            FitAtlas();
            Canvas.ForceUpdateCanvases(); // pin-label widths before UpdateAtlasSelection
            UpdateAtlasSelection(); RefreshHints();
        }

        /// <summary>
        /// Hides the atlas and drops both callbacks, so any later UseAtlasCommand call has nothing
        /// to invoke.
        /// </summary>
        void CloseAtlas()
        {
            if (atlasRoot == null) return;
            atlasRoot.gameObject.SetActive(false);
            atlasLocal = atlasBack = null;
        }

        /// <summary>
        /// Atlas widgets, created once by BuildAtlas.
        /// </summary>
        RectTransform atlasRoot, atlasPanel, atlasIndex, atlasList, atlasPlot, atlasScale;
        AspectRatioFitter atlasFit;
        RawImage atlasTerrain, atlasLinks;
        Text atlasTitle, atlasStatus, atlasCoordinates;
        UnityEngine.Texture2D atlasRouteTexture;
        UnityEngine.UI.Button[] atlasEntries;
        UnityEngine.UI.Image[] atlasPins, atlasLabels;
        UnityEngine.UI.Image atlasChosen, atlasGoalMark;
        AtlasGeography atlasData;
        Zone[] atlasZones;
        Vector2[] atlasPositions;
        /// <summary>
        /// atlasCommand is -1 while focus is in the places list, and otherwise indexes the header
        /// buttons. atlasColumns is the directory column count that FitAtlas last applied;
        /// NavigateAtlas steps through rows with it.
        /// </summary>
        int atlasCurrent, atlasLocked, atlasSelected, atlasCommand, atlasColumns;
        /// <summary>
        /// Plot size at the last label layout, which FitAtlas compares with the current plot size
        /// to decide whether labels need laying out again.
        /// </summary>
        UnityEngine.Vector2 atlasLabelSize;
        /// <summary>
        /// Last layout key used by FitAtlas: x is the column count, y the list height, z 1 when
        /// stacked.
        /// </summary>
        UnityEngine.Vector3 atlasLayout;
        const float AtlasRowHeight = 22f;
        System.Action atlasLocal;
        System.Action atlasBack;

        readonly RawImage[] battleEffects;
        BestiaryEntry[] bestiaryEntries, bestiaryVisible;
        const float BestiaryTileHeight = 74f;
        ScrollRect bestiaryScroll;
        RectTransform bestiaryTileArea, bestiaryThumb;
        float bestiaryHeight;
        RectTransform bestiaryRoot, bestiaryGrid, bestiaryCard, bestiaryDisplay, bestiaryDetails;
        Text bestiaryCount, bestiaryEmpty, bestiaryName, bestiaryStatus, bestiaryType, bestiaryLore, bestiaryUnknown;
        UnityEngine.UI.Image bestiaryPortrait, bestiaryTypeBadge;
        System.Action bestiaryBack;
        int bestiaryFilter, bestiarySelected, bestiaryTabFocus, bestiaryColumns;
        bool bestiaryNarrow;
        const int BlindCount = 8;
        UnityEngine.UI.Image curtain;
        RectTransform blinds;
        UnityEngine.UI.Image[] blindStrips;
        ValleyTypewriter typewriter;
        int curtainRun;
        RectTransform medalsRoot, medalsTray;
        Text medalsCount, medalPlace, medalName, medalsLeague;
        (string, string, Sprite)[] medals;
        System.Action medalsBack;
        int medalSelected, medalColumns;
        public System.Action<string> Sound;
        ValleyShaker shaker;
        UnityEngine.UI.Image ball;
        RectTransform evolution;
        UnityEngine.UI.Image evolutionArt;
        static Texture2D ballTexture, goldTexture;
        RectTransform typesRoot, typesTable;
        Text typesNotes, typesAttack, typesDefence;
        (string, string, float)[] typeFactors;
        System.Action typesBack;
        int typesSelected;
        Vector2 typesSize;
        ValleyVista veduta;
        RawImage vedutaPicture;
        Text vedutaCredit;
        bool storyView;
        RawImage weatherNear, weatherFar;
        ValleyScroll scrollNear, scrollFar;
        static Texture2D rainTexture, snowTexture, fogTexture;
        /// <summary>
        /// Height of the HUD bars; the atlas root is inset by this amount at top and bottom.
        /// </summary>
        const float BarHeight = 44f;
        const float Gap = 8f;
        readonly Font font;
        readonly RectTransform safeArea;
        Rect cachedSafeArea;
        Vector2Int cachedScreen;
        readonly bool touchEnabled;
        readonly GameObject directionPad;
        GameObject stickArea;
        readonly Text location, objective, hint;
        readonly UnityEngine.UI.Button menuButton, useButton;
        readonly RectTransform box, menu, rows;
        readonly Text speaker, body, menuTitle, next;
        readonly UnityEngine.UI.Button boxButton;
        readonly RectTransform survey, surveyContent, mapPins, surveyScenery;
        readonly UnityEngine.UI.Image surveyImage, portrait;
        readonly AspectRatioFitter surveyFit;
        readonly Text mapDetails;
        readonly RectTransform splash, splashButtons;
        readonly Text splashTitle, splashSubtitle, splashText;
        readonly UnityEngine.UI.Image splashBack;
        readonly RectTransform topBar, lowerBar;
        readonly RawImage splashLogo;
        readonly RectTransform scene;
        readonly RawImage sky;
        readonly UnityEngine.UI.Image ground, foeArt, allyArt;
        readonly Text foeName, foeLevel, foeType, allyName, allyLevel, allyHp;
        readonly UnityEngine.UI.Image foeBadge, foeCaught, foeStatus, allyStatus;
        readonly ValleyBar foeBar, allyBar, allyExperience;
        Creature lastFoe, lastAlly;
        int selected;
        System.Action<int> focusWatcher;
        int previewUpTo;
        System.Action cancel;
        bool splashMode;
        ControlScheme scheme;
        bool fieldAvailable;
        static Texture2D ellipse;

        /// <summary>
        /// True only after the atlas has been built and while its root is active.
        /// </summary>
        bool AtlasOpen => atlasRoot != null && atlasRoot.gameObject.activeSelf;
        /// <summary>
        /// Creates every atlas widget under the safe area: a 53-pixel header with a title and two
        /// command buttons, a content area holding the map frame and the places directory, and, for
        /// each zone, a directory button, a pin and a label box on the plot.
        /// </summary>
        void BuildAtlas()
        {
            atlasRoot = Box("Regional atlas", safeArea, AtlasPaper).rectTransform;
            Attach(atlasRoot, Vector2.zero, Vector2.one,
                new Vector2(0, BarHeight), new Vector2(0, -BarHeight));

            var header = Box("Atlas heading", atlasRoot, Navy).rectTransform;
            Attach(header, Vector2.up, Vector2.one, new Vector2(0, -53f), Vector2.zero);
            Attach(AtlasLabel("Carta dla valada", header, 24, Cream).rectTransform,
                Vector2.zero, new Vector2(.53f, 1), new Vector2(15f, 5f), new Vector2(-4f, -5f));
            AddAtlasCommand(0, "Carta dla zuna", .53f, .84f, header);
            AddAtlasCommand(1, "Turna", .84f, 1f, header);

            RectTransform content = New("Regional contents", atlasRoot).GetComponent<RectTransform>();
            Attach(content, Vector2.zero, Vector2.one,
                new Vector2(12, 12), new Vector2(-12, -65));
            atlasPanel = Box("Map frame", content, AtlasFrame).rectTransform;
            RectTransform margins = New("Map margins", atlasPanel).GetComponent<RectTransform>();
            Attach(margins, Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f));
            atlasTerrain = New("Shaded relief", margins, typeof(RawImage),
                typeof(AspectRatioFitter)).GetComponent<RawImage>();
            atlasPlot = atlasTerrain.rectTransform;
            atlasFit = atlasTerrain.GetComponent<AspectRatioFitter>();
            atlasFit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Clicks on the terrain go to SelectAtlasPin, which finds the nearest pin.
            atlasTerrain.gameObject.AddComponent<ValleyAtlasPointer>().Bind(SelectAtlasPin);
            atlasLinks = New("Playable connections", atlasPlot, typeof(RawImage)).GetComponent<RawImage>();
            // The route overlay covers the entire plot, so it must not catch raycasts that would
            // otherwise reach the terrain's pointer handler.
            atlasLinks.raycastTarget = false;
            Attach(atlasLinks.rectTransform, Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            Attach(AtlasLabel("↑ N", atlasPlot, 16, Ink).rectTransform,
                Vector2.up, Vector2.up, new Vector2(9f, -31f),
                new Vector2(64f, -6f));

            atlasScale = New("Distance scale", atlasPlot).GetComponent<RectTransform>();
            Image scale = Box("Five kilometres", atlasScale, Ink);
            scale.raycastTarget = false;
            // The bar spans the scale container's full width at 3 pixels high, and the "5 km"
            // label sits above it.
            Attach(scale.rectTransform, Vector2.zero, Vector2.right,
                Vector2.zero, new Vector2(0f, 3f));
            Attach(AtlasLabel("5 km", atlasScale, 12, Ink).rectTransform,
                Vector2.zero, Vector2.one, new Vector2(0f, 3f), Vector2.zero);
            Text credit = AtlasLabel("Rilev · Mapzen", atlasPlot, 9, Ink);
            credit.alignment = TextAnchor.MiddleRight;
            Attach(credit.rectTransform, Vector2.right, Vector2.right,
                new Vector2(-110f, 5f), new Vector2(-7f, 25f));
            atlasIndex = Box("Places directory", content, Cream).rectTransform;

            Attach(AtlasLabel("Post e passagi", atlasIndex, 18, Ink).rectTransform,
                Vector2.up, Vector2.one, new Vector2(11, -32), new Vector2(-11, -6));
            Attach(AtlasLabel("Ross · Et ses sì     Or · Passagi     Linie · Culegament\nSerc scür · Sernì     Serc d'or · Meta",
                atlasIndex, 13, Brown).rectTransform,
                Vector2.up, Vector2.one, new Vector2(11, -65), new Vector2(-11, -34));
            atlasList = New("Places", atlasIndex).GetComponent<RectTransform>();
            // The list leaves 87 pixels at the bottom for the details box and 70 at the top for
            // the heading and legend.
            Attach(atlasList, Vector2.zero, Vector2.one,
                new Vector2(9, 87), new Vector2(-9, -70));
            RectTransform details = Box("Selected place", atlasIndex, AtlasPaper).rectTransform;
            Attach(details, Vector2.zero, Vector2.right,
                new Vector2(10, 9), new Vector2(-10, 82));
            atlasTitle = AtlasLabel("", details, 15, Ink);
            Attach(atlasTitle.rectTransform, Vector2.up, Vector2.one,
                new Vector2(9, -24), new Vector2(-9, -4));
            atlasCoordinates = AtlasLabel("", details, 12, Brown);
            Attach(atlasCoordinates.rectTransform, Vector2.up, Vector2.one,
                new Vector2(9, -50), new Vector2(-9, -25));
            atlasStatus = AtlasLabel("", details, 12, AtlasGreen);
            Attach(atlasStatus.rectTransform, Vector2.zero, Vector2.right,
                new Vector2(9, 3), new Vector2(-9, 21));
            // The goal ring is created before the chosen ring, so the chosen ring starts above it.
            atlasGoalMark = AtlasRing("Next goal", Gold, 30);
            atlasChosen = AtlasRing("Chosen place", Ink, 24);
            atlasEntries = new UnityEngine.UI.Button[atlasZones.Length];
            atlasPins = new UnityEngine.UI.Image[atlasZones.Length];
            atlasLabels = new UnityEngine.UI.Image[atlasZones.Length];
            for (int zone = 0; zone < atlasZones.Length; zone++)
            {
                // The loop variable of a for statement is shared across iterations, so each
                // button's closure captures this per-iteration copy instead.
                int id = zone;
                // shortName is used when present, otherwise the full name, for the button, the pin
                // and the label alike.
                string shown = atlasZones[zone].shortName ?? atlasZones[zone].name;
                UnityEngine.UI.Button entry = MakeButton(shown, atlasList,
                    () => SelectAtlasEntry(id), AtlasPaper, Ink, 14);
                Text caption = entry.GetComponentInChildren<Text>();
                caption.alignment = TextAnchor.MiddleLeft;
                FitAtlasLabel(caption, 8, 14);
                Attach(caption.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(5f, 0f), new Vector2(-5f, 0f));
                atlasEntries[zone] = entry;
                atlasPins[zone] = Box("Position " + shown, atlasPlot, AtlasGreen);
                atlasPins[zone].raycastTarget = false;
                Image labelBox = Box("Label " + shown, atlasPlot, AtlasPaper);
                labelBox.raycastTarget = false;
                Text label = AtlasLabel(shown, labelBox.transform, 12, Ink);
                // Labels overflow horizontally rather than wrapping, so each label keeps its text
                // on a single line.
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                Attach(label.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4, 0), new Vector2(-4, 0));
                atlasLabels[zone] = labelBox;
            }
        }

        /// <summary>
        /// Creates a ring marker on the plot: a 32-pixel disc sprite with a transparent fill and a
        /// 4-pixel white rim, tinted by colour, with raycasts off.
        /// </summary>
        Image AtlasRing(string name, Color colour, float size)
        {
            Image image = New(name, atlasPlot, typeof(Image)).GetComponent<Image>();
            image.sprite = ValleyTouchStick.Disc(32, new Color(0, 0, 0, 0), Color.white, 4);
            image.color = colour; image.raycastTarget = false;
            image.rectTransform.sizeDelta = Vector2.one * size;
            return image;
        }

        /// <summary>
        /// Collapses both anchors onto the normalised plot position with a zero offset, so the
        /// ring's size comes from its sizeDelta alone.
        /// </summary>
        static void PlaceRing(Image ring, Vector2 position)
        {
            RectTransform rectTransform = ring.rectTransform;
            rectTransform.anchorMin = rectTransform.anchorMax = position;
            rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Adds a header button spanning the fraction left to right of its parent's width; the
        /// button's index selects local or back in UseAtlasCommand.
        /// </summary>
        void AddAtlasCommand(int index, string label, float left, float right, Transform parent)
        {
            var command = MakeButton(label, parent,
                () => UseAtlasCommand(index), NavyLine, Cream, 14);
            FitAtlasLabel(command.GetComponentInChildren<Text>(), 10, 14);
            Attach(command.image.rectTransform, new Vector2(left, 0), new Vector2(right, 1),
                new Vector2(2f, 8f), new Vector2(-8f, -8f));
            atlasCommands[index] = command;
        }

        /// <summary>
        /// Label receives a placeholder when text is empty; the real text, which may be empty, is
        /// assigned afterwards. The best-fit minimum is capped at 10, or the size itself if that is
        /// smaller.
        /// </summary>
        Text AtlasLabel(string text, Transform parent, int size, Color tint)
        {
            Text label = Label(string.IsNullOrEmpty(text) ? "Atlas text" : text,
                parent, size, tint, true);
            label.text = text;
            FitAtlasLabel(label, Mathf.Min(10, size), size);
            return label;
        }

        static void FitAtlasLabel(Text label, int min, int max)
        {
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            label.resizeTextMaxSize = max;
        }

        /// <summary>
        /// Lays out the atlas for the current safe-area shape and animates the chosen ring. It
        /// returns early while the atlas is closed.
        /// </summary>
        public void FitAtlas()
        {
            if (!AtlasOpen) return;
            // The scale moves between 1 and 1.18 over a sine with a period of about 1.05 seconds
            // of unscaled time, so the pulse keeps running while the game is paused; it advances
            // only when FitAtlas is called again.
            float pulse = 1f + .18f * (Mathf.Sin(Time.unscaledTime * 6f) + 1f) / 2f;
            atlasChosen.rectTransform.localScale = Vector3.one * pulse;
            Vector2 size = safeArea.rect.size;
            // The layout is stacked when the width is below 1.28 times the height: a 1000×900 area
            // stacks (1000 < 1152), while a 1600×900 area does not.
            bool stacked = size.x < size.y * 1.28f;
            if (stacked)
            {
                Attach(atlasPanel, new Vector2(0, .45f), Vector2.one,
                    Vector2.zero, Vector2.zero);
                Attach(atlasIndex, Vector2.zero, new Vector2(1, .45f),
                    Vector2.zero, new Vector2(0, -8f));
            }
            else
            {
                Attach(atlasPanel, Vector2.zero, new Vector2(.44f, 1),
                    Vector2.zero, Vector2.zero);
                Attach(atlasIndex, new Vector2(.44f, 0), Vector2.one,
                    new Vector2(10, 0), Vector2.zero);
            }
            // The column count starts at 3 when stacked and 2 otherwise, and grows to at most 4
            // until each row is at least 22 pixels high. With 20 entries and a 200-pixel list, 2
            // columns give 20-pixel rows, so it moves to 3 columns and rows of about 28.6.
            float height = atlasList.rect.height;
            int columns = stacked ? 3 : 2;
            while (columns < 4 && height / Mathf.Ceil((float)atlasEntries.Length / columns)
                < AtlasRowHeight) columns++;
            Vector3 layout = new Vector3(columns, height, stacked ? 1 : 0);
            // When neither the column count, the list height nor the stacking has changed, the
            // grid is left alone, and only the labels are laid out again if the plot has been
            // resized.
            if (layout == atlasLayout)
            {
                if (atlasLabelSize != atlasPlot.rect.size) LayoutAtlasLabels();
                return;
            }
            atlasLayout = layout;
            atlasColumns = columns;
            int rows = Mathf.CeilToInt((float)atlasEntries.Length / columns);
            for (int index = 0; index < atlasEntries.Length; index++)
            {
                // Entries fill the grid row by row from the top; with 3 columns, entry 4 lands in
                // row 1, column 1.
                int column = index % columns, row = index / columns;
                Attach(atlasEntries[index].image.rectTransform,
                    new Vector2((float)column / columns, 1 - (float)(row + 1) / rows),
                    new Vector2((float)(column + 1) / columns, 1 - (float)row / rows),
                    new Vector2(2, 2), new Vector2(-2, -2));
            }
        }

        /// <summary>
        /// Each pin is a square on the zone's position, 10 pixels wide for the current zone, 6 for
        /// a passage and 8 otherwise. Passages are turned 45° into diamonds, even when they are the
        /// current zone. Anchors are found here by their zone number.
        /// </summary>
        void PlaceAtlasPin(int id)
        {
            Vector2 position = atlasPositions[id]; Image pin = atlasPins[id];
            bool passage = Array.Find(atlasData.anchors, anchor => anchor.zone == id)?.passage == true;
            float size = id == atlasCurrent ? 5 : passage ? 3 : 4;
            Attach(pin.rectTransform, position, position,
                -Vector2.one * size, Vector2.one * size);
            pin.rectTransform.localRotation = passage ? Quaternion.Euler(0f, 0f, 45f) : Quaternion.identity;
            pin.color = AtlasPinColor(id);
        }

        /// <summary>
        /// Colour priority: the current zone is red, then the locked zone is shaded, then passages
        /// and other places get their own colours.
        /// </summary>
        Color AtlasPinColor(int id) => id == atlasCurrent ? AtlasRed : id == atlasLocked ? Shade
            : Array.Find(atlasData.anchors, anchor => anchor.zone == id)?.passage == true ? AtlasPassage : AtlasGreen;

        /// <summary>
        /// position is in normalised plot coordinates, and differences are scaled by the plot size
        /// into pixels. The nearest pin within 22 pixels is chosen: on a 400×300 plot, a click 0.05
        /// to the side of a pin is 20 pixels away (400 &lt; 484), so that pin is selected. A click
        /// farther from every pin does nothing.
        /// </summary>
        void SelectAtlasPin(Vector2 position)
        {
            int best = 0; float bestD = 22f * 22f;
            Vector2 size = atlasPlot.rect.size;
            for (int index = 0; index < atlasPositions.Length; index++)
            {
                float distance = Vector2.Scale(position - atlasPositions[index], size).sqrMagnitude;
                if (distance < bestD) { best = index; bestD = distance; }
            }
            if (bestD < 22f * 22f) SelectAtlasEntry(best);
        }

        /// <summary>
        /// A pick by pointer or button also moves focus back to the list.
        /// </summary>
        void SelectAtlasEntry(int index)
        {
            atlasSelected = index; atlasCommand = -1;
            UpdateAtlasSelection();
        }

        /// <summary>
        /// Negative delta.y moves up a row. From the first row, up moves focus into the header
        /// commands, and down from the header returns to the list without changing the selected
        /// place. Each column step depends on atlasColumns, which FitAtlas has already set.
        /// </summary>
        void NavigateAtlas(Vector2Int delta)
        {
            if (atlasCommand >= 0)
            {
                if (delta.y > 0) atlasCommand = -1;
                else atlasCommand = Mathf.Clamp(atlasCommand + delta.x, 0, atlasCommands.Length - 1);
            }
            else if (delta.y < 0 && atlasSelected < atlasColumns) atlasCommand = 0;
            else if (delta.y != 0) atlasSelected = Mathf.Clamp(
                atlasSelected + delta.y * atlasColumns, 0, atlasZones.Length - 1);
            else
            {
                // Horizontal moves stay within the current row: with 3 columns and entry 7
                // selected, the range is entries 6 to 8, cut short at the last entry.
                int first = atlasSelected / atlasColumns * atlasColumns;
                atlasSelected = Mathf.Clamp(atlasSelected + delta.x,
                    first, Mathf.Min(first + atlasColumns, atlasZones.Length) - 1);
            }
            UpdateAtlasSelection();
        }

        /// <summary>
        /// Confirming in the list does not run an action; it moves focus to the first header
        /// command, and a second confirm runs that command.
        /// </summary>
        void ConfirmAtlas()
        {
            if (atlasCommand >= 0) UseAtlasCommand(atlasCommand);
            else { atlasCommand = 0; UpdateAtlasSelection(); }
        }

        /// <summary>
        /// Command 0 runs the local-map callback, and any other index runs back. Both do nothing
        /// once CloseAtlas has cleared them.
        /// </summary>
        void UseAtlasCommand(int command)
        {
            if (command == 0) atlasLocal?.Invoke(); else atlasBack?.Invoke();
        }

        /// <summary>
        /// Recolours the header and directory for the current focus, places the goal and chosen
        /// rings, raises draw order, and fills the details box for atlasSelected.
        /// </summary>
        void UpdateAtlasSelection()
        {
            for (int index = 0; index < atlasCommands.Length; index++)
            {
                atlasCommands[index].image.color = index == atlasCommand ? Gold : NavyLine;
                atlasCommands[index].GetComponentInChildren<Text>().color = index == atlasCommand ? Night : Cream;
            }
            for (int index = 0; index < atlasZones.Length; index++)
            {
                bool picked = index == atlasSelected;
                atlasEntries[index].image.color = picked ? Picked : AtlasPaper;
                atlasEntries[index].GetComponentInChildren<Text>().color = AtlasPinColor(index);
            }
            // A goal of -1 or any out-of-range index hides the goal ring.
            bool hasGoal = atlasGoal >= 0 && atlasGoal < atlasPositions.Length;
            atlasGoalMark.gameObject.SetActive(hasGoal);
            if (hasGoal) PlaceRing(atlasGoalMark, atlasPositions[atlasGoal]);
            PlaceRing(atlasChosen, atlasPositions[atlasSelected]);
            // Later siblings draw on top, so this order puts the selected pin above the current
            // pin, the chosen ring above both, and the selected place's label above everything on
            // the plot.
            atlasPins[atlasCurrent].transform.SetAsLastSibling();
            atlasPins[atlasSelected].transform.SetAsLastSibling();
            atlasChosen.transform.SetAsLastSibling();
            atlasLabels[atlasSelected].transform.SetAsLastSibling();
            LayoutAtlasLabels();
            AtlasAnchor place = Array.Find(atlasData.anchors, anchor => anchor.zone == atlasSelected) ?? new AtlasAnchor();
            atlasTitle.text = atlasZones[atlasSelected].shortName ?? atlasZones[atlasSelected].name;
            // Coordinates use the invariant culture with five decimals, so the separator is a dot
            // whatever the device's locale.
            atlasCoordinates.text = place.name + "\n"
                + place.latitude.ToString("0.00000", CultureInfo.InvariantCulture) + "° N  ·  "
                + place.longitude.ToString("0.00000", CultureInfo.InvariantCulture) + "° E";
            // Positions are fractions of the map, so scaling their difference by the map size in
            // kilometres gives the straight-line distance: a difference of (0.1, 0.2) on a 20×15
            // km map is (2, 3) km, about 3.6 km.
            float km = Vector2.Scale(atlasPositions[atlasSelected] - atlasPositions[atlasCurrent],
                new Vector2(atlasData.widthKm, atlasData.heightKm)).magnitude;
            // The distance is formatted with the it-IT culture, which uses a decimal comma (3,6).
            // The current and locked zones show fixed text in place of a distance.
            atlasStatus.text = atlasSelected == atlasCurrent ? "Et ses sì"
                : atlasSelected == atlasLocked ? "Sentè sarà"
                : km.ToString("0.0", CultureInfo.GetCultureInfo("it-IT")) + " km en linia drita";
            if (atlasSelected == atlasGoal) atlasStatus.text += " · Meta";
            atlasStatus.color = AtlasPinColor(atlasSelected);
        }
    }
}
