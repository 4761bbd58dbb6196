// The start (the engine's part only): builds the scene that Unity would load around the game's real
// ValleyGame, runs its frames, turns typed commands into the stand-in's devices and prints the stand-in's
// plain picture of the screen: the visible texts, the mode, the zone and the player's cell.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Albefen;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Albefen.Host
{
    public static class Start
    {
        /// <summary>
        /// Length of one frame in seconds; wait, hold and press turn their seconds into frame
        /// counts by dividing by it and truncating, so "wait 2" runs about 120 frames and a
        /// fraction under one frame runs none.
        /// </summary>
        public const float Frame = 1f / 60f;
        /// <summary>
        /// Lets Field and LoadScene reach ValleyGame's private fields, such as followCamera, map,
        /// zone, mode and cell, by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Set by LoadScene. While it is null, Field returns null, so Screen prints an empty header
        /// instead of throwing.
        /// </summary>
        public static ValleyGame Game { get; private set; }

        /// <summary>Signs in through the start-up methods, then loads the scene: camera, map and game.</summary>
        public static ValleyGame Boot()
        {
            // LoadScene is stored as EngineLoop.SceneLoader and also passed to RunInitializers.
            // Settle then runs frames until the screen stops changing, so the game that Boot
            // returns has already passed its first frames.
            EngineLoop.Reset();
            EngineLoop.SceneLoader = LoadScene;
            EngineLoop.RunInitializers(LoadScene);
            Settle();
            return Game;
        }

        static void LoadScene()
        {
            var cameraObject = new GameObject("Main Camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 6f;
            camera.backgroundColor = new Color(0.31f, 0.47f, 0.27f);
            cameraObject.AddComponent<PixelPerfectCamera>();
            var map = new GameObject("Map").AddComponent<SpriteRenderer>();
            // Serialized fields are in place before Awake, as a scene sets them.
            var host = new GameObject("Valley");
            // The host is inactive while ValleyGame is added. Both fields are then set by
            // reflection, and only afterwards does SetActive(true) bring the component to life. If
            // the order were reversed, the game would start with a null camera and map.
            host.SetActive(false);
            Game = host.AddComponent<ValleyGame>();
            // If ValleyGame renames either field, GetField returns null and SetValue fails with a
            // NullReferenceException at boot.
            typeof(ValleyGame).GetField("followCamera", Any).SetValue(Game, camera);
            typeof(ValleyGame).GetField("map", Any).SetValue(Game, map);
            host.SetActive(true);
        }

        public static void Frames(int count)
        {
            // After each tick, InputFeed.EndFrame is called. The loop stops early once a quit has
            // been requested, so the remaining frames are dropped.
            for (var i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Tick(Frame);
                InputFeed.EndFrame();
            }
        }

        /// <summary>Runs frames until the screen's texts stay the same for half a second (at most 20 s).</summary>
        public static void Settle()
        {
            var last = Screen();
            // still counts consecutive frames whose Screen text matches the frame before. Thirty
            // such frames at 1/60 s make half a second. n stops a screen that never settles after
            // 1200 frames, which is 20 s.
            for (int still = 0, n = 0; still < 30 && n < 1200; n++)
            {
                Frames(1);
                var now = Screen();
                still = now == last ? still + 1 : 0;
                last = now;
            }
        }

        /// <summary>
        /// Gives null when there is no game or no field of that name.
        /// </summary>
        static object Field(string name) => Game == null ? null : typeof(ValleyGame).GetField(name, Any)?.GetValue(Game);

        /// <summary>The stand-in's picture of the screen.</summary>
        public static string Screen()
        {
            var text = new StringBuilder();
            var zone = Field("zone") as Zone;
            text.Append($"[{Field("mode")}] zone {zone?.id} {zone?.name}  cell {Field("cell")}\n");
            foreach (var label in EngineLoop.All<Text>(false))
            {
                if (!label.enabled || string.IsNullOrWhiteSpace(label.text)) continue;
                var button = label.GetComponentInParent<Button>();
                // Text inside a Button gets "> " when that button is the EventSystem's selected
                // object and two spaces otherwise, so button captions line up and the cursor
                // shows. Plain labels get no mark.
                var mark = button != null && Selected(button) ? "> " : button != null ? "  " : "";
                // Line breaks become " / " so that each label stays on one output line.
                text.Append(mark).Append(label.text.Replace("\n", " / ")).Append('\n');
            }
            return text.ToString();
        }

        static bool Selected(Button button) => EventSystemSelected() == button.gameObject;

        static GameObject EventSystemSelected() => UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;

        /// <summary>
        /// Command names are matched case-insensitively. "ok" and "enter" both give Enter, and
        /// "menu" and "esc" both give Escape.
        /// </summary>
        static readonly Dictionary<string, Key> Keys = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["up"] = Key.UpArrow, ["down"] = Key.DownArrow, ["left"] = Key.LeftArrow, ["right"] = Key.RightArrow,
            ["w"] = Key.W, ["a"] = Key.A, ["s"] = Key.S, ["d"] = Key.D, ["enter"] = Key.Enter, ["ok"] = Key.Enter,
            ["space"] = Key.Space, ["esc"] = Key.Escape, ["menu"] = Key.Escape, ["tab"] = Key.Tab, ["m"] = Key.M,
            ["back"] = Key.Backspace,
        };

        /// <summary>Runs one typed command; false when the user quits.</summary>
        public static bool Command(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and keep the reading going.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            var verb = words[0].ToLowerInvariant();
            // Both helpers read an optional word and fall back when it is absent or does not
            // parse. Seconds defaults to 1 and parses with the invariant culture, so "0.5" reads
            // the same on every machine.
            int Number(int i, int fallback) => words.Length > i && int.TryParse(words[i], out var n) ? n : fallback;
            float Seconds(int i) => words.Length > i && float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1f;
            switch (verb)
            {
                case "quit": case "exit": return false;
                case "wait": Frames((int)(Seconds(1) / Frame)); break;
                case "key": InputFeed.Tap(Enum.Parse<Key>(words[1], true)); Frames(1); break;
                case "hold":
                    // Keys joined by '+' are held together, e.g. LeftShift+right.
                    var held = words[1].Split('+').Select(name => Keys.TryGetValue(name, out var k) ? k : Enum.Parse<Key>(name, true)).ToArray();
                    foreach (var k in held) InputFeed.Press(k);
                    Frames((int)(Seconds(2) / Frame));
                    foreach (var k in held) InputFeed.Release(k);
                    break;
                // tap and press take screen pixels, and a missing coordinate counts as 0. press
                // holds the pointer for the third word's seconds, default 1.
                case "tap": InputFeed.PointerTap(new Vector2(Number(1, 0), Number(2, 0))); Frames(1); break;
                case "press":
                    InputFeed.PointerDown(new Vector2(Number(1, 0), Number(2, 0))); Frames((int)(Seconds(3) / Frame)); InputFeed.PointerUp();
                    break;
                case "cell":
                    var camera = (Camera)Field("followCamera");
                    // A map cell's centre is the world point (x + 0.5, -(y + 0.5)), so rows run
                    // downward. With the camera at the origin, orthographicSize 6 and a 1280x720
                    // screen, one unit is 60 pixels, so "cell 3 2" taps (850, 210).
                    var screen = camera.WorldToScreenPoint(new Vector3(Number(1, 0) + 0.5f, -(Number(2, 0) + 0.5f), 0f));
                    InputFeed.PointerTap(new Vector2(screen.x, screen.y)); Frames(1);
                    break;
                case "click":
                    var caption = string.Join(" ", words.Skip(1));
                    // The shortest matching caption wins, so a row is pressed before a box whose body holds the words.
                    var target = UiFeed.ActiveButtons()
                        .Select(b => (b, t: b.GetComponentsInChildren<Text>().Where(t => t.text.Contains(caption, StringComparison.OrdinalIgnoreCase))
                            .Select(t => t.text.Length).DefaultIfEmpty(int.MaxValue).Min()))
                        .Where(m => m.t < int.MaxValue).OrderBy(m => m.t).Select(m => m.b).FirstOrDefault();
                    // Matching is a case-insensitive substring test. When nothing matches, the
                    // caption is reported and nothing is clicked.
                    if (target == null) Console.WriteLine("no button: " + caption); else UiFeed.Click(target);
                    break;
                case "pad":
                    // A gamepad is connected before the tap so the button has a device to come
                    // from. The word must name a GamepadButton value.
                    InputFeed.ConnectGamepad(true);
                    InputFeed.Tap(Enum.Parse<GamepadButton>(words[1], true)); Frames(1);
                    break;
                default:
                    if (!Keys.TryGetValue(verb, out var key)) { Console.WriteLine("unknown command: " + line); return true; }
                    // The optional count repeats the key, default 1, and a count of 0 or less taps
                    // nothing. Settling after each tap lets the screen finish reacting before the
                    // next tap, so "down 3" moves three steps.
                    for (var i = Number(1, 1); i > 0; i--)
                    {
                        InputFeed.Tap(key);
                        Frames(1);
                        Settle();
                    }
                    break;
            }
            Settle();
            // Returns false once the game has asked to quit, which ends Main's loop just as "quit"
            // does.
            return !EngineLoop.QuitRequested;
        }

        public static void Main(string[] args)
        {
            // Commands come from the file named by the first argument, or else from standard
            // input. Each one is echoed with "> " before the screen it produces, so the output
            // reads as a transcript.
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            // A phone: the touch screen is the pointer, and the HUD builds its stick.
            if (Environment.GetEnvironmentVariable("ALBEFEN_TOUCH") == "1") { Application.isMobilePlatform = true; InputFeed.ConnectTouchscreen(true); }
            Boot();
            Console.Write(Screen());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (!Command(line)) break;
                Console.Write(Screen());
            }
        }
    }
}
