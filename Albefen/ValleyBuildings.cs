/*
 * Buildings and their interiors. BuildingLayout is ValPesio/interiors.json: each Building has a
 * door cell (x, y) in its outdoor zone, a kind that decides what its counter does, a room plan
 * (rows of characters that CreateRoom and PaintRoom read) and an optional painted exterior
 * (span × rise cells, footprint depth rows). Room is the live interior CreateRoom builds on entry.
 * TownLayout is ValPesio/architecture-layout.json: tall scenery cut out of architecture.png.
 * InteriorCanvas is the pixel canvas the painters draw on, top-left origin, y growing downward
 * like the map, turned into a Texture2D or a Sprite at RoomTile (16) pixels per unit.
 * ValleyLocation holds fixed places of the valley.
 */
using System;
using UnityEngine;

namespace Albefen
{
    public static class ValleyLocation
    {
        /// <summary>The home zone, whose buildings open onto the outdoor map itself with no room of their
        /// own; every building of this valley has its room, so no zone is one.</summary>
        public const int HomeZone = -1;
    }

    [Serializable]
    public class BuildingLayout
    {
        public Building[] buildings = Array.Empty<Building>();
    }

    [Serializable]
    public class Building
    {
        /// <summary>Plan characters a player can stand on (same list CreateRoom uses).</summary>
        const string Floor = ".~:oag12345H";

        public string id;
        /// <summary>Outdoor zone id, and the door cell in that zone (map y grows downward).</summary>
        public int zone, x, y;
        /// <summary>"home", "rest", "museum", "gym", "league", "hall", ...</summary>
        public string kind;
        /// <summary>Interior palette (RoomPalette) and exterior look (PaintExterior / entrance panel).</summary>
        public string style, facade;
        /// <summary>Room plan rows, all as wide as row 0. '#' wall, 'w' window, 'D' door, 'C' counter,
        /// '@' clerk, 'I' sign, 'S' story site, 'H' host, '1'..'5' residents, '.' and other floors.</summary>
        public string[] plan;
        /// <summary>Ids of outdoor residents of the zone who stand inside, on '1', '2', ...</summary>
        public string[] residents;
        /// <summary>Sign text on 'I', or what the host says.</summary>
        public string[] lines;
        public string name;
        /// <summary>A host building has one traveller on 'H' speaking the lines.</summary>
        public bool host;
        /// <summary>Id of the outdoor discovery moved onto 'S'.</summary>
        public string story;
        /// <summary>Painted exterior width and height in cells, and footprint depth in rows above and
        /// including the door row. 0 span/rise means no painted exterior.</summary>
        public int span, rise, depth;

        /// <summary>The interior made on the last entry; not part of the data.</summary>
        [NonSerialized] public Room room;

        /// <summary>The door cell outdoors.</summary>
        public Vector2Int Cell => new Vector2Int(x, y);
        /// <summary>The outdoor cell in front of the door, one row below it.</summary>
        public Vector2Int Front => new Vector2Int(x, y + 1);
        /// <summary>Leftmost column of the painted exterior, which is centred on the door.</summary>
        public int Left => x - span / 2;

        /// <summary>The building's outdoor rows from its door row down: just the door row, with 'D'
        /// at the door among '#' walls. Leaving puts the player on the row after them, the Front.</summary>
        public string[] Rows
        {
            get
            {
                int width = Math.Max(1, span);
                var row = new char[width];
                for (int i = 0; i < width; i++) row[i] = Left + i == x ? 'D' : '#';
                if (span <= 0) row[0] = 'D';
                return new[] { new string(row) };
            }
        }

        /// <summary>The plan cell inside the room where one stands after coming in: the floor cell
        /// next to 'D', preferring the one above it (doors sit in the bottom wall).</summary>
        public Vector2Int RoomDoor
        {
            get
            {
                var door = PlanPoint('D');
                foreach (var step in new[] { Vector2Int.down, Vector2Int.left, Vector2Int.right, Vector2Int.up })
                    if (Floor.IndexOf(PlanTile(door + step)) >= 0) return door + step;
                return door + Vector2Int.down;
            }
        }

        /// <summary>Resting places heal at their counter: rest points and home (mum).</summary>
        public bool IsRest => kind == "rest" || kind == "home";
        /// <summary>Gyms and the league fight inside.</summary>
        public bool IsArena => kind == "gym" || kind == "league";
        /// <summary>Rest points and the museum keep a small shop at the counter.</summary>
        public bool HasShop => kind == "rest" || kind == "museum";
        /// <summary>Buildings with a counter 'C' and someone behind it '@'.</summary>
        public bool HasCounter => IsRest || HasShop || kind == "museum";
        /// <summary>Drawn as one painted exterior (PaintExterior) rather than an entrance panel.</summary>
        public bool HasNewFacade => span > 0 && rise > 0;

        /// <summary>True when p is the door or lies under the painted exterior: columns Left to
        /// Left + span - 1, rows y - rise + 1 to y.</summary>
        public bool ContainsExterior(Vector2Int p)
        {
            if (p == Cell) return true;
            if (!HasNewFacade) return false;
            return p.x >= Left && p.x < Left + span && p.y <= y && p.y > y - rise;
        }

        Vector2Int PlanPoint(char marker)
        {
            for (int row = 0; row < (plan?.Length ?? 0); row++)
            {
                int column = plan[row].IndexOf(marker);
                if (column >= 0) return new Vector2Int(column, row);
            }
            return Vector2Int.zero;
        }

        char PlanTile(Vector2Int p) => plan == null || p.y < 0 || p.y >= plan.Length || p.x < 0 || p.x >= plan[p.y].Length
            ? '#' : plan[p.y][p.x];
    }

