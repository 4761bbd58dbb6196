// The three service parts: PlayerSave over the cloud replacement and LiveOps over the remote config.
using System.Threading.Tasks;
using Xunit;

namespace Albefen.Tests
{
    /// <summary>
    /// No game is booted here: each test signs in through Services and then calls PlayerSave or
    /// LiveOps directly.
    /// </summary>
    public class ServicePartsTests
    {
        public class Record { public string name; public int money; }

        [Fact]
        public async Task PlayerSaveRoundTripsThroughBothOverloads()
        {
            Services.FreshHome();
            Assert.True(Services.SignIn());

            Assert.True(await PlayerSave.SaveAsync(new Record { name = "Gioanin", money = 120 }));
            var loaded = await PlayerSave.LoadAsync<Record>();
            Assert.Equal("Gioanin", loaded.name);
            Assert.Equal(120, loaded.money);

            Assert.True(await PlayerSave.SaveAsync("slot-2", "{\"money\":7}"));
            Assert.Equal("{\"money\":7}", await PlayerSave.LoadAsync("slot-2", "none"));
            // A key that was never saved gives back the default passed in.
            Assert.Equal("none", await PlayerSave.LoadAsync("slot-3", "none"));
            Assert.Equal(120, (await PlayerSave.LoadAsync<Record>(PlayerSave.SlotKey, null)).money);
        }

        [Fact]
        public async Task PlayerSaveFallsBackWhenSignInFailed()
        {
            Services.FreshHome();
            // online: false sets ALBEFEN_OFFLINE, so sign-in reports failure.
            Assert.False(Services.SignIn(online: false));

            // After a failed sign-in, every save returns false and every load returns the default
            // it was given.
            Assert.False(await PlayerSave.SaveAsync("slot-1", "data"));
            Assert.False(await PlayerSave.SaveAsync(5));
            Assert.Equal("fallback", await PlayerSave.LoadAsync("slot-1", "fallback"));
            Assert.Equal(9, await PlayerSave.LoadAsync(9));
        }

        [Theory]
        [InlineData("{\"liveops_enabled\": false}", false)]
        [InlineData("{\"other\": 1}", true)]
        public async Task LiveOpsReadsTheStoredFlagOrTheDefault(string config, bool expected)
        {
            // The JSON is written to the home's remote-config file.
            Services.FreshHome(config);
            Assert.True(Services.SignIn());
            Assert.Equal(expected, await LiveOps.IsEnabledAsync());
        }
    }
}
