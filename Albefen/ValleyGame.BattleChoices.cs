/*
 * Handles the battle side of play and a few world helpers. Bag, catch, feed, herb and switch
 * choices each start a turn coroutine that ends in the enemy's reply through EnemyTurn and then
 * EndTurn. A battle ends through FinishBattle or Whiteout, and a trainer defeat goes through Prize
 * and Afterwards into dialogue and story beats. Cloud saves are gathered per slot in
 * pendingUploads and sent by one delayed Upload coroutine, with the uploading flag marking whether
 * one is running. Static painters build building-front sprites from layered rectangles, and
 * ShinyArt caches recoloured copies of creature textures.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Albefen
{
public sealed partial class ValleyGame : MonoBehaviour
{
    /// <summary>
    /// Picks what follows a finished battle: special dialogue for the Carsenio encounter, a return
    /// to the field for wild or missing residents, or the trainer's closing lines. On a rematch
    /// finale is already null, so the dialogue ends with no follow-up; otherwise StoryBeat receives
    /// the trainer id and Credits when the trainer is marked finale.
    /// </summary>
    private void Afterwards(Resident resident, string prize, bool again)
    {
        // Checked before the null test; the null-conditional makes a missing resident compare
        // unequal, so it falls through to the field.
        if (resident?.id == CarsenioEncounter)
        {
            Dialogue("Carsenio", new[] { "Carsenio a torna a la borna.", "Pröva torna: debulislü e campa na Castagneta prima ch'a casca stanc." });
            return;
        }

        if (resident == null || !resident.IsTrainer)
        {
            Field();
            return;
        }

        var lines = new List<string> { resident.tr.lose };
        if (prize != null) lines.Add(prize);
        // The badge line only appears on the first win, never on a rematch.
        if (!again && !string.IsNullOrEmpty(resident.badge)) lines.Add("T'has arsevü la " + resident.badge + "!");
        // Healing comes before Save so the stored state holds the healed team.
        if (resident.heal) { HealAll(); Save(); lines.Add("La tua squadra a l'è cürà per la sfida ch'a ven."); }
        var finale = resident.finale && !again ? (System.Action)Credits : null;
        Dialogue(resident.tr.name, lines.ToArray(), again ? finale : delegate { StoryBeat(resident.id, finale); });
    }

    /// <summary>
    /// Applies every reward to progress first and only then builds the text, so rewards land even
    /// when the method returns null. Categories with a zero or lower count add no text.
    /// </summary>
    private string Prize(Trainer trainer)
    {
        progress.balls += trainer.balls;
        progress.cheese += trainer.cheese;
        AddItem("gold", trainer.gold);
        AddItem("toma", trainer.toma);
        AddItem("bagna", trainer.bagna);
        progress.money += trainer.coins;

        var gains = new List<string>();
        if (trainer.balls > 0) gains.Add(trainer.balls + (trainer.balls == 1 ? " Castagneta" : " Castagnete"));
        if (trainer.gold > 0) gains.Add(trainer.gold + (trainer.gold == 1 ? " Castagneta d'or" : " Castagnete d'or"));
        if (trainer.cheese > 0) gains.Add(trainer.cheese + " Testun");
        if (trainer.toma > 0) gains.Add(trainer.toma + " Tuma");
        if (trainer.bagna > 0) gains.Add(trainer.bagna + " Bagna cauda");
        if (trainer.coins > 0) gains.Add(trainer.coins + " palanche");
        // Null tells the caller there is no prize line to show.
        if (gains.Count == 0) return null;

        // Joins all but the last gain with commas and the last with " e ". With balls 2 and coins
        // 50 this gives "2 Castagnete e 50 palanche"; a single gain is used as is.
        var list = gains.Count == 1 ? gains[0] : string.Join(", ", gains.Take(gains.Count - 1)) + " e " + gains[gains.Count - 1];
        return "T'has guadagnà " + list + "!";
    }

    /// <summary>
    /// Takes one queued evolution per call and hands `then` to EvolutionScene; with an empty queue
    /// `then` runs at once. Names are looked up before the transition so the scene gets both
    /// species names.
    /// </summary>
    private void PlayEvolutions(System.Action then)
    {
        if (evolutions.Count == 0)
        {
            then();
            return;
        }

        var (creature, from, to) = evolutions[0];
        evolutions.RemoveAt(0);
        var before = data.Species(from).name;
        var after = data.Species(to).name;
        // Panel mode is set before UpdateHud so the HUD reflects it during the transition.
        mode = Mode.Panel;
        UpdateHud();
        Transition(EvolutionScene(creature, from, to, before, after, then));
    }

    private void LegendEnding()
    {
        Dialogue("Le legende du Pesio", new[] { "U turent a nas da la roca. La valada a varda dcò pì giü.", "T'has ciapà Carsenio, u spirit dle borne du Marguareis!" }, delegate { StoryBeat(CarsenioEncounter, null); });
    }

    /// <summary>
    /// Balls are offered only in wild battles. Each food with stock gets an entry, and the foreach
    /// variable is fresh per iteration, so every delegate feeds its own item.
    /// </summary>
    private void BattleBag()
    {
        var choices = new List<ValleyChoice>();
        if (!battle.IsTrainer)
        {
            if (progress.balls > 0)
                choices.Add(new ValleyChoice(Ware("ball").name + " ×" + progress.balls, delegate { Catch(false); }, null));
            if (progress.goldBalls > 0)
                choices.Add(new ValleyChoice(Ware("gold").name + " ×" + progress.goldBalls, delegate { Catch(true); }, null));
        }

        foreach (var food in Foods)
        {
            if (Count(food) > 0)
                choices.Add(new ValleyChoice(Ware(food).name + " ×" + Count(food), delegate { Feed(food); }, null));
        }

        if (progress.herbs > 0)
            choices.Add(new ValleyChoice(Ware("herbs").name + " ×" + progress.herbs, UseHerbs, null));
        choices.Add(new ValleyChoice("Turna", delegate { BattleMenu("Cosa 't fas?"); }, null));

        // A count of one means only the back choice exists, so the bag is reported empty.
        var message = choices.Count == 1 ? "La bursa a l'è vöida." : battle.IsTrainer ? "Sfida en curs." : "Debulis la creatüra per avej pì pussibilità.";
        BattlePanel(message, choices.ToArray());
    }

    /// <summary>
    /// Repeats the trainer and stock checks so this path never throws in a trainer battle or
    /// decrements a ball count below zero.
    /// </summary>
    private void Catch(bool gold)
    {
        if (battle.IsTrainer || (gold ? progress.goldBalls : progress.balls) <= 0) return;
        StartTurn(Throw(gold));
    }

    private IEnumerator Throw(bool gold)
    {
        // The ball is spent before the roll, whether or not the catch succeeds.
        if (gold) progress.goldBalls--;
        else progress.balls--;

        var creature = battle.Enemy;
        var species = data.Species(creature.id);
        float health = (float)creature.hp / MaxHp(creature);
        // Lower health raises the chance. Example: catchRate 0.5 at half health gives 0.5 × 0.75 =
        // 0.375; a gold ball makes it 0.675, and an ailment 0.8775. The result is clamped to
        // 0.08–0.95, so a full-health catchRate 0.3 (0.075) still gets 0.08.
        float chance = Mathf.Clamp(species.catchRate * (1.25f - health) * (gold ? 1.8f : 1f) * (battle.Ailment(creature) != null ? 1.3f : 1f), 0.08f, 0.95f);
        bool caught = Random.value < chance;
        // A catch always shows three shakes; a miss shows 0 to 2, with higher chances tending
        // toward more shakes.
        int shakes = caught ? 3 : Mathf.Clamp(Mathf.FloorToInt(Random.value * 4f * chance + Random.value), 0, 2);

        BattlePanel("Et campi na " + Ware(gold ? "gold" : "ball").name + "!");
        Sfx("throw");
        yield return hud.CatchAnimation(gold, shakes, caught, delegate { Sfx("shake"); });

        if (caught)
        {
            Sfx("sparkle");
            yield return new WaitForSecondsRealtime(0.5f);
            // Six is the party limit; extra catches go to the reserve.
            bool full = progress.party.Count >= 6;
            if (!full) progress.party.Add(creature);
            else SendToReserve(creature);
            RegisterCaught(creature.id);
            if (battle.Resident != null) Remember(battle.Resident.id);
            // The resident is read before FinishBattle, because that call clears battle.
            var resident = battle.Resident;
            FinishBattle();
            music.Jingle("caught");
            var residentId = resident?.id;
            // Only the two story encounters chain a follow-up after the catch dialogue.
            var next = residentId == CarsenioEncounter ? (System.Action)LegendEnding
                : residentId == LunabisEncounter ? (System.Action)delegate { StoryBeat(LunabisEncounter, null); }
                : null;
            Dialogue("Ciapà!", new[] { species.name + (full ? " a l'è en riserva." : " a l'è cun ti!"), species.lore }, next);
            yield break;
        }

        Sfx("pop");
        // A failed catch costs the turn, so the enemy replies.
        yield return EnemyTurn(species.name + " a l'è scapà da la " + Ware(gold ? "gold" : "ball").name + "!");
    }

    /// <summary>
    /// Returns with the menu, without using food, when the creature is already at full health. The
    /// exception is bagna while an ailment is present, because it also cures.
    /// </summary>
    private void Feed(string food)
    {
        if (Count(food) <= 0) return;
        bool cures = food == "bagna" && battle.Ailment(active) != null;
        if (active.hp >= MaxHp(active) && !cures)
        {
            BattleMenu("La creatüra a l'è già en furma.");
            return;
        }

        AddItem(food, -1);
        // Healing is capped at maximum: hp 30 of 40 with a heal of 20 ends at 40.
        active.hp = Mathf.Min(MaxHp(active), active.hp + Ware(food).heal);
        if (food == "bagna")
        {
            battle.Cure(active);
            StartTurn(EnemyTurn(data.Species(active.id).name + " a mangia la Bagna cauda: a l'è turna en furma!"));
            return;
        }

        StartTurn(EnemyTurn(data.Species(active.id).name + " a mangia " + Ware(food).name + "."));
    }

    /// <summary>
    /// Herbs only clear an ailment and restore no hp; with no ailment nothing is used.
    /// </summary>
    private void UseHerbs()
    {
        if (progress.herbs <= 0) return;
        if (battle.Ailment(active) == null)
        {
            BattleMenu("La creatüra a sta bin: a-j è gnente da guarì.");
            return;
        }

        progress.herbs--;
        battle.Cure(active);
        StartTurn(EnemyTurn(data.Species(active.id).name + " a l'è guaria cun j'" + Ware("herbs").name + "."));
    }

    /// <summary>
    /// Realtime waits ignore Time.timeScale. The enemy moves against the current active creature,
    /// then EndTurn runs the turn's closing steps.
    /// </summary>
    private IEnumerator EnemyTurn(string message)
    {
        BattlePanel(message);
        yield return new WaitForSecondsRealtime(0.68f);
        yield return PlayMove(battle.Enemy, active, battle.EnemyMove(active));
        yield return EndTurn();
    }

    /// <summary>
    /// Lists party members other than the active one that still have hp. A forced switch after
    /// fainting has no back choice, so the player must pick.
    /// </summary>
    private void SwitchMenu(int offset, bool forced = false)
    {
        var ready = progress.party.Where(c => c != active && c.hp > 0).ToArray();
        var choices = ready.Select(member => new ValleyChoice(
            data.Species(member.id).name + " · " + member.hp + "/" + MaxHp(member),
            delegate { StartTurn(SendReplacement(member, forced)); },
            Portrait(member))).ToList();
        if (!forced)
            choices.Add(new ValleyChoice("Turna", delegate { BattleMenu("Cosa 't fas?"); }, null));
        BattlePanel(ready.Length == 0 ? "A-j è niüna creatüra prunta." : "Sern la tua creatüra.", choices.ToArray());
    }

    /// <summary>
    /// The old creature is withdrawn before active is reassigned. A voluntary switch costs the turn
    /// and the enemy replies; a forced one goes straight back to the menu.
    /// </summary>
    private IEnumerator SendReplacement(Creature member, bool forced)
    {
        battle.Withdraw(active);
        active = member;
        var message = data.Species(active.id).name + " a intra en bataja!";
        BattlePanel(message);
        yield return hud.SendOut(true);
        if (forced) BattleMenu(message);
        else yield return EnemyTurn(message);
    }

    /// <summary>
    /// Runs after the enemy's reply. A living active creature returns to the menu; a fainted one
    /// shows a panel whose continue choice either whites out, when every party member is at zero,
    /// or forces a switch.
    /// </summary>
    private void AfterReply()
    {
        if (active.hp > 0)
        {
            BattleMenu("Cosa 't fas?");
            return;
        }

        BattlePanel(data.Species(active.id).name + " a l'è stanca.", new ValleyChoice("Cuntinüa", delegate
        {
            if (progress.party.All(creature => creature.hp == 0))
            {
                Whiteout();
                return;
            }
            SwitchMenu(0, true);
        }, null));
    }

    /// <summary>
    /// The title is the trainer's name in trainer battles and the wild-encounter label otherwise.
    /// The scene is redrawn each time so hp and status bars match current values; outside a
    /// building the wall argument is null.
    /// </summary>
    private void BattlePanel(string message, params ValleyChoice[] options)
    {
        var title = battle.IsTrainer ? battle.Resident.tr.name : "Ancuntr salvaj";
        hud.ShowBattle(title, message, options);
        hud.Battle(zone.id, Fighter(battle.Enemy), Fighter(active), insideBuilding?.room.battleWall);
    }

    /// <summary>
    /// Builds the HUD view of one creature. The experience bar is the share of progress between
    /// this level's and the next level's thresholds, and at level 100 or above it is full. The
    /// null-conditional on battle leaves status empty when no battle exists.
    /// </summary>
    private Fighter Fighter(Creature creature)
    {
        var species = data.Species(creature.id);
        int floor = Creature.Experience(creature.level);
        int next = Creature.Experience(creature.level + 1);
        return new Fighter
        {
            creature = creature,
            sprite = Portrait(creature),
            name = (creature.shiny ? "✦ " : "") + species.name,
            type = species.type,
            level = creature.level,
            hp = creature.hp,
            maxHp = MaxHp(creature),
            experience = creature.level < 100 ? (float)(creature.xp - floor) / (next - floor) : 1f,
            known = progress.caught.Contains(creature.id),
            status = ValleyBattle.AilmentLabel(battle?.Ailment(creature)),
            statusKind = battle?.Ailment(creature)
        };
    }

    /// <summary>
    /// Clears rematch and battle before redrawing markers and saving, so both reflect the battle
    /// being over.
    /// </summary>
    private void FinishBattle()
    {
        rematch = false;
        battle = null;
        RedrawMarkers();
        Save();
        Field();
        StartCoroutine(hud.Curtain(Color.black, 1f, 0f, 0.3f));
    }

    /// <summary>
    /// Drops pending evolutions, heals, moves to the last rest point and saves. Integer halving
    /// takes the smaller half: 75 coins loses 37 and keeps 38, and 1 coin loses nothing, so the
    /// loss line is omitted.
    /// </summary>
    private void Whiteout()
    {
        rematch = false;
        evolutions.Clear();
        StartCoroutine(hud.Curtain(Color.black, 1f, 0f, 0.6f));
        HealAll();
        battle = null;
        int lost = progress.money / 2;
        progress.money -= lost;
        LoadZone(progress.healZone, new Vector2Int(progress.healX, progress.healY));
        Save();
        Dialogue("Arpos", new[] { "La tua squadra a l'è stanca. Et ses turnà a l'ültim post d'arpos." + (lost > 0 ? "\nEnt la cursa t'has perdü " + lost + " palanche." : "") });
    }

    /// <summary>
    /// Keyed by slot, so a newer save for a slot replaces an unsent one. Only one Upload coroutine
    /// runs at a time.
    /// </summary>
    private void UploadLater(int slotNumber, string json)
    {
        pendingUploads[slotNumber] = json;
        if (!uploading) StartCoroutine(Upload());
    }

    /// <summary>
    /// Waits 8 real seconds so quick saves are merged, then copies and clears the queue so saves
    /// arriving during sending wait for the next round. Slot 1 uses the default cloud key and other
    /// slots use SlotCloudKey. Tasks are polled each frame and sent one after another.
    /// </summary>
    private IEnumerator Upload()
    {
        uploading = true;
        yield return new WaitForSecondsRealtime(UploadDelay);
        var batch = new Dictionary<int, string>(pendingUploads);
        pendingUploads.Clear();
        foreach (var entry in batch)
        {
            var task = entry.Key == 1 ? PlayerSave.SaveAsync(entry.Value) : PlayerSave.SaveAsync(SlotCloudKey(entry.Key), entry.Value);
            while (!task.IsCompleted) yield return null;
        }

        uploading = false;
        // Restarts itself if saves were queued while this batch was being sent.
        if (pendingUploads.Count > 0) StartCoroutine(Upload());
    }

    /// <summary>
    /// Runs once per session and starts the three slot downloads side by side.
    /// </summary>
    private void CheckCloud()
    {
        if (cloudChecked) return;
        cloudChecked = true;
        for (int slot = 1; slot <= SlotCount; slot++) StartCoroutine(DownloadSlot(slot));
    }

    /// <summary>
    /// Paints one room tile on a transparent canvas. Later rectangles overwrite earlier ones, so
    /// the order of calls sets the layering. The ruin shape is drawn rect by rect, an arch gets a
    /// doorway centred at x 8 with its bottom on the tile edge, and other types get only a plaque.
    /// </summary>
    private static Sprite PaintFacadeEntry(string type, string accent)
    {
        var image = new InteriorCanvas(RoomTile, RoomTile, Color.clear);
        if (type == "ruin")
        {
            image.Rect(0, 3, 5, 12, "#8c8774");
            image.Rect(5, 4, 6, 11, "#8c8774");
            image.Rect(11, 6, 4, 9, "#746e60");
            image.Rect(0, 6, 6, 1, "#aaa38a");
            image.Rect(0, 10, 4, 1, "#6f695b");
            image.Rect(4, 7, 9, 8, "#ada48a");
            image.Rect(6, 7, 5, 1, "#c7b99a");
            image.Rect(5, 10, 7, 5, "#4e493e");
            image.Rect(6, 9, 5, 6, "#4e493e");
            image.Rect(7, 8, 3, 1, "#4e493e");
            image.Rect(4, 14, 9, 1, "#b6ac8e");
            PaintPlaque(image, 9, 1, accent);
        }
        else if (type == "arch")
        {
            PaintDoorway(image, 8, RoomTile, 8, 11, "#b49a7e", "#6f5247", accent);
        }
        else
        {
            PaintPlaque(image, 10, 1, accent);
        }
        // The zero pivot anchors the sprite at its bottom-left corner.
        return image.Sprite(Vector2.zero);
    }

    private static Sprite PaintExterior(Building building)
    {
        // Picks wall, trim and roof colours plus two flags: boards draws plank lines instead of
        // brick joints, and steep makes the roof slope wider. Bivouac and unknown facades take the
        // default.
        var (wall, trim, roof, boards, steep) = building.facade switch
        {
            "glasshouse" => ("#e0c397", "#8e725f", "#72858a", false, false),
            "chestnut" => ("#c69763", "#6c473b", "#9d5940", true, true),
            "canal" => ("#cebd9b", "#697b75", "#707d82", false, true),
            "hangar" => ("#d5cab3", "#718191", "#718495", false, false),
            "kiln" => ("#b4654a", "#6a3a30", "#8d4a38", false, false),
            "sundial" => ("#dccbaa", "#6c5a68", "#8f5846", false, false),
            "theatre" => ("#e3bf88", "#9b6a53", "#a96047", false, false),
            "cascina" => ("#d9bb8a", "#74502f", "#a8583b", true, true),
            "certusa" => ("#e8e3d6", "#6f6a66", "#7c838b", false, true),
            _ => ("#a89576", "#6e5850", "#776762", true, true)
        };

        // Smaller y is higher on the image: ground sits 3 rows above the bottom edge, and the wall
        // rises wallHeight rows to the eaves.
        bool theatre = building.facade == "theatre";
        bool bivouac = building.facade == "bivouac";
        int width = building.span * RoomTile;
        int height = building.rise * RoomTile;
        // The door centre is the entrance column's offset from the building's left edge, in tiles,
        // plus 8 pixels into that column.
        int door = (building.x - building.Left) * RoomTile + 8;
        int ground = height - 3;
        int wallHeight = theatre ? 27 : bivouac ? 15 : 23;
        // Example: a 64-pixel-tall canvas has ground 61 and, with the usual height of 23, eaves at
        // 38.
        int eaves = ground - wallHeight;
        int inset = theatre ? 5 : 4;
        var image = new InteriorCanvas(width, height, Color.clear);
        var roofColour = InteriorColour(roof);
        var wallColour = InteriorColour(wall);
        var accent = BuildingAccent(building);

        // A translucent strip under the ground line serves as shadow; the wall layers then go
        // outline, fill, top shade, base trim and side light and dark bands.
        image.Rect(1, ground - 2, width - 2, 5, new Color32(56, 45, 37, 145));
        image.Rect(inset, eaves - 2, width - inset * 2, wallHeight + 3, "#453633");
        image.Rect(inset + 1, eaves, width - inset * 2 - 2, wallHeight, wall);
        image.Rect(inset + 2, eaves, width - inset * 2 - 4, 3, Shade(wallColour, -33));
        image.Rect(inset + 2, ground - 5, width - inset * 2 - 4, 4, trim);
        image.Rect(inset + 2, ground - 5, width - inset * 2 - 4, 1, Shade(wallColour, 11));
        image.Rect(inset + 1, eaves + 2, 2, wallHeight - 5, Shade(wallColour, 21));
        image.Rect(width - inset - 5, eaves + 2, 4, wallHeight - 4, Shade(wallColour, -21));

        // Boards get a dark line every 4 rows. Otherwise lines fall every 5 rows with vertical
        // joints every 13 pixels, offset 9 or 15 by row parity, so the joints stagger.
        for (int row = eaves + 4; row < ground - 5; row += boards ? 4 : 5)
        {
            image.Rect(inset + 3, row, width - inset * 2 - 6, 1, Shade(wallColour, boards ? -22 : -11));
            if (boards) continue;
            for (int joint = inset + ((row - eaves) % 2 == 0 ? 9 : 15); joint < width - inset - 3; joint += 13)
                image.Rect(joint, row, 1, 5, Shade(wallColour, -13));
        }

        // The overhang grows with distance above the eaves, so the roof narrows toward the top.
        // With steep, eaves 38 and row 4, the overhang is round(14.62) = 15 and left is 17; at row
        // 37 left is 2. Left is capped at width/2 − 2 so the sides never cross.
        for (int row = bivouac ? 5 : 4; row < eaves; row++)
        {
            int overhang = Mathf.RoundToInt((eaves - row) * (steep ? 0.43f : 0.22f));
            int left = Mathf.Min(width / 2 - 2, 2 + overhang);
            int right = width - left;
            image.Rect(left, row, right - left, 1, Shade(roofColour, row % 4 == 0 ? -23 : row % 4 == 1 ? 12 : 0));
            // Tile dots sit every 7 pixels, shifted by 3 in alternate 4-row bands.
            for (int tile = left + 3 + row / 4 % 2 * 3; tile < right - 2; tile += 7)
                image.Rect(tile, row, 1, 1, Shade(roofColour, -19));
        }

        // The chimney runs from the top edge to 6 rows above the eaves. Its first 14 rows are
        // narrowed by one pixel each side, with a light left edge and dark right edge.
        if (building.facade == "kiln")
        {
            int chimney = width - 21;
            for (int row = 0; row < eaves - 6; row++)
            {
                int taper = row < 14 ? 1 : 0;
                image.Rect(chimney + taper, row, 10 - taper * 2, 1, Shade(wallColour, row % 3 == 0 ? -30 : -8));
                image.Rect(chimney + taper, row, 2, 1, Shade(wallColour, 18));
                image.Rect(chimney + 8 - taper, row, 2, 1, Shade(wallColour, -42));
            }
            image.Rect(chimney - 1, 0, 12, 2, trim);
            image.Rect(chimney + 1, 4, 8, 1, trim);
        }

        // The eave strip is drawn after the roof and chimney so it overlaps their lower ends.
        image.Rect(3, eaves - 2, width - 6, 2, Shade(roofColour, 17));
        image.Rect(2, eaves, width - 4, 2, "#453633");

        // A band above the door and four columns at fixed offsets from the door centre.
        if (theatre)
        {
            image.Rect(door - 22, eaves - 5, 44, 8, trim);
            image.Rect(door - 20, eaves - 4, 40, 4, "#e9c588");
            image.Rect(door - 16, eaves - 3, 32, 2, accent);
            foreach (int column in new[] { door - 28, door - 16, door + 14, door + 26 })
            {
                image.Rect(column, eaves + 3, 4, wallHeight - 3, "#a17b5b");
                image.Rect(column, eaves + 3, 2, wallHeight - 5, "#f1d7a2");
            }
        }

        // The loft opening sits 11 rows above the eaves, centred on the door, with straw marks
        // every 2 pixels.
        if (building.facade == "cascina")
        {
            int loft = eaves - 11;
            image.Rect(door - 7, loft - 1, 14, 11, "#453633");
            image.Rect(door - 6, loft, 12, 9, "#3b2b22");
            image.Rect(door - 6, loft + 4, 12, 5, "#d9b552");
            for (int straw = door - 5; straw < door + 6; straw += 2)
                image.Rect(straw, loft + 3, 1, 2, "#e9cd72");
            image.Rect(door - 1, loft, 2, 9, trim);
        }

        // The gable begins 20 rows above the eaves and widens 2 + row pixels each side, capped at
        // 8, topped by a vertical and a horizontal bar.
        if (building.facade == "certusa")
        {
            int gable = eaves - 20;
            for (int row = 0; row < 21; row++)
            {
                int half = Mathf.Min(8, 2 + row);
                image.Rect(door - half - 1, gable + row, half * 2 + 2, 1, "#453633");
                image.Rect(door - half, gable + row, half * 2, 1, Shade(wallColour, row < 5 ? -12 : 6));
            }
            image.Rect(door - 3, gable + 7, 6, 8, "#453633");
            image.Rect(door - 2, gable + 9, 4, 4, "#c9a24a");
            image.Rect(door - 1, gable + 13, 2, 1, "#8a6a2a");
            image.Rect(door, gable - 6, 1, 6, "#453633");
            image.Rect(door - 2, gable - 4, 5, 1, "#453633");
        }

        // The peak widens 2 pixels per row, capped at 15. Seven rays fan from a point 5 rows above
        // the dial centre, at angles from 0 to π. With y growing downward, positive sine turns
        // them below that point; they reach 8 pixels sideways and 11 down.
        if (building.facade == "sundial")
        {
            int top = eaves - 25;
            for (int row = 0; row < 27; row++)
            {
                int half = Mathf.Min(15, 2 + row * 2);
                image.Rect(door - half - 1, top + row, half * 2 + 2, 1, "#453633");
                image.Rect(door - half, top + row, half * 2, 1, Shade(wallColour, row < 8 ? -14 : 10));
            }

            int dial = eaves - 9;
            image.Rect(door - 11, dial - 8, 22, 17, trim);
            image.Rect(door - 10, dial - 7, 20, 15, "#f4e7c6");
            for (int hour = 0; hour <= 6; hour++)
            {
                float angle = Mathf.PI * hour / 6f;
                image.Line(door, dial - 5, door + Mathf.RoundToInt(Mathf.Cos(angle) * 8f), dial - 5 + Mathf.RoundToInt(Mathf.Sin(angle) * 11f), InteriorColour("#c99a4a"));
            }
            image.Line(door, dial - 5, door + 4, dial + 4, InteriorColour("#453633"));
            image.Rect(door - 1, dial - 6, 2, 2, "#b5482f");
        }

        // Windows are spaced 15 pixels apart (24 for bivouac), and any whose centre, window + 5,
        // lies within 11 pixels of the door is skipped. Example: door 40 skips window 31, whose
        // centre is 36.
        for (int window = inset + 8; window < width - inset - 10; window += bivouac ? 24 : 15)
        {
            if (Mathf.Abs(window + 5 - door) < 11) continue;
            image.Rect(window - 1, eaves + 6, 12, 10, trim);
            image.Rect(window + 1, eaves + 7, 8, 7, "#453633");
            image.Rect(window + 2, eaves + 7, 6, 5, bivouac ? "#d88c54" : "#6f9da3");
            image.Rect(window + 4, eaves + 7, 1, 7, wall);
            image.Rect(window - 1, eaves + 15, 12, 1, Shade(wallColour, 22));
        }

        // Arenas get a taller door and two banners either side of it; the theatre gets the widest
        // door.
        int doorWidth = theatre ? 16 : building.IsArena ? 12 : 9;
        int doorHeight = building.IsArena ? 18 : 12;
        PaintDoorway(image, door, ground + 1, doorWidth, doorHeight, wall, trim, accent);
        if (building.IsArena)
        {
            PaintBanner(image, door - 16, eaves + 4, accent);
            PaintBanner(image, door + 12, eaves + 4, accent);
        }
        return image.Sprite(Vector2.zero);
    }

    /// <summary>
    /// Draws a door centred on centre with its lower edge at bottom, layered as trim, stone frame,
    /// dark recess and wood panel, then a centre seam, a knob and a threshold. The plaque sits 4
    /// rows above the top.
    /// </summary>
    private static void PaintDoorway(InteriorCanvas image, int centre, int bottom, int width, int height, string stone, string trim, string accent)
    {
        int left = centre - width / 2;
        int top = bottom - height;
        image.Rect(left - 2, top + 2, width + 4, height - 2, trim);
        image.Rect(left, top, width, height, stone);
        image.Rect(left + 1, top + 2, width - 2, height - 3, "#423331");
        image.Rect(left + 2, top + 3, width - 4, height - 5, "#795339");
        image.Rect(centre - 1, top + 3, 1, height - 4, "#4e3934");
        image.Rect(centre + 1, bottom - 6, 1, 1, "#ecc282");
        image.Rect(left - 2, bottom - 2, width + 4, 2, trim);
        image.Rect(left - 1, bottom - 2, width + 2, 1, stone);
        PaintPlaque(image, centre - 2, top - 4, accent);
    }

    /// <summary>
    /// A 5×5 dark frame around a 3×3 accent square, with a small light mark inside.
    /// </summary>
    private static void PaintPlaque(InteriorCanvas image, int x, int y, string accent)
    {
        image.Rect(x, y, 5, 5, "#4d3a33");
        image.Rect(x + 1, y + 1, 3, 3, accent);
        image.Rect(x + 2, y + 1, 1, 2, "#f2d89e");
    }

    private static void PaintBanner(InteriorCanvas image, int x, int y, string accent)
    {
        image.Rect(x - 1, y, 7, 1, "#493531");
        image.Rect(x, y + 1, 5, 9, accent);
        image.Rect(x + 1, y + 10, 3, 1, accent);
        image.Rect(x + 2, y + 3, 1, 3, "#f2d89e");
        image.Rect(x + 1, y + 4, 3, 1, "#f2d89e");
    }

    private Sprite Portrait(Creature creature)
    {
        // Shiny creatures use the recoloured copy, built on first request.
        return creature.shiny ? ShinyArt(creature.id) : art[creature.id];
    }

    /// <summary>
    /// Sprites are cached per id, and recoloured textures per source texture, so sprites sharing an
    /// atlas share one recoloured copy. The texture is blitted into a temporary RenderTexture and
    /// read back, which works even when the source is not CPU-readable. The previously active
    /// RenderTexture is restored before the buffer is released.
    /// </summary>
    private Sprite ShinyArt(string id)
    {
        if (shinyArt.TryGetValue(id, out var sprite)) return sprite;

        var source = art[id];
        if (!shinyAtlases.TryGetValue(source.texture, out var atlas))
        {
            var texture = source.texture;
            var buffer = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, buffer);
            var previous = RenderTexture.active;
            RenderTexture.active = buffer;
            atlas = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            atlas.ReadPixels(new Rect(0f, 0f, texture.width, texture.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(buffer);

            var pixels = atlas.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color.RGBToHSV(pixels[i], out var hue, out var saturation, out var value);
                // Transparent, dark (value below 0.25) and greyish (saturation below 0.12) pixels
                // are left unchanged.
                if (pixels[i].a == 0f || value < 0.25f || saturation < 0.12f) continue;
                // The hue wraps around the colour wheel: 0.8 + 0.42 = 1.22 becomes 0.22.
                // Saturation and value are raised but capped at 1, and alpha is kept.
                var shifted = Color.HSVToRGB((hue + 0.42f) % 1f, Mathf.Min(1f, saturation * 1.15f), Mathf.Min(1f, value * 1.08f));
                shifted.a = pixels[i].a;
                pixels[i] = shifted;
            }
            atlas.SetPixels(pixels);
            atlas.Apply();
            shinyAtlases[texture] = atlas;
        }

        // The new sprite reuses the source rect and pixels per unit, with a centred pivot.
        sprite = Sprite.Create(atlas, source.rect, Vector2.one * 0.5f, source.pixelsPerUnit);
        shinyArt[id] = sprite;
        return sprite;
    }

    /// <summary>
    /// Requires the "campion" flag, the trainer's own id remembered as a flag, and a trainer
    /// resident.
    /// </summary>
    private bool CanRematch(Resident trainer)
    {
        return Has("campion") && Has(trainer.id) && trainer.IsTrainer;
    }

    private void OfferRematch(Resident trainer)
    {
        mode = Mode.Panel;
        UpdateHud();
        hud.Show(trainer.tr.name, trainer.tr.after + "\n\nArvincita? La mia squadra a l'è chersüa da l'ültima vira!", new (string, System.Action)[]
        {
            ("Arvincita", delegate
            {
                rematch = true;
                // Rematch levels are 22 higher, capped at 60: level 30 becomes 52, and level 45
                // becomes 60. rematch is set before the battle starts.
                StartBattle(trainer, trainer.tr.team.Select(member => Creature.Create(data, member.id, Mathf.Min(60, member.level + 22))).ToArray());
            }),
            ("Turna", Field)
        });
    }

    private string[] ProfessorRewards()
    {
        var granted = new List<string>();
        // Counts only caught ids that still resolve to a species.
        int known = progress.caught.Count(id => data.Species(id) != null);
        foreach (var (needed, flag, item, amount, coins, line) in BestiaryRewards)
        {
            // Thresholds are capped at the roster size, so a need of 50 with 40 species is met at
            // 40. The flag stops a reward from repeating.
            if (known >= Mathf.Min(needed, data.species.Length) && !Has(flag))
            {
                Grant(flag, item, amount, coins);
                granted.Add(line);
            }
        }

        // Zones with no discoveries array count as zero sites.
        int sites = data.zones.Sum(area => area.discoveries?.Length ?? 0);
        int found = data.zones.SelectMany(area => area.discoveries ?? System.Array.Empty<Discovery>()).Count(site => Has(DiscoveryFlag(site)));
        foreach (var (needed, flag, item, amount, coins, line) in StoryRewards)
        {
            if (found >= Mathf.Min(needed, sites) && !Has(flag))
            {
                Grant(flag, item, amount, coins);
                granted.Add(line);
            }
        }

        // Saves and plays a sound only when something was granted.
        if (granted.Count > 0)
        {
            Save();
            Sfx("gain");
        }
        return granted.ToArray();
    }

    private void Grant(string flag, string item, int amount, int coins)
    {
        // The flag is recorded before the items and coins are added.
        Remember(flag);
        AddItem(item, amount);
        progress.money += coins;
    }
}
}
