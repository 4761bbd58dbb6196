// Stand-in for Unity Services Core and Authentication: a plain local sign-in, no server. The player id is
// made once and kept in $ALBEFEN_HOME/player-id (default ~/.albefen), so a later run is the same player.
// Setting ALBEFEN_OFFLINE=1 makes sign-in fail, as it does with no network.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        internal static string Home =>
            Environment.GetEnvironmentVariable("ALBEFEN_HOME") is { Length: > 0 } home
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".albefen");
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public sealed class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                throw new InvalidOperationException("Unity Services are not initialized");
            if (Environment.GetEnvironmentVariable("ALBEFEN_OFFLINE") == "1")
                throw new IOException("no connection to the sign-in service");
            var file = Path.Combine(UnityServices.Home, "player-id");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(UnityServices.Home);
                File.WriteAllText(file, Guid.NewGuid().ToString("N"));
            }
            PlayerId = File.ReadAllText(file).Trim();
            IsSignedIn = true;
            return Task.CompletedTask;
        }

        public void SignOut()
        {
            IsSignedIn = false;
            PlayerId = null;
        }
    }
}
