/*
 * Draws side aprons beside a zone's map, places tall scenery and building panels with depth
 * ordering by row, rolls wild encounters and runs turn-based battles through to the win. A step on
 * a tile feeds CheckWildEncounter, which picks a weighted entry and calls StartBattle; the battle
 * is then set up behind a Transition in BeginBattle. Every player action runs as a coroutine
 * through StartTurn, which lets only one turn run at a time. Attack plays both moves in speed
 * order, EndTurn applies residual damage, and a fainted enemy leads to Victory, which awards
 * experience, queues moves for Teach and then either sends out the trainer's next creature or ends
 * in ResolveWin. The fields battle, active, mode and progress are shared by every stage.
 */
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
    {
        // Width of each side apron, in cells.
        const int ApronCells = 12;

        /// <summary>
        /// Created on the first ShowApron call and null until then; SyncApron and ApronWidth treat
        /// a null left side as "no aprons yet".
        /// </summary>
        SpriteRenderer apronLeft, apronRight;
        /// <summary>
        /// The current zone's sides texture, which both apron sprites cut in half; it is unloaded
        /// when ShowApron switches to another zone.
        /// </summary>
        Texture2D apronTexture;

        /// <summary>
        /// Indexed by zone id and filled lazily by PlaceScenery, so a zone with no scenery keeps
        /// null entries in all three arrays.
        /// </summary>
        GameObject[] sceneryByZone;
        /// <summary>
        /// Each entry records a sprite and its rectangle as fractions of the zone's size, with y
        /// measured up from the map's bottom edge.
        /// </summary>
        List<MapScenery>[] mapScenery;
        /// <summary>
        /// Cells that scenery or a building footprint occupies, per zone.
        /// </summary>
        HashSet<Vector2Int>[] sceneryFootprints;
        Sprite townGround;
        ValleyBattle battle;
        /// <summary>
        /// The player's creature on the field; set in BeginBattle to the first party member with hp
        /// above zero.
        /// </summary>
        Creature active;
        /// <summary>
        /// True while a turn coroutine started by StartTurn is still running; further StartTurn
        /// calls are dropped until it clears.
        /// </summary>
        bool resolvingTurn;
        const float UploadDelay = 8f;
        bool uploading;
        bool cloudChecked;
        /// <summary>
        /// One chance in 128 (2^-7) for each wild opponent.
        /// </summary>
        const float ShinyChance = 0.0078125f;
        /// <summary>
        /// Read by ResolveWin as "already won before": when set, the extra balls and the trainer
        /// prize are skipped.
        /// </summary>
        bool rematch;
        AtlasGeography atlasGeography;
        Texture2D atlasRelief;
        const float WalkStep = 0.12f;
        const float RunStep = 0.07f;
        bool touchRun;
        bool running;
        bool transitioning;
        Sprite exclaim;
        const string RoomSurround = "#1b1924";
        const int RoomTile = 16;
        Building[][] buildings;
        Resident[][] outdoorResidents;
        Building insideBuilding;
        Vector2Int outsideCell;
        Vector2Int outsideDirection;
        Color outdoorBackground;
        const string MusicKey = "Albefen.Music";
        const string SoundKey = "Albefen.Sound";
        const string SpeedKey = "Albefen.TextSpeed";
        const string StickKey = "Albefen.Stick";
        const int FullHeal = 9999;
        const int SlotCount = 3;
        const string LastSlotKey = "Albefen.ValPesio.slot";
        const int PisZone = 5;
        const string CarsenioEncounter = "carsenio";
        const string CarsenioSpecies = "CARSENIO";
        const string CarsenioObjective = "Ciapa Carsenio, u spirit dle borne, al Pis du Pesio.";
        const string LunabisEncounter = "lunabis";
        const string LunabisSpecies = "LUNABIS";
        const string LunabisLegend = "story/15/luna";
        const string LunabisObjective = "Va a Pradeboni, dzura Puvragn, e scuta la legenda dle due punte.";
        const string LunabisClimb = "Sali a la Bisalta e ciapa Lunabis tra le due punte.";
        const string Prologue = "prolog";
        const float TapTime = 0.4f;
        const float TapSlop = 28f;
        const int RunFrom = 5;
        Vector2Int? routeFace;
        SpriteRenderer routeMark;
        Sprite routeMarkSprite;
        bool tapping;
        bool tapOverUi;
        bool holding;
        bool holdRun;
        Vector2Int holdStep;
        Vector2 tapStart;
        float tapStartTime;
        SpriteRenderer daylight;
        Sprite pixel;
        Sprite sparkle;
        Sprite leaf;
        Transform ambience;
        float nextIdle;
        float nextClock;
        bool night;
        [SerializeField]
        SpriteRenderer map;
        [SerializeField]
        Camera followCamera;
        const string ResourcePath = "ValPesio/";
        const string SaveKey = "Albefen.ValPesio.v1";
        const int MapRevision = 8;
        const int VignaShift = 12;
        Mode mode;
        Progress progress;
        ValleyData data;
        Zone zone;
        ValleyHud hud;
        Vector2Int cell;
        Vector3 previous;
        float movingUntil;
        float nextStep;
        float noticeUntil;
        /// <summary>
        /// Qualifying steps since the last encounter; only reset when a step passes both the count
        /// and the random roll.
        /// </summary>
        int encounterSteps;
        string notice;
        SpriteRenderer walker;
        Transform markers;
        Sprite marker;
        InputAction moveInput;
        Vector2Int touchStep;
        AudioSource sound;
        ValleyMusic music;
        float nextChoice;
        bool reloadingScene;
        Sprite favourMark;

        /// <summary>How wide the side aprons are drawn this frame, in
        /// cells. Never under an interior or under a different zone's
        /// own map.</summary>
        float ApronWidth => insideBuilding == null && apronZone == zone.id &&
            apronLeft != null && apronLeft.sprite != null ? ApronCells : 0;

        /// <summary>
        /// Reloads textures only when the zone id changes; on later calls for the same zone it only
        /// re-places the sides and refreshes their visibility.
        /// </summary>
        void ShowApron(int id)
        {
            if (apronLeft == null)
            {
                apronLeft = CreateApronSide("Apron left");
                apronRight = CreateApronSide("Apron right");
            }
            if (apronZone != id)
            {
                // Both sprites are destroyed before their texture is unloaded. Sprites exist only
                // when a texture loaded, so a zone with no sides texture skips this.
                if (apronTexture != null)
                {
                    Destroy(apronLeft.sprite);
                    Destroy(apronRight.sprite);
                    Resources.UnloadAsset(apronTexture);
                }
                // Cleared first so a zone with no sides texture ends with null sprites, which
                // makes ApronWidth report 0.
                apronLeft.sprite = apronRight.sprite = null;
                apronTexture = Resources.Load<Texture2D>(ResourcePath + "zone" + id + "-sides");
                // Recorded even when the load fails, so a missing texture is not looked up again
                // on every call for the same zone.
                apronZone = id;
                if (apronTexture != null)
                {
                    int halfWidth = apronTexture.width / 2;
                    // Pixels per cell comes from height, so each half is exactly as tall as the
                    // zone. Example: a 288×240 texture over a 20-row zone gives 12 px per cell,
                    // and each 144-px half is 12 cells wide.
                    float pixelsPerCell = (float)apronTexture.height / zone.height;
                    // The pivot (1, 0.5) puts the left half's right edge on its position, and (0,
                    // 0.5) below puts the right half's left edge there, so both sides meet the
                    // map's edges.
                    apronLeft.sprite = Sprite.Create(apronTexture,
                        new Rect(0, 0, halfWidth, apronTexture.height),
                        new Vector2(1f, 0.5f), pixelsPerCell);
                    apronRight.sprite = Sprite.Create(apronTexture,
                        new Rect(halfWidth, 0, halfWidth, apronTexture.height),
                        new Vector2(0f, 0.5f), pixelsPerCell);
                }
            }
            // Rows run downward from y = 0, so a centred pivot at -height/2 spans the map's full
            // height from 0 to -height.
            apronLeft.transform.position = new Vector3(0, -zone.height / 2f);
            apronRight.transform.position = new Vector3(zone.width,
                -zone.height / 2f);
            SyncApron();
        }

        /// <summary>Shows or hides both aprons in one place so they always
        /// agree.</summary>
        void SyncApron()
        {
            if (apronLeft == null)
                return;
            bool visible = ApronWidth > 0;
            // Both renderers are written together and only on a change, so the two sides cannot
            // disagree.
            if (apronLeft.enabled != visible)
                apronLeft.enabled = apronRight.enabled = visible;
        }

        /// <summary>
        /// Copies the map's material and sorting layer and order so the aprons draw exactly like
        /// the map; worldPositionStays is false, so ShowApron's positions are local to the map's
        /// parent.
        /// </summary>
        SpriteRenderer CreateApronSide(string name)
        {
            SpriteRenderer side = new GameObject(name).AddComponent<SpriteRenderer>();
            side.transform.SetParent(map.transform.parent, false);
            side.sharedMaterial = map.sharedMaterial;
            side.sortingLayerID = map.sortingLayerID;
            side.sortingOrder = map.sortingOrder;
            return side;
        }

        /// <summary>
        /// Each row takes two orders, leaving the odd value free for a panel drawn just in front of
        /// its row. Example: row 0 gives 4, row 3 gives 10, row 4 gives 12.
        /// </summary>
        static int DepthOrder(int row)
        {
            // Inside one zone, later (south) rows are in front.
            return 4 + row * 2;
        }

        /// <summary>Places the tall scenery listed in
        /// architecture-layout.json and each building's exterior or
        /// entrance panel.</summary>
        void LoadScenery()
        {
            Texture2D atlas = Resources.Load<Texture2D>(ResourcePath + "town-ground");
            // Pixels per unit is the atlas width divided by zone 0's width, so the sprite spans
            // that zone's width in world units. Example: a 640-px atlas over 40 cells gives 16.
            townGround = Sprite.Create(atlas, new Rect(0, 0, atlas.width, atlas.height),
                Vector2.one * 0.5f, (float)atlas.width / data.zones[0].width);

            sceneryByZone = new GameObject[data.zones.Length];
            mapScenery = new List<MapScenery>[data.zones.Length];
            sceneryFootprints =
                new HashSet<Vector2Int>[data.zones.Length];

            TownLayout layout = JsonUtility.FromJson<TownLayout>(
                Resources.Load<TextAsset>(ResourcePath + "architecture-layout").text);
            Texture2D art = Resources.Load<Texture2D>(ResourcePath + "architecture");
            int scale = layout.pixelsPerCell;
            foreach (TallSprite tall in layout.sprites ?? System.Array.Empty<TallSprite>())
            {
                // The layout's py counts from the top of the atlas but a Rect's y counts from the
                // bottom, so it is flipped. Example: atlasHeight 512, py 32 and a 3-cell sprite at
                // 16 px per cell give y = 512 - 32 - 48 = 432.
                Rect window = new Rect(tall.px, layout.atlasHeight - tall.py - tall.h * scale,
                    tall.w * scale, tall.h * scale);
                // Bottom-left pivot, and one cell of layout pixels per world unit, so x and y in
                // the layout are map cells.
                Sprite sprite = Sprite.Create(art, window, Vector2.zero, scale);
                PlaceScenery(tall.zone, tall.kind, sprite, tall.x, tall.y);
                // Added after PlaceScenery, which creates this zone's footprint set on first use.
                if (tall.blocked != null)
                    foreach (MapPoint cell in tall.blocked)
                        sceneryFootprints[tall.zone].Add(cell.Cell);
            }

            foreach (Building[] zoneBuildings in buildings)
                foreach (Building building in zoneBuildings)
                {
                    // Buildings with the newer facade are drawn as one painted exterior, and their
                    // whole footprint is blocked. Example: y 10, depth 3, Left 4 and span 5 block
                    // rows 8 to 10 in columns 4 to 8.
                    if (building.HasNewFacade)
                    {
                        PlaceScenery(building.zone, building.name,
                            PaintExterior(building), building.Left, building.y);
                        // The whole footprint is blocked.
                        for (int line = building.y - building.depth + 1; line <= building.y; line++)
                            for (int x = building.Left; x < building.Left + building.span; x++)
                                sceneryFootprints[building.zone].Add(new Vector2Int(x, line));
                        continue;
                    }
                    // Other buildings get only an entrance panel, looked up by facade type and
                    // accent together with a painter for that pair.
                    string accent = BuildingAccent(building);
                    string type = building.facade;
                    Sprite panel = LandmarkSprite(
                        "entrance/" + type + "/" + accent,
                        () => PaintFacadeEntry(type, accent));
                    // Starts at the door's own row and rises to the deepest row of any tall sprite
                    // covering the door cell, so the panel sorts in front of that scenery.
                    int deepestRow = building.y;
                    foreach (TallSprite tall in layout.sprites ?? System.Array.Empty<TallSprite>())
                        if (tall.zone == building.zone && tall.Covers(building.Cell))
                            deepestRow = Mathf.Max(deepestRow, tall.y);
                    // The extra order is 2 × (deepestRow - y) + 1. Example: a door on row 6 under
                    // scenery on row 9 gives 22 - 16 + 1 = 7, so the panel sorts at 23, one above
                    // the scenery's 22; with no cover it sits one above its own row.
                    PlaceScenery(building.zone, building.name, panel, building.x, building.y,
                        DepthOrder(deepestRow) - DepthOrder(building.y) + 1);
                }
        }

        /// <summary>
        /// The first call for a zone creates its holder inactive, along with its scenery list and
        /// footprint set; ShowScenery enables the holder later.
        /// </summary>
        void PlaceScenery(int id, string title, Sprite sprite, int left, int row,
            int foreground = 0)
        {
            Zone scene = data.zones[id];
            GameObject holder = sceneryByZone[id];
            if (holder == null)
            {
                holder = new GameObject(scene.name + " · Paesagi");
                holder.transform.SetParent(transform, false);
                holder.SetActive(false);
                sceneryByZone[id] = holder;
                mapScenery[id] = new List<MapScenery>();
                sceneryFootprints[id] =
                    new HashSet<Vector2Int>();
            }
            NewSprite(title, sprite, DepthOrder(row) + foreground, holder.transform)
                .transform.position = new Vector3(left, -row - 1);
            // Fractions of the zone, with y measured up from the bottom. Example: a 40×30 zone
            // with left 4, row 9 and a 3×5-cell sprite gives min (0.1, 0.667) and max (0.175,
            // 0.833).
            Vector2 min = new Vector2((float)left / scene.width,
                1f - (row + 1f) / scene.height);
            Vector2 max = new Vector2(sprite.rect.size.x / sprite.pixelsPerUnit / scene.width,
                sprite.rect.size.y / sprite.pixelsPerUnit / scene.height) + min;
            mapScenery[id].Add(new MapScenery
            {
                sprite = sprite, min = min, max = max
            });
        }

        /// <summary>
        /// Only the given zone's holder is active afterwards; zones without scenery are skipped.
        /// </summary>
        void ShowScenery(int id)
        {
            for (int index = 0; index < sceneryByZone.Length; index++)
                if (sceneryByZone[index] != null)
                    sceneryByZone[index].SetActive(index == id);
        }

        // --- Wild creature encounters --------------------------------
        bool CanEncounter(Encounter entry, char tile)
        {
            // An entry with no tile list only matches ',' tiles; otherwise the tile must be one of
            // the listed characters.
            if (string.IsNullOrEmpty(entry.tiles)
                ? tile != ','
                : !entry.tiles.Contains(tile))
            {
                return false;
            }
            // A time of "night" matches only at night; any other non-empty time matches only by
            // day.
            if (!string.IsNullOrEmpty(entry.time) && (entry.time == "night") != night)
                return false;
            if (!string.IsNullOrEmpty(entry.need) && !Has(entry.need))
                return false;
            // A radius of zero or less lets the entry appear anywhere in the zone.
            return entry.radius <= 0 || Distance(entry.Cell, cell) <= entry.radius;
        }

        void CheckWildEncounter(char tile)
        {
            // Steps that no entry could use don't count towards an encounter. A ',' tile always
            // counts, even when no entry matches it.
            if (tile != ',' && !zone.wild.Any(entry => CanEncounter(entry, tile)))
                return;

            // Zone 0 needs 7 counted steps and other zones 9; from then on each counted step has a
            // 22% chance. The count keeps rising until a roll succeeds.
            if (++encounterSteps < (zone.id == 0 ? 7 : 9) || UnityEngine.Random.value >= 0.22f)
                return;
            encounterSteps = 0;

            Encounter[] possible = zone.wild.Where(entry => CanEncounter(entry, tile)).ToArray();
            if (possible.Length == 0)
                return;

            // A weighted pick: roll is in [0, sum). Example: chances 3 and 1 give rolls 0–3; rolls
            // 0–2 go negative on the first entry, and roll 3 reaches the second, so the odds are 3
            // in 4 and 1 in 4.
            int roll = UnityEngine.Random.Range(0, possible.Sum(entry => entry.chance));
            foreach (Encounter entry in possible)
            {
                roll -= entry.chance;
                if (roll >= 0)
                    continue;

                // The int Range excludes its maximum, so the +1 makes entry.max reachable.
                Creature opponent = Creature.Create(data, entry.id,
                    UnityEngine.Random.Range(entry.min, entry.max + 1));
                opponent.shiny = UnityEngine.Random.value < ShinyChance;
                StartBattle(null, opponent);
                return;
            }
        }

        // --- Turn-based battles --------------------------------------
        void StartBattle(Resident resident, params Creature[] opponents)
        {
            // A party that is fully down goes to Whiteout instead of fighting.
            if (!progress.party.Any(creature => creature.hp > 0))
            {
                Whiteout();
                return;
            }
            mode = Mode.Panel;
            UpdateHud();
            hud.Hide();
            // Legend music takes priority over trainer music, and wild-battle music is the
            // fallback.
            music.Play(!string.IsNullOrEmpty(resident?.legend) ? "legend"
                : resident != null && resident.IsTrainer ? "battle_trainer"
                : "battle_wild");
            // The battle itself is built only inside the Transition callback.
            Transition(() => BeginBattle(resident, opponents));
        }

        void BeginBattle(Resident resident, Creature[] opponents)
        {
            // Always start with the first creature still standing: a
            // fainted one can't battle, and Whiteout() only runs when the
            // *whole* party is down.
            active = progress.party.First(creature => creature.hp > 0);
            // The current weather is handed to the battle, and the matching forecast line is added
            // to the opening message below.
            battle = new ValleyBattle(data, resident, opponents) { Weather = weather };
            hud.ResetBattle();
            mode = Mode.Battle;
            See(battle.Enemy.id);
            UpdateHud();
            if (battle.Enemy.shiny)
                Sfx("sparkle");
            string forecast = weather == "rain" ? "\nA piöv: l'EVA a l'è pì forta, u FÖ pì debul."
                : weather == "fog" ? "\nNebia: i culp a sbagliu pì suens."
                : weather == "snow" ? "\nA fioca: la ROCA a resist mej." : "";
            // Trainers announce by name. Wild creatures also say whether they are already in the
            // caught list.
            string message = (battle.IsTrainer
                    ? $"{resident.tr.name} at sfida!"
                    : $"En {data.Species(battle.Enemy.id).name} salvaj a sört!" +
                      (progress.caught.Contains(battle.Enemy.id)
                          ? "\nGià ciapà: a l'è ent u tò Bestiari."
                          : "\nMai ciapà: a manca al tò Bestiari!")) +
                (battle.Enemy.shiny ? "\n✦ A lüs! Na creatüra rara." : "") + forecast;
            // The intro runs as a turn so that no input is taken until both send-out animations
            // finish.
            StartTurn(EnterBattle(message));
        }

        /// <summary>
        /// The panel has no choices while both sides are sent out, so the menu only appears once
        /// both animations finish.
        /// </summary>
        System.Collections.IEnumerator EnterBattle(string message)
        {
            BattlePanel(message, System.Array.Empty<ValleyChoice>());
            hud.HideFighter(true);
            yield return hud.SendOut(false);
            yield return hud.SendOut(true);
            BattleMenu(message);
        }

        /// <summary>
        /// Running away is offered only in wild battles, and it ends the battle at once with no
        /// roll.
        /// </summary>
        void BattleMenu(string message)
        {
            List<ValleyChoice> choices = new List<ValleyChoice>();
            choices.Add(new ValleyChoice("Ataca", MoveMenu));
            choices.Add(new ValleyChoice("Bursa", BattleBag));
            choices.Add(new ValleyChoice("Squadra", () => SwitchMenu(0, false)));
            if (!battle.IsTrainer)
                choices.Add(new ValleyChoice("Scapa", FinishBattle));
            BattlePanel(message, choices.ToArray());
        }

        /// <summary>
        /// Expects at least one move, since the first move's card is shown straight away. The extra
        /// "Turna" entry goes back to the main menu.
        /// </summary>
        void MoveMenu()
        {
            Move[] moves = battle.Moves(active);
            ValleyChoice[] options = moves.Select(move =>
                    new ValleyChoice(move.id, () => StartTurn(Attack(move))))
                .Append(new ValleyChoice("Turna", () => BattleMenu("Cosa 't fas?")))
                .ToArray();
            BattlePanel(MoveCard(moves[0]), options);
            // Each move's own card is shown before it is committed.
            hud.WatchFocus(index => hud.Retell(
                index < moves.Length ? MoveCard(moves[index]) : "Sern en atach."));
            hud.PreviewBeforeUse(moves.Length, "Tuca na mossa per vedla · tuca torna per drüvela");
        }

        /// <summary>
        /// Power is shown only when above zero, and the description only when present.
        /// </summary>
        static string MoveCard(Move move)
        {
            return $"{move.id} · {move.type}" +
                (move.power > 0 ? $" · Putensa {move.power}" : "") +
                $" · Mira {move.accuracy}%" +
                (string.IsNullOrEmpty(move.desc) ? "" : "\n" + move.desc);
        }

        /// <summary>Exactly one turn's actions ever run at once; pressing
        /// anything while the opponent is still answering is simply lost,
        /// never queued up to fire afterwards.</summary>
        void StartTurn(IEnumerator turn)
        {
            if (resolvingTurn)
                return;
            // Set before the coroutine starts and cleared only when the whole turn enumerator
            // ends, including any nested coroutines it yields.
            resolvingTurn = true;
            // Clearing the buttons right away means the same choice can't be pressed twice.
            hud.ClearChoices();
            StartCoroutine(RunTurn());

            IEnumerator RunTurn()
            {
                yield return turn;
                resolvingTurn = false;
            }
        }

        IEnumerator Attack(Move move)
        {
            // The enemy's reply is chosen before turn order is decided, and it is not chosen again
            // if the player moves first.
            Move reply = battle.EnemyMove(active);
            if (battle.PlayerActsFirst(active))
            {
                yield return PlayMove(active, battle.Enemy, move);
                // A creature that fainted from the first move doesn't get to act.
                if (battle.Enemy.hp > 0)
                    yield return PlayMove(battle.Enemy, active, reply);
            }
            else
            {
                yield return PlayMove(battle.Enemy, active, reply);
                if (active.hp > 0)
                    yield return PlayMove(active, battle.Enemy, move);
            }

            // Residual damage is skipped once the enemy has fainted from a move. Victory only
            // shows a panel, so the turn ends here, and its button later starts new turns after
            // the flag has cleared.
            if (battle.Enemy.hp == 0)
                Victory();
            else
                yield return EndTurn();
        }

        /// <summary>Residual status damage on both sides, once per turn
        /// after everyone has acted.</summary>
        IEnumerator EndTurn()
        {
            (Creature, bool)[] fighters =
            {
                (active, true),
                (battle.Enemy, false),
            };
            // The player's creature is handled before the enemy, and a side that takes no residual
            // damage is skipped without a panel.
            foreach ((Creature combatant, bool player) in fighters)
            {
                if (battle.Residual(combatant, out string message) == 0)
                    continue;
                BattlePanel(message, System.Array.Empty<ValleyChoice>());
                Sfx("ailment");
                yield return hud.HitAnimation(player, combatant.hp == 0,
                    battle.Ailment(combatant) == "brusà" ? "FÖ" : "UMBRA");
                yield return new WaitForSecondsRealtime(0.45f);
            }

            if (battle.Enemy.hp == 0)
                Victory();
            else
                AfterReply();
        }

        void Victory()
        {
            List<string> log = new List<string>
            {
                $"{data.Species(battle.Enemy.id).name} a l'è stanca."
            };
            Resident resident = battle.Resident;
            // A fight already won once (a retry or a legend) gives no
            // experience again.
            bool carsenioFight = resident?.id == CarsenioEncounter;
            // Retry-on-defeat fights and the Carsenio fight use a "defeated/" key, legends use
            // their own id, and ordinary fights get no key at all.
            string repeatKey = (resident?.retryOnDefeat ?? false) || carsenioFight
                ? "defeated/" + resident?.id
                : !string.IsNullOrEmpty(resident?.legend) ? resident.id : null;
            // A repeat win earns no experience. Carsenio also counts as a repeat once its
            // encounter flag is set.
            bool repeat = repeatKey != null &&
                (Has(repeatKey) || (carsenioFight && Has(CarsenioEncounter)));
            Queue<(Creature, Move)> lessons = repeat
                ? new Queue<(Creature, Move)>() : AwardExperience(log);
            if (battle.IsFinalOpponent)
            {
                if (resident != null)
                    Remember(repeatKey ?? resident.id);
                // Trainers pay 15 × the highest opponent level even on a repeat. Example: levels 8
                // and 11 pay 165. Wild wins pay 3 × level, or 0 on a repeat.
                int prize = battle.IsTrainer
                    ? 15 * battle.Opponents.Max(creature => creature.level)
                    : repeat ? 0 : 3 * battle.Enemy.level;
                progress.money += prize;
                if (prize > 0)
                    log.Add($"+{prize} palanche");
                BattlePanel(string.Join("\n", log), new ValleyChoice(
                    "Cuntinüa", () => Teach(lessons, () => ResolveWin(resident))));
            }
            else
            {
                // Not the last opponent: move lessons are taught first, then the next creature
                // comes out as a new turn.
                BattlePanel(string.Join("\n", log), new ValleyChoice(
                    "Cuntinüa", () => Teach(lessons, () => StartTurn(NextOpponent()))));
            }

            // Once it is out, a fainted player creature is passed to AfterReply, and otherwise the
            // battle menu is shown again.
            IEnumerator NextOpponent()
            {
                battle.Advance();
                See(battle.Enemy.id);
                string message = $"{battle.Resident.tr.name} a manda " +
                    $"{data.Species(battle.Enemy.id).name}!";
                BattlePanel(message, System.Array.Empty<ValleyChoice>());
                yield return hud.SendOut(false);
                if (active.hp == 0)
                    AfterReply();
                else
                    BattleMenu(message);
            }
        }

        IEnumerator PlayMove(Creature attacker, Creature defender, Move move)
        {
            string name = data.Species(attacker.id).name;
            // CanAct may return a message while still letting the creature act; that message is
            // shown for 0.75 s first.
            bool acts = battle.CanAct(attacker, out string blocked);
            if (blocked != null)
            {
                BattlePanel(blocked, System.Array.Empty<ValleyChoice>());
                yield return new WaitForSecondsRealtime(0.75f);
            }
            if (!acts)
                yield break;
            string announcement = $"{name} · {move.id}";
            BattlePanel(announcement, System.Array.Empty<ValleyChoice>());
            // Whether the move hits is decided before the animation, so the animation can show a
            // miss.
            bool landed = battle.Lands(move);
            yield return new WaitForSecondsRealtime(0.18f);
            yield return hud.MoveAnimation(attacker == active, move, landed);

            // Hp is recorded before the move so damage can be detected afterwards, whether from
            // Use or an affliction.
            int before = defender.hp;
            List<string> lines = new List<string> { announcement };
            if (!landed)
            {
                lines.Add("Culp falì!");
            }
            else
            {
                string result = battle.Use(attacker, defender, move);
                if (result.Length > 0)
                    lines.Add(result);
                string inflicted = battle.TryAfflict(defender, move);
                if (inflicted != null)
                {
                    lines.Add(inflicted);
                    Sfx("ailment");
                }
                else if (result.Length == 0)
                {
                    // Shown only when the move hit but produced no text and no ailment.
                    lines.Add("A fa gnente.");
                }
            }
            BattlePanel(string.Join("\n", lines), System.Array.Empty<ValleyChoice>());

            if (defender.hp < before)
            {
                // The type effectiveness picks the hit sound, and super-effective hits also shake
                // the screen.
                float effectiveness = data.Effect(move.type, data.Species(defender.id).type);
                Sfx(effectiveness > 1f ? "hit_strong"
                    : effectiveness < 1f ? "hit_weak" : "hit");
                if (effectiveness > 1f)
                    hud.Shake(0.25f);
                yield return hud.HitAnimation(defender == active, defender.hp == 0, move.type);
                if (defender.hp == 0)
                    Sfx("faint");
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>Experience for the creature on the field, and half of
        /// it for each other creature still standing.</summary>
        Queue<(Creature, Move)> AwardExperience(List<string> log)
        {
            Queue<(Creature, Move)> lessons = new Queue<(Creature, Move)>();

            Creature fallen = battle.Enemy;
            // Integer maths with a floor of 1. Example: species xp 60 at level 10 gives 60 × 10 ×
            // 2 / 14 = 85 in the wild, or 128 against a trainer.
            int reward = Mathf.Max(1, data.Species(fallen.id).xp * fallen.level *
                (battle.IsTrainer ? 3 : 2) / 14);
            // The creature on the field is credited even if it fainted; Grow only adds hp to
            // creatures still standing.
            Grow(active, reward, log, lessons, true);

            // Each other standing party member earns half of what the
            // leader got.
            int bonus = reward / 2;
            List<Creature> rest = progress.party
                .Where(member => member != active && member.hp > 0).ToList();
            if (bonus > 0 && rest.Count > 0)
            {
                log.Add($"Squadra +{bonus} esperiensa");
                foreach (Creature member in rest)
                    Grow(member, bonus, log, lessons, false);
            }
            return lessons;
        }

        void Grow(Creature creature, int reward, List<string> log,
            Queue<(Creature, Move)> lessons, bool lead)
        {
            creature.EnsureMoves(data);
            // Experience is capped at the level-100 threshold, so the level loop below stops at
            // 100.
            creature.xp = Mathf.Min(Creature.Experience(100), creature.xp + reward);
            int oldHp = MaxHp(creature);
            int fromLevel = creature.level;
            // Several levels can be gained at once when one reward crosses more than one
            // threshold.
            while (creature.level < 100 &&
                   creature.xp >= Creature.Experience(creature.level + 1))
            {
                creature.level++;
            }
            // Growth only ever adds to what's left: never heal past full,
            // and never undo damage this fight has already taken.
            if (creature.hp > 0)
                creature.hp += MaxHp(creature) - oldHp;

            // Holds the new-level label for the log, or null when no level was gained.
            string levelLabel = creature.level > fromLevel ? "Liv. " + creature.level : null;
            if (levelLabel != null)
                Sfx("level", 0.7f);
            if (lead)
                log.Add($"+{reward} esperiensa" + (levelLabel != null ? " · " + levelLabel : ""));
            else if (levelLabel != null)
                log.Add($"{data.Species(creature.id).name} · {levelLabel}");

            Species current = data.Species(creature.id);
            // Moves are checked for levels above the old level up to the new one.
            Learn(creature, current, fromLevel, creature.level, log, lessons);
            // Every party member that crosses its evolution level evolves
            // here, while the battle is still in progress; the evolutions
            // are played back after the win.
            while (current.evolveLevel > 0 && creature.level >= current.evolveLevel)
            {
                Species next = data.Species(current.evolvesTo);
                if (next == null)
                    break;
                // Hp rises by the new species' gain in max hp, clamped to 1 up to the maximum, so
                // an evolving creature that is still standing never drops to 0.
                int oldMax = MaxHp(creature);
                creature.id = next.id;
                if (creature.hp > 0)
                {
                    creature.hp = Mathf.Clamp(creature.hp + MaxHp(creature) - oldMax,
                        1, MaxHp(creature));
                }
                RegisterCaught(next.id);
                evolutions.Add((creature, current.id, next.id));
                // Starting from evolveLevel - 1 includes the new species' moves at the evolution
                // level itself. Example: evolving at 16 while at 17 learns its moves for levels 16
                // and 17.
                Learn(creature, next, current.evolveLevel - 1, creature.level, log, lessons);
                // The loop continues, so a creature already past the next species' evolution level
                // evolves again.
                current = next;
            }
        }

        /// <summary>Learns every move the species gains between the two
        /// levels; with four moves already known, the new one is queued
        /// for Teach.</summary>
        void Learn(Creature creature, Species species, int from, int to, List<string> log,
            Queue<(Creature, Move)> lessons)
        {
            // Only levels in (from, to] are taken. Example: from 9 to 11 covers 10 and 11. Moves
            // already known and ids with no move data are skipped.
            foreach (CreatureLevel entry in species.moves)
            {
                if (entry.level <= from || entry.level > to ||
                    creature.moves.Contains(entry.id))
                    continue;
                Move move = data.Move(entry.id);
                if (move == null)
                    continue;
                // Below four moves a move is added directly and logged; a full set queues it for
                // Teach.
                if (creature.moves.Length < Creature.MaxMoves)
                {
                    creature.moves = creature.moves.Append(move.id).ToArray();
                    log.Add($"{species.name} a amprend {move.id}!");
                }
                else
                {
                    lessons.Enqueue((creature, move));
                }
            }
        }

        /// <summary>
        /// Shows one lesson at a time. Each button's callback calls Teach again, so `then` runs
        /// only after the queue is empty.
        /// </summary>
        void Teach(Queue<(Creature, Move)> lessons, System.Action then)
        {
            if (lessons.Count == 0)
            {
                then();
                return;
            }
            (Creature pupil, Move move) = lessons.Dequeue();
            // Skips a move learned since it was queued, for example one queued twice for the same
            // creature.
            if (pupil.moves.Contains(move.id))
            {
                Teach(lessons, then);
                return;
            }
            // A choice between discrete buttons rather than a typed
            // number.
            string name = data.Species(pupil.id).name;
            // Each button drops the move at its slot and adds the new one at the end. Example: [A,
            // B, C, D] forgetting B becomes [A, C, D, new].
            List<ValleyChoice> options = pupil.moves.Select((known, index) =>
                new ValleyChoice(known, () =>
                {
                    pupil.moves = pupil.moves
                        .Where((_, slot) => slot != index)
                        .Append(move.id)
                        .ToArray();
                    Teach(lessons, then);
                })).ToList();
            // Declining leaves the moves as they are and goes on to the next lesson.
            options.Add(new ValleyChoice("Nen amprende", () => Teach(lessons, then)));
            BattlePanel($"{name} a völ amprende {move.id} ({move.type}" +
                (move.power > 0 ? $" {move.power}" : "") +
                $"), ma a cunos già {Creature.MaxMoves} mosse." +
                (string.IsNullOrEmpty(move.desc) ? "" : "\n" + move.desc) +
                "\nChe mossa desmentiè?", options.ToArray());
        }

        void ResolveWin(Resident resident)
        {
            bool again = rematch;
            // Gianni rewards a first win with three extra balls.
            if (resident?.id == "gianni" && !again)
                progress.balls += 3;
            // The trainer prize is only worked out on a first win.
            string prize = resident != null && resident.IsTrainer && !again
                ? Prize(resident.tr) : null;
            // The battle is finished before the victory jingle; evolutions from Grow then play out
            // before the follow-up scene.
            FinishBattle();
            music.Jingle("victory");
            // Evolutions that happened during the battle are played back
            // now, before the conversation that follows the win.
            PlayEvolutions(() => Afterwards(resident, prize, again));
        }
    }
}
