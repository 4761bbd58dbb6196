// Wild encounters, battles and trainers (../shared/jobs.md rows 6, 7), and the battle rules they rest on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Albefen.Host;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    public class BattleTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static ValleyData Data => Play.Get<ValleyData>("data");
        static ValleyBattle Fight => Play.Get<ValleyBattle>("battle");
        static string Do(params string[] commands) => Play.Do(commands);

        /// <summary>Waits (at most 20 s) until the screen shows one of the texts.</summary>
        internal static string Await(params string[] texts)
        {
            for (var i = 0; i < 40 && !texts.Any(Start.Screen().Contains); i++) Do("wait 0.5");
            return Start.Screen();
        }

        /// <summary>Paces left and right until the screen shows the text.</summary>
        static string Pace(string until)
        {
            for (var i = 0; i < 300 && !Start.Screen().Contains(until); i++) Do(i % 2 == 0 ? "right" : "left");
            return Start.Screen();
        }

        /// <summary>Knocks the foe down to 1 HP and strikes it with the first move until it falls.</summary>
        internal static string WinOne()
        {
            var (foe, lead, screen) = (Fight.Enemy, Play.Get<Creature>("active"), "");
            // A strike that misses leaves the foe standing, so it is tried again, the lead kept on its feet.
            for (var i = 0; i < 5 && (i == 0 || foe.hp > 0); i++)
            {
                (foe.hp, lead.hp) = (1, lead.Stat(Data.Species(lead.id), 0));
                Do("click Ataca", "ok");
                screen = Await("a l'è stanca.", "Cosa 't fas?");
            }
            return screen;
        }

        /// <summary>A new journey with a level-5 Castagnin (and any others), standing in zone 1.</summary>
        static void OnThePath(int x, int y, params string[] more)
        {
            Play.Boot();
            JobTests.NewJourney();
            foreach (var id in more.Prepend("CASTAGNIN")) Play.Progress.party.Add(Creature.Create(Data, id, 5));
            (Play.Progress.balls, Play.Progress.money) = (5, 100);
            Play.Call("LoadZone", 1, new Vector2Int(x, y));
            Start.Settle();
        }

        [Fact]
        public void WildCreaturesComeOutOfTheGrassAndAreFedCaughtBeatenAndLearnedFrom()
        {
            OnThePath(6, 7, "GUTIN");
            (Play.Progress.cheese, Play.Progress.herbs, Play.Progress.goldBalls) = (1, 1, 3);
            var first = Pace("[Battle]");
            Assert.Contains("salvaj a sört!", first);
            Assert.Contains("Scapa", first);
            var castagnin = Play.Progress.party[0];
            castagnin.hp = 20;
            Fight.Enemy.level = 1;   // a feeble foe that only whistles, so the lead stands through the bag turns
            Fight.Enemy.moves = new[] { "Sübi d'Alarm" };
            Fight.TryAfflict(castagnin, new Move { status = ValleyBattle.Poison, chance = 100 });
            Assert.Contains("VELEN", Do("click Bursa", "click Testun"));
            Await("Cosa 't fas?");
            Do("click Bursa", "click Erbe");
            Await("Cosa 't fas?");
            Assert.Null(Fight.Ailment(castagnin));
            Assert.Equal((0, 0), (Play.Progress.cheese, Play.Progress.herbs));
            Assert.Contains("Gutin a intra en bataja!", Do("click Squadra", "click Gutin"));
            Await("Cosa 't fas?");
            Assert.Equal("GUTIN", Play.Get<Creature>("active").id);
            var wild = Fight.Enemy;
            wild.hp = 1;
            for (var i = 0; i < 3 && Fight != null; i++) { Do("click Bursa", "click Castagneta d'or"); Await("Ciapà!", "Cosa 't fas?"); }
            Assert.Contains(Data.Species(wild.id).name + " a l'è cun ti!", Start.Screen());
            Assert.Contains(wild, Play.Progress.party);
            Do("ok", "ok");

            // The lead wins, grows to level 6, wants a fifth move and evolves.
            castagnin.hp = 30;
            castagnin.xp = Creature.Experience(6) - 1;
            castagnin.moves = new[] { "Culp 'd Cua", "Mors du Bosch", "Curassa 'd Riss", "Rutulà" };
            Pace("[Battle]");
            Assert.Contains("esperiensa · Liv. 6", WinOne());
            Assert.Contains("a völ amprende Riss ch'a Punzu", Do("ok"));
            Do("click Rutulà");
            Assert.Contains("Castagnin a l'è dventà Castagnas!", Await("dventà"));
            Assert.StartsWith("[Field]", Do("ok"));
            Assert.Equal(("CASTAGNAS", 6), (castagnin.id, castagnin.level));
            Assert.Equal(new[] { "Culp 'd Cua", "Mors du Bosch", "Curassa 'd Riss", "Riss ch'a Punzu" }, castagnin.moves);

            Pace("[Battle]");
            Assert.StartsWith("[Field]", Do("click Scapa", "wait 1"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void GianniSpotsThePlayerWalksUpFightsTwiceAndPays()
        {
            OnThePath(14, 6);
            Do("right", "right");
            Assert.Contains("Ehi! T'ses növ sül sentè?", Do("wait 2"));
            var walked = Play.Get<Transform>("markers").Find("gianni").position;
            Assert.Equal((16.5f, -5.5f), (walked.x, walked.y));   // from (16, 3) to the cell above the player
            var fight = Do("ok");
            Assert.Contains("Gianni at sfida!", fight);
            Assert.DoesNotContain("Scapa", fight);
            Assert.Contains("La bursa a l'è vöida.", Do("click Bursa"));   // no balls against a trainer
            Do("click Turna");
            Assert.Contains("+42 esperiensa", WinOne());
            Do("ok");
            Assert.Contains("Gianni a manda Passarot!", Await("a manda"));
            Assert.Contains("+75 palanche", WinOne());
            var lines = string.Join("\n", Enumerable.Range(0, 6).Select(_ => Do("ok", "wait 1")));
            Assert.Contains("T'has guadagnà 2 Castagnete e 40 palanche!", lines);
            Assert.Equal((215, 10), (Play.Progress.money, Play.Progress.balls));
            Assert.Contains("gianni", Play.Progress.flags);
            Assert.StartsWith("[Field]", Start.Screen());
            Assert.Contains("Bertu at speta", Start.Screen());

            // A gate guard's win gives a medal and a chapter of the story.
            Play.Progress.flags.AddRange(new[] { "bertu", "quiz" });
            Play.Progress.party[0] = Creature.Create(Data, "CASTAGNAS", 30);
            Play.Call("LoadZone", 4, new Vector2Int(8, 3));
            Do("up", "ok", "ok");
            Await("at sfida!");
            WinOne();
            Do("ok");
            Await("a manda");
            WinOne();
            lines = string.Join("\n", Enumerable.Range(0, 6).Select(_ => Do("ok", "wait 1")));
            Assert.Contains("T'has arsevü la Medaja du Parch!", lines);
            Assert.Contains("U Pas du Pis", lines);
            Assert.Contains("1 medaja", (string)Play.Call("SlotLine", 1));
            Assert.Empty(EngineLoop.Exceptions);
        }

        static float Damage(ValleyBattle battle, Creature attacker, Creature defender, string move) =>
            (float)typeof(ValleyBattle).GetMethod("BaseDamage", Any).Invoke(battle, new object[] { attacker, defender, Data.Move(move) });

        [Fact]
        public void DamageFollowsTypeAffinitiesOwnTypeWeatherAndAilments()
        {
            Play.Boot();
            Creature Make(string id) => Creature.Create(Data, id, 10);
            var (castagnin, gutin, brasin, rochin) = (Make("CASTAGNIN"), Make("GUTIN"), Make("BRASIN"), Make("ROCHIN"));
            var clear = new ValleyBattle(Data, null, new[] { gutin });
            // Same power: BOSCH on EVA ×2 and ×1.5 own type; BOSCH on ROCA ×2 against NURMAL's ×0.5.
            Assert.Equal(3f, Damage(clear, castagnin, gutin, "Mors du Bosch") / Damage(clear, castagnin, gutin, "Rutulà"), 3);
            Assert.Equal(6f, Damage(clear, castagnin, rochin, "Mors du Bosch") / Damage(clear, castagnin, rochin, "Rutulà"), 3);
            Assert.Contains("Bin fait!", clear.Use(castagnin, gutin, Data.Move("Mors du Bosch")));
            Assert.Contains("Poch efet.", clear.Use(castagnin, brasin, Data.Move("Mors du Bosch")));
            // Rain: EVA ×1.2, FÖ ×0.8; snow: ROCA defenders ×0.85, others ×1.
            var rain = new ValleyBattle(Data, null, new[] { castagnin }) { Weather = "rain" };
            var snow = new ValleyBattle(Data, null, new[] { castagnin }) { Weather = "snow" };
            Assert.Equal(1.2f, Damage(rain, gutin, brasin, "Get du Pesio") / Damage(clear, gutin, brasin, "Get du Pesio"), 3);
            Assert.Equal(0.8f, Damage(rain, brasin, gutin, "Fiama Giauna") / Damage(clear, brasin, gutin, "Fiama Giauna"), 3);
            Assert.Equal(0.85f, Damage(snow, castagnin, rochin, "Rutulà") / Damage(clear, castagnin, rochin, "Rutulà"), 3);
            Assert.Equal(1f, Damage(snow, castagnin, gutin, "Rutulà") / Damage(clear, castagnin, gutin, "Rutulà"), 3);
            // Burn takes a quarter off attack (NURMAL on EVA from a FÖ creature is the bare formula,
            // k + 2); burn drains max/12 and venom max/10 a round.
            var before = Damage(clear, brasin, gutin, "Culp 'd Cua");
            Assert.NotNull(clear.TryAfflict(brasin, new Move { status = ValleyBattle.Burn, chance = 100 }));
            Assert.Equal(0.75f, (Damage(clear, brasin, gutin, "Culp 'd Cua") - 2) / (before - 2), 3);
            Assert.Equal(brasin.Stat(Data.Species("BRASIN"), 0) / 12, clear.Residual(brasin, out _));
            Assert.NotNull(clear.TryAfflict(castagnin, new Move { status = ValleyBattle.Poison, chance = 100 }));
            Assert.Equal(castagnin.Stat(Data.Species("CASTAGNIN"), 0) / 10, clear.Residual(castagnin, out _));
        }

        [Fact]
        public void CatchChanceStaysWithinItsBounds()
        {
            Play.Boot();
            JobTests.NewJourney();
            var mine = Creature.Create(Data, "CASTAGNIN", 5);
            Play.Progress.party.Add(mine);
            Play.Set("active", mine);
            UnityEngine.Random.InitState(7);
            int Caught(Creature foe, bool gold)
            {
                Play.Set("battle", new ValleyBattle(Data, null, new[] { foe }));
                var caught = 0;
                for (var i = 0; i < 2000; i++)
                {
                    Play.Progress.balls = Play.Progress.goldBalls = 1;
                    var turn = (IEnumerator)Play.Call("Throw", gold);
                    turn.MoveNext();   // the roll is made before the animation
                    if ((bool)turn.GetType().GetFields(Any).First(f => f.Name.StartsWith("<caught>")).GetValue(turn)) caught++;
                }
                return caught;
            }
            // A hardy one at full health (0.2 × 0.25 = 0.05) is still caught 8% of the time.
            Assert.InRange(Caught(Creature.Create(Data, "CASTAGNAS", 10), false), 120, 205);
            // A worn-out one with a gold ball (well above 1) still escapes 5% of the time.
            var worn = Creature.Create(Data, "GRINOT", 10);
            worn.hp = 1;
            Assert.InRange(2000 - Caught(worn, true), 60, 145);
        }

        [Fact]
        public void ExperienceRaisesLevelsTeachesMovesAndEvolves()
        {
            Play.Boot();
            JobTests.NewJourney();
            var (lead, friend, fainted) = (Creature.Create(Data, "GRINOT", 5), Creature.Create(Data, "GUTIN", 5), Creature.Create(Data, "BRASIN", 5));
            fainted.hp = 0;
            Play.Progress.party.AddRange(new[] { lead, friend, fainted });
            Play.Set("active", lead);
            // Species xp × level × 2 / 14 in the wild (× 3 from a trainer); the others standing get half.
            var log = new List<string>();
            Play.Set("battle", new ValleyBattle(Data, null, new[] { Creature.Create(Data, "GRINOT", 10) }));
            Play.Call("AwardExperience", log);
            Play.Set("battle", new ValleyBattle(Data, Data.zones[1].entities[0], new[] { Creature.Create(Data, "GRINOT", 10) }));
            Play.Call("AwardExperience", log);
            Assert.Equal(("+71 esperiensa", "Squadra +35 esperiensa"), (log[0], log[1]));
            Assert.StartsWith("+107 esperiensa", log[2]);
            Assert.Equal(Creature.Experience(5), fainted.xp);

            // One reward may cross two levels; HP grows by the gain, and a move comes with level 6.
            var grinot = Creature.Create(Data, "GRINOT", 5);
            grinot.hp -= 4;
            var lessons = new Queue<(Creature, Move)>();
            Play.Call("Grow", grinot, Creature.Experience(7) - Creature.Experience(5), log, lessons, true);
            Assert.Equal((7, grinot.Stat(Data.Species("GRINOT"), 0) - 4), (grinot.level, grinot.hp));
            Assert.Contains("Grinot a amprend Dörmia Lunga!", log);
            Play.Call("Grow", grinot, int.MaxValue / 2, log, lessons, true);
            Assert.Equal((100, Creature.Experience(100)), (grinot.level, grinot.xp));

            // The starter becomes Castagnas at level 6 and learns its fourth move; at 9 the fifth waits for Teach.
            var castagnin = Creature.Create(Data, "CASTAGNIN", 5);
            Play.Call("Grow", castagnin, Creature.Experience(9) - Creature.Experience(5), log, lessons, true);
            Assert.Equal(("CASTAGNAS", 9), (castagnin.id, castagnin.level));
            Assert.Contains("CASTAGNAS", Play.Progress.caught);
            Assert.Contains((castagnin, "CASTAGNIN", "CASTAGNAS"), Play.Get<List<(Creature, string, string)>>("evolutions"));
            Assert.Equal((castagnin, Data.Move("Rutulà")), lessons.Single());
        }

        [Fact]
        public void AWornOutTeamWakesAtTheLastRestPlaceWithHalfTheMoney()
        {
            OnThePath(6, 7);
            Play.Progress.money = 75;
            Play.Progress.party[0].hp = 0;
            var screen = Pace("post d'arpos");   // the next encounter finds nobody standing
            Assert.Contains("t'has perdü 37 palanche", screen);
            Assert.StartsWith("[Field] zone 0 Ciüsa Pesio  cell (3, 5)", Do("ok"));
            Assert.Equal(38, Play.Progress.money);
            Assert.Equal(Play.Progress.party[0].Stat(Data.Species("CASTAGNIN"), 0), Play.Progress.party[0].hp);
            Play.Progress.money = 1;   // a single coin is not split
            Play.Call("Whiteout");
            Assert.DoesNotContain("perdü", Start.Screen());
            Assert.Equal(1, Play.Progress.money);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
