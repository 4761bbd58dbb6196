// Walking the field (job 4), interacting (job 5) and views with the credits (job 11), played with typed
// input from a new journey (see ../shared/jobs.md), and the route planning that taps rest on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Albefen.Host;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    /// <summary>
    /// Each test boots with a fresh home, starts a journey and drives it only through typed
    /// commands, reading the text screen after each. The last call, NoFaults, fails the test if the
    /// engine loop caught any exception along the way, even when every screen matched.
    /// </summary>
    public class FieldTests
    {
        static void NoFaults() => Assert.Empty(EngineLoop.Exceptions);
        /// <summary>
        /// The private "data" field is read through reflection on each use, so it always belongs to
        /// the game booted last.
        /// </summary>
        static ValleyData Data => Play.Get<ValleyData>("data");
        static string Do(params string[] commands) => Play.Do(commands);

        /// <summary>Presses Enter until the screen starts with the text (at most 20 presses).</summary>
        static string OkUntil(string text)
        {
            // The check is Contains on the whole screen. After 20 presses it gives up and returns
            // whatever is shown, so callers must still assert on the text.
            for (var i = 0; i < 20 && !Start.Screen().Contains(text); i++) Do("ok");
            return Start.Screen();
        }

        [Fact]
        public void KeysPadAndTapsWalkTheSquareAndTheExitLeadsOn()
        {
            Play.Boot();
            JobTests.NewJourney();
            Play.Progress.party.Add(Creature.Create(Data, "CASTAGNIN", 5));
            // NewJourney leaves the player at the door, (3, 5), so "down 3" ends at (3, 8).
            Assert.Contains("cell (3, 8)", Do("down 3"));
            Assert.Contains("cell (10, 8)", Do("cell 10 8"));
            // One pad press moves one cell: (10, 8) to (11, 8).
            Assert.Contains("cell (11, 8)", Do("pad DpadRight"));
            // Holding right for 0.5 s covers four cells, from 11 to 15.
            Assert.Contains("cell (15, 8)", Do("hold right 0.5"));
            Assert.Contains("Sentè per Sentè du Pesio", Do("cell 18 8"));
            // One more step right from the exit tile (18, 8) crosses into zone 1 at (1, 6).
            Assert.StartsWith("[Field] zone 1 Sentè du Pesio  cell (1, 6)", Do("right"));
            // The clock lights the field and sets the weather of the hour; motes fly unless it rains or snows.
            var weather = Play.Get<string>("weather");
            // The hour is a fraction, so 14:30 gives 14.5. It is cast to float because
            // reflection's Invoke does not narrow a boxed double to a float parameter.
            var hour = (float)System.DateTime.Now.TimeOfDay.TotalHours;
            // GetMethod is called with a name and no parameter types, so each rule must have a
            // single static non-public method of that name.
            object Clock(string rule, params object[] values) => typeof(ValleyGame).GetMethod(rule, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, values);
            Assert.Equal(Clock("WeatherFor", 1, hour), weather);
            var (light, shown) = ((Color)Clock("LightAt", hour), Play.Get<SpriteRenderer>("daylight").color);
            // Only the alpha and blue channels are compared, each within 0.01.
            Assert.True(Mathf.Abs(light.a - shown.a) < 0.01f && Mathf.Abs(light.b - shown.b) < 0.01f, shown.ToString());
            // Both sides are booleans: the critter list is empty exactly when the weather is rain
            // or snow.
            Assert.Equal(weather is "rain" or "snow", Play.Get<IList>("critters").Count == 0);
            // Stepping left from (1, 6) in zone 1 lands back on the exit tile of zone 0.
            Assert.StartsWith("[Field] zone 0 Ciüsa Pesio  cell (18, 8)", Do("left"));
            NoFaults();
        }

        [Fact]
        public void OnAPhoneTheStickWalksOnceItIsSwitchedOn()
        {
            // With touch, Boot reports a mobile platform and connects a touchscreen.
            Play.Boot(touch: true);
            JobTests.NewJourney();
            Assert.DoesNotContain("▶", Start.Screen());
            // Esc opens the pause menu, Upsiun opens the options, and Levetta sets the stick to
            // Ativa.
            Assert.Contains("> Levetta · Ativa", Do("esc", "click Upsiun", "click Levetta"));
            Do("esc", "esc");
            // The ring's centre is at (132, 182) on the 1280×720 screen: pushed to the rim it runs.
            Assert.Contains("cell (7, 5)", Do("press 232 182 0.5"));
            // A press 60 px off the centre vertically for 0.2 s moves one cell, from y 5 to 6.
            Assert.Contains("cell (7, 6)", Do("press 132 122 0.2"));
            NoFaults();
        }

        [Fact]
        public void DoorsResidentsTheMuseumStoriesRestAndSigns()
        {
            Play.Boot();
            JobTests.NewJourney();
            // The street's sprite is kept so the later assertions can compare references.
            var street = Play.Get<SpriteRenderer>("map").sprite;
            Assert.Contains("Müseu dla Tur Sivica  ·  Ciüsa Pesio", Do("cell 14 5", "up", "ok"));
            Assert.NotSame(street, Play.Get<SpriteRenderer>("map").sprite);   // the room's own floor
            // Indoors the daylight tint is fully clear.
            Assert.Equal(Color.clear, Play.Get<SpriteRenderer>("daylight").color);
            Assert.Contains("Parla cun u Prufesur", Do("up 2"));
            Assert.Contains("Che creatüra 't serni?", OkUntil("Che creatüra"));
            Assert.Contains("T'has arsevü Castagnin!", Do("ok"));
            Assert.StartsWith("[Field]", OkUntil("[Field]"));
            Assert.Contains("> Parla", Do("ok"));
            Assert.StartsWith("[Field] zone 0 Ciüsa Pesio  cell (14, 5)", Do("click Turna", "down 3"));
            // Same checks the reference, so the street's sprite object is reused on the way out.
            Assert.Same(street, Play.Get<SpriteRenderer>("map").sprite);

            Assert.Contains("Bundì! Mi i sun la Mariuccia", Do("cell 7 6", "down", "ok"));
            Assert.Contains("Ent u bosch dle Gorre", Do("ok"));
            Assert.Contains("Varda · La funtana 'd piassa", Do("ok", "cell 9 8", "down"));
            var story = Do("ok", "click Varda");
            Assert.Contains("L'eva dla funtana", story);
            Assert.Contains("Foto: Ciüsa Pesio, piassa Cavour", story);   // the postcard and its caption
            Assert.Contains("story/ciusa/funtana", Play.Progress.flags);
            Assert.Contains("A levant: Sentè du Pesio", Do("ok", "ok", "cell 17 8", "up", "ok", "ok"));

            // The landmarks are on the zone's own map.
            Assert.Contains("A · Funtana 'd piassa / B · Tur Sivica", Do("ok", "m", "click Carta dla zuna"));
            // HP is lowered to 1 so that resting has something to restore.
            Play.Progress.party[0].hp = 1;
            Assert.Contains("Ca' nosta  ·  Ciüsa Pesio", Do("esc", "cell 3 5", "up", "ok"));
            Assert.Contains("La tua squadra a l'è turna en piena furma!", Do("right", "up 2", "ok"));
            // After the rest, HP equals stat 0 of the species at the creature's level, its full
            // value.
            Assert.Equal(Play.Progress.party[0].Stat(Data.Species("CASTAGNIN"), 0), Play.Progress.party[0].hp);
            NoFaults();
        }

        [Fact]
        public void TheChampionsDefeatRollsTheCreditsOverTheTitleView()
        {
            Play.Boot();
            JobTests.NewJourney();
            Play.Progress.party.Add(Creature.Create(Data, "CASTAGNAS", 30));
            // The flags are added directly instead of playing the earlier jobs.
            Play.Progress.flags.AddRange(new[] { "gianni", "bertu", "quiz", "elsa" });
            // Play.Call finds the overload whose parameter types match the arguments' runtime
            // types, here Int32 and Vector2Int.
            Play.Call("LoadZone", 5, new Vector2Int(9, 5));
            Assert.Contains("Campiun", Do("right", "ok"));
            OkUntil("at sfida!");
            // For each of the three foes: win the fight, dismiss the message, then wait for the
            // next send-out text or the field panel.
            for (var foe = 0; foe < 3; foe++) { BattleTests.WinOne(); Do("ok"); BattleTests.Await("a manda", "[Panel]"); }
            var credits = OkUntil("Grassie per avej giügà!");
            Assert.Contains("Campiun dla Valada du Pesio", credits);
            Assert.Contains("Foto: Valada du Pesio", credits);
            Assert.StartsWith("[Field] zone 5", Do("click Cuntinüa"));
            // With the credits gone, no photo caption is left on the screen.
            Assert.DoesNotContain("Foto:", Start.Screen());
            NoFaults();
        }

        [Fact]
        public void TapsPlanRoutesAroundWallsAndStopBesideWhatTheyUse()
        {
            Play.Boot();
            JobTests.NewJourney();
            // This puts the player at (14, 5), in front of the museum.
            Play.Call("LoadZone", 0, new Vector2Int(14, 5));
            var zone = Play.Get<Zone>("zone");
            // Behind the museum: the walk goes round its walls, never through them.
            Assert.True((bool)Play.Call("PlanRoute", new Vector2Int(14, 1)));
            var route = Play.Get<Queue<Vector2Int>>("route").ToList();
            Assert.Equal(new Vector2Int(14, 1), route.Last());
            Assert.All(route, step => Assert.True(zone.Walkable(step), step.ToString()));
            // Consecutive steps differ by at most one in each axis, so diagonal steps pass but
            // jumps do not. The first step is not checked against the start.
            Assert.All(route.Zip(route.Skip(1)), pair => Assert.True(Mathf.Abs(pair.First.x - pair.Second.x) <= 1 && Mathf.Abs(pair.First.y - pair.Second.y) <= 1));
            // Three seconds of waiting let the player walk the whole planned route.
            Assert.Contains("cell (14, 1)", Do("wait 3"));
            // A sign is read from the tile beside it.
            Assert.Contains("Cartel", Do("cell 17 7"));
            // The walk stops at (17, 6), the tile beside the sign at (17, 7).
            Assert.Contains("cell (17, 6)", Start.Screen());
            // A wall walks as near as it can; a tap on one's own empty tile plans nothing.
            Do("ok", "ok", "cell 19 13");
            // The ok presses close the sign. A tap on the wall at (19, 13) ends at (18, 12).
            Assert.Contains("cell (18, 12)", Start.Screen());
            Assert.False((bool)Play.Call("PlanRoute", new Vector2Int(18, 12)));
            NoFaults();
        }
    }
}
