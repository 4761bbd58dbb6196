/*
 * Runs the reserve menus that swap creatures between the party (at most six) and the reserve. It
 * also builds the bestiary, plays the walk-up when a trainer spots the player, and paints building
 * interiors into sprites. Every menu choice is a callback that changes `progress.party` or
 * `progress.reserve`, calls Save, and reopens ReserveMenu at the same page offset. The `back`
 * action is passed along unchanged so "Turna" always returns to the original caller. Spotted
 * switches to Panel mode and hands Approach to Transition; the coroutine ends by calling Talk.
 * PaintRoom reads `building.plan` as a character grid: it paints floors and walls first, then
 * court and cloister overlays, then fixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
    {
        /// <summary>
        /// Shows one page of up to four reserve creatures, starting at `offset`, plus paging,
        /// deposit and back choices.
        /// </summary>
        private void ReserveMenu(int offset, Action back)
        {
            // Steps back a page while the offset is past the end, which happens when the reserve
            // shrank. For example, a reserve of 4 reopened at offset 4 falls back to 0. With an
            // empty reserve the loop stops as soon as the offset is no longer positive.
            while (offset > 0 && offset >= progress.reserve.Count)
                offset -= 4;
            mode = Mode.Panel;
            UpdateHud();
            var choices = new List<ValleyChoice>();
            // Each choice captures its own `member`, because the foreach variable is fresh on
            // every pass, so the callback acts on the creature that was shown.
            foreach (var member in progress.reserve.Skip(offset).Take(4))
                choices.Add(CreatureChoice(member, () =>
                {
                    // With room in the party, the creature is appended at the end; with six
                    // already, ChooseLeaver asks who swaps out.
                    if (progress.party.Count < 6)
                    {
                        Join(member, null);
                        // Reopens the same page; the check at the top moves back a page if this
                        // one is now empty.
                        ReserveMenu(offset, back);
                    }
                    else ChooseLeaver(member, offset, back);
                }));
            // Offered only when creatures remain beyond this page. For example, with 9 in reserve
            // at offset 4, 9 > 8, so the next page starts at 8 and holds one creature.
            if (progress.reserve.Count > offset + 4)
                choices.Add(new ValleyChoice("Altre", () => ReserveMenu(offset + 4, back)));
            if (offset > 0) choices.Add(new ValleyChoice("Indrè", () => ReserveMenu(offset - 4, back)));
            // Depositing is offered only while the party has at least two members, so this menu
            // cannot leave the party empty.
            if (progress.party.Count > 1)
                choices.Add(new ValleyChoice("Lassa en riserva", () => Deposit(offset, back)));
            choices.Add(new ValleyChoice("Turna", back));
            // The body shows either the empty-reserve line or the party count out of six and the
            // reserve count.
            hud.ShowChoices("Riserva",
                progress.reserve.Count == 0 ? "La riserva a l'è vöida."
                : "Squadra " + progress.party.Count + "/6 · Riserva " + progress.reserve.Count + "\nSern na creatüra da purtè en squadra.", null,
                choices.ToArray());
        }

        /// <summary>
        /// Lists every party member; picking one puts `joining` into that member's slot through
        /// Join. "Turna" returns to the same reserve page with nothing changed.
        /// </summary>
        private void ChooseLeaver(Creature joining, int offset, Action back)
        {
            var choices = progress.party.Select(member => CreatureChoice(member, () =>
            {
                Join(joining, member);
                ReserveMenu(offset, back);
            })).ToList();
            choices.Add(new ValleyChoice("Turna", () => ReserveMenu(offset, back)));
            hud.ShowChoices("Riserva", $"La squadra a l'è piena. Chi a va en riserva al post 'd {data.Species(joining.id).name}?", Portrait(joining), choices.ToArray());
        }

        /// <summary>
        /// Lists the party. The picked creature leaves the party, goes to the end of the reserve
        /// healed, and progress is saved before the same page reopens.
        /// </summary>
        private void Deposit(int offset, Action back)
        {
            var choices = progress.party.Select(member => CreatureChoice(member, () =>
            {
                // It is removed from the party before SendToReserve adds it, so the creature sits
                // in only one list at a time.
                progress.party.Remove(member);
                SendToReserve(member);
                Save();
                ReserveMenu(offset, back);
            })).ToList();
            choices.Add(new ValleyChoice("Turna", () => ReserveMenu(offset, back)));
            hud.ShowChoices("Riserva", "Chi a va a arpusese en riserva?", null, choices.ToArray());
        }

        /// <summary>
        /// Moves `joining` out of the reserve. With no `leaving`, it is appended to the party.
        /// Otherwise it takes `leaving`'s exact slot, so party order is kept, and `leaving` goes to
        /// the reserve. Progress is saved in both cases.
        /// </summary>
        private void Join(Creature joining, Creature leaving)
        {
            progress.reserve.Remove(joining);
            if (leaving == null) progress.party.Add(joining);
            else
            {
                // `leaving` must be in the party for this index to be valid; ChooseLeaver only
                // passes party members.
                var slot = progress.party.IndexOf(leaving);
                progress.party[slot] = joining;
                SendToReserve(leaving);
            }
            Save();
        }

        // Storing a creature also returns it to health.
        private void SendToReserve(Creature creature)
        {
            // HP is restored to MaxHp before the creature is appended, so it lands on the last
            // reserve page already healed.
            creature.hp = MaxHp(creature);
            progress.reserve.Add(creature);
        }

        private void OpenBestiary()
        {
            // Builds one entry per species, in `data.species` order; the entry number is the list
            // position plus one.
            var entries = data.species.Select((species, index) =>
            {
                var caught = progress.caught.Contains(species.id);
                // A species counts as known if it was seen or caught; a caught species is known
                // even if it is missing from `seen`.
                var known = caught || progress.seen.Contains(species.id);
                // Gathers the zones where the species is in the wild table or stands as a resident
                // legend. Each zone's shortName is used, falling back to its name, and duplicates
                // are dropped.
                var found = data.zones.Where(area => area.wild.Any(entry => entry.id == species.id) || area.entities.Any(resident => resident.legend == species.id)).Select(area => area.shortName ?? area.name).Distinct().ToArray();
                var evolved = data.Species(species.evolvesTo);
                // The earlier form is the first species whose `evolvesTo` points at this one.
                var preceded = data.species.FirstOrDefault(entry => entry.evolvesTo == species.id);
                var evolution = species.evolveLevel > 0 ? "As trasfurma al livel " + species.evolveLevel : "";
                // The next form's name is added only once the player has seen or caught it. For
                // example, level 16 with a seen next form gives "As trasfurma al livel 16 · name".
                if (evolved != null && (progress.seen.Contains(evolved.id) || progress.caught.Contains(evolved.id))) evolution += " · " + evolved.name;
                // A known earlier form is placed first, on its own line, with any level text moved
                // to a second line.
                if (preceded != null && (progress.seen.Contains(preceded.id) || progress.caught.Contains(preceded.id))) evolution = "Evulüsiun 'd " + preceded.name + (evolution.Length > 0 ? "\n" + evolution : "");
                // Unknown species still get their number and flags, but blank text and no
                // portrait, so the slot shows without revealing the creature.
                return new BestiaryEntry
                {
                    number = index + 1, seen = known, caught = caught,
                    name = known ? species.name : "",
                    type = known ? species.type : "",
                    portrait = known ? art[species.id] : null,
                    lore = known ? species.lore : "",
                    evolution = known ? evolution : "",
                    habitat = known && found.Length > 0 ? "Andua · " + string.Join(", ", found) : ""
                };
            }).ToArray();
            // ShowMenu is passed as the callback for leaving the bestiary.
            hud.ShowBestiary(entries, ShowMenu);
        }

        /// <summary>
        /// Returns an empty string for an evolve level of zero or below; otherwise a newline-led
        /// level line ready to append.
        /// </summary>
        private static string EvolutionHint(Species species) =>
            species.evolveLevel <= 0 ? "" : "\nAs trasfurma al livel " + species.evolveLevel;

        /// <summary>
        /// Sets `transitioning` and clears any pending `touchStep` before the routine starts
        /// through RunRoutine.
        /// </summary>
        private void Transition(System.Collections.IEnumerator routine)
        {
            transitioning = true;
            touchStep = Vector2Int.zero;
            StartCoroutine(RunRoutine(routine));
        }

        // A spotted trainer walks up to the player and talks.
        private void Spotted(Resident trainer)
        {
            mode = Mode.Panel;
            UpdateHud();
            Transition(Approach(trainer));
        }

        /// <summary>
        /// Pops an alert bubble over the trainer and walks the trainer cell by cell toward the
        /// player. It then turns the player to face the trainer and starts the talk. All waits use
        /// unscaled time, so Time.timeScale does not slow the sequence.
        /// </summary>
        private System.Collections.IEnumerator Approach(Resident trainer)
        {
            // If no marker with the trainer's id exists, `actor` is null: the walk and sprite
            // swaps are skipped and the trainer talks from where it stands.
            var actor = markers.Find(trainer.id)?.GetComponent<SpriteRenderer>();
            var here = Position(trainer);
            // The bubble sprite is built once and kept in `exclaim` for later sightings.
            var bubble = NewSprite("!", exclaim ??= CreateExclaim(), 0, markers);
            // A sorting order of 1000 draws the bubble over the map's depth-sorted sprites.
            bubble.sortingOrder = 1000;
            Sfx("alert");
            for (var t = 0f; t < 0.5f; t += Time.unscaledDeltaTime)
            {
                // The bubble grows from 0.2 to 1.25 over the first WalkStep seconds, then settles
                // back to 1 over 0.1 s. The clamp holds it at 1 for the rest of the half second.
                var scale = t < WalkStep ? Mathf.Lerp(0.2f, 1.25f, t / WalkStep)
                    : Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((t - WalkStep) / 0.1f));
                bubble.transform.localScale = Vector3.one * scale;
                // The bubble sits 0.55 above the trainer's cell, and higher while it is small; at
                // scale 0.2 the lift is 0.55 + 0.16 = 0.71.
                bubble.transform.position = World(here) + new Vector3(0f, 0.55f + (1f - scale) * 0.2f, 0f);
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.2f);
            Destroy(bubble.gameObject);
            // Grid rows grow downward, so "up" is a step of (0,-1). Any direction other than left,
            // right or up, including "down", steps +1 in y.
            var step = trainer.dir == "left" ? Vector2Int.left : trainer.dir == "right" ? Vector2Int.right
                : trainer.dir == "up" ? Vector2Int.down : Vector2Int.up;
            // Left and right both use the "right" sprite names.
            var facing = step.x != 0 ? "right" : step.y < 0 ? "up" : "down";
            var stride = false;
            // Walking stops when the next cell would be the player's `cell`, leaving the trainer
            // one step short of the player.
            while (actor != null && here + step != cell)
            {
                var from = World(here);
                here += step;
                // `stride` flips each cell, so walk frames alternate with standing frames.
                stride = !stride;
                if (!string.IsNullOrEmpty(trainer.pal))
                    if (art.TryGetValue(trainer.pal + "_" + (stride ? facing == "down" ? "walk" : facing + "_walk" : facing), out var animated)) actor.sprite = animated;
                // Each cell takes 0.16 s of unscaled time.
                for (var t = 0f; t < 0.16f; t += Time.unscaledDeltaTime)
                {
                    actor.transform.position = Vector3.Lerp(from, World(here), t / 0.16f);
                    // Depth is recomputed from the trainer's current height each frame, so it
                    // layers correctly with scenery while moving; the +1 puts it above its cell's
                    // own order.
                    actor.sortingOrder = DepthOrder(Mathf.FloorToInt(-actor.transform.position.y)) + 1;
                    yield return null;
                }
                // Snaps exactly onto the cell, because the loop ends before t reaches 0.16.
                actor.transform.position = World(here);
            }
            if (actor != null && !string.IsNullOrEmpty(trainer.pal) && art.TryGetValue(trainer.pal + "_" + facing, out var standing)) actor.sprite = standing;
            // The player faces back along the trainer's path, toward the trainer.
            direction = -step;
            yield return new WaitForSecondsRealtime(WalkStep);
            Talk(trainer);
        }

        // The "!" the trainer raises when the player walks into their gaze.
        private static Sprite CreateExclaim()
        {
            // Each string is one row of 8 pixels. '#', 'w' and 'r' select the three colours below;
            // any other character is transparent.
            var rows = new[]
            {
                "..####..",
                ".#wwww#.",
                "#wwrrww#",
                "#wwrrww#",
                "#wwrrww#",
                "#wwrrww#",
                "#wwwwww#",
                "#wwrrww#",
                ".#wwww#.",
                "..####..",
            };
            // Point filtering keeps the pixels hard-edged when scaled up.
            var texture = new Texture2D(8, rows.Length) { filterMode = FilterMode.Point };
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < 8; column++)
                {
                    // Texture row 0 is the bottom row, so the strings are read in reverse and the
                    // first string ends up on top.
                    var pixel = rows[rows.Length - 1 - row][column];
                    texture.SetPixel(column, row, pixel switch
                    {
                        '#' => new Color32(27, 31, 42, 255),
                        'w' => new Color32(248, 245, 234, 255),
                        'r' => new Color32(214, 69, 69, 255),
                        _ => new Color32(0, 0, 0, 0)
                    });
                }
            texture.Apply();
            // The pivot is bottom-centre at 16 pixels per unit, so the 8-pixel-wide sprite is half
            // a unit wide and rises from the trainer's position.
            return Sprite.Create(texture, new Rect(0, 0, 8, rows.Length), new Vector2(0.5f, 0f), 16f);
        }

        /// <summary>
        /// Returns hex colours for floor, second floor tone, wall and accent, plus whether floors
        /// use the plank pattern. Unknown or null styles take the default tuple.
        /// </summary>
        private static (string floor, string floor2, string wall, string accent, bool panel) RoomPalette(string style) => style switch
        {
            "home" => ("#b18055", "#d9af75", "#704534", "#8d5041", true),
            "museum" => ("#aaa18b", "#708d88", "#395655", "#375f60", false),
            "glass" => ("#5c797d", "#95c0af", "#354e59", "#387887", false),
            "ruin" => ("#80796a", "#96917b", "#524c47", "#766846", false),
            "farm" => ("#a3784f", "#c5a366", "#644735", "#795037", true),
            "refectory" => ("#9e8a70", "#cfa77b", "#745751", "#6f7152", false),
            "cloister" => ("#b3a78a", "#ddbb8b", "#967666", "#657b52", false),
            "lodge" => ("#ac7753", "#ba8552", "#573829", "#9d553b", true),
            "gias" => ("#827469", "#a68d76", "#574a47", "#836544", false),
            "palace" => ("#b59161", "#c99d8d", "#70454d", "#814450", true),
            "chestnut" => ("#9b6946", "#b48755", "#613d2d", "#894f39", true),
            "water" => ("#789491", "#8ab4ac", "#416b6b", "#376b75", false),
            "wind" => ("#8d9eb1", "#b9c9c8", "#4d6982", "#496e8b", false),
            "kiln" => ("#8f6f60", "#b86a4c", "#5b3630", "#8a4632", false),
            "sundial" => ("#77707f", "#bfae95", "#453f57", "#574a7c", false),
            "filanda" => ("#a98f6c", "#d8c6a4", "#6d5a4a", "#7a5f86", true),
            "theatre" => ("#9c735c", "#ceab7c", "#733f4b", "#853b4a", true),
            _ => ("#8c8a83", "#aa9889", "#544a54", "#704e46", false)
        };

        /// <summary>
        /// Paints the whole interior as one sprite, with RoomTile pixels per plan character. Every
        /// row is read as being as wide as row 0, and the canvas starts filled with the surround
        /// colour, which blank ' ' tiles keep.
        /// </summary>
        private static Sprite PaintRoom(Building building)
        {
            var plan = building.plan;
            var width = plan[0].Length;
            var height = plan.Length;
            var image = new InteriorCanvas(width * RoomTile, height * RoomTile, InteriorColour(RoomSurround));
            var (floor, floor2, wall, accent, panel) = RoomPalette(building.style);
            var buildingAccent = BuildingAccent(building);
            var floorTone = InteriorColour(floor);
            // The wall faces are shaded from the palette's second floor colour, not the wall
            // colour; the wall colour is used for the top band and trim.
            var wallTone = InteriorColour(floor2);
            for (var row = 0; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var tile = plan[row][column];
                    var x = column * RoomTile;
                    var y = row * RoomTile;
                    // A fixed per-cell value from 0 to 12 that varies the texture yet repeats on
                    // every repaint. For column 2, row 3: 38 + 93 + 42 = 173, and 173 % 13 = 4.
                    var grain = (column * 19 + row * 31 + column * row * 7) % 13;
                    if (tile == ' ') continue;
                    // Wall, window and 'L' tiles in the top row all get the wall treatment.
                    if (tile == '#' || tile == 'w' || (tile == 'L' && row == 0))
                    {
                        var below = row + 1 < height ? plan[row + 1][column] : ' ';
                        // When a floor-like tile lies below, the face is drawn taller (11 instead
                        // of 9), lighter, and with an extra shade band under it.
                        var open = row + 1 < height && below != ' ' && below != '#' && below != 'w';
                        image.Rect(x, y, RoomTile, RoomTile, wall);
                        image.Rect(x, y + 2, RoomTile, open ? 11 : 9, Shade(wallTone, grain - (open ? 5 : 24)));
                        // The vertical seam shifts between offsets 0 and 7 on alternate rows,
                        // which staggers the courses.
                        image.Rect(x + (row % 2 == 0 ? 0 : 7), y + 3, 1, 5, Shade(wallTone, -32));
                        image.Rect(x, y + 1, RoomTile, 1, Shade(wallTone, 20));
                        image.Rect(x, y + 11, RoomTile, 2, Shade(wallTone, -40));
                        if (open) image.Rect(x, y + 13, RoomTile, 2, Shade(wallTone, -18));
                        if (tile == 'w') PaintWindow(image, x, y, wall);
                        continue;
                    }
                    // For door tiles only the upper nine pixel rows are painted; the rest keeps
                    // the canvas surround colour.
                    if (tile == 'D')
                    {
                        image.Rect(x, y, RoomTile, 9, wall);
                        image.Rect(x + 1, y, 14, 5, "#d0a970");
                        image.Rect(x + 2, y + 1, 12, 1, "#f5d894");
                        image.Rect(x + 4, y + 6, 8, 2, "#7b5947");
                        continue;
                    }
                    // Each cell starts with the grain-shaded floor. 'o' and 'z' swap in their own
                    // base colours, ':' alternates light and dark by cell parity, and 'g' blends
                    // 38% toward the building accent.
                    var ground = Shade(floorTone, grain - 6);
                    if (tile == 'o') ground = Shade(InteriorColour("#768452"), grain - 6);
                    if (tile == ':') ground = Shade(floorTone, (column + row) % 2 == 0 ? 16 : -20);
                    if (tile == 'g') ground = Color32.Lerp(floorTone, InteriorColour(buildingAccent), 0.38f);
                    if (tile == 'z') ground = Shade(InteriorColour("#407d83"), grain - 6);
                    image.Rect(x, y, RoomTile, RoomTile, ground);
                    // Rug tiles replace the floor pattern completely, so they skip the plank or
                    // tile lines and the wall shadow.
                    if (tile == 'h' || tile == '~')
                    {
                        PaintTextile(image, plan, column, row, tile, accent, wall);
                        continue;
                    }
                    if (tile == 'o' || tile == 'z')
                    {
                        // Four specks at positions derived from `grain`, so each cell keeps the
                        // same scatter; 'z' specks are two pixels wide.
                        for (var speck = 0; speck < 4; speck++)
                        {
                            var dx = (grain + speck * 7) % 14;
                            var dy = (grain * 3 + speck * 5) % 15;
                            image.Rect(x + dx, y + dy, tile == 'z' ? 2 : 1, 1, Shade(ground, speck % 2 == 0 ? 22 : -16));
                        }
                        // The top edge of a 'z' area, meaning the first row or any cell with no
                        // 'z' above, gets a two-pixel band in the wall colour.
                        if (tile == 'z' && (row == 0 || plan[row - 1][column] != 'z'))
                            image.Rect(x, y, RoomTile, 2, wall);
                        continue;
                    }
                    // Panel styles draw plank lines every five pixel rows; ':' and 'g' keep the
                    // tile pattern even in panel styles.
                    if (panel && tile != ':' && tile != 'g')
                    {
                        for (var line = 0; line < RoomTile; line += 5)
                        {
                            image.Rect(x, y + line, RoomTile, 1, Shade(ground, -19));
                            image.Rect(x + (grain + line) % 12, y + line + 2, 3, 1, Shade(ground, 12));
                        }
                        image.Rect(x + grain, y + 5, 1, 5, Shade(ground, -20));
                    }
                    else
                    {
                        image.Rect(x, y + 15, RoomTile, 1, Shade(ground, -23));
                        // The side seam of a tile shifts by row parity, but ':' cells always put
                        // it at the left edge so the checkerboard stays aligned.
                        image.Rect(x + (row % 2 == 0 || tile == ':' ? 0 : 8), y, 1, 15, Shade(ground, -21));
                        image.Rect(x + 2, y + 1, 12, 1, Shade(ground, 12));
                        image.Rect(x + 3 + grain % 7, y + 5 + grain % 6, 2, 1, Shade(ground, 13));
                        if (tile == ':') image.Rect(x + 7, y + 7, 2, 2, buildingAccent);
                    }
                    // A floor tile under a wall or window gets a two-step shadow along its top.
                    if (row > 0 && (plan[row - 1][column] == '#' || plan[row - 1][column] == 'w'))
                    {
                        image.Rect(x, y, RoomTile, 3, Shade(ground, -26));
                        image.Rect(x, y + 3, RoomTile, 1, Shade(ground, -13));
                    }
                }
            // Court markings and cloister arches go over the finished floors but under the
            // fixtures drawn next.
            if (building.kind == "gym") PaintCourt(image, plan, building.style, buildingAccent);
            if (building.style == "cloister") PaintCloisterArches(image, plan, wall);
            // Fixtures are painted only after every floor, so a piece that spills past its cell is
            // not covered by the neighbouring tile.
            for (var row = 0; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var tile = plan[row][column];
                    if (building.style == "cloister" && tile == 'a') continue;
                    // Tells PaintFixture whether the same character continues on either side, so
                    // runs of one fixture can be drawn as a single piece.
                    var joinsLeft = column > 0 && plan[row][column - 1] == tile;
                    var joinsRight = column + 1 < width && plan[row][column + 1] == tile;
                    PaintFixture(image, tile, column * RoomTile, row * RoomTile, buildingAccent, wall, accent, joinsLeft, joinsRight);
                }
            return image.Sprite(Vector2.one * 0.5f);
        }

        /// <summary>
        /// Pairs each 'c' tile with the previous 'c' in the same row and draws an arch between
        /// their centres. The arch follows half a sine wave that rises 11 pixels above the row's
        /// top edge at its midpoint. Row 0 is skipped.
        /// </summary>
        private static void PaintCloisterArches(InteriorCanvas image, string[] plan, string trim)
        {
            for (var row = 1; row < plan.Length; row++)
            {
                var previous = -1;
                for (var column = 0; column < plan[row].Length; column++)
                {
                    if (plan[row][column] != 'c') continue;
                    if (previous >= 0)
                    {
                        var start = previous * RoomTile + 8;
                        var end = column * RoomTile + 8;
                        for (var px = start; px <= end; px++)
                        {
                            // `column` is always greater than `previous`, so `end - start` is
                            // never zero.
                            var angle = (float)(px - start) / (end - start) * Mathf.PI;
                            var top = row * RoomTile - Mathf.RoundToInt(Mathf.Sin(angle) * 11f);
                            image.Rect(px, top, 1, 5, trim);
                            image.Rect(px, top, 1, 2, "#e5cda8");
                            // Every sixth pixel column gets a darker mark along the arch.
                            if (px % 6 == 0) image.Rect(px, top + 2, 1, 2, "#aa8872");
                        }
                    }
                    previous = column;
                }
            }
        }

        /// <summary>
        /// `x` and `y` here are tile coordinates. The cell is filled with the fabric colour, and
        /// trim plus fringe are added only on sides that touch the plan's edge or a different tile.
        /// A run of matching tiles therefore reads as one rug, with each cell carrying a diamond
        /// lit on its upper edges and shaded on its lower ones.
        /// </summary>
        private static void PaintTextile(InteriorCanvas image, string[] plan, int x, int y, char tile, string fabric, string trim)
        {
            var left = x * RoomTile;
            var top = y * RoomTile;
            var cloth = InteriorColour(fabric);
            var fringe = tile == 'h' ? "#d9a25c" : "#c99c68";
            image.Rect(left, top, RoomTile, RoomTile, cloth);
            if (x == 0 || plan[y][x - 1] != tile)
            {
                image.Rect(left, top, 2, RoomTile, trim);
                image.Rect(left + 2, top, 1, RoomTile, fringe);
            }
            if (x == plan[y].Length - 1 || plan[y][x + 1] != tile)
            {
                image.Rect(left + 14, top, 2, RoomTile, trim);
                image.Rect(left + 13, top, 1, RoomTile, fringe);
            }
            if (y == 0 || plan[y - 1][x] != tile)
                image.Rect(left + 2, top + 1, 12, 2, fringe);
            if (y == plan.Length - 1 || plan[y + 1][x] != tile)
                image.Rect(left + 2, top + 13, 12, 2, fringe);
            image.Line(left + 5, top + 8, left + 8, top + 5, Shade(cloth, 32));
            image.Line(left + 8, top + 5, left + 11, top + 8, Shade(cloth, 32));
            image.Line(left + 11, top + 8, left + 8, top + 11, Shade(cloth, -27));
            image.Line(left + 8, top + 11, left + 5, top + 8, Shade(cloth, -27));
            image.Rect(left + 8, top + 8, 1, 1, fringe);
        }

        /// <summary>
        /// Finds the bounding box of all 'g' tiles and draws an outline, corner ticks, a centre
        /// circle and a style emblem. If there are no 'g' tiles, nothing is drawn.
        /// </summary>
        private static void PaintCourt(InteriorCanvas image, string[] plan, string style, string accent)
        {
            var left = plan[0].Length;
            var right = -1;
            var top = plan.Length;
            var bottom = -1;
            for (var row = 0; row < plan.Length; row++)
                for (var column = 0; column < plan[row].Length; column++)
                    if (plan[row][column] == 'g')
                    {
                        left = Mathf.Min(left, column);
                        right = Mathf.Max(right, column);
                        top = Mathf.Min(top, row);
                        bottom = Mathf.Max(bottom, row);
                    }
            if (right < 0) return;
            // The outline is inset 4 pixels from the box's left and top and 5 from its right and
            // bottom. For 'g' tiles in columns 3 to 8, x0 is 3 tiles plus 4 pixels and x1 is 9
            // tiles minus 5.
            var x0 = left * RoomTile + 4;
            var x1 = (right + 1) * RoomTile - 5;
            var y0 = top * RoomTile + 4;
            var y1 = (bottom + 1) * RoomTile - 5;
            var cx = (x0 + x1) / 2;
            var cy = (y0 + y1) / 2;
            var bright = Shade(InteriorColour(accent), 58);
            var dark = Shade(InteriorColour(accent), -25);
            image.Line(x0, y0, x1, y0, bright);
            image.Line(x0, y1, x1, y1, bright);
            image.Line(x0, y0, x0, y1, bright);
            image.Line(x1, y0, x1, y1, bright);
            // Four one-pixel dashes per corner, each stepped one pixel further in, form a short
            // diagonal inside every corner.
            for (var inset = 3; inset <= 6; inset++)
            {
                image.Rect(x0 + inset, y0 + inset, 4, 1, bright);
                image.Rect(x1 - inset - 3, y1 - inset, 4, 1, bright);
                image.Rect(x1 - inset - 3, y0 + inset, 4, 1, bright);
                image.Rect(x0 + inset, y1 - inset, 4, 1, bright);
            }
            // The circle's radius is a third of the box height, capped at 23, with a bright ring
            // drawn two pixels inside the dark one.
            var radius = Mathf.Min(23, (y1 - y0) / 3);
            image.Ring(cx, cy, radius, dark);
            image.Ring(cx, cy, radius - 2, bright);
            if (style == "water")
            {
                // Three wavy lines at -7, 0 and +7 from the centre, each 28 pixels long.
                for (var offset = -7; offset <= 7; offset += 7)
                    for (var dx = -14; dx < 14; dx++)
                        image.Rect(cx + dx, cy + offset + Mathf.RoundToInt(Mathf.Sin(dx / 3f) * 2f), 1, 2, bright);
                return;
            }
            if (style == "chestnut")
            {
                image.Ring(cx, cy + 2, 11, bright);
                image.Line(cx - 8, cy + 5, cx + 8, cy + 5, bright);
                image.Line(cx, cy - 14, cx + 1, cy - 8, bright);
                return;
            }
            if (style == "sundial")
            {
                image.Line(cx - 15, cy - 8, cx + 15, cy - 8, bright);
                // Seven lines fanning from 0 to π, each running from a third of its length out to
                // full length; the middle one (hour 3) is bright.
                for (var hour = 0; hour <= 6; hour++)
                {
                    var angle = Mathf.PI * hour / 6f;
                    var hx = Mathf.RoundToInt(Mathf.Cos(angle) * 14f);
                    var hy = Mathf.RoundToInt(Mathf.Sin(angle) * 20f);
                    image.Line(cx + hx / 3, cy - 8 + hy / 3, cx + hx, cy - 8 + hy, hour == 3 ? bright : dark);
                }
                image.Line(cx, cy - 8, cx + 7, cy + 9, bright);
                image.Line(cx + 1, cy - 8, cx + 8, cy + 9, bright);
                return;
            }
            if (style == "cloister")
            {
                // Six spokes 60° apart. Each has two dark barbs at 5/8 of its length, angled 45°
                // to either side.
                for (var spoke = 0; spoke < 6; spoke++)
                {
                    var angle = Mathf.PI * spoke / 3f;
                    var sx = Mathf.RoundToInt(Mathf.Cos(angle) * 16f);
                    var sy = Mathf.RoundToInt(Mathf.Sin(angle) * 16f);
                    image.Line(cx, cy, cx + sx, cy + sy, bright);
                    var bx = cx + sx * 5 / 8;
                    var by = cy + sy * 5 / 8;
                    var up = angle + Mathf.PI / 4f;
                    var down = angle - Mathf.PI / 4f;
                    image.Line(bx, by, bx + Mathf.RoundToInt(Mathf.Cos(up) * 5f), by + Mathf.RoundToInt(Mathf.Sin(up) * 5f), dark);
                    image.Line(bx, by, bx + Mathf.RoundToInt(Mathf.Cos(down) * 5f), by + Mathf.RoundToInt(Mathf.Sin(down) * 5f), dark);
                }
                return;
            }
            if (style == "farm")
            {
                image.Line(cx, cy - 16, cx, cy + 16, bright);
                for (var leaf = 0; leaf < 4; leaf++)
                {
                    var ly = cy - 12 + leaf * 6;
                    image.Line(cx, ly + 4, cx - 6, ly, bright);
                    image.Line(cx, ly + 4, cx + 6, ly, bright);
                    image.Line(cx - 1, ly + 5, cx - 6, ly + 1, dark);
                    image.Line(cx + 1, ly + 5, cx + 6, ly + 1, dark);
                }
                return;
            }
            if (style == "kiln")
            {
                image.Line(cx, cy - 16, cx + 9, cy + 2, bright);
                image.Line(cx + 9, cy + 2, cx + 5, cy + 13, bright);
                image.Line(cx + 5, cy + 13, cx - 5, cy + 13, bright);
                image.Line(cx - 5, cy + 13, cx - 9, cy + 2, bright);
                image.Line(cx - 9, cy + 2, cx - 4, cy - 4, bright);
                image.Line(cx - 4, cy - 4, cx, cy - 16, bright);
                image.Line(cx, cy - 1, cx + 4, cy + 8, dark);
                image.Line(cx, cy - 1, cx - 4, cy + 8, dark);
                return;
            }
            // Any other style gets the diamond; "wind" draws it narrower and adds a dark diagonal
            // cross.
            var spread = style == "wind" ? 5 : 9;
            image.Line(cx, cy - 17, cx + spread, cy, bright);
            image.Line(cx + spread, cy, cx, cy + 17, bright);
            image.Line(cx, cy + 17, cx - spread, cy, bright);
            image.Line(cx - spread, cy, cx, cy - 17, bright);
            image.Line(cx - 13, cy, cx + 13, cy, bright);
            if (style == "wind")
            {
                image.Line(cx - 11, cy - 11, cx + 11, cy + 11, dark);
                image.Line(cx + 11, cy - 11, cx - 11, cy + 11, dark);
            }
        }

        /// <summary>
        /// Draws a framed pane with a highlight and a glazing bar inside the tile, then a sill
        /// along its lower edge.
        /// </summary>
        private static void PaintWindow(InteriorCanvas image, int x, int y, string trim)
        {
            image.Rect(x + 2, y + 3, 12, 10, trim);
            image.Rect(x + 4, y + 4, 8, 7, "#78a6a8");
            image.Rect(x + 4, y + 4, 8, 1, "#cce0cf");
            image.Rect(x + 6, y + 5, 1, 6, "#d4e4d6");
            image.Rect(x + 8, y + 4, 1, 7, trim);
            image.Rect(x + 2, y + 12, 12, 1, "#dba777");
        }

        private static void PaintLamp(InteriorCanvas image, int x, int y)
        {
            // The glow is drawn first so the lamp body sits on top of it.
            image.Glow(x + 8, y + 8, 13, InteriorColour("#ffc578"));
            image.Rect(x + 6, y + 5, 4, 7, "#683f3d");
            image.Rect(x + 7, y + 5, 2, 4, "#ffe6ac");
            image.Rect(x + 6, y + 10, 4, 1, "#d5985b");
        }
    }
}
