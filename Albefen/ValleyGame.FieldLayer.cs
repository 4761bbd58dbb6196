/*
 * Drives the field layer: HUD lists of visited chapters and medals, the current objective and the
 * zone that holds it, pointer walking, and the real-time clock that sets light, weather and
 * ambient motes. Pointer handling is polled per frame in TapOnField, which either steers through
 * Hold/StopHold or plans a tile route with PlanRoute. PlanRoute fills the shared route queue,
 * routeFace and routeZone; FollowRoute consumes one step per call and FinishRoute ends with an
 * interaction. CancelRoute resets all three and hides the mark, so every abandoned walk goes
 * through it. UpdateClock sets the tint, night flag and a seeded per-zone weather, and
 * SpawnCritters and ShowView read them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
{
    void Travelogue(int offset)
    {
        // Only chapters whose third item is non-empty and already set as a flag count, and the
        // paging below indexes this filtered array rather than Chapters.
        var entered = Chapters.Where(ch => ch.Item3 != "" && Has(ch.Item3)).ToArray();
        var entries = new List<(string, Action)>();
        // Five chapters per page: with 12 entered and offset 5, entries 6 to 10 show, with both a
        // previous-page and a next-page entry.
        foreach (var ch in entered.Skip(offset).Take(5))
            entries.Add((ch.Item2, () => ShowView(ch.Item3, ch.Item2, ch.Item4)));
        // Clamped at zero so the previous page never starts at a negative offset.
        if (offset > 0) entries.Add(("Indrè", () => Travelogue(Math.Max(0, offset - 5))));
        // With 12 entered, offset 10 gives 15 < 12, which is false, so the last page has no next
        // entry.
        if (offset + 5 < entered.Length) entries.Add(("Anans", () => Travelogue(offset + 5)));
        entries.Add(("Turna", ShowMenu));
        hud.Show("U viagi", "Ades · " + Objective(), entries.ToArray());
    }

    /// <summary>
    /// Returns the text of the first unmet goal in Goals order; an empty party overrides
    /// everything, and in zone 5 its own encounter comes first while unmet.
    /// </summary>
    string Objective()
    {
        if (progress.party.Count == 0) return "Va dal Prufesur al müseu dla Tur Sivica.";
        if (zone.id == PisZone && !GoalMet(CarsenioEncounter)) return CarsenioObjective;
        foreach (var goal in Goals)
            if (!GoalMet(goal.Item1))
                return goal.Item1 == LunabisEncounter && Has(LunabisLegend) ? LunabisClimb : goal.Item2;
        // Reached only when every goal in Goals is met.
        return "Et ses u Campiun dla valada! Cumpleta u Bestiari e le Storie.";
    }

    /// <summary>
    /// Follows the same goal order as Objective but returns a zone id, and -1 when every goal is
    /// met or no zone holds the goal's entity.
    /// </summary>
    int GoalZone()
    {
        if (progress.party.Count == 0) return 0; // the Tur Sivica, where the story starts
        foreach (var goal in Goals)
            if (!GoalMet(goal.Item1))
            {
                // Until the legend flag is set, the target is the zone whose discovery sets that
                // flag, not the zone of the encounter.
                if (goal.Item1 == LunabisEncounter && !Has(LunabisLegend))
                {
                    // Not yet found: the place holding its legend is the next place to go.
                    var legendZone = data.zones.FirstOrDefault(area => (area.discoveries ?? System.Array.Empty<Discovery>())
                        .Any(site => DiscoveryFlag(site) == LunabisLegend));
                    // If no zone carries that discovery, this falls through to the encounter's own
                    // zone.
                    if (legendZone != null) return legendZone.id;
                }
                // The first zone with an entity whose id equals the goal flag.
                return data.zones.FirstOrDefault(area => area.entities.Any(e => e.id == goal.Item1))?.id ?? -1;
            }
        return -1; // the trail is complete
    }

    /// <summary>
    /// Two encounter goals count as met by having caught their species; every other goal is a plain
    /// flag check.
    /// </summary>
    bool GoalMet(string flag) => flag == CarsenioEncounter ? progress.caught.Contains(CarsenioSpecies)
        : flag == LunabisEncounter ? progress.caught.Contains(LunabisSpecies) : Has(flag);

    /// <summary>
    /// A resident with no needs list is always available; otherwise every listed goal must pass
    /// GoalMet.
    /// </summary>
    bool NeedsMet(Resident resident) => resident.needs == null || resident.needs.All(GoalMet);

    /// <summary>
    /// Any entity with a non-empty badge counts, paired with the zone it stands in.
    /// </summary>
    System.Collections.Generic.IEnumerable<(Zone, Resident)> GymLeaders() =>
        data.zones.SelectMany(area => area.entities
            .Where(e => !string.IsNullOrEmpty(e.badge)).Select(e => (area, e)));

    void Medals()
    {
        // Ordered by the leader's position in Goals; FindIndex gives -1 for a leader not in Goals,
        // so such leaders sort first. The sprite is null until the leader's id flag is set, and is
        // cached under "medal-" plus the id.
        var medals = GymLeaders().OrderBy(entry => System.Array.FindIndex(Goals, goal => goal.Item1 == entry.Item2.id))
            .Select(entry => (entry.Item2.badge, entry.Item1.shortName ?? entry.Item1.name,
                Has(entry.Item2.id)
                    ? LandmarkSprite("medal-" + entry.Item2.id, () => MedalSprite(entry.Item2.id))
                    : null))
            .ToArray();
        // Counts the flags lega-1 to lega-4; the campion flag replaces the count entirely.
        string title = Has("campion") ? "Superlega: Campiun!"
            : "Superlega 'd Cuni: " + Enumerable.Range(1, 4).Count(i => Has("lega-" + i)) + "/4";
        hud.ShowMedals(medals, title, ShowMenu);
    }

    void Credits()
    {
        // Title music and a title view at the current hour, month and weather; the single button
        // hides the view and returns to the field.
        music.Play("title");
        hud.ShowVeduta("title", Hour, DateTime.Now.Month, WeatherFor(zone.id, Hour), true);
        hud.Splash("CEREAMON", "Campiun dla Valada du Pesio",
            "Da la Tur Sivica a la Superlega 'd Cuni.\n" +
            "La Nebia as l'è levà, i spirit a dörmu en pas,\ne la valada a l'ha truvà u so guardian.\n\n" +
            "Grassie per avej giügà!",
            ("Cuntinüa", () => { hud.HideVeduta(); Field(); }));
    }

    /// <summary>
    /// True once five or more steps are still queued.
    /// </summary>
    bool RouteRunning => route.Count >= RunFrom;

    /// <summary>
    /// Returns true only when a tap planned a route; holds, drags, HUD presses and idle frames
    /// return false.
    /// </summary>
    bool TapOnField()
    {
        PulseRouteMark();
        var pointer = Pointer.current;
        if (pointer == null || followCamera == null) return false;
        var at = pointer.position.ReadValue();
        if (pointer.press.wasPressedThisFrame)
        {
            tapping = true;
            tapStart = at;
            tapStartTime = Time.unscaledTime;
            // Decided once at press time, so a press that starts on the HUD never walks, even if
            // it is dragged off it.
            tapOverUi = OverHud(at);
            StopHold();
            // A press and release in the same frame falls through, so it is judged as a tap at
            // once.
            if (!pointer.press.wasReleasedThisFrame) return false;
        }

        // Hold and it walks, a tap sets a route to follow
        if (tapping && !tapOverUi && pointer.press.isPressed)
        {
            // A press becomes a hold after TapTime seconds or TapSlop pixels of movement; once
            // holding, every frame steers toward the current pointer.
            if (holding || Time.unscaledTime - tapStartTime > TapTime || (at - tapStart).magnitude > TapSlop)
            {
                // Cancelling only on the first hold frame drops any route in progress exactly when
                // steering takes over.
                if (!holding) CancelRoute(); // the hold starts now, not the first tap
                holding = true;
                Hold(at);
            }
            return false;
        }

        // The pointer is up with no release this frame, so the release was missed and the press
        // state is reset.
        if (!pointer.press.isPressed && !pointer.press.wasReleasedThisFrame)
        {
            tapping = false;
            StopHold();
        }
        if (!tapping || !pointer.press.wasReleasedThisFrame) return false;
        tapping = false;
        if (holding) { StopHold(); return false; }
        // A release that came too late or too far away is not a tap, even though no hold started,
        // as with a press that began over the HUD.
        if (tapOverUi || Time.unscaledTime - tapStartTime > TapTime || (at - tapStart).magnitude > TapSlop) return false;

        // Uses the press position, not the release. World y is negated because tile rows grow
        // downward: world (3.7, -2.2) is tile (3, 2).
        var world = followCamera.ScreenToWorldPoint(new Vector3(tapStart.x, tapStart.y, 0));
        var target = new Vector2Int(Mathf.FloorToInt(world.x), Mathf.FloorToInt(-world.y));
        return PlanRoute(target);
    }

    void Hold(Vector2 position)
    {
        var world = followCamera.ScreenToWorldPoint(new Vector3(position.x, position.y, 0));
        // Offset from the player's tile centre to the finger, in tiles, with y flipped the same
        // way.
        var away = new Vector2(world.x - (cell.x + 0.5f), -world.y - (cell.y + 0.5f));
        // Within 0.75 of a tile from the centre the player stands still.
        if (away.magnitude < 0.75f)
        {
            holdStep = Vector2Int.zero;
            holdRun = false;
            return;
        }
        var d = away.normalized;
        // Each axis snaps to -1, 0 or 1, dropping any component under 0.38: pointing along (1,
        // 0.3) normalises to about (0.96, 0.29), giving step (1, 0), while (1, 1) gives (0.71,
        // 0.71) and a diagonal step.
        holdStep = new Vector2Int(Mathf.Abs(d.x) < 0.38f ? 0 : d.x > 0 ? 1 : -1,
            Mathf.Abs(d.y) < 0.38f ? 0 : d.y > 0 ? 1 : -1);
        // Past four tiles out you are running to it
        holdRun = away.magnitude > 4f;
    }

    void StopHold()
    {
        holding = false;
        holdStep = Vector2Int.zero;
        holdRun = false;
    }

    // A tap on any HUD control presses it rather than becoming a walk destination.
    bool OverHud(Vector2 position)
    {
        if (EventSystem.current == null) return false;
        // uiHits is a reused list, cleared so hits from an earlier call do not count.
        uiHits.Clear();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = position }, uiHits);
        // Any raycast hit counts, whatever object it lands on.
        return uiHits.Count > 0;
    }

    bool Inside(Vector2Int p) => p.x >= 0 && p.y >= 0 && p.x < zone.width && p.y < zone.height;

    // Shop and centre doors are the ways into a building. Everything else on a tile -
    // a resident, a sign, a discovery - is a place to be tapped *from* a step away.
    bool Usable(Vector2Int p)
    {
        if (ExteriorDoor(p) != null) return true;
        // Inside a building, the room's door and counter tiles are usable.
        if (insideBuilding != null && (insideBuilding.room.door == p || insideBuilding.room.counter == p)) return true;
        // Only visible residents count, at their current position.
        if (FieldResidents.Any(e => Visible(e) && Position(e) == p)) return true;
        if (zone.signs.Any(s => s.Cell == p)) return true;
        return (zone.discoveries ?? System.Array.Empty<Discovery>()).Any(d => d.Cell == p);
    }

    // The route is tile-precise, so a tap plants a mark on the tapped tile and walks
    // there - through the doors, around the fences and houses.
    bool PlanRoute(Vector2Int target)
    {
        // Any previous route and mark are cleared even when this tap plans nothing.
        CancelRoute();
        if (!Inside(target)) return false;

        // A house tapped anywhere is the house: the walk heads for its door, never for
        // whatever tile the finger happened to land on.
        var tappedBuilding = TappedBuilding(target);
        // When a house is the target, you are "there" standing at its front - which is one
        // step off the collision box, so it must test against the same point or the route
        // would never count you as arrived and would skip the house every time.
        bool AtInteraction(Vector2Int m) => tappedBuilding != null ? m == tappedBuilding.Front : Distance(m, target) <= 1;
        // The target moves to the building's cell, but AtInteraction still tests against its
        // Front.
        if (tappedBuilding != null) target = tappedBuilding.Cell;

        // A target that is not usable is only walked toward as near as possible and is never
        // interacted with.
        bool usable = Usable(target);
        // Tapping your own tile with nothing on it does nothing, and the mark is never shown.
        if (target == cell && !usable) return false;
        routeZone = zone.id;
        ShowRouteMark(target);

        // Already within reach, which for a non-building target means Distance of at most 1: the
        // player interacts at once without moving.
        if (usable && AtInteraction(cell))
        {
            routeFace = target;
            FinishRoute();
            return true;
        }

        // Breadth-first search over walkable tiles; prev maps each reached tile to the tile it
        // came from, and cell maps to itself as the root.
        var prev = new Dictionary<Vector2Int, Vector2Int> { [cell] = cell };
        var frontier = new Queue<Vector2Int>();
        frontier.Enqueue(cell);
        // Eight neighbours, so a diagonal move costs one step, like a straight one.
        var steps = new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right,
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1) };
        var best = cell;
        // best is the nearest reached tile by Distance, used when the target cannot be reached,
        // such as a tap on an unwalkable tile.
        var bestDist = Distance(cell, target);
        Vector2Int? arrived = null;
        while (frontier.Count > 0 && arrived == null)
        {
            var here = frontier.Dequeue();
            foreach (var s in steps)
            {
                var next = here + s;
                // An unwalkable target never enters prev, which is why usable things are reached
                // from a neighbouring tile.
                if (prev.ContainsKey(next) || !Inside(next) || !Walkable(next)) continue;
                // no squeezing through a corner the two orthogonal tiles don't open
                if (s.x != 0 && s.y != 0 && (!Walkable(new Vector2Int(next.x, here.y)) || !Walkable(new Vector2Int(here.x, next.y))))
                    continue;
                prev[next] = here;
                frontier.Enqueue(next);
                int remaining = Distance(next, target);
                // The search stops at the first tile in reach; breadth-first order makes it one
                // with the fewest steps.
                if (usable && AtInteraction(next)) { arrived = next; break; }
                // A strict comparison keeps the first tile found when distances tie.
                if (remaining < bestDist) { best = next; bestDist = remaining; }
            }
        }

        var goal = arrived ?? best;
        // No tile nearer than the player's own was reached, so the mark just shown is hidden
        // again.
        if (goal == cell)
        {
            CancelRoute();
            return false;
        }
        var path = new List<Vector2Int>();
        // Walks prev back from goal to cell; the path excludes the current cell.
        for (var at = goal; at != cell; at = prev[at]) path.Add(at);
        path.Reverse();
        foreach (var step in path) route.Enqueue(step);
        // Interaction only follows when the interaction point was reached; a fallback to best just
        // walks.
        routeFace = arrived.HasValue ? target : (Vector2Int?)null;
        return true;
    }

    /// <summary>
    /// Takes one queued step per call; true when it moved or arrived, false when there is no route
    /// or it was abandoned.
    /// </summary>
    bool FollowRoute()
    {
        if (routeZone < 0) return false;
        if (zone.id != routeZone || mode != Mode.Field)
        {
            CancelRoute();
            return false;
        }
        // An empty queue with routeZone still set means arrival, and FinishRoute performs the
        // interaction.
        if (route.Count == 0)
        {
            FinishRoute();
            return true;
        }
        var next = route.Peek();
        var delta = next - cell;
        // The next tile must be a neighbour of the current cell; otherwise the route no longer
        // fits where the player stands.
        if (delta == Vector2Int.zero || Mathf.Abs(delta.x) > 1 || Mathf.Abs(delta.y) > 1)
        {
            CancelRoute();
            return false;
        }
        Step(delta);
        // If Step leaves the player anywhere but the planned tile, the route is dropped rather
        // than retried.
        if (cell != next)
        {
            CancelRoute();
            return false;
        }
        route.Dequeue();
        // The step itself may change zone or mode; the route is dropped then, but the step still
        // counts as progress.
        if (mode != Mode.Field || zone.id != routeZone) CancelRoute();
        return true;
    }

    void FinishRoute()
    {
        // Read before CancelRoute clears it.
        var face = routeFace;
        CancelRoute();
        if (face == null) return;
        // You walk up to the thing and only then interact with it.
        if (mode != Mode.Field) return;
        var delta = face.Value - cell;
        // Facing turns only when the target is orthogonally adjacent; after a diagonal arrival the
        // previous facing is kept.
        if (Mathf.Abs(delta.x) + Mathf.Abs(delta.y) == 1) direction = delta;
        Interact();
    }

    void CancelRoute()
    {
        route.Clear();
        routeFace = null;
        // -1 is what FollowRoute treats as having no route.
        routeZone = -1;
        if (routeMark != null) routeMark.gameObject.SetActive(false);
    }

    void ShowRouteMark(Vector2Int target)
    {
        // Built on first use and reused for every later route.
        if (routeMark == null)
        {
            if (routeMarkSprite == null)
            {
                var tex = new Texture2D(RoomTile, RoomTile);
                tex.filterMode = FilterMode.Point;
                var pixels = new Color32[RoomTile * RoomTile];
                var amber = new Color32(0xFF, 0xD6, 0x78, 0xE6);
                var shadow = new Color32(0x1B, 0x15, 0x33, 0xA0);
                for (int y = 0; y < RoomTile; y++)
                for (int x = 0; x < RoomTile; x++)
                {
                    // Draws four corner brackets: a ring at columns and rows 1 and 14, cut away
                    // between 5 and 10 so only the corners remain, with a shadow line just inside
                    // at 2 and 13.
                    bool ring = (x == 1 || x == 14 || y == 1 || y == 14) && (x < 5 || x > 10) && (y < 5 || y > 10);
                    bool shade = (x == 2 || x == 13 || y == 2 || y == 13) && (x < 5 || x > 10) && (y < 5 || y > 10) &&
                                 x > 0 && y > 0 && x < 15 && y < 15;
                    pixels[y * RoomTile + x] = ring ? amber : shade ? shadow : new Color32(0, 0, 0, 0);
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                // Centre pivot, so placing it at World(target) centres it on the tile.
                routeMarkSprite = Sprite.Create(tex, new Rect(0, 0, RoomTile, RoomTile), Vector2.one * 0.5f, RoomTile);
            }
            routeMark = NewSprite("Meta dël tòch", routeMarkSprite, 3, transform);
        }
        routeMark.transform.position = World(target);
        routeMark.gameObject.SetActive(true);
    }

    void PulseRouteMark()
    {
        if (routeMark == null || !routeMark.gameObject.activeSelf) return;
        // pulse runs 0 to 1, so the scale swings between 0.9 and 1.05, at about 1.27 cycles a
        // second (8 divided by 2π).
        float pulse = (Mathf.Sin(Time.unscaledTime * 8f) + 1f) / 2f;
        routeMark.transform.localScale = Vector3.one * (0.9f + pulse * 0.15f);
    }

    // The hand-drawn view of a place or a sign, if it has one
    static string ViewOf(Discovery site) => site != null && Views.TryGetValue(site.id, out var view) ? view : null;
    /// <summary>
    /// The view comes from the first SignViews pair whose prefix starts the sign's first line; with
    /// no match the default pair yields null, and signs with fewer than two lines have no view.
    /// </summary>
    static string ViewOf(Sign sign) => sign?.lines != null && sign.lines.Length >= 2
        ? SignViews.FirstOrDefault(pair => sign.lines[0].StartsWith(pair.Item1, StringComparison.Ordinal)).Item2
        : null;

    void ShowView(string view, string title, string[] lines)
    {
        if (view != null)
            hud.ShowVeduta(view, Hour, DateTime.Now.Month, WeatherFor(zone.id, Hour));
        if (view != null) Sfx("whoosh", 0.4f);
        // With a view, closing the dialogue hides the picture and returns to the field; without
        // one, the dialogue gets no close callback.
        Dialogue(title, lines, view != null ? () => { hud.HideVeduta(); Field(); } : (Action)null);
    }

    /// <summary>
    /// Real local time as fractional hours: 14:30 gives 14.5.
    /// </summary>
    static float Hour => (float)DateTime.Now.TimeOfDay.TotalHours;

    /// <summary>
    /// Night spans midnight, from 20:30 to 05:30.
    /// </summary>
    public static bool IsNight(float hour) => hour >= 20.5f || hour < 5.5f;

    /// <summary>
    /// Daylight must be in ascending hour order; the colour is interpolated between the two keys
    /// around the hour, so with keys at 6 and 8, hour 7 lands halfway. Hours past the last key
    /// return the first key's colour.
    /// </summary>
    static Color LightAt(float hour)
    {
        for (int i = 1; i < Daylight.Length; i++)
            if (hour <= Daylight[i].Item1)
                return Color.Lerp(Daylight[i - 1].Item2, Daylight[i].Item2,
                    Mathf.InverseLerp(Daylight[i - 1].Item1, Daylight[i].Item1, hour));
        return Daylight[0].Item2;
    }

    void CreateWorld()
    {
        // A 4×4 white texture at 4 pixels per unit gives a one-unit square, tinted and scaled for
        // the overlay and the fireflies.
        pixel = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.one * 0.5f, 4);
        sparkle = PixelSprite(new[]
        {
            "...#...",
            "...#...",
            "..###..",
            "#######",
            "..###..",
            "...#...",
            "...#...",
        }, 12);
        leaf = PixelSprite(new[]
        {
            ".#.", "###", ".#.",
        }, RoomTile);

        // A camera-bound overlay 400 units wide at sort order 30000 tints the whole view; night
        // fireflies at 30001 draw above it.
        daylight = NewSprite("Lus dël di", pixel, 30000, followCamera.transform);
        daylight.transform.localPosition = new Vector3(0, 0, 5);
        daylight.transform.localScale = new Vector3(400, 400, 1);

        ambience = new GameObject("Ambient").transform;
        ambience.SetParent(transform, false);
        // A first clock pass, so tint and weather are set straight away.
        UpdateClock();
    }

    static Sprite PixelSprite(string[] rows, int pixelsPerUnit)
    {
        // Rows are read top-down into a bottom-up texture, hence the flipped row index; every row
        // is taken as the width of the first.
        int width = rows[0].Length, height = rows.Length;
        var tex = new Texture2D(width, height);
        tex.filterMode = FilterMode.Point;
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                tex.SetPixel(col, height - 1 - row, rows[row][col] == '#' ? Color.white : Color.clear);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, width, height), Vector2.one * 0.5f, pixelsPerUnit);
    }

    void UpdateClock()
    {
        var hour = Hour;
        // Clear indoors, so the overlay is invisible.
        var light = insideBuilding == null ? LightAt(hour) : Color.clear;
        daylight.color = light;
        night = IsNight(hour);
        // Indoors the room knows its own roof; outside it's real rain and real fog
        hud.Daylight = Color.Lerp(Color.white, new Color(light.r, light.g, light.b) * 1.4f, light.a * 1.3f);
        var weatherNow = zone == null || insideBuilding != null ? "" : WeatherFor(zone.id, hour);
        // The HUD is told only when the weather changes.
        if (weatherNow != weather)
        {
            weather = weatherNow;
            hud.SetWeather(weather);
        }
        // The next clock pass is due ten seconds later.
        nextClock = Time.unscaledTime + 10;
    }

    static string WeatherFor(int zoneId, float hour)
    {
        var now = DateTime.Now;
        // The seed depends on the day, the three-hour block and the zone, so repeated calls agree
        // and zones differ: day 40 at 14.5 gives block 4 and a seed of (320 + 4) × 31 + zone × 7.
        var rng = new System.Random((now.DayOfYear * 8 + (int)hour / 3) * 31 + zoneId * 7);
        float chance = (float)rng.NextDouble();
        bool mountain = zoneId >= 3 && zoneId <= 5 || zoneId == 16 || zoneId == 20 || zoneId == 21;
        bool winter = now.Month == 12 || now.Month <= 2;
        // In mountain winters any roll under 0.4 is snow, so rain cannot occur there and fog only
        // covers 0.4 to 0.42.
        if (mountain && winter && chance < 0.4f) return "snow";
        if (chance < (mountain ? 0.25f : 0.15f)) return "rain";
        bool morning = hour >= 5 && hour < 10;
        if (chance < (mountain ? 0.42f : morning ? 0.4f : 0.25f)) return "fog";
        return "";
    }

    // An item sparkles; a legend wears an aura; anyone else with a palette idles in place
    void Dress(Resident resident, SpriteRenderer actor, bool portrait)
    {
        // Items are shown only on field actors, never on portraits; auras apply to both, and
        // idling only to portraits.
        if (!portrait && !string.IsNullOrEmpty(resident.item))
        {
            // A chestnut you can see: the ball, or the gold for the shops
            if (resident.item == "ball" || resident.item == "gold")
            {
                // The chestnut sprite is cached under the item name, so every ball shares one
                // sprite and every gold pile another.
                actor.sprite = LandmarkSprite(resident.item, () => ChestnutSprite(resident.item == "gold"));
                actor.color = Color.white;
                nuts.Add(actor);
            }
            else
            {
                actor.sprite = sparkle;
                twinkles.Add(actor);
            }
        }
        else if (!string.IsNullOrEmpty(resident.legend))
            auras.Add(actor);
        else if (portrait && !resident.IsTrainer && !resident.gate && !string.IsNullOrEmpty(resident.pal))
            idlers.Add((resident, actor));
    }

    void ForgetDressing()
    {
        // The four lists are cleared together, so none keeps a renderer from the previous
        // dressing.
        idlers.Clear();
        twinkles.Clear();
        nuts.Clear();
        auras.Clear();
    }

    void SpawnCritters()
    {
        // Every earlier mote is destroyed before new ones are made.
        foreach (var (mote, _, _) in critters)
            if (mote != null) Destroy(mote.gameObject);
        critters.Clear();
        // No motes appear indoors or in rain or snow.
        if (insideBuilding != null || weather == "rain" || weather == "snow") return;
        int count = night ? 9 : 5;
        for (int i = 0; i < count; i++)
        {
            var mote = NewSprite(night ? "Lüciola" : "Parpajola", night ? pixel : leaf, 0, ambience);
            mote.sortingOrder = night ? 30001 : 29000; // by night they shine over the dark
            mote.transform.localScale = Vector3.one * (night ? 0.12f : 0.5f);
            mote.color = night ? new Color(1f, 0.95f, 0.45f)
                : Color.HSVToRGB(Random.value < 0.5f ? 0.13f : Random.Range(0.55f, 0.95f), 0.45f, 1f);
            // Scattered within 7 units of the player, each with a random phase from 0 to 10.
            var place = (Vector2)World(cell) + Random.insideUnitCircle * 7;
            critters.Add((mote, place, Random.value * 10));
        }
    }

    // A short rustle of the grass where someone walks
    void Rustle(Vector2Int at)
    {
        // Three blades, each stored with its spawn time in rustles.
        for (int i = 0; i < 3; i++)
        {
            var grass = NewSprite("Erba", leaf, 0, ambience);
            grass.color = new Color(0.55f, 0.85f, 0.35f);
            grass.transform.position = World(at) + new Vector3(Random.Range(-0.3f, 0.3f), -0.25f, 0);
            grass.transform.localScale = Vector3.one * 0.6f;
            // Sorted three above the row's depth, so the grass draws over things on the same row.
            grass.sortingOrder = DepthOrder(at.y) + 3;
            rustles.Add((grass, Time.unscaledTime));
        }
    }
}
}
