// The game's data, loaded by ValleyGame's own Awake from Resources/ValPesio: the cross references that the
// jobs rely on hold.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    public class DataTests
    {
        [Fact]
        public void EveryReferenceInTheDataLeadsSomewhere()
        {
            Play.Boot();
            Assert.Empty(EngineLoop.Exceptions);
            var data = Play.Get<ValleyData>("data");
            for (int id = 0; id < data.zones.Length; id++)
            {
                var zone = data.zones[id];
                Assert.Equal(id, zone.id);
                Assert.Equal(zone.height, zone.rows.Length);
                Assert.All(zone.rows, row => Assert.Equal(zone.width, row.Length));
                // Every exit leads to a zone with a way back, as Travel needs.
                Assert.All(zone.exits, exit => Assert.Contains(data.zones[exit.id].exits, back => back.Crossing(exit.Cell, id)));
                Assert.All(zone.wild ?? new Encounter[0], wild => Assert.NotNull(data.Species(wild.id)));
                Assert.All(zone.entities.Where(resident => resident.tr?.team != null).SelectMany(resident => resident.tr.team),
                    member => Assert.NotNull(data.Species(member.id)));
            }
            foreach (var species in data.species)
            {
                Assert.All(species.moves, move => Assert.NotNull(data.Move(move.id)));
                Assert.True(string.IsNullOrEmpty(species.evolvesTo) || data.Species(species.evolvesTo) != null, species.id);
            }
            // The buildings stand in zones that exist, with a door in their plan and their residents outside.
            foreach (var building in Play.Get<Building[][]>("buildings").SelectMany(zone => zone))
            {
                Assert.Contains(building.plan, row => row.Contains('D'));
                Assert.All(building.residents ?? new string[0], id => Assert.Contains(data.zones[building.zone].entities, e => e.id == id));
            }
            // The league that Medals counts: lega-1 to lega-4 stand inside a league building.
            var league = Play.Get<Building[][]>("buildings").SelectMany(zone => zone).Where(building => building.kind == "league").SelectMany(building => building.residents).ToArray();
            Assert.All(Enumerable.Range(1, 4), i => Assert.Contains("lega-" + i, league));
            Play.Call("WorldMap", (System.Action)(() => { }));
            Assert.Equal(data.zones.Length, Play.Get<AtlasGeography>("atlasGeography").anchors.Select(anchor => anchor.zone).Distinct().Count());
        }
    }
}
