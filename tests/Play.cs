// Starts the game the way the start does (host/Start.cs), each test in its own home folder, and reads
// the game's own state back.
using System.Reflection;
using Albefen.Host;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Albefen.Tests
{
    internal static class Play
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static ValleyGame Boot(string remoteConfig = null, bool keepHome = false, bool touch = false)
        {
            if (!keepHome) Services.FreshHome(remoteConfig);
            PlayerPrefs.Reload();
            ValleyText.SetItalian(false);
            AuthenticationService.Instance.SignOut();
            // Devices outlive a boot: no pad, a touch screen only on a phone (as ALBEFEN_TOUCH makes the start),
            // and no pointer left resting over where a button will be.
            InputFeed.ConnectGamepad(false);
            Application.isMobilePlatform = touch;
            InputFeed.ConnectTouchscreen(touch);
            InputFeed.PointerMove(new Vector2(-1, -1));
            return Start.Boot();
        }

        /// <summary>Runs the commands as typed at the start, and gives the screen after them.</summary>
        public static string Do(params string[] commands)
        {
            foreach (var command in commands) Start.Command(command);
            return Start.Screen();
        }

        public static T Get<T>(string field) => (T)typeof(ValleyGame).GetField(field, Any).GetValue(Start.Game);

        public static void Set(string field, object value) => typeof(ValleyGame).GetField(field, Any).SetValue(Start.Game, value);

        public static object Call(string method, params object[] arguments) =>
            typeof(ValleyGame).GetMethod(method, Any, null, System.Array.ConvertAll(arguments, a => a.GetType()), null)
                .Invoke(Start.Game, arguments);

        public static Progress Progress => Get<Progress>("progress");
    }
}
