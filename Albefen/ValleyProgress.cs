/*
 * The save record and the shop ware. Progress is what Save writes through JsonUtility and Continue
 * reads back: only public fields, so every field here lands in the JSON. Lists start empty so a
 * fresh record (new Progress() at the title and at a new journey) can be used at once. Goods is one
 * entry of the shop table (ValleyGame.Wares): an id the bag counts are keyed by, a display name and
 * note, the HP it restores (0 for none) and its price in palanche.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Albefen
{
    [Serializable]
    public class Progress
    {
        /// <summary>Record format. Continue rejects any other value; Save never changes it.</summary>
        public int version = 1;
        /// <summary>Map revision stamped by Save (8 now); older values trigger position migration.
        /// Left at 0 here so a record without the field counts as old.</summary>
        public int mapRevision;

        /// <summary>Zone and outdoor cell the player is saved at.</summary>
        public int zone, x, y;
        /// <summary>Respawn point: zone and cell, set by SetHome and by resting.</summary>
        public int healZone, healX, healY;
        /// <summary>Last cell set when entering or leaving a building.</summary>
        public Vector2Int standing;

        /// <summary>UTC ticks (DateTime.Ticks) of the last save; 0 means never saved.</summary>
        public long savedAt;
        public bool femaleAvatar;

        /// <summary>The team (at most 6) and the creatures kept at rest points.</summary>
        public List<Creature> party = new List<Creature>();
        public List<Creature> reserve = new List<Creature>();

        /// <summary>Species ids caught and seen, and story flags (Has / Remember).</summary>
        public List<string> caught = new List<string>();
        public List<string> seen = new List<string>();
        public List<string> flags = new List<string>();

        /// <summary>Bag counts, keyed in the shop by "ball", "gold", "cheese", "toma", "herbs", "bagna".</summary>
        public int balls, goldBalls, cheese, toma, herbs, bagna;
        /// <summary>Palanche.</summary>
        public int money;
    }

    [Serializable]
    public class Goods
    {
        public string id;
        public string name;
        public string note;
        /// <summary>HP restored when used; 0 for wares that do not heal.</summary>
        public int heal;
        public int price;
    }
}
