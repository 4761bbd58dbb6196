/*
 * Plain data shapes with no behaviour: a creature as a battle shows it, a piece of map scenery
 * with the area it covers, the three ways a player can control the game, and one almanac page.
 * Each of the three data shapes is a struct, so it is copied on assignment and when passed or
 * returned by value.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>One fighting creature as a battle shows it.</summary>
    internal struct Fighter
    {
        public Sprite sprite;
        public Creature creature;
        public string name, type;
        public int level, hp, maxHp;
        public float experience;
        public bool known;
        public string status, statusKind;
    }

    /// <summary>A piece of a map's scenery and the area it covers.</summary>
    internal struct MapScenery
    {
        public Sprite sprite;
        public Vector2 min, max;
    }

    internal enum ControlScheme { Keyboard, Pad, Touch }

    /// <summary>One page of the almanac: the creature's number and picture, the facts
    /// that page holds, and whether the player has seen and caught one.</summary>
    internal struct BestiaryEntry
    {
        public int number;
        public bool seen, caught;
        public Sprite portrait;
        public string name, type, lore, evolution, habitat;
    }
}
