// Signs in the way the engine does at start: PlayerAuthentication's start-up methods in Unity's order, each
// test with its own home folder (saves, prefs and cloud data) and remote config file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Albefen.Tests
{
    /// <summary>
    /// Tests run one at a time, because the home, config and offline settings are process-wide
    /// environment variables.
    /// </summary>
    internal static class Services
    {
        /// <summary>
        /// Each call uses a new GUID-named folder under the temp path, so no test sees another's
        /// saves.
        /// </summary>
        public static string FreshHome(string remoteConfigJson = null)
        {
            var home = Path.Combine(Path.GetTempPath(), "albefen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("ALBEFEN_HOME", home);
            var config = Path.Combine(home, "remote-config.json");
            if (remoteConfigJson != null) File.WriteAllText(config, remoteConfigJson);
            // The config path is set even when no file is written, so a null argument leaves the
            // path pointing to a missing file.
            Environment.SetEnvironmentVariable("ALBEFEN_REMOTE_CONFIG", config);
            return home;
        }

        public static bool SignIn(bool online = true)
        {
            // Setting a variable to null removes it.
            Environment.SetEnvironmentVariable("ALBEFEN_OFFLINE", online ? null : "1");
            AuthenticationService.Instance.SignOut();
            // This finds the static non-public methods marked RuntimeInitializeOnLoadMethod,
            // ordered by their LoadType enum value.
            var start = typeof(PlayerAuthentication).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).OrderBy(x => x.a.LoadType);
            foreach (var (method, _) in start) method.Invoke(null, null);
            // Sign-in gets up to five seconds. If the task is still unfinished it returns false,
            // and a faulted task makes Wait throw.
            return PlayerAuthentication.SignedIn.Wait(5000) && PlayerAuthentication.SignedIn.Result;
        }
    }
}