    /// <summary>A live interior: its walkable zone, the door marker, the counter and clerk cells
    /// (when the building has a counter), its painted sprite and, with a trainer inside, the
    /// battle backdrop.</summary>
    public class Room
    {
        public Zone area;
        public Vector2Int door;
        public Vector2Int? counter;
        public Vector2Int? clerk;
        public Sprite sprite;
        public Texture2D battleWall;
    }

    [Serializable]
    public class TownLayout
    {
        public TallSprite[] sprites = Array.Empty<TallSprite>();
        /// <summary>Atlas pixels per map cell.</summary>
        public int pixelsPerCell = 16;
        /// <summary>Height of architecture.png, to flip py (counted from the top).</summary>
        public int atlasHeight;
    }

    /// <summary>One tall scenery piece: a w × h cell window at (px, py) of the atlas (py from the
    /// top), placed with its bottom-left at cell column x, row y of the zone.</summary>
    [Serializable]
    public class TallSprite
    {
        public int zone;
        public string kind;
        public int x, y;
        public int px, py, w, h;
        /// <summary>Cells it blocks for walking.</summary>
        public MapPoint[] blocked;

        /// <summary>True when p lies under the sprite: columns x to x + w - 1, rows y - h + 1 to y.</summary>
        public bool Covers(Vector2Int p) => p.x >= x && p.x < x + w && p.y <= y && p.y > y - h;
    }

    /// <summary>A pixel canvas with its origin at the top left. Later drawing overwrites earlier
    /// drawing (Glow blends). Off-canvas pixels are ignored.</summary>
    public sealed class InteriorCanvas
    {
        public const int PixelsPerUnit = 16;

        public readonly int width, height;
        readonly Color32[] pixels;

        public InteriorCanvas(int width, int height, Color32 fill)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            pixels = new Color32[this.width * this.height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        }

        static Color32 Parse(string hex) => ColorUtility.TryParseHtmlString(hex, out Color colour) ? colour : Color.magenta;

        void Put(int x, int y, Color32 colour)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = colour;
        }

        public Color32 Get(int x, int y) => x < 0 || y < 0 || x >= width || y >= height ? default : pixels[y * width + x];

        public void Rect(int x, int y, int w, int h, Color32 colour)
        {
            int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
            int x1 = Math.Min(width, x + w), y1 = Math.Min(height, y + h);
            for (int row = y0; row < y1; row++)
                for (int column = x0; column < x1; column++)
                    pixels[row * width + column] = colour;
        }

        public void Rect(int x, int y, int w, int h, string hex) => Rect(x, y, w, h, Parse(hex));

        /// <summary>A one-pixel line from (x0, y0) to (x1, y1), both ends included (Bresenham).</summary>
        public void Line(int x0, int y0, int x1, int y1, Color32 colour)
        {
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;
            while (true)
            {
                Put(x0, y0, colour);
                if (x0 == x1 && y0 == y1) break;
                int twice = 2 * error;
                if (twice >= dy) { error += dy; x0 += sx; }
                if (twice <= dx) { error += dx; y0 += sy; }
            }
        }

        public void Line(int x0, int y0, int x1, int y1, string hex) => Line(x0, y0, x1, y1, Parse(hex));

        /// <summary>A one-pixel circle outline of the given radius (midpoint algorithm).</summary>
        public void Ring(int cx, int cy, int radius, Color32 colour)
        {
            if (radius < 0) return;
            int x = radius, y = 0, error = 1 - radius;
            while (x >= y)
            {
                Put(cx + x, cy + y, colour); Put(cx - x, cy + y, colour);
                Put(cx + x, cy - y, colour); Put(cx - x, cy - y, colour);
                Put(cx + y, cy + x, colour); Put(cx - y, cy + x, colour);
                Put(cx + y, cy - x, colour); Put(cx - y, cy - x, colour);
                y++;
                if (error < 0) error += 2 * y + 1;
                else { x--; error += 2 * (y - x) + 1; }
            }
        }

        public void Ring(int cx, int cy, int radius, string hex) => Ring(cx, cy, radius, Parse(hex));

        /// <summary>Soft light: every pixel within radius is blended toward the colour, half way at
        /// the centre and fading to nothing at the edge. Alpha never drops.</summary>
        public void Glow(int cx, int cy, int radius, Color32 colour)
        {
            if (radius <= 0) return;
            for (int y = Math.Max(0, cy - radius); y <= Math.Min(height - 1, cy + radius); y++)
                for (int x = Math.Max(0, cx - radius); x <= Math.Min(width - 1, cx + radius); x++)
                {
                    float distance = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (distance >= radius) continue;
                    float weight = 0.5f * (1f - distance / radius) * colour.a / 255f;
                    var old = pixels[y * width + x];
                    var blended = Color32.Lerp(old, colour, weight);
                    blended.a = (byte)Math.Max(old.a, (int)(weight * 255f));
                    pixels[y * width + x] = blended;
                }
        }

        public void Glow(int cx, int cy, int radius, string hex) => Glow(cx, cy, radius, Parse(hex));

        /// <summary>A point-filtered, clamped texture; canvas row 0 becomes the texture's top row.</summary>
        public Texture2D Texture()
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            var flipped = new Color32[pixels.Length];
            for (int row = 0; row < height; row++)
                Array.Copy(pixels, row * width, flipped, (height - 1 - row) * width, width);
            texture.SetPixels32(flipped);
            texture.Apply();
            return texture;
        }

        /// <summary>The whole canvas as a sprite, 16 pixels (one room tile) per unit; pivot is
        /// normalised (0,0 bottom-left, 0.5,0.5 centre).</summary>
        public Sprite Sprite(Vector2 pivot) =>
            UnityEngine.Sprite.Create(Texture(), new Rect(0, 0, width, height), pivot, PixelsPerUnit);
    }
}
