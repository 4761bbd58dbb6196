/*
 * Runs field-mode play for one creature-collecting valley: UpdateHud picks a single action prompt
 * by a fixed priority chain, and Interact runs the matching handler in the same order (building
 * door, room exit, resident, museum counter, discovery, rest counter, sign, exit). Most handlers
 * switch mode to Mode.Panel and show a HUD panel. Dialogue then pages through lines and either
 * runs a continuation or falls back to Field. Menus and maps are chained through Action callbacks
 * that say where each screen returns to. Shared state such as mode, cell, direction, zone and
 * progress is read and changed across all of these methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
    {
        /// <summary>
        /// Known type names come first in this fixed order, but only if some species uses them. Any
        /// other type found in the species data is appended after them, so a type missing from the
        /// list still appears. Closing the chart returns to ShowMenu.
        /// </summary>
        private void TypeChart()
        {
            var names = new[] { "BOSCH", "EVA", "FÖ", "FIOCA", "ARIA", "ROCA", "UMBRA", "NURMAL" };
            var present = data.species.Select(s => s.type).Distinct().ToArray();
            var order = names.Where(present.Contains).Concat(present.Except(names)).ToArray();
            hud.ShowTypes(order, data.effectiveness.Select(e => (e.from, e.to, e.factor)).ToArray(),
                "Piöva: EVA ×1.2, FÖ ×0.8 · Nebia: culp pì incert · Fioca: la ROCA a resist", ShowMenu);
        }

        /// <summary>
        /// The cell in front of the walker: the occupied cell plus the current direction.
        /// </summary>
        private Vector2Int Facing => cell + direction;
        /// <summary>
        /// Returns control to the field and falls back to the "route" track when the zone names no
        /// music.
        /// </summary>
        private void Field()
        {
            mode = Mode.Field;
            music.Play(string.IsNullOrEmpty(zone.music) ? "route" : zone.music);
            hud.Hide();
            UpdateHud();
        }

        private void UpdateHud()
        {
            // Leaving Field mode clears the touch step, hold and tap state, so field input does
            // not stay pending under a panel.
            if (mode != Mode.Field) { touchStep = Vector2Int.zero; StopHold(); tapping = false; }
            var action = "{MOVE}" + (insideBuilding == null ? "◆ Or · Sentè     ◆ Blü · Arpos     ◆ Viola · Storie" : "Or · Surtìa");
            // A live notice replaces every other prompt until noticeUntil passes. For example,
            // SaveFromMenu sets it 4 seconds ahead.
            if (noticeUntil > Time.unscaledTime) action = notice;
            else
            {
                // These checks follow Interact's order, so the label shown names the action a
                // press would run.
                var building = NearbyBuilding();
                if (building != null) action = "Intra · " + building.name + "{A}";
                else if (FacesRoomExit) action = "Sört{A}";
                else
                {
                    var resident = NearbyResident();
                    // The Carsenio encounter gets a fixed label, trainers show their name, and
                    // everyone else gets a generic talk label.
                    if (resident != null) action = (resident.id == CarsenioEncounter ? "Sfida Carsenio" : resident.IsTrainer ? resident.tr.name : "Parla") + "{A}";
                    else if (NearMuseumCounter) action = "Parla cun u Prufesur{A}";
                    else
                    {
                        var discovery = NearbyDiscovery();
                        if (discovery != null) action = DiscoveryAction(discovery) + " · " + discovery.title + "{A}";
                        else if (NearRestCounter) action = "Arpos e cüra{A}";
                        else if (NearbySign() != null) action = "Les u cartel{A}";
                        else if (NearbyExit() is { } nearby) action = "Sentè per " + data.zones[nearby.id].name + "{A}";
                    }
                }
            }
            // The last argument tells the HUD whether field mode is active.
            hud.World(zone.name + "  ·  " + zone.sub, Objective(), action, mode == Mode.Field);
        }

        // The facing tile or the occupied tile comes first, then any adjacent exit.
        private Exit NearbyExit() =>
            zone.exits.FirstOrDefault(e => e.Cell == Facing || e.Cell == cell) ??
            zone.exits.FirstOrDefault(e => Distance(e.Cell, cell) <= 1);

        // Only a step outside the zone's bounds looks for an exit, the closest
        // one within two cells.
        private Exit EdgeExit(Vector2Int destination)
        {
            if (destination.x >= 0 && destination.y >= 0 && destination.x < zone.width && destination.y < zone.height)
                return null;
            // Candidates are sorted by distance. OrderBy is stable, so exits at equal distance
            // keep their order in zone.exits.
            return zone.exits.Where(e => Distance(e.Cell, cell) <= 2).OrderBy(e => Distance(e.Cell, cell)).FirstOrDefault();
        }
        /// <summary>
        /// Outside any building, insideBuilding is null and the ?? turns this into false.
        /// </summary>
        private bool NearRestCounter => (insideBuilding?.IsRest ?? false) && FacesCounter;
        private Sign NearbySign() => zone.signs.FirstOrDefault(s => s.Cell == Facing || s.Cell == cell);
        /// <summary>
        /// Unlike signs and exits, a resident counts only on the facing cell, not the occupied one,
        /// and only while Visible.
        /// </summary>
        private Resident NearbyResident() => FieldResidents.FirstOrDefault(e => Visible(e) && Position(e) == Facing);

        // A new press is ignored until overlays, dialogue and battles return to Field.
        public void Interact()
        {
            // Presses are also dropped while a transition is running.
            if (mode != Mode.Field || transitioning) return;
            var door = NearbyBuilding();
            if (door != null) { ChangeBuilding(door); return; }
            if (FacesRoomExit) { ChangeBuilding(insideBuilding); return; }
            var resident = NearbyResident();
            if (resident != null) { Talk(resident); return; }
            if (NearMuseumCounter) { Museum(); return; }
            var discovery = NearbyDiscovery();
            if (discovery != null) { Examine(discovery); return; }
            if (NearRestCounter) { RestPoint(); return; }
            var sign = NearbySign();
            if (sign != null) { ShowView(ViewOf(sign), "Cartel", sign.lines); return; }
            // Exits are checked last, so a door, resident or sign next to an exit takes priority.
            if (NearbyExit() is Exit found) Travel(found);
        }

        private void Travel(Exit exit)
        {
            // With an empty party, every exit is refused until a starter is chosen.
            if (progress.party.Count == 0) { Dialogue("La Ciüsa", new[] { "U Prufesur at speta al müseu, suta la Tur Sivica en piassa Cavour!" }); return; }
            // Exit id 5 stays locked until the "elsa" flag is remembered. WorldMap marks the same
            // zone 5 as locked under the same condition.
            if (exit.id == PisZone && !Has("elsa")) { Dialogue("Sentè du Pis", new[] { "Parla prima cun la guardia-parch Elsa." }); return; }
            var from = zone.id;
            {
                // The arrival point is the first exit in the destination zone whose Crossing
                // matches the current cell and source zone. First throws if none matches, so every
                // exit needs such a partner.
                var arrival = data.zones[exit.id].exits.First(e => e.Crossing(cell, from));
                // Panel mode blocks Interact and OpenMenu during the walk animation.
                mode = Mode.Panel;
                UpdateHud();
                Transition(Arrive());
                IEnumerator Arrive()
                {
                    // The walker is moved onto the arrival exit's cell before the Travel overload
                    // loads the new zone at arrival.Base.
                    yield return Move(cell, arrival.Cell, 0.08f);
                    Travel(exit.id, arrival.Base);
                }
            }
        }

        // Entering from the door always starts away from furniture and shelves.
        private void StepInside(Vector2Int exitCell)
        {
            // Candidate first steps must be walkable. Steps whose second cell is also walkable are
            // preferred, and ties go to the step pointing most toward the room centre. Example: a
            // door at (5,0) in a 10×8 room gives centre (5,4). Stepping up puts the second cell at
            // (5,2), and the dot product of (0,2) with up is 2, which beats left or right at 0.
            var centre = new Vector2(zone.width / 2f, zone.height / 2f);
            var start = new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right }
                .Where(step => zone.Walkable(exitCell + step)).OrderByDescending(
                    step => zone.Walkable(exitCell + step * 2))
                .ThenByDescending(step => Vector2.Dot(centre - (exitCell + step * 2), step)).FirstOrDefault();
            // If no neighbour is walkable, FirstOrDefault yields the zero vector and the walker's
            // position is left unchanged.
            if (start == Vector2Int.zero) return;
            cell = exitCell + start;
            direction = start;
            // The transform and previous are both set to the same world point for the new cell.
            walker.transform.position = previous = World(cell);
        }

        private void Museum()
        {
            // On a first visit without a creature, the intro dialogue ends in OfferStarter instead
            // of the field.
            if (progress.party.Count == 0)
            {
                Dialogue("Prufesur", new[] {
                    "Bin vnü al müseu dla Tur Sivica!", "Sì i cunservuma veder, ceramiche e fina i brunz truvà sül Munt Cavanero.",
                    "Ent la Valada du Pesio a vivu dle creatüre speciaj, naite da la natüra e da la storia 'd sti post.",
                    "Et na dagu üna 'd ste tre. Sern cun cüra!" }, OfferStarter);
                return;
            }
            // Once a creature is owned, the counter menu opens. Each sub-option returns here
            // through Museum.
            mode = Mode.Panel;
            UpdateHud();
            hud.Show("Müseu dla Tur Sivica", "U Prufesur a l'è drè a catalughè i veder. Al banch a-j è na cita butega.",
                ("Parla", () => Dialogue("Prufesur", Enumerable.Concat(new[] {
                    "Sì a-j è u Müseu dla Regia Fabrica di Veder e Cristaj.",
                    "Cume a va u tò Quadernet? Le creatüre dla valada a sun " + data.species.Length + ". Trovje tüte!" }, ProfessorRewards()).ToArray(), Museum)),
                ("Butega", () => Shop(Museum)),
                ("Riserva", () => ReserveMenu(0, Museum)),
                ("Turna", Field));
        }
        private void OfferStarter()
        {
            // Lists every starter's name and lore, with one button per starter showing its art.
            hud.ShowChoices("Che creatüra 't serni?", string.Join("\n\n", Starters.Select(id => data.Species(id).name + " · " + data.Species(id).lore)),
                null, Starters.Select(id => new ValleyChoice(data.Species(id).name, () => ChooseStarter(id), art[id])).ToArray());
        }

        // Checks prevent a creature outside the starters or a second starter.
        public void ChooseStarter(string id)
        {
            // Also requires Panel mode, so a call made while the choice is not on screen is
            // ignored.
            if (mode != Mode.Panel || !Starters.Contains(id) || progress.party.Count != 0) return;
            progress.party.Add(Creature.Create(data, id, 5));
            RegisterCaught(id);
            // The ball and money amounts are assigned, not added, giving a fixed starting purse.
            progress.balls = 5;
            progress.money = 100;
            Save();
            Sfx("gain", 1f);
            // The last page continues into StoryBeat(Prologue) rather than returning to the field.
            Dialogue("Prufesur", new[] { "T'has arsevü " + data.Species(id).name + "!", "E pija dcò 5 Castagnete. Campje a le creatüre salvaje quand a sun debule.",
                "Sì a-j sun dcò 100 palanche. Ent ugni post d'arpos a-j è na butega.",
                "E ades scuta bin, perchè a-j è na cosa ch'a m'fa nen dörme..." }, () => StoryBeat(Prologue));
        }

        // The home zone has free mum supplies; every healing point saves a respawn.
        private void Rest()
        {
            HealAll();
            music.Jingle("heal");
            // The respawn point uses outsideCell, not the current cell.
            progress.healZone = zone.id;
            progress.healX = outsideCell.x;
            progress.healY = outsideCell.y;
            var lines = new List<string> { "La tua squadra a l'è turna en piena furma!" };
            if (zone.id == 0)
            {
                // The "mom" flag makes the cheese gift a one-time event.
                if (!Has("mom"))
                {
                    Remember("mom");
                    progress.cheese += 2;
                    lines.Add("Pija, due fete 'd Testun dla Valada du Pesio.");
                }
                // At home, balls are topped up to at least 5 on every rest and never lowered. For
                // example, 2 becomes 5 and 8 stays 8.
                progress.balls = Mathf.Max(progress.balls, 5);
            }
            Save();
            Sfx("gain", 1f);
            Dialogue(zone.id == 0 ? "Mama" : "Arpos", lines.ToArray());
        }
        private void HealAll() { foreach (var p in progress.party) p.hp = MaxHp(p); }
        /// <summary>
        /// Stat index 0 serves as maximum HP.
        /// </summary>
        private int MaxHp(Creature creature) => creature.Stat(data.Species(creature.id), 0);

        /// <summary>
        /// Both lists stay free of duplicates, and marking a creature caught also marks it seen.
        /// </summary>
        private void See(string id) { if (!progress.seen.Contains(id)) progress.seen.Add(id); }
        private void RegisterCaught(string id) { See(id); if (!progress.caught.Contains(id)) progress.caught.Add(id); }

        /// <summary>
        /// The cases are checked in order: item pickup, legend encounter, trainer, then plain
        /// conversation.
        /// </summary>
        private void Talk(Resident entity)
        {
            if (!string.IsNullOrEmpty(entity.item))
            {
                // The resident's id is remembered before Save and RedrawMarkers run.
                Remember(entity.id);
                // The "testun" item is stored under "cheese". The label uses a fixed name for
                // balls, otherwise the ware's name, and otherwise the raw item id.
                var item = entity.item == "testun" ? "cheese" : entity.item;
                AddItem(item, entity.n);
                Save();
                RedrawMarkers();
                Sfx("gain", 1f);
                var label = item == "ball" ? "Castagnete" : Ware(item)?.name ?? entity.item;
                Dialogue("T'has truvà", new[] { entity.n + " " + label + "!" });
                return;
            }
            if (!string.IsNullOrEmpty(entity.legend))
            {
                // Legend encounters do nothing at all without a party.
                if (progress.party.Count == 0) return;
                var talk = entity.talk;
                var spoken = talk != null && talk.Length != 0;
                // Custom talk lines are spoken under the legend species' name, otherwise under a
                // default title. Either way, the last page starts a battle against one creature of
                // that species at entity.lv.
                Dialogue(spoken ? data.Species(entity.legend).name : "La borna",
                    spoken ? talk : new[] { "Na creatüra lüminusa a guarda l'intrada dla borna...", "At fisa cun j'öj d'or. La tera a tremula!" },
                    () => StartBattle(entity, new[] { Creature.Create(data, entity.legend, entity.lv) }));
                return;
            }
            if (entity.IsTrainer)
            {
                if (progress.party.Count == 0) { Dialogue(entity.tr.name, new[] { "Va prima dal Prufesur a pijè na creatüra." }); return; }
                // A beaten trainer offers a rematch when CanRematch allows it, and otherwise
                // repeats its after line.
                if (Has(entity.id))
                {
                    if (CanRematch(entity)) OfferRematch(entity);
                    else Dialogue(entity.tr.name, new[] { entity.tr.after });
                    return;
                }
                // Unmet needs show needsText, or a default line when it is null.
                if (!NeedsMet(entity)) { Dialogue(entity.tr.name, new[] { entity.needsText ?? "Turna pì tard." }); return; }
                // A gate trainer requires the "quiz" flag first, so the quiz runs before the
                // fight.
                if (entity.gate && !Has("quiz")) { StartQuiz(entity); return; }
                Challenge(entity);
                return;
            }
            Converse(entity);
        }

        private void Challenge(Resident entity)
        {
            Dialogue(entity.tr.name, new[] { entity.tr.intro },
                () => StartBattle(entity, entity.tr.team.Select(member => Creature.Create(data, member.id, member.level)).ToArray()));
        }

        // The guard asks three questions drawn at random from the quiz pool.
        private void StartQuiz(Resident guard)
        {
            // Shuffles by random sort keys and takes up to three. A pool smaller than three gives
            // a shorter quiz.
            var questions = data.quiz.OrderBy(_ => UnityEngine.Random.value).Take(3).ToArray();
            Dialogue(guard.tr.name, new[] { "Ferm! Dedlà as munta al Pis du Pesio, ent u chör du Parch.", "Prima 'd passè, rispund a 3 dumande sü la Valada du Pesio." },
                () => AskQuiz(guard, questions, 0, 0));
        }

        /// <summary>
        /// Pages are shown one at a time, and each button shows the next page. After the last page,
        /// onEnd runs if given, otherwise Field. An empty lines array goes straight to that ending.
        /// </summary>
        private void Dialogue(string title, string[] lines, Action onEnd = null)
        {
            mode = Mode.Panel;
            UpdateHud();
            Page(0);

            void Page(int index)
            {
                if (index >= lines.Length)
                {
                    if (onEnd != null) onEnd();
                    else Field();
                    return;
                }
                hud.Show(title, lines[index], ("Avanti", () => Page(index + 1)));
            }
        }

        /// <summary>
        /// Uses the same guard as Interact, so the menu cannot open over a panel or a transition.
        /// </summary>
        public void OpenMenu()
        {
            if (mode != Mode.Field || transitioning) return;
            mode = Mode.Panel;
            UpdateHud();
            ShowMenu();
        }

        private void ShowMenu()
        {
            // Each entry eventually returns through ShowMenu or, via Turna, to the field.
            hud.Show("Quadernet", BagSummary(),
                ("Squadra", PartyMenu),
                ("Bestiari", OpenBestiary),
                ("Carta", () => WorldMap(ShowMenu)),
                ("Medaje", Medals),
                ("Tipi", TypeChart),
                ("Viagi", () => Travelogue(0)),
                ("Favur", () => FavourBook(0)),
                ("Storie", () => Journal(0)),
                ("Upsiun", () => Options(ShowMenu, 0)),
                ("Salva", SaveMenu),
                ("Titul", Title),
                ("Turna", Field));
        }

        /// <summary>
        /// Opened from the field, the map closes to Field. From the menu, it closes back to
        /// ShowMenu.
        /// </summary>
        private void OpenMap()
        {
            mode = Mode.Panel;
            UpdateHud();
            WorldMap(Field);
        }

        private void WorldMap(Action close)
        {
            // Geography and relief are loaded from Resources once and cached. A failed load stays
            // null and is retried on the next open.
            if (atlasGeography == null)
            {
                var geography = Resources.Load<TextAsset>("ValPesio/overview-geography");
                if (geography != null) atlasGeography = JsonUtility.FromJson<AtlasGeography>(geography.text);
            }
            if (atlasRelief == null) atlasRelief = Resources.Load<Texture2D>("ValPesio/overview-relief");
            // The atlas needs exactly one anchor per zone. Otherwise a fallback panel offers only
            // the local map.
            if (atlasRelief == null || atlasGeography?.anchors?.Length != data.zones.Length)
            {
                hud.Show("Carta dla valada", "La carta as pöl nen dörbe.",
                    ("Carta dla zuna", () => LocalMap(close)),
                    ("Turna", close));
                return;
            }
            // Zone 5 is marked locked until the "elsa" flag is set, and -1 marks no locked zone.
            hud.ShowAtlas(atlasGeography, atlasRelief, data.zones, zone.id, Has("elsa") ? -1 : PisZone, GoalZone(), () => LocalMap(close), close);
        }

        private void LocalMap(Action close)
        {
            var avatar = AvatarMapIcon();
            var shopIcon = LandmarkSprite("map-shop", ShopMapIcon);
            if (insideBuilding != null)
            {
                // Inside a building, a shop marker appears only when the building has a shop and
                // its room defines a counter. Heal markers appear only in buildings without a
                // shop.
                var counter = insideBuilding.HasShop && insideBuilding.room.counter.HasValue;
                var shops = counter ? new[] { Point(insideBuilding.room.counter.Value) } : Array.Empty<Vector2>();
                var heals = insideBuilding.HasShop ? Array.Empty<Vector2>() : zone.heals.Select(heal => Point(new Vector2Int(heal.x, heal.y))).ToArray();
                hud.ShowMap(zone.name, "Ritrat · Et ses sì\nOr · Surtìa" + (counter ? "\nInsegna · Butega" : heals.Length != 0 ? "\nVerd-blü · Arpos" : ""),
                    new[] { new ValleyChoice("Carta dla valada", () => WorldMap(close), null), new ValleyChoice("Turna", close, null) });
                hud.Survey(map.sprite, Point(cell), avatar, new[] { Point(insideBuilding.room.door) }, heals, shops, shopIcon, Array.Empty<Vector2>(),
                    zone.discoveries.Select(discovery => Point(new Vector2Int(discovery.x, discovery.y))).ToArray(), Array.Empty<Vector2>(),
                    "1 · Surtìa per " + data.zones[zone.id].name, null);
                return;
            }
            // Exits are numbered from 1 in zone.exits order, matching the exit markers passed to
            // Survey.
            var paths = string.Join("\n", zone.exits.Select((exit, index) => (index + 1) + " · " + data.zones[exit.id].name));
            var doors = buildings[zone.id];
            // Places are the zone's landmarks plus every door that is neither a rest point nor an
            // arena. They are lettered A, B, C and so on in that order.
            var places = (zone.landmarks ?? Array.Empty<Landmark>()).Concat(doors.Where(door => !door.IsRest && !door.IsArena)
                .Select(door => new Landmark { x = door.x, y = door.y, name = door.name })).ToArray();
            var placeList = string.Join("\n", places.Select((place, index) => (char)('A' + index) + " · " + place.name));
            // Empty labels are filtered out, so the legend lists only the marker kinds present in
            // this zone.
            var legend = string.Join("   ", new[] {
                doors.Any(door => door.HasShop) ? "Insegna · Butega" : "",
                doors.Any(door => door.IsRest && !door.HasShop) ? "Verd-blü · Arpos" : "" }.Where(label => label.Length > 0));
            hud.ShowMap(zone.name, "Ritrat · Et ses sì\n" + (legend.Length > 0 ? legend + "\n" : "") + "Viola · Storie\nAransin P · Palestra",
                new[] { new ValleyChoice("Carta dla valada", () => WorldMap(close), null), new ValleyChoice("Turna", close, null) });
            hud.Survey(map.sprite, Point(cell), avatar,
                zone.exits.Select(exit => Point(exit.Cell)).ToArray(),
                doors.Where(door => door.IsRest && !door.HasShop).Select(door => Point(new Vector2Int(door.x, door.y))).ToArray(),
                doors.Where(door => door.HasShop).Select(door => Point(new Vector2Int(door.x, door.y))).ToArray(),
                shopIcon,
                places.Select(place => Point(new Vector2Int(place.x, place.y))).ToArray(),
                (zone.discoveries ?? Array.Empty<Discovery>()).Where(discovery => discovery != null)
                    .Select(discovery => Point(new Vector2Int(discovery.x, discovery.y))).ToArray(),
                doors.Where(door => door.IsArena).Select(door => Point(new Vector2Int(door.x, door.y))).ToArray(),
                zone.metres + " m / casela\n\nSentè\n" + paths + (places.Length != 0 ? "\n\nPost da vede\n" + placeList : ""),
                mapScenery[zone.id]);

            // Maps a cell to the normalised centre of that cell. For example, cell (3,1) in a 10×4
            // zone gives (0.35, 0.375).
            Vector2 Point(Vector2Int at) => new Vector2((at.x + 0.5f) / zone.width, (at.y + 0.5f) / zone.height);
        }

        private void SaveFromMenu()
        {
            Save();
            notice = "Viagi salvà.";
            // UpdateHud shows this notice for 4 seconds after Field redraws the HUD.
            noticeUntil = Time.unscaledTime + 4f;
            Field();
        }

        private void PartyMenu()
        {
            // One choice per party member, followed by a Turna entry back to ShowMenu.
            var choices = progress.party.Select(member => CreatureChoice(member, () => PartyMember(member))).ToList();
            choices.Add(new ValleyChoice("Turna", ShowMenu, null));
            hud.ShowChoices("Squadra", progress.party.Count == 0 ? "Va al müseu per la tua prima creatüra." :
                "Guida · " + data.Species(progress.party[0].id).name +
                (progress.reserve.Count > 0 ? "\nRiserva · " + progress.reserve.Count + " · as cambia ent i post d'arpos." : ""),
                null, choices.ToArray());
        }

        private string Status(Creature creature) =>
            data.Species(creature.id).name + " · Liv. " + creature.level + " · " + creature.hp + "/" + MaxHp(creature) + " PV";

        private ValleyChoice CreatureChoice(Creature creature, Action choose) => new ValleyChoice(Status(creature), choose, Portrait(creature));

        private void PartyMember(Creature member)
        {
            var species = data.Species(member.id);
            var choices = new List<ValleyChoice>();
            // The lead is matched by reference and gets no move-to-front option. Moving a member
            // removes it and reinserts it at index 0.
            if (!ReferenceEquals(member, progress.party[0]))
                choices.Add(new ValleyChoice("Bütè davanti", () =>
                {
                    progress.party.Remove(member);
                    progress.party.Insert(0, member);
                    PartyMenu();
                }, null));
            choices.Add(new ValleyChoice("Mosse", () => hud.ShowChoices(species.name + " · Mosse",
                string.Join("\n\n", member.moves.Select(data.Move).Where(move => move != null).Select(MoveCard)),
                Portrait(member), new[] { new ValleyChoice("Turna", () => PartyMember(member), null) }), null));
            choices.AddRange(FeedChoices(member, () => PartyMember(member)));
            choices.Add(new ValleyChoice("Turna", PartyMenu, null));
            // EnsureMoves runs before the moves are listed. The Mosse button reads member.moves
            // only when it is pressed.
            member.EnsureMoves(data);
            var moves = string.Join("\n", member.moves.Select(data.Move).Where(move => move != null)
                .Select(move => "· " + move.id + " · " + move.type + (move.power > 0 ? " " + move.power : "")));
            // Stats 1 to 3 are shown as attack, defence and speed. Experience to the next level is
            // Experience(level + 1) minus xp, shown only below level 100.
            hud.ShowChoices(species.name, Status(member) + "\n" + species.type + EvolutionHint(species) +
                "\n\nAtach " + member.Stat(species, 1) + " · Difeisa " + member.Stat(species, 2) + " · Velucità " + member.Stat(species, 3) +
                "\nEsperiensa " + member.xp + (member.level < 100 ? " · al livel apres: " + (Creature.Experience(member.level + 1) - member.xp) : "") +
                "\n\nMosse\n" + moves + "\n\n" + species.lore, Portrait(member), choices.ToArray());
        }
    }
}
