/*
 * Defines the serialisable data loaded for the game: zones with their tile grid and placed points,
 * species, moves, type affinities, quiz and atlas entries, plus the live Creature record.
 * ValleyData is the hub, and lookups by id go through its linear searches, which return null, or 1
 * for a missing type factor. A Creature stores only ids and numbers and derives its stats from its
 * species on each call, so level changes take effect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Albefen
{
    [Serializable]
    public class MapPoint
    {
        public int x;
        public int y;
        /// <summary>
        /// Packs the two serialised coordinates into a grid cell.
        /// </summary>
        public Vector2Int Cell => new Vector2Int(this.x, this.y);
    }

    [Serializable]
    public sealed class Exit : MapPoint
    {
        public string dir;
        public int id;

        /// <summary>
        /// True when this exit is the other end of a crossing out of zone `from`: it leads back
        /// there. The cell left from is accepted for the pairing but not needed while each zone has
        /// one exit per neighbour.
        /// </summary>
        public bool Crossing(Vector2Int cell, int from) => this.id == from;

        /// <summary>The cell one step in from the exit, against the way it leads out.</summary>
        public Vector2Int Base => Cell - (dir == "left" ? Vector2Int.left : dir == "right" ? Vector2Int.right
            : dir == "up" ? Vector2Int.down : Vector2Int.up);
    }

    [Serializable]
    public sealed class Sign : MapPoint
    {
        public string[] lines;
    }

    [Serializable]
    public sealed class Landmark : MapPoint
    {
        public string name;
    }

    [Serializable]
    public sealed class Discovery : MapPoint
    {
        public string id;
        public string kind;
        public string title;
        public string[] lines;
    }

    [Serializable]
    public sealed class Encounter : MapPoint
    {
        public string id;
        public string time;
        public string tiles;
        public string need;
        public int min, max, weight, radius;
        public int snowBonus;
        /// <summary>Relative odds of this entry in the weighted wild pick.</summary>
        public int chance;
    }

    [Serializable]
    public sealed class CreatureLevel
    {
        public string id;
        public string replaces;    // an older move id
        public int level;
    }

    [Serializable]
    public sealed class Trainer
    {
        public string name;
        public string intro;
        public string lose;
        public string after;	// the NPC speaks after being defeated
        public CreatureLevel[] team;
        public int balls;
        public int cheese;
        public int gold;
        public int toma;
        public int bagna;
        public int coins;
    }

    [Serializable]
    public sealed class Quest
    {
        public string id;
        public string want;
        public string thanks;      // what they say when it shows up
        public string item;
        public string[] ask;
        public int amount;
        public int coins;          // the reward
    }

    [Serializable]
    public sealed class Resident : MapPoint
    {
        public string id;
        public string pal;
        public string dir;         // "left", "right", "up", "down"
        public string item;
        public string deco;
        public string legend;
        public string loreTopic;
        public int n;
        public int lv;
        public int los;            // sight radius
        public int gx, gy;
        public bool gate;
        public string badge;
        public string needsText;
        public string tint;
        public string time;
        public string[] needs;
        public bool heal;
        public bool finale;
        public bool retryOnDefeat;
        public string[] talk;
        public string[] lore;
        public Trainer tr;
        public Quest quest;
        /// <summary>
        /// A quest only counts when its want text is non-empty.
        /// </summary>
        public bool HasQuest => this.quest != null && !string.IsNullOrEmpty(this.quest.want);
        /// <summary>
        /// A null tr, a null team or an empty team all count as not a trainer.
        /// </summary>
        public bool IsTrainer => this.tr?.team is { Length: > 0 };

        /// <summary>
        /// Returns a shallow copy placed at the cell, with gx and gy matching it, facing down and
        /// with a sight radius of 0. Arrays, tr and quest stay shared with the original, so
        /// changing them affects both.
        /// </summary>
        public Resident IndoorsAt(Vector2Int cell)
        {
            var copy = (Resident)this.MemberwiseClone();
            copy.x = copy.gx = cell.x; copy.y = copy.gy = cell.y;
            copy.dir = "down";
            copy.los = 0;
            return copy;
        }
    }

    [Serializable]
    public sealed class Zone
    {
        public int id;
        public int width, height;
        public int metres;
        public int legacyWidth, legacyHeight;
        public int previousMetres;
        public float previousOffsetX;
        public float previousOffsetY;
        public string name;
        public string shortName;
        public string sub;
        public string music;
        public string[] rows;               // cell grid: '#' blocked, anything else walkable
        public MapPoint[] blocked;
        public MapPoint[] heals;
        public Exit[] exits;
        public Resident[] entities;
        public Sign[] signs;
        public Landmark[] landmarks;
        public Discovery[] discoveries;
        public Encounter[] wild;

        /// <summary>
        /// Any cell outside width × height reads as blocked '#', so a probe past the edge behaves
        /// like a wall. Inside, rows are indexed by y and then by x.
        /// </summary>
        public char Tile(Vector2Int p) => p.x < 0 || p.y < 0 || p.x >= this.width || p.y >= this.height ? '#' : this.rows[p.y][p.x];

        /// <summary>
        /// True when the tile is not '#' (cells past the edge read as '#'). Only the tile grid is
        /// checked: residents, scenery and blocked points are the game's Walkable.
        /// </summary>
        public bool Walkable(Vector2Int p) => this.Tile(p) != '#';
    }

    [Serializable]
    public sealed class Species
    {
        public string id;
        public string name;
        public string type;
        public string lore;
        public string evolvesTo;
        // hp, attack, defence, speed
        public int[] stats;
        public int xp;
        public int evolveLevel;
        public float catchRate;
        public CreatureLevel[] moves;
    }

    [Serializable]
    public sealed class Move
    {
        public string id;
        public string type;
        public string effect;      // "heal" or "def+" or "atk-" — empty for a blow
        public string status;
        public string desc;
        public int power, accuracy, chance;
    }

    [Serializable]
    public sealed class Affinity
    {
        public string from, to;
        public float factor;
    }

    [Serializable]
    public sealed class QuizQuestion
    {
        public string question;
        public string[] answers;
    }

    [Serializable]
    internal sealed class AtlasAnchor
    {
        public int zone;
        public float latitude;
        public float longitude;
        public string name;
        public bool passage;
    }

    [Serializable]
    internal sealed class AtlasGeography
    {
        public float west, east, south, north;
        public float widthKm, heightKm;
        public AtlasAnchor[] anchors;

        /// <summary>
        /// Normalises an anchor to 0..1 within the bounding box, with x running west to east and y
        /// running south to north. A longitude halfway between west and east gives x = 0.5.
        /// </summary>
        public Vector2 Position(AtlasAnchor point) => new Vector2(
            (point.longitude - this.west) / (this.east - this.west),
            (point.latitude - this.south) / (this.north - this.south));
    }

    [Serializable]
    public sealed class ValleyData
    {
        public string solid;
        public MapPoint museum;
        public Zone[] zones;
        public Species[] species;
        public Move[] moves;
        public Affinity[] effectiveness;
        public QuizQuestion[] quiz;

        /// <summary>
        /// Each lookup scans its array in order and returns the first match or null. Effect falls
        /// back to a neutral 1 when no from/to pair matches.
        /// </summary>
        public Species Species(string id) => Array.Find(this.species, entry => entry.id == id);
        public Move Move(string id) => Array.Find(this.moves, entry => entry.id == id);
        public float Effect(string attack, string defense) => Array.Find(this.effectiveness, entry => entry.from == attack && entry.to == defense)?.factor ?? 1f;
    }

    [Serializable]
    public sealed class Creature
    {
        /// <summary>
        /// Move slots are capped at four.
        /// </summary>
        public const int MaxMoves = 4;

        /// <summary>
        /// Stats are not stored. Stat derives them from species base values and Strength: base 50
        /// at level 30 gives Strength 30, max HP 50·2·30/100 + 30 + 10 = 70, and 30 + 5 = 35 for
        /// any other stat.
        /// </summary>
        public string id;
        public int level;
        public int hp;
        public int xp;
        public bool shiny;
        public string[] moves;

        /// <summary>
        /// Strength: 10 + level·2/3.
        /// </summary>
        public float Strength => 10f + this.level * 2f / 3f;

        /// <summary>
        /// Max HP / attack / defence / speed.
        /// </summary>
        public int Stat(Species species, int i) => (int)(species.stats[i] * 2 * this.Strength / 100f + (i == 0 ? this.Strength + 10f : 5f));

        /// <summary>
        /// Builds a creature at full HP with the cumulative XP of its level, so level 10 starts
        /// with 1000 × 4 / 5 = 800 XP.
        /// </summary>
        public static Creature Create(ValleyData data, string id, int level)
        {
            var creature = new Creature { id = id, level = level, xp = Experience(level), };
            creature.hp = creature.Stat(data.Species(id), 0);
            creature.EnsureMoves(data);
            return creature;
        }

        /// <summary>
        /// Fills up to four moves.
        /// </summary>
        public void EnsureMoves(ValleyData data)
        {
            // Existing moves are kept in order after legacy renaming and upgrading, then free
            // slots are filled from the species list. The slot count is the current count capped
            // at four, or four when there are none, so a creature holding two moves is filled back
            // to at most two.
            var possible = data.Species(this.id).moves;
            var known = new List<string>(MaxMoves);
            var need = this.moves != null && this.moves.Length != 0 ? Math.Min(this.moves.Length, MaxMoves) : MaxMoves;
            foreach (var existing in this.moves ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(existing)) continue;
                var move = LegacyMoves.TryGetValue(existing, out var current) ? current : existing;
                // A species entry whose replaces names this move upgrades it. Before the upgrade's
                // level is reached, the old move is dropped rather than kept.
                var replacement = Array.Find(possible, candidate => candidate.replaces == move);
                if (replacement != null)
                {
                    if (replacement.level > this.level) continue;
                    move = replacement.id;
                }
                // Ids without a Move and duplicates are skipped.
                if (data.Move(move) != null && !known.Contains(move)) known.Add(move);
                if (known.Count == need) break;
            }
            // Learnable moves at or below the level come in species order. After known ones are
            // removed, the front is skipped so the last-listed fill the gap: five learnable moves,
            // an empty list and four slots skip one and take the last four.
            var older = possible.Where(move => move.level <= this.level && data.Move(move.id) != null).Select(move => move.id).Except(known).ToArray();
            known.AddRange(older.Skip(Math.Max(0, older.Length - (need - known.Count))));
            // The array is only replaced when its content changed.
            if (this.moves == null || !known.SequenceEqual(this.moves)) this.moves = known.ToArray();
        }
        /// <summary>
        /// Maps each key id to its current id before lookup, so a move stored under a key still
        /// resolves to a Move.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyMoves = new Dictionary<string, string>
        {
            ["Colp ëd Coa"] = "Culp 'd Cua", ["Cornà"] = "Curnà", ["Rotolà"] = "Rutulà",
            ["Riss ch'a Ponzo"] = "Riss ch'a Punzu", ["Mòrs dël Bòsch"] = "Mors du Bosch",
            ["Pieuva ëd Riss"] = "Piöva 'd Riss", ["Spòre ëd Bolè"] = "Spore 'd Bulè",
            ["Corassa ëd Riss"] = "Curassa 'd Riss", ["Gèt dël Pesio"] = "Get du Pesio",
            ["Rimontà"] = "Rimuntà", ["Mondaj"] = "Mundaj", ["Fiama Giaun-a"] = "Fiama Giauna",
            ["Forn"] = "Furn", ["Salt an sle Ròche"] = "Saut süle Roche", ["Piombà"] = "Piumbà",
            ["Ecò dlë Scur"] = "Eco du Scür", ["Mòrs ant lë Scur"] = "Mors ent u Scür",
            ["Urlà dël Luv"] = "Urlà du Lüv", ["Dòrmia Longa"] = "Dörmia Lunga",
            ["Stagionadura"] = "Stagiunadüra", ["Spussa Fòrta"] = "Spussa Forta",
            ["Subij d'Alarm"] = "Sübi d'Alarm", ["Piena dël Pis"] = "Piena du Pis",
            ["Ecò dle Bòrne"] = "Eco dle Borne", ["Buffa 'd Fioca"] = "Bufa 'd Fioca",
            ["Brin-a"] = "Brina",
        };

        /// <summary>Cumulative XP for reaching this level: level³·4/5.</summary>
        public static int Experience(int level) => level * level * level * 4 / 5;
    }
}
