/*
 * Places the player on a zone map, decides which tiles can be stood on and which can be reached,
 * and draws residents, quest marks, exits and discoveries over the map. PlaceWalker resets
 * movement state, snaps the requested cell through Walkable or NearestWalkable, then rebuilds
 * markers. NearestWalkable, ReachableArrival and Sees all go through Walkable, so a blocking rule
 * added there applies to each of them. Walkable in turn calls Visible, so a hidden resident stops
 * blocking its tile. Sprites come from the art dictionary that LoadAtlas fills; 32px sheets
 * replace 16px entries of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;

namespace Albefen {
    public sealed partial class ValleyGame : MonoBehaviour {

        int apronZone = -1;
        readonly List<(Creature, string, string)> evolutions = new();
        readonly Dictionary<int, string> pendingUploads = new();
        readonly Dictionary<Texture2D, Texture2D> shinyAtlases = new();
        readonly Dictionary<string, Sprite> shinyArt = new();
        float stepDuration = WalkStep;
        readonly Dictionary<string, Sprite> landmarkSprites = new();
        int slot = 1;
        readonly Queue<Vector2Int> route = new();
        int routeZone = -1;
        readonly List<RaycastResult> uiHits = new();
        readonly List<(Resident, SpriteRenderer)> idlers = new();
        readonly List<SpriteRenderer> twinkles = new();
        readonly List<SpriteRenderer> nuts = new();
        readonly List<SpriteRenderer> auras = new();
        readonly List<(SpriteRenderer, float)> rustles = new();
        readonly List<(SpriteRenderer, Vector2, float)> critters = new();
        string weather = "";
        Vector2Int direction = Vector2Int.up;
        readonly Dictionary<string, Sprite> art = new();
        readonly Dictionary<int, Sprite> terrain = new();

        /// <summary>Places the player on a tile, snapping to the nearest one they may stand on.</summary>
        void PlaceWalker(Vector2Int requested) {
            // Stops any route in progress before the walker jumps, so an old path does not
            // continue from the new cell.
            CancelRoute();
            tapping = false;
            // World places cell (0,0) at (0.5,-0.5) with y growing downward, so the map is centred
            // on the zone's extent in that same space.
            map.transform.position = new Vector3(zone.width / 2f, -zone.height / 2f, 0);
            cell = Walkable(requested) ? requested : NearestWalkable(requested);
            walker.transform.position = previous = World(cell);
            // Zeroing movingUntil ends any step in progress, and encounterSteps restarts from zero
            // on every placement.
            movingUntil = 0;
            encounterSteps = 0;
            RedrawMarkers();
            UpdateClock();
            SpawnCritters();
        }

        /// <summary>True when the tile is ground you can stand on.</summary>
        bool Walkable(Vector2Int p) {
            char t = zone.Tile(p);
            // Checked in order: the '#' tile or any tile listed in data.solid, then scenery
            // footprints and exterior doors (only outdoors), then the zone's blocked points. A
            // zone with no footprint set is treated as having none.
            if (t == '#' || data.solid.Contains(t.ToString())) return false;
            if (insideBuilding == null && sceneryFootprints[zone.id]?.Contains(p) == true) return false;
            if (insideBuilding == null && ExteriorDoor(p) != null) return false;
            if (Array.Exists(zone.blocked, point => point.Cell == p)) return false;
            // Only visible residents block, and they block at Position, so a gate resident blocks
            // its moved spot once its flag is set.
            return !Array.Exists(FieldResidents, e => Visible(e) && Position(e) == p);
        }

        /// <summary>Finds the nearest tile the walker can still step on.</summary>
        Vector2Int NearestWalkable(Vector2Int origin) {
            Vector2Int best = Vector2Int.zero;
            int bestDistance = int.MaxValue;
            // Scans every tile, so this costs width × height Walkable calls. The strict < keeps
            // the first tile found on ties: from origin (3,3), both (3,2) and (2,3) are at
            // distance 1, and (3,2) wins because row 2 is scanned first. With no walkable tile the
            // result is (0,0).
            for (int y = 0; y < zone.height; y++)
                for (int x = 0; x < zone.width; x++) {
                    var p = new Vector2Int(x, y);
                    int d = (p - origin).sqrMagnitude;
                    if (d < bestDistance && Walkable(p)) { best = p; bestDistance = d; }
                }
            return best;
        }

        /// <summary>Chooses the reachable arrival tile nearest the requested footfall.</summary>
        Vector2Int ReachableArrival(Vector2Int requested) {
            // Breadth-first search over four-neighbour steps, starting from the first exit whose
            // tile is walkable, or the current cell if none is. The fallback cell itself is not
            // checked.
            var origin = zone.exits.FirstOrDefault(exit => Walkable(exit.Cell))?.Cell ?? cell;
            var seen = new HashSet<Vector2Int> { origin };
            var open = new Queue<Vector2Int>();
            open.Enqueue(origin);
            var best = origin;
            var steps = new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            while (open.Count > 0) {
                var p = open.Dequeue();
                // A requested tile that is reachable is returned as is. Otherwise the result is
                // the reached tile nearest by squared distance, and ties keep the one dequeued
                // first. For a request inside a wall at (5,5) with (5,4) reachable, (5,4) is
                // returned.
                if (p == requested) return p;
                if ((p - requested).sqrMagnitude < (best - requested).sqrMagnitude) best = p;
                foreach (var step in steps) {
                    var n = p + step;
                    if (Walkable(n) && seen.Add(n)) open.Enqueue(n);
                }
            }
            return best;
        }

        /// <summary>Converts a logical cell to the tile's centre on screen.</summary>
        static Vector3 World(Vector2Int p) => new(p.x + 0.5f, -p.y - 0.5f, 0);

        /// <summary>Distance in steps: diagonals do not count as free movement.</summary>
        static int Distance(Vector2Int a, Vector2Int b) => Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y);

        bool Has(string flag) => progress.flags.Contains(flag);
        void Remember(string flag) { if (!Has(flag)) progress.flags.Add(flag); }

        bool Visible(Resident e) {
            // For legend residents, `e.time == "night" == night` compares whether the time is
            // "night" against the current night flag. && binds tighter than ||, so a resident
            // whose id flag is set shows again only after "campion" while its legend is not yet
            // caught.
            if (!string.IsNullOrEmpty(e.legend)) return NeedsMet(e) && (string.IsNullOrEmpty(e.time) || e.time == "night" == night) &&
                (e.id == CarsenioEncounter ? !GoalMet(CarsenioEncounter) : !Has(e.id) || Has("campion") && !progress.caught.Contains(e.legend));
            // Other residents hide only when they carry an item and their id flag is set.
            return string.IsNullOrEmpty(e.item) || !Has(e.id);
        }

        /// <summary>Where a resident currently stands.</summary>
        Vector2Int Position(Resident e) =>
            e.gate && Has(e.id) ? new Vector2Int(e.gx, e.gy) : e.Cell;

        /// <summary>True when the resident can see the player along a straight line of walkable tiles.</summary>
        bool Sees(Resident e) {
            // Map y grows downward, so "up" steps by Vector2Int.down. "down" and any unknown
            // direction step by +y.
            Vector2Int step = e.dir switch { "left" => Vector2Int.left, "right" => Vector2Int.right, "up" => Vector2Int.down, _ => Vector2Int.up };
            // Looks at most los tiles ahead, so a los of 0 never sees. The player's cell is tested
            // before walkability, so the tile the player stands on cannot break the line.
            for (int i = 1; i <= e.los; i++) {
                Vector2Int q = Position(e) + step * i;
                if (q == cell) return true;
                if (!Walkable(q)) return false; // walls and obstacles break the beam
            }
            return false;
        }

        /// <summary>Rebuilds the visible characters and interaction markers for the current zone.</summary>
        void RedrawMarkers() {
            // Hide the old markers at once; Destroy only takes effect at the end of the frame.
            if (markers != null) { markers.gameObject.SetActive(false); Destroy(markers.gameObject); }
            markers = new GameObject("Persone e segnavia").transform;
            markers.SetParent(transform, false);
            ForgetDressing();
            foreach (Resident e in FieldResidents.Where(Visible)) {
                // Residents without pal use their legend name. Otherwise the sheet is pal plus
                // direction, where "left" reuses the "right" sheet and is mirrored by flipX below.
                string sheet = string.IsNullOrEmpty(e.pal) ? e.legend ?? "" : e.pal + "_" + (e.dir == "left" ? "right" : e.dir);
                bool detailed = art.TryGetValue(sheet, out Sprite hi);
                SpriteRenderer sr = NewSprite(e.id, detailed ? hi : marker, 2, markers);
                Vector2Int at = Position(e);
                sr.transform.position = World(at);
                sr.sortingOrder = DepthOrder(at.y) + 1;
                sr.flipX = e.dir == "left";
                // Plain markers are tinted Lantern when the resident has no item and TrailGold
                // when it has one. Detailed art takes a tint only if e.tint parses as an HTML
                // colour.
                if (!detailed) sr.color = string.IsNullOrEmpty(e.item) ? Lantern : TrailGold;
                else if (!string.IsNullOrEmpty(e.tint) && ColorUtility.TryParseHtmlString(e.tint, out Color c)) sr.color = c;
                Dress(e, sr, detailed);
                // Marks a gym leader with a banner.
                if (IsGym(e)) DrawGymBanner(e);
                // Marks who has something to tell you.
                if (e.HasQuest && !Has("quest/" + e.quest.id))
                    DrawFavourMark(at, progress.party.Any(m => m.id == e.quest.want));
            }
            // Each exit's label comes from the name of the zone it leads to, looked up in
            // data.zones by the exit id.
            foreach (Exit exit in zone.exits) Mark($"Sentè · {data.zones[exit.id].name}", exit.Cell, TrailGold);
            if (insideBuilding != null) DrawCounterStaff();
            // Discoveries stop being marked once their flag is remembered. A zone without
            // discoveries draws none.
            foreach (Discovery discovery in zone.discoveries ?? Array.Empty<Discovery>())
                if (!Has(DiscoveryFlag(discovery))) Mark(discovery.title, discovery.Cell, DiscoveryViolèt);
        }

        /// <summary>Floats a small exclamation over a resident who has a favour for you.</summary>
        void DrawFavourMark(Vector2Int p, bool ready) {
            // The texture is built once and cached in favourMark. SetPixels32 fills rows from the
            // bottom, so lit rows 0–1 form the dot and rows 4–10 the bar, each ringed by a dark
            // outline.
            if (favourMark == null) {
                var t = new Texture2D(6, 12) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[6 * 12];
                var lit = new Color32(255, 255, 255, 255);
                var dark = new Color32(27, 21, 51, 255);
                for (int row = 0; row < 12; row++) for (int x = 0; x < 6; x++) {
                    bool bar = x is >= 2 and <= 3 && row >= 4 && row <= 10 || x is >= 2 and <= 3 && row <= 1;
                    bool edge = !bar && x is >= 1 and <= 4 && row >= 3 && row <= 11 || !bar && x is >= 1 and <= 4 && row <= 2;
                    px[row * 6 + x] = bar ? lit : edge ? dark : new Color32(0, 0, 0, 0);
                }
                t.SetPixels32(px); t.Apply();
                // Bottom-centre pivot at 16 pixels per unit: the mark is 0.375 × 0.75 units and
                // rises from its anchor.
                favourMark = Sprite.Create(t, new Rect(0, 0, 6, 12), new Vector2(0.5f, 0), 16);
            }
            var sr = NewSprite("Favur", favourMark, 3, markers);
            sr.transform.position = World(p) + new Vector3(0, 0.55f, 0);
            sr.sortingOrder = DepthOrder(p.y) + 3;
            // Green when a party member matches the quest's wanted id, amber otherwise.
            sr.color = ready ? new Color(0.45f, 0.9f, 0.55f) : new Color(1f, 0.84f, 0.35f);
        }

        void Mark(string title, Vector2Int p, Color tint) {
            // Uses the shared diamond from CreateMarker, with only the tint telling exits and
            // discoveries apart.
            var marker = NewSprite(title, this.marker, 1, markers);
            marker.transform.position = World(p);
            marker.sortingOrder = DepthOrder(p.y) + 1;
            marker.color = tint;
        }

        SpriteRenderer NewSprite(string title, Sprite sprite, int order, Transform parent) {
            var g = new GameObject(title); g.transform.SetParent(parent, false);
            var sr = g.AddComponent<SpriteRenderer>(); sr.sprite = sprite;
            sr.sharedMaterial = map.sharedMaterial;   // shared URP 2D material keeps the renderer batchable across the whole map
            sr.sortingOrder = order;
            return sr;
        }

        void LoadAtlas() {
            Texture2D tex = Resources.Load<Texture2D>(ResourcePath + "atlas");
            string[] names = Resources.Load<TextAsset>(ResourcePath + "atlas-index").text.Split('\n');
            // Index line i maps to a 16px cell in an 8-wide grid read from the top: i = 10 gives x
            // = 32, y = height − 32. Reading stops at the first blank line, and a duplicate name
            // makes Add throw. Unlike the detailed sheets, nothing checks that the atlas exists.
            for (int i = 0; i < names.Length && !string.IsNullOrWhiteSpace(names[i]); i++)
                art.Add(names[i].Trim(), Sprite.Create(tex, new Rect((i % 8) * 16, tex.height - 16 - (i / 8) * 16, 16, 16), Vector2.one * 0.5f, 16));
            // Generated 32×32 detailed art, when present.
            LoadDetailed("creatures-hd");
            LoadDetailed("people-hd");
        }

        void LoadDetailed(String sheet) {
            var tex = Resources.Load<Texture2D>(ResourcePath + sheet);
            var index = Resources.Load<TextAsset>(ResourcePath + sheet + "-index");
            // The detailed sheets are optional, so when either file is missing they are skipped.
            if (tex == null || index == null) return;
            var names = index.text.Split('\n');
            // Same grid at 32px and 32 pixels per unit, so a tile is one world unit wide as in the
            // 16px atlas. The indexer replaces any 16px sprite of the same name.
            for (int i = 0; i < names.Length && !string.IsNullOrWhiteSpace(names[i]); i++)
                art[names[i].Trim()] = Sprite.Create(tex, new Rect((i % 8) * 32, tex.height - 32 - (i / 8) * 32, 32, 32), Vector2.one * 0.5f, 32);
        }

        static Sprite CreateMarker() {
            var tex = new Texture2D(9, 9) { filterMode = FilterMode.Point };
            var pixels = new Color32[9 * 9];
            for (int y = 0; y < 9; y++) for (int x = 0; x < 9; x++) {
                // Pixels within Manhattan distance 4 of the centre form a diamond: dark on the
                // rim, white inside. The corners stay transparent because Color32 defaults to all
                // zero.
                int d = Mathf.Abs(x - 4) + Mathf.Abs(y - 4);
                if (d <= 4) pixels[y * 9 + x] = d == 4 ? new Color32(71, 66, 59, 255) : new Color32(255, 255, 255, 255);
            }
            tex.SetPixels32(pixels); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 9, 9), Vector2.one * 0.5f, 16);
        }

        /// <summary>
        /// A missing clip is skipped silently. PlayOneShot lets effects overlap.
        /// </summary>
        void Sfx(string name, float volume = 1) { var clip = ValleySfx.Get(name); if (clip != null) sound.PlayOneShot(clip, volume); }
    }
}
