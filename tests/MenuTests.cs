// Favours and the guard's quiz (job 8), the pause menu "Quadernet" (job 9), the shop and feeding (job 10),
// each played with typed input from a new journey (see ../shared/jobs.md).
using System.Linq;
using Albefen.Host;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    public class MenuTests
    {
        static void NoFaults() => Assert.Empty(EngineLoop.Exceptions);

        /// <summary>A new journey with the starter in the party, at the house's door.</summary>
        static Progress Journey(params string[] party)
        {
            Play.Boot();
            JobTests.NewJourney();
            var progress = Play.Progress;
            foreach (var id in party.Length == 0 ? new[] { "CASTAGNIN" } : party)
            {
                progress.party.Add(Creature.Create(Play.Get<ValleyData>("data"), id, 5));
                progress.caught.Add(id);
                progress.seen.Add(id);
            }
            return progress;
        }

        /// <summary>Opens the pause menu and picks the entry at index (two columns, row by row).</summary>
        static string Entry(int index) =>
            Play.Do("esc", "down " + index / 2, index % 2 == 1 ? "right" : "wait 0", "ok");

        /// <summary>Puts the player at a cell of a zone, looking the way of the last step.</summary>
        static void Place(int zone, int x, int y) => Play.Call("LoadZone", zone, new Vector2Int(x, y));

        [Fact]
        public void PauseMenuEntriesOpenTheirScreensAndGoBack()
        {
            // A medal, a found story and the first chapter, so each screen has something to show.
            Journey().flags.AddRange(new[] { "elsa", "story/ciusa/funtana", "viagi/prolog" });
            // Each screen by its heading and a piece of its content, then back to the menu with Esc.
            var screens = new[] {
                ("Squadra", "Guida · Castagnin"), ("Bestiari dla valada", "1/9 viste"), ("Carta dla valada", "Et ses sì"),
                ("Superlega 'd Cuni: 0/4", "1/2 medaje"), ("Tipi e debuleze", "In atach ·"), ("U viagi", "> La nebia"),
                ("Favur", "Gnün a t'ha encù ciamà en favur."), ("Storie dla valada", "> La funtana 'd piassa"),
                ("Upsiun", "> Lenga · Piemunteis"), ("Salva", "Adess i t'ses ent la Partìa 1.") };
            for (int i = 0; i < screens.Length; i++)
            {
                var screen = Entry(i);
                Assert.True(screen.Contains("\n" + screens[i].Item1 + "\n") && screen.Contains(screens[i].Item2), screen);
                Assert.Contains("Quadernet", Play.Do("esc"));
                Assert.StartsWith("[Field]", Play.Do("esc"));
            }
            // A chapter shows its own picture, credited under it, then the field again.
            Entry(5);
            Assert.Contains("Foto: Ciüsa Pesio ·", Play.Do("ok"));
            Assert.StartsWith("[Field]", Play.Do("ok", "ok"));
            // Squadra shows the party; a member's page fills a slot freed by a repeated move, and back with its Turna.
            Play.Progress.party[0].moves = new[] { "Culp 'd Cua", "Culp 'd Cua", "Mors du Bosch" };
            Assert.Contains("> Castagnin · Liv. 5", Entry(0));
            Assert.Contains("· Curassa 'd Riss", Play.Do("ok"));
            Assert.Contains("Squadra", Play.Do("click Turna"));
            Assert.Contains("Quadernet", Play.Do("click Turna"));
            // The almanac's tabs filter its tiles: "Ciapà" keeps only the caught starter.
            Play.Do("esc");
            var almanac = Entry(1);
            Assert.Contains("  02\n", almanac);
            almanac = Play.Do("up", "right 2", "ok");
            Assert.Contains("Castagnin", almanac);
            Assert.DoesNotContain("  02\n", almanac);
            Assert.Contains("Quadernet", Play.Do("click Turna"));
            // The atlas, its anchors out of zone order: its list, then the zone's own map, and back to the menu.
            Play.Do("esc");
            System.Array.Reverse(Play.Get<AtlasGeography>("atlasGeography").anchors);
            Assert.Contains("Ciüsa Pesio / 44.", Entry(2));
            Assert.Contains("> Carta dla valada", Play.Do("ok", "ok"));
            Assert.Contains("Quadernet", Play.Do("esc"));
            // "Salva" saves; "Turna" closes the menu; "Titul" goes back to the title, which continues the journey.
            Play.Do("esc");
            Entry(9);
            Assert.Contains("Viagi salvà.", Play.Do("ok"));
            Assert.StartsWith("[Field] zone 0", Entry(11));
            var title = Entry(10);
            Assert.StartsWith("[Title]", title);
            Assert.Contains("> Cuntinüa", title);
            Assert.StartsWith("[Field] zone 0", Play.Do("ok"));
            Assert.Single(Play.Progress.party);
            NoFaults();
        }

        [Fact]
        public void FavourIsAskedAndDoneAndTheGuardAsksHerQuiz()
        {
            var progress = Journey();
            // Teresa, at (5, 10) in the first zone, asks for a Passarot.
            Place(0, 6, 10);
            Assert.Contains("Parla", Play.Do("left"));
            var ask = Play.Do("ok");
            Assert.Contains("Na dumanda", ask);
            Assert.Contains("Passarot da davsin", ask);
            Assert.StartsWith("[Field]", Play.Do("ok", "ok"));
            Assert.Contains("> Da fè · Passarot", Entry(6));
            Play.Do("esc", "esc");
            // With one in the party she thanks and pays: 2 Testun and 30 palanche, once.
            progress.party.Add(Creature.Create(Play.Get<ValleyData>("data"), "PASSAROT", 5));
            Assert.Contains("Oh, en Passarot!", Play.Do("ok"));
            Assert.Contains("T'has arsevü 2 Testun e 30 palanche!", Play.Do("ok"));
            Assert.StartsWith("[Field]", Play.Do("ok"));
            Assert.Equal((30, 2), (progress.money, progress.cheese));
            Assert.Contains("Ades u passarot a canta", Play.Do("ok"));
            Play.Do("ok");
            Assert.Equal(30, progress.money);
            var book = Entry(6);
            Assert.Contains("1/2 favur fait.", book);
            Assert.Contains("> Fait · Passarot", book);
            Play.Do("esc", "esc");
            // Elsa, the guard in zone 4, asks three questions; a wrong answer sends the player back.
            Place(4, 8, 2);
            Assert.Contains("Guardia-parch Elsa", Play.Do("up"));
            Assert.Contains("rispund a 3 dumande", Play.Do("ok", "ok"));
            Play.Do("ok");
            var quiz = Play.Get<ValleyData>("data").quiz;
            string Answer(bool right)
            {
                var asked = quiz.First(q => Start.Screen().Contains(q.question));
                return Play.Do("click " + (right ? asked.answers[0] : asked.answers[1]));
            }
            Answer(false); Answer(true);
            Assert.Contains("2 rispòste giüste sü 3", Answer(true));
            Assert.StartsWith("[Field]", Play.Do("ok"));
            Assert.DoesNotContain("quiz", progress.flags);
            Play.Do("ok", "ok", "ok");
            Answer(true); Answer(true);
            Assert.Contains("fame vede che t'sai dcò trategnì", Answer(true));
            Assert.Contains("quiz", progress.flags);
            NoFaults();
        }

        [Fact]
        public void ShopAtTheCertusaSellsAndFoodHealsFromTheParty()
        {
            var progress = Journey();
            progress.money = 100;
            // The rest place's counter in zone 2: up to its door, in, and face the counter.
            Place(2, 5, 5);
            Assert.Contains("Intra · Arpos dla Certusa", Play.Do("up"));
            Assert.Contains("Arpos e cüra", Play.Do("ok", "up", "left", "up"));
            Assert.Contains("> Butega", Play.Do("ok", "down"));
            var shop = Play.Do("ok");
            Assert.Contains("Palanche: 100", shop);
            Assert.Contains("> Castagneta · 20", shop);
            shop = Play.Do("down 2", "ok");
            Assert.Contains("Grassie! Testun ent la bursa.   Palanche: 85", shop);
            Assert.Contains("> Testun · 15", shop);
            Assert.Equal((85, 1), (progress.money, progress.cheese));
            // Too dear: nothing is taken.
            Assert.Contains("T'has nen abasta palanche per Bagna cauda.", Play.Do("down 3", "ok"));
            Assert.Equal((85, 0), (progress.money, progress.bagna));
            Assert.StartsWith("[Field]", Play.Do("esc", "esc"));
            // A hurt starter eats the Testun from the party menu: 20 PV back, and the Testun is gone.
            progress.party[0].hp = 5;
            Assert.Contains("> Castagnin · Liv. 5 · 5/35 PV", Entry(0));
            var member = Play.Do("ok");
            Assert.Contains("Testun ×1", member);
            member = Play.Do("down", "ok");
            Assert.Contains("Castagnin · Liv. 5 · 25/35 PV", member);
            Assert.DoesNotContain("Testun ×", member);
            Assert.Equal((25, 0), (progress.party[0].hp, progress.cheese));
            NoFaults();
        }

        [Fact]
        public void ReserveSwapsIntoAFullPartyAndTakesADeposit()
        {
            var progress = Journey("CASTAGNIN", "GUTIN", "BRASIN", "GRINOT", "PASSAROT", "ROCHIN");
            var owl = Creature.Create(Play.Get<ValleyData>("data"), "GUFET", 7);
            progress.reserve.Add(owl);
            var gutin = progress.party[1];
            gutin.hp = 1;
            Place(2, 5, 5);
            Play.Do("up", "ok", "up", "left", "up", "ok");
            var reserve = Play.Do("down 2", "ok");
            Assert.Contains("Squadra 6/6 · Riserva 1", reserve);
            Assert.Contains("> Gufet · Liv. 7", reserve);
            // A full party: the owl takes the place of the one picked, who rests in the reserve healed.
            Assert.Contains("La squadra a l'è piena", Play.Do("ok"));
            reserve = Play.Do("down", "ok");
            Assert.Contains("> Gutin · Liv. 5 · 36/36 PV", reserve);
            Assert.Same(owl, progress.party[1]);
            // "Lassa en riserva" sends one away; then the reserve's one joins at the end.
            Play.Do("down", "ok");
            reserve = Play.Do("ok");
            Assert.Contains("Squadra 5/6 · Riserva 2", reserve);
            Play.Do("ok");
            Assert.Equal(6, progress.party.Count);
            Assert.Same(gutin, progress.party[5]);
            Assert.Equal("CASTAGNIN", progress.reserve.Single().id);
            NoFaults();
        }
    }
}
