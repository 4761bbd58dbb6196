/*
 * Handles everything about buildings: loading their layouts, moving the player in and out of them,
 * building each interior as its own walkable Zone, and painting interior art and small sprites
 * from text patterns. LoadBuildings fills the per-zone `buildings` and `outdoorResidents` arrays,
 * indexed by zone id; ExteriorDoor, TappedBuilding and FieldResidents read them, so LoadBuildings
 * must run first. ChangeBuilding switches the shared `insideBuilding`, `zone` and `cell`, building
 * a Room through CreateRoom on each entry except into the home-zone building. CreateRoom,
 * PaintBattleWall and PaintFixture colour through InteriorColour and InteriorCanvas. The small
 * icon, banner, medal and chestnut sprites go through Paint, and LandmarkSprite caches the ones
 * requested by key.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
    {
        /// <summary>
        /// Draws one plan tile's furniture at pixel origin (x, y) as stacked rectangles in
        /// tile-local coordinates. Later rectangles paint over earlier ones, so each case puts its
        /// dark base down first and its lighter detail on top. Only 'T' reads the joined flags, and
        /// tiles with no case draw nothing.
        /// </summary>
        static void PaintFixture(InteriorCanvas image, char tile, int x, int y, string accent,
            string trim, string fabric, bool joinedLeft, bool joinedRight)
        {
            // Adds the tile origin, so every case can use the same local offsets wherever the tile
            // sits.
            void Part(int l, int t, int w, int h, string colour)
            {
                image.Rect(x + l, y + t, w, h, colour);
            }
            switch (tile)
            {
                case 'L':
                    PaintLamp(image, x, y);
                    break;
                case 'C':
                    Part(0, 3, RoomTile, 11, "#332b30");
                    Part(1, 2, 14, 8, "#d1a26d");
                    Part(2, 8, 12, 1, "#8b5b3e");
                    Part(3, 10, 10, 2, "#8b5b3e");
                    Part(5, 11, 6, 2, accent);
                    Part(4, 3, 5, 3, "#e7d0a5");
                    Part(11, 3, 2, 3, "#52634e");
                    break;
                case 'T':
                    // A side joined to a neighbour runs to the tile edge, so a row of tables reads
                    // as one surface. With neither side joined the top spans 1 to 15, which is 14
                    // pixels wide.
                    int tableLeft = joinedLeft ? 0 : 1;
                    int tableRight = joinedRight ? RoomTile : 15;
                    Part(tableLeft, 5, tableRight - tableLeft, 9, "#332b30");
                    Part(tableLeft, 3, tableRight - tableLeft, 8, "#8b5b3e");
                    Part(tableLeft, 3, tableRight - tableLeft, 1, "#d1a26d");
                    // The fabric strip is inset to 3..13 at any unjoined end, giving 10 pixels
                    // with neither side joined; a joined end runs flush like the top.
                    Part(joinedLeft ? 0 : 3, 5, (joinedRight ? RoomTile : 13) - (joinedLeft ? 0 : 3), 4, fabric);
                    Part(6, 5, 4, 3, "#dabf91");
                    Part(7, 6, 2, 1, "#9b6b52");
                    break;
                case 'B':
                    Part(0, 1, RoomTile, 15, "#332b30");
                    Part(1, 2, 14, 13, "#8b5b3e");
                    Part(2, 3, 12, 11, fabric);
                    Part(3, 4, 10, 3, "#e9cda6");
                    Part(3, 8, 10, 1, "#d1a26d");
                    Part(4, 11, 8, 1, trim);
                    break;
                // The 'I' sign point and the 'S' story point that CreateRoom reads from the plan
                // share this drawing.
                case 'I':
                case 'S':
                    Part(3, 5, 10, 10, "#332b30");
                    Part(4, 4, 8, 6, "#d1a26d");
                    Part(5, 4, 6, 5, "#e7d1a6");
                    Part(7, 4, 1, 5, accent);
                    Part(5, 10, 6, 2, "#8b5b3e");
                    break;
                case 'p':
                    Part(4, 9, 8, 6, "#4b4136");
                    Part(5, 9, 6, 5, "#bd6c52");
                    Part(3, 4, 10, 5, "#596d4c");
                    Part(5, 2, 6, 6, "#879754");
                    Part(5, 3, 2, 2, "#d38667");
                    Part(10, 5, 2, 2, "#e49f74");
                    Part(7, 3, 1, 2, "#e7be8a");
                    break;
                // These characters get no fixture, the same as the default case. Of them, only 'o'
                // becomes walkable in CreateRoom's collision rows.
                case 'd':
                case 'e':
                case 'l':
                case 'n':
                case 'o':
                case 'r':
                case 't':
                    break;
                case 'q':
                    Part(1, 5, 14, 10, "#332b30");
                    Part(2, 4, 12, 9, "#8b5b3e");
                    Part(3, 4, 10, 2, "#d1a26d");
                    Part(4, 7, 8, 1, "#d1a26d");
                    Part(4, 10, 8, 1, "#d1a26d");
                    Part(3, 6, 1, 7, "#332b30");
                    Part(12, 6, 1, 7, "#332b30");
                    break;
                case 's':
                case 'k':
                    Part(0, 1, RoomTile, 14, "#332b30");
                    Part(1, 1, 14, 12, "#8b5b3e");
                    Part(2, 2, 12, 2, "#d1a26d");
                    Part(2, 8, 12, 1, "#d1a26d");
                    Part(2, 12, 12, 1, "#d1a26d");
                    // 's' and 'k' share one frame and differ only in the colours of these two
                    // rectangles.
                    Part(4, 5, 2, 3, tile == 's' ? "#ae684d" : "#cdc6a4");
                    Part(8, 5, 4, 3, tile == 's' ? "#898c65" : "#737f88");
                    Part(3, 9, 3, 2, "#aa835b");
                    Part(10, 9, 2, 2, "#d4aa71");
                    break;
                case 'f':
                    Part(0, 1, RoomTile, 15, "#332b30");
                    Part(1, 1, 14, 10, "#826c62");
                    Part(2, 2, 12, 2, "#b6997d");
                    Part(4, 5, 8, 8, "#3d3134");
                    Part(5, 8, 6, 4, "#9a4940");
                    Part(7, 6, 2, 6, "#f08850");
                    Part(6, 10, 4, 2, "#ffcb77");
                    // Glow is centred on the fire's inner pixels at local (8, 10). It is added
                    // after the rectangles so it lies over them.
                    image.Glow(x + 8, y + 10, 15, InteriorColour("#e6a367"));
                    break;
                case 'c':
                    Part(2, 11, 12, 4, "#332b30");
                    Part(3, 2, 10, 11, trim);
                    Part(5, 1, 6, 12, "#bb9e86");
                    Part(5, 2, 2, 9, "#ddc2a0");
                    Part(3, 0, 10, 2, "#cfad8b");
                    Part(4, 11, 8, 2, "#d2ae90");
                    break;
                case 'u':
                    Part(1, 2, 14, 13, trim);
                    Part(2, 2, 12, 11, "#d2b798");
                    Part(4, 4, 8, 7, "#6aaca1");
                    Part(7, 3, 2, 5, "#d4e0bd");
                    Part(5, 7, 6, 1, "#adcfbd");
                    break;
                case 'v':
                    Part(1, 3, 14, 11, "#332b30");
                    Part(2, 3, 12, 8, "#4e7378");
                    Part(3, 4, 10, 1, "#c6e4d5");
                    // Chooses one of three screen images from the tile's grid position, so
                    // neighbouring screens differ. Dividing the pixel origin by RoomTile gives
                    // column and row: column 2, row 1 gives (2 + 2) % 3 = 1, the second image.
                    int screenPattern = ((x / RoomTile) + (y / RoomTile) * 2) % 3;
                    if (screenPattern == 0)
                    {
                        Part(4, 6, 3, 2, "#86c2bf");
                        Part(5, 8, 1, 2, "#dfebd8");
                        Part(9, 6, 3, 2, "#dfebd8");
                        Part(10, 8, 1, 2, "#86c2bf");
                    }
                    else if (screenPattern == 1)
                    {
                        Part(4, 5, 2, 4, "#dfebd8");
                        Part(3, 8, 4, 2, "#86c2bf");
                        Part(9, 6, 2, 3, "#dfebd8");
                        Part(8, 8, 4, 2, "#86c2bf");
                    }
                    else
                    {
                        Part(4, 7, 8, 2, "#86c2bf");
                        Part(5, 9, 6, 1, "#dfebd8");
                        Part(7, 6, 2, 1, "#dfebd8");
                    }
                    Part(2, 11, 12, 2, "#8b5b3e");
                    break;
                case 'm':
                    Part(1, 5, 14, 9, "#332b30");
                    Part(2, 4, 12, 8, "#b1a77b");
                    Part(4, 5, 4, 4, "#e0b76f");
                    Part(5, 4, 3, 1, "#9d6349");
                    Part(9, 5, 3, 3, "#be7650");
                    Part(3, 10, 10, 1, "#d1a26d");
                    break;
                case 'a':
                    // 'a' only paints along the top edge and the upper sides. CreateRoom keeps it
                    // walkable.
                    Part(0, 0, RoomTile, 2, trim);
                    Part(1, 2, 2, 5, trim);
                    Part(13, 2, 2, 5, trim);
                    Part(3, 2, 2, 2, "#cbac88");
                    Part(11, 2, 2, 2, "#cbac88");
                    break;
                case 'b':
                    Part(1, 9, 14, 5, "#332b30");
                    Part(1, 7, 14, 4, "#8b5b3e");
                    Part(2, 7, 12, 1, "#d1a26d");
                    Part(3, 11, 1, 2, "#d1a26d");
                    Part(12, 11, 1, 2, "#d1a26d");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the shift to each colour channel and clamps to 0..255, leaving alpha alone. Red 20
        /// with shift -25 becomes 0; a bare byte cast would wrap it to 251.
        /// </summary>
        static Color32 Shade(Color32 colour, int shift)
        {
            return new Color32((byte)Mathf.Clamp(colour.r + shift, 0, 255),
                (byte)Mathf.Clamp(colour.g + shift, 0, 255), (byte)Mathf.Clamp(colour.b + shift, 0, 255), colour.a);
        }

        /// <summary>
        /// Paints a 128x72 backdrop for rooms that hold a trainer. The canvas starts in the trim
        /// colour, then gets a darkened wall band, ledges, a floor from y 41 down, and a row of
        /// panels, each followed by a lamp.
        /// </summary>
        static Texture2D PaintBattleWall(Building building)
        {
            var (_, wallHex, trimHex, floorHex, stone) = RoomPalette(building.style);
            var image = new InteriorCanvas(128, 72, InteriorColour(trimHex));
            string accent = BuildingAccent(building);
            // The wall band is the room's wall colour darkened by 25 on each channel through
            // Shade.
            image.Rect(0, 8, 128, 30, Shade(InteriorColour(wallHex), -25));
            for (int row = 9; row < 36; row += 6)
            {
                image.Rect(0, row, 128, 1, trimHex);
                if (!stone)
                {
                    // Starting at row % 4 staggers the vertical marks: rows 9, 15, 21, 27 and 33
                    // start at x 1, 3, 1, 3 and 1, repeating every 11 pixels. Stone rooms get only
                    // the horizontal lines.
                    for (int x = row % 4; x < 128; x += 11)
                        image.Rect(x, row, 1, RoomTile - 10, trimHex);
                }
            }
            image.Rect(0, 5, 128, 3, "#b18d69");
            image.Rect(0, 37, 128, 3, "#aa835e");
            image.Rect(0, 41, 128, 31, floorHex);
            // Panels start at x 8, 32, 56, 80 and 104, and a lamp sits 13 pixels right of each
            // panel's start.
            for (int x = 8; x < 128; x += 24)
            {
                // Theatre panels are framed curtains striped every 4 pixels from offset 2 while
                // below RoomTile. Every other style gets a trim frame filled with the building's
                // accent colour.
                if (building.style == "theatre") { image.Rect(x, 9, 17, 23, "#472938");image.Rect(x + 2, 10, 13, 19, floorHex); for (int stripe = 2; stripe < RoomTile; stripe += 4) image.Rect(x + stripe, 10, 2, 21, "#a45457"); image.Rect(x, 30, 17, 2, "#e1b977"); }
                else { image.Rect(x, 11, 12, 22, trimHex);image.Rect(x + 2, 12, 8, 18, accent);image.Rect(x + 4, 16, 4, 4, "#ead5a2"); } PaintLamp(image, x + 13, 20);
            }
            return image.Texture();
        }

        /// <summary>
        /// A hex string that does not parse yields magenta, so a bad palette entry shows up on
        /// screen instead of throwing.
        /// </summary>
        static Color32 InteriorColour(string hex) => ColorUtility.TryParseHtmlString(hex, out Color colour) ? colour : Color.magenta;

        /// <summary>
        /// Indoors this is whatever `zone` ChangeBuilding set. Outdoors it is the list
        /// LoadBuildings filtered, so a resident assigned to a building is not drawn outside as
        /// well.
        /// </summary>
        Resident[] FieldResidents => insideBuilding != null
            ? zone.entities
            : outdoorResidents[zone.id];

        /// <summary>
        /// Groups the layout's buildings by zone. Both arrays are sized by the zone count and
        /// indexed by zone id, so every id must lie below data.zones.Length or the assignment
        /// throws. Any resident id named by a building in the zone, counted once through the set,
        /// is left out of that zone's outdoor list. A null resident list counts as empty.
        /// </summary>
        void LoadBuildings()
        {
            BuildingLayout layout = JsonUtility.FromJson<BuildingLayout>(Resources.Load<TextAsset>("ValPesio/interiors").text);
            buildings = new Building[data.zones.Length][];
            outdoorResidents = new Resident[data.zones.Length][];
            foreach (Zone area in data.zones)
            {
                Building[] areaBuildings = layout.buildings.Where(building => building.zone == area.id).ToArray();
                buildings[area.id] = areaBuildings;
                var indoors = areaBuildings.SelectMany(building => building.residents ?? Array.Empty<string>()).ToHashSet();
                outdoorResidents[area.id] = area.entities
                    .Where(resident => !indoors.Contains(resident.id)).ToArray();
            }
        }
        /// <summary>
        /// Always null indoors. Outdoors it returns the first building in layout order whose door
        /// cell equals p.
        /// </summary>
        Building ExteriorDoor(Vector2Int p) => insideBuilding != null
            ? null : Array.Find(buildings[zone.id], building => building.Cell == p);

        /// <summary>
        /// Needs both conditions: the player faces the door cell and stands on that building's
        /// Front cell.
        /// </summary>
        Building NearbyBuilding()
        {
            Building building = ExteriorDoor(Facing);
            return building != null && building.Front == cell ? building : null;
        }

        /// <summary>
        /// Resolves a tap to a building. A door cell wins outright. A cell for which Usable is true
        /// returns null. Otherwise, among buildings whose exterior covers p, the one with the
        /// largest y is chosen, and ties go to the nearest door by Distance. Returns null when
        /// nothing matches.
        /// </summary>
        Building TappedBuilding(Vector2Int p)
        {
            if (insideBuilding != null) return null;
            Building doorstep = ExteriorDoor(p);
            if (doorstep != null) return doorstep;
            if (Usable(p)) return null;
            return buildings[zone.id].Where(entrance => entrance.ContainsExterior(p))
                .OrderByDescending(entrance => entrance.y).ThenBy(entrance => Distance(p, entrance.Cell))
                .FirstOrDefault();
        }

        bool FacesRoomExit => insideBuilding != null && Facing == insideBuilding.room.door;
        bool NearMuseumCounter => insideBuilding?.kind == "museum" && FacesCounter;

        /// <summary>
        /// The pattern match fails when not inside or when the room has no counter, so both cases
        /// give false without a null check. NearMuseumCounter adds the museum kind on top.
        /// </summary>
        bool FacesCounter => insideBuilding?.room.counter is Vector2Int counter && counter == Facing;

        /// <summary>
        /// Toggles the player between a building and its exterior. It returns at once while a
        /// transition is running, so two changes cannot overlap. The route, notice, mode and HUD
        /// are reset before the swap itself, which runs in the delegate handed to Transition.
        /// </summary>
        void ChangeBuilding(Building building)
        {
            if (transitioning) return;
            CancelRoute();
            noticeUntil = 0;
            mode = Mode.Panel;
            UpdateHud();
            Transition(delegate
            {
                // Falls back to the first zone when the building's zone entry is null.
                Zone exterior = data.zones[building.zone] ?? data.zones[0];
                // Matching the current building's id means leaving it; any other building means
                // entering.
                if (insideBuilding?.id == building.id)
                {
                    insideBuilding = null; zone = exterior;
                    // Leaving puts the player on the row just past the building's rows: a building
                    // at y 4 with 3 rows puts them at y 7.
                    cell = new Vector2Int(building.x, building.y + building.Rows.Length);
                }
                else
                {
                    // The home-zone building keeps the exterior zone and makes no Room. Any other
                    // building gets a fresh Room on every entry, stored on building.room.
                    outsideCell = cell;
                    insideBuilding = building; zone = building.zone == ValleyLocation.HomeZone ? exterior : (building.room = CreateRoom(building)).area;
                    cell = building.RoomDoor;
                }
                // Standing on RoomDoor faces down, which is every entry. Otherwise the facing is
                // the offset from RoomDoor to the new cell.
                progress.standing = cell; direction = building.RoomDoor == cell ? Vector2Int.down : cell - building.RoomDoor;
                // The room's painted floor and its people are shown; leaving reloads the street.
                if (insideBuilding == null) LoadZone(exterior.id, cell); else { map.sprite = building.room?.sprite ?? map.sprite; PlaceWalker(cell); }
                AttractCamera.Activity();
            });
        }

        /// <summary>
        /// Turns the building's plan into a Zone. Each plan character is either walkable '.' or
        /// blocked '#'. Marker characters record positions for the door, counter, clerk, sign,
        /// story site, host and numbered residents.
        /// </summary>
        Room CreateRoom(Building building)
        {
            Zone exterior = data.zones[building.zone];
            // The width comes from the first plan row, so a shorter later row throws when indexed.
            int width = building.plan[0].Length, height = building.plan.Length;
            var points = new System.Collections.Generic.Dictionary<char, Vector2Int>();
            string[] rows = new string[height];
            for (int y = 0; y < height; y++)
            {
                var tiles = new char[width];
                for (int x = 0; x < width; x++)
                {
                    char tile = building.plan[y][x];
                    // Each marker may appear once, since Dictionary.Add throws on a repeat.
                    // Markers read below must exist or the lookup throws: 'D' always, 'C' for
                    // counters or rest buildings, '@' for counters, and 'S', 'I', 'H' and the
                    // digits when used. Of the markers, only 'H' and the digits are walkable.
                    if ("DC@SIH12345".Contains(tile)) points.Add(tile, new Vector2Int(x, y));
                    tiles[x] = ".~:oag12345H".Contains(tile) ? '.' : '#';
                }
                rows[y] = new string(tiles);
            }
            // Each listed id must exist among the exterior's residents, or First throws. The
            // resident at index i is placed on marker '1' + i, so the third stands on '3'. Only
            // '1' to '5' are recorded, so a sixth resident's lookup of '6' throws.
            var indoorResidents = (building.residents ?? Array.Empty<string>()).Select(id =>
                exterior.entities.First(resident => resident.id == id)).Select((resident, index) =>
                    resident.IndoorsAt(points[(char)('1' + index)])).ToArray();
            // A host building replaces any listed residents with one resident on 'H', who speaks
            // the building's lines.
            if (building.host) indoorResidents = new[] { new Resident { id = "viagiatur-di-piop", pal = "hiker", talk = building.lines }.IndoorsAt(points['H']) };
            // The story site is copied out of the exterior's discoveries by id and moved to the
            // 'S' marker. With no match the room has no discovery.
            Discovery site = (exterior.discoveries ?? Array.Empty<Discovery>()).FirstOrDefault(candidate => candidate.id == building.story);
            Discovery[] discoveries = site == null ? Array.Empty<Discovery>() : new[] { new Discovery { x = points['S'].x, y = points['S'].y, id = site.id,
                kind = site.kind, title = site.title, lines = site.lines } };
            // A sign on 'I' carries the lines only when the building has no host, since a host
            // already speaks them.
            Sign[] signs = !building.host && building.lines != null ? new[] { new Sign { x = points['I'].x, y = points['I'].y, lines = building.lines } } : Array.Empty<Sign>();
            // The room keeps the exterior's zone id, so lookups indexed by zone.id, such as
            // buildings, still point at the outdoor zone.
            Zone area = new Zone { id = exterior.id, width = width, height = height, name = building.name, sub = exterior.name,
                music = "town", entities = indoorResidents, exits = Array.Empty<Exit>(), wild = Array.Empty<Encounter>(),
                discoveries = discoveries, signs = signs, blocked = Array.Empty<MapPoint>(),
                heals = building.IsRest ? new[] { new MapPoint { x = points['C'].x, y = points['C'].y } } : Array.Empty<MapPoint>(),
                rows = rows };
            var room = new Room { area = area, door = points['D'], counter = building.HasCounter ? points['C'] : null,
                clerk = building.HasCounter ? points['@'] : null, sprite = PaintRoom(building) };
            // The battle wall is painted only when at least one indoor resident is a trainer.
            if (indoorResidents.Any(resident => resident.IsTrainer)) room.battleWall = PaintBattleWall(building);
            return room;
        }

        /// <summary>
        /// Draws the counter staff sprite when the room has a clerk marker, choosing the art by
        /// building kind. The sorting order is one above the clerk row's depth.
        /// </summary>
        void DrawCounterStaff()
        {
            if (!(insideBuilding.room.clerk is Vector2Int clerk)) return;
            string key = insideBuilding.kind == "home" ? "mom_down"
                : insideBuilding.kind == "museum" ? "prof_down" : "old_down";
            NewSprite("Banch", art[key], DepthOrder(clerk.y) + 1, markers).transform.position = World(clerk);
        }

        /// <summary>
        /// A gym takes its first resident's main colour, so gym buildings need at least one
        /// resident. "campion" matches no GymColours case, so a league gets the default tuple's
        /// first colour.
        /// </summary>
        static string BuildingAccent(Building building) => building.kind switch
        {
            "gym" => GymColours(building.residents[0]).Item1,
            "league" => GymColours("campion").Item1,
            "rest" or "home" => "#478878", "museum" => "#a86eae", "hall" => "#b76c4c", _ => "#b18a52",
        };

        /// <summary>
        /// A resident counts as a gym when it has a badge, when its id starts with "lega-", or when
        /// its id is "campion".
        /// </summary>
        static bool IsGym(Resident resident) =>
            !string.IsNullOrEmpty(resident.badge) || resident.id.StartsWith("lega-") || resident.id == "campion";

        /// <summary>
        /// Returns (main, light, third) colours for a gym id. Any other id gets the last, default
        /// tuple. Banners use all three as fill, stripe and emblem; medals use them as body, rim
        /// and highlight.
        /// </summary>
        static (string, string, string) GymColours(string id) => id switch
        {
            "gym-ciusa" => ("#2fb8c9", "#d8f6fb", "#ffffff"),
            "gym-povragn" => ("#9a5a2a", "#f0c070", "#5a3416"),
            "gym-beinette" => ("#6fa8dc", "#ffffff", "#ffffff"),
            "gym-pianfei" => ("#4b4478", "#e9c46a", "#f6e6b0"),
            "gym-spinetta" => ("#2a6fb0", "#9fd4f2", "#d8f0ff"),
            "gym-boves" => ("#c8502e", "#ffc46a", "#ffe2a8"),
            "gym-montefallonio" => ("#6f8f34", "#f2d98a", "#fff3c4"),
            "gym-certusa" => ("#7fa6c2", "#eef4f8", "#ffffff"),
            _ => ("#7b3fb0", "#f5c542", "#f5c542"),
        };

        /// <summary>
        /// The banner sprite is built once per gym id and cached. It is placed one cell right of
        /// the gym, nudged by a fixed offset. The sorting order set at creation is then replaced
        /// with one above the gym row's depth.
        /// </summary>
        void DrawGymBanner(Resident gym)
        {
            var (colour, light, trim) = GymColours(gym.id);
            Sprite banner = LandmarkSprite("banner-" + gym.id, () => BannerSprite((colour, light, trim)));
            SpriteRenderer renderer = NewSprite("Stendard", banner, 2, markers);
            var anchor = new Vector2Int(gym.x + 1, gym.y);
            renderer.transform.position = World(anchor) + new Vector3(-0.15f, -0.45f, 0f);
            renderer.sortingOrder = DepthOrder(gym.y) + 1;
        }

        /// <summary>
        /// The factory runs only the first time a key is asked for; later calls return the same
        /// Sprite, and entries are never removed.
        /// </summary>
        Sprite LandmarkSprite(string key, Func<Sprite> make)
        {
            if (!landmarkSprites.TryGetValue(key, out Sprite sprite)) landmarkSprites[key] = sprite = make();
            return sprite;
        }

        /// <summary>
        /// Crops the down-facing avatar sprite to its middle 75% of width and its top 56.25% of
        /// height, since sprite rects count y from the bottom. A 32x32 rect at (0, 0) gives (4, 14,
        /// 24, 18). The result is cached per avatar key.
        /// </summary>
        Sprite AvatarMapIcon()
        {
            string key = AvatarKey(progress.femaleAvatar);
            return LandmarkSprite("map-" + key, () =>
            {
                Sprite body = art[key + "_down"];
                Rect source = body.rect;
                Rect cropped = new Rect(source.x + source.width * 0.125f,
                    source.y + source.height * 0.4375f, source.width * 0.75f, source.height * 0.5625f);
                return Sprite.Create(body.texture, cropped, Vector2.one * 0.5f, body.pixelsPerUnit);
            });
        }

        /// <summary>
        /// Unlike the landmark sprites this is not cached, so each call makes a new texture. '.'
        /// has no palette entry and stays transparent.
        /// </summary>
        static Sprite ShopMapIcon() => Paint(new[]
        {
            "..............", "...oooooooo...", "..oryrryrryo..", "..oryrryrryo..", ".oryrryrryrro.",
            ".oryrryrryrro.", ".oooooooooooo.", "..owwwywwwyo..", "..owwwyoboyo..", "..owwwyoboyo..",
            "..oyyyyoboyo..", "..oyyyyoboyo..", "..oooooooooo..", "..............",
        }, new System.Collections.Generic.Dictionary<char, string>
        {
            ['o'] = "#352526", ['r'] = "#bf513e", ['y'] = "#f4ce90", ['w'] = "#68a9aa", ['b'] = "#82604a",
        }, Vector2.one * 0.5f);

        /// <summary>
        /// The outline, cap, pole and base colours are fixed, while 'f', 't' and 'e' come from the
        /// gym tuple. The pivot sits on the bottom edge, a fifth of the width from the left.
        /// </summary>
        static Sprite BannerSprite((string, string, string) colours)
        {
            const string O = "#3a2a1a", Y = "#f5c542", P = "#6b4a2c", K = "#4a4a52";
            var (F, T, E) = colours;
            string[] rows =
            {
                "..o.........", ".oyo........", "..p.........", "..pffffffff.", "..pfttttttf.",
                "..pftffffff.", "..pfff..fff.", "..pff.ee.ff.", "..pff.ee.ff.", "..pfff..fff.",
                "..pffffffff.", "..pfttttttf.", "..pffff.fff.", "..pfff...ff.", "..pff.....f.",
                "..p.........", "..p.........", "..p.........", "..p.........", "..p.........",
                ".kpk........", "kkkkk.......",
            };
            var palette = new System.Collections.Generic.Dictionary<char, string>
            {
                ['o'] = O, ['y'] = Y, ['p'] = P, ['k'] = K, ['f'] = F, ['t'] = T, ['e'] = E};
            return Paint(rows, palette, new Vector2(0.2f, 0f));
        }

        /// <summary>
        /// Picks a pattern by gym id, with a fallback for unknown ids. The patterns have different
        /// row counts, and Paint sizes each texture from its own array.
        /// </summary>
        static Sprite MedalSprite(string id)
        {
            string[] rows = id switch
            {
                "gym-ciusa" => new[] { "......o......", ".....o+o.....", "....o+h+o....", "...o+hhh+o...",
                    "..o+hhxxs+o..", ".o+hhxxsss+o.", ".o+hx+sssx+o.", "..o+x+ssx+o..", "...o+xss+o...",
                    "....o+x+o....", ".....o+o.....", "......o......" },
                "gym-povragn" => new[] { "......oo.....", ".....o++o....", ".....o+o.....", "..ooo+x+ooo..",
                    ".o++xxhxx++o.", "o+xxhhxxxxs+o", "o+xhhxxxxss+o", "o+xxxxxssss+o", ".o++++s+++so.",
                    "..o+hhhhh+o..", "...o+++++o...", "....ooooo...." },
                "gym-beinette" => new[] { ".....oooo....", "....o++++o...", "...o+hhxx+o..", "...o+oo+x+o..",
                    "....o..o+o...", "..ooooo+o..oo", ".o+hhhh++oo+o", "o++++xxxhhx+o", ".oooo++++++o.",
                    "...o+sss+oo..", "....o++o.....", ".....oo......" },
                "gym-pianfei" => new[] { "....ooooo....", "...o+++++o...", "..o+xhxxs+o..", ".o+hxhxxsx+o.",
                    "o+xxxhhxsxx+o", "o+hxhhhhxxh+o", "o+xxxxhssxx+o", "o+xxxhssxxx+o", ".o+hxhxsxh+o.",
                    "..o+xhxss+o..", "...o+++++o...", "....ooooo...." },
                "gym-spinetta" => new[] { "........oo...", "......oo++o..", "....oo+hh+o..", "...o+hhxx+o..",
                    "..o+hxxs+o...", ".o+hxss+ooo..", "o+hxss+o++oo.", "o+hsx+o+hhx+o", "o+xss++xxxs+o",
                    ".o+xxxssss+o.", "..oo+++++oo..", "....ooooo...." },
                "gym-boves" => new[] { ".....ooo.....", "...oo+++oo...", "..o+xxhxx+o..", "..o+xxhhx+o..",
                    ".o+xxhxhxs+o.", ".o+xhh+hhx+o.", ".o+xh+++hs+o.", ".o+sh+++hs+o.", ".o+ss+++ss+o.",
                    "o+++++++++++o", "o+sssssssss+o", ".ooooooooooo." },
                "gym-montefallonio" => new[] { "....ooooo....", "...o+++++o...", "..o+xhxhx+o..", ".o+xhxhxhx+o.",
                    ".o+xxhhhxx+o.", ".o+xxxhxxx+o.", ".o+xxxhxxs+o.", ".o+xxhhhxs+o.", "..o+xhshs+o..",
                    "...o+++++o...", "....ooooo...." },
                "gym-certusa" => new[] { ".....ooo.....", "...oo+++oo...", "..o+xxhxx+o..", ".o+xhxhxhx+o.",
                    ".o+xxhhhxx+o.", "o+xhhhhhhhx+o", ".o+xxhhhxx+o.", ".o+xhxhxhs+o.", "..o+xxhxs+o..",
                    "...oo+++oo...", ".....ooo....." },
                _ => new[] { "....ooooo....", "...o+++++o...", "..o+xxhxx+o..", ".o+xhhhhhx+o.",
                    ".o+xhhhhhx+o.", ".o+xxhhhxs+o.", ".o+xhxxxhs+o.", "..o+sssss+o..", "...o+++++o...",
                    "....ooooo...." },
            };
            // The gym tuple fills the body 'x', the rim '+' and the highlight 'h'. The outline and
            // 's' shade are fixed.
            var (colour, light, shine) = GymColours(id);
            return Paint(rows, new System.Collections.Generic.Dictionary<char, string>
            {
                ['o'] = "#483020", ['+'] = light, ['h'] = shine, ['x'] = colour, ['s'] = "#263447",
            }, Vector2.one * 0.5f);
        }

        /// <summary>
        /// The gold flag swaps every fill colour; the outline colour stays the same in both.
        /// </summary>
        static Sprite ChestnutSprite(bool gold)
        {
            string[] rows =
            {
                ".....t......", ".....##.....", "....#hb#....", "...#hhbb#...", "..#hhbbbb#..",
                ".#hhbbbbbd#.", ".#hbbbbbbd#.", "#bbbbbbbbdd#", "#cccccccccc#", "#cccccccccs#",
                ".#cccccccs#.", "..########..",
            };
            var palette = new System.Collections.Generic.Dictionary<char, string>
            {
                ['#'] = "#2a1a0e",
                ['t'] = gold ? "#fff0a0" : "#d8c48a",
                ['b'] = gold ? "#d9a520" : "#8b4a22",
                ['h'] = gold ? "#fff0a0" : "#c98a52",
                ['d'] = gold ? "#a8741a" : "#5a2e14",
                ['c'] = gold ? "#fff4cc" : "#ead2a0",
                ['s'] = gold ? "#e6c878" : "#c9a874",
            };
            return Paint(rows, palette, new Vector2(0.5f, 0.4f));
        }

        /// <summary>
        /// Builds a point-filtered texture at 16 pixels per unit, one texel per character. The
        /// width comes from the first row, so a shorter row throws and a longer row's extra
        /// characters are ignored.
        /// </summary>
        static Sprite Paint(string[] rows, System.Collections.Generic.Dictionary<char, string> palette, Vector2 pivot)
        {
            int width = rows[0].Length, height = rows.Length;
            Texture2D texture = new Texture2D(width, height);
            texture.filterMode = FilterMode.Point;
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                // Rows are read bottom-up because texture row 0 is the bottom, so the first string
                // ends up as the top row.
                char code = rows[height - 1 - y][x];
                // Characters with no palette entry, or with a colour that fails to parse, keep the
                // zeroed default and render transparent.
                if (palette.TryGetValue(code, out string value) && ColorUtility.TryParseHtmlString(value, out Color colour))
                    pixels[y * width + x] = colour;
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), pivot, RoomTile);
        }

        /// <summary>
        /// The progress key for a story site is "story/" followed by its id.
        /// </summary>
        static string DiscoveryFlag(Discovery site) => "story/" + site.id;
        /// <summary>
        /// Chooses the action label by site kind; any kind other than "listen" or "read" gets the
        /// default label.
        /// </summary>
        static string DiscoveryAction(Discovery site) => site.kind switch
        {
            "listen" => "Scuta",
            "read" => "Les",
            _ => "Varda",
        };
    }
}
