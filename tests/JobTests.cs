// One test a job, each played from the start with typed input as a player would (see ../shared/jobs.md).
using System.Linq;
using Albefen.Host;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    public class JobTests
    {
        static void NoFaults() => Assert.Empty(EngineLoop.Exceptions);

        /// <summary>Starts a journey and hears Mama out, leaving the player at the house's door.</summary>
        internal static string NewJourney() => Play.Do("ok", "ok", "ok", "ok", "ok", "ok");

        [Fact]
        public void TitleShowsItsChoicesAndAJourneyStarts()
        {
            Play.Boot();
            var title = Start.Screen();
            Assert.StartsWith("[Title]", title);
            Assert.Contains("> Növ viagi", title);
            Assert.Contains("Upsiun", title);
            Assert.DoesNotContain("Cuntinüa", title);
            Assert.StartsWith("[Field] zone 0", NewJourney());
            Assert.Contains("cell (3, 7)", Play.Do("down 2"));
            NoFaults();
        }
    }
}
