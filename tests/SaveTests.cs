// Saves, slots, options and the cloud sync, played from the title with typed input (jobs 2, 3 and 12).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Albefen.Tests
{
    /// <summary>
    /// Saves are checked both on screen and through the PlayerPrefs keys below.
    /// </summary>
    public class SaveTests
    {
        /// <summary>
        /// Slot 3's key is built from Slot2: replacing '2' with '3' gives
        /// "Albefen.ValPesio.v1.slot3", because the string has no other '2'.
        /// </summary>
        const string Slot1 = "Albefen.ValPesio.v1", Slot2 = "Albefen.ValPesio.v1.slot2";

        static void NoFaults() => Assert.Empty(EngineLoop.Exceptions);

        /// <summary>
        /// The first Salva picks the menu entry and the second confirms the save.
        /// </summary>
        static string SaveFromMenu() => Play.Do("esc", "click Salva", "click Salva");

        static string ToTitle() => Play.Do("esc", "click Titul");

        [Fact]
        public void SlotsContinueOverwriteAndDelete()
        {
            Play.Boot();
            JobTests.NewJourney();
            // From the door at (3, 5), "right 2" ends at (5, 5), the cell checked after
            // continuing.
            Play.Do("right 2");
            Assert.Contains("Viagi salvà.", SaveFromMenu());
            var title = ToTitle();
            Assert.Contains("> Cuntinüa", title);
            Assert.Contains("Partìe", title);
            Assert.Contains("cell (5, 5)", Play.Do("ok"));

            // Partìe -> Partìa 1 -> Növ viagi -> Scumensa -> Fumla: the new journey takes slot 1 once saved.
            ToTitle();
            var slots = Play.Do("click Partìe");
            Assert.Contains("Partìa 1 · Ciüsa", slots);
            Assert.Contains("Partìa 2 · vöida", slots);
            Play.Do("ok", "down", "ok", "down", "ok", "down", "ok", "ok", "ok", "ok", "ok");
            // The confirmation names slot 1, the slot this new journey will write to.
            Assert.Contains("Adess i t'ses ent la Partìa 1.", Play.Do("esc", "click Salva"));
            Play.Do("click Salva");
            ToTitle();
            // Loading ends at (3, 5), the new journey's start, not the earlier (5, 5), so slot 1
            // was overwritten.
            Assert.Contains("cell (3, 5)", Play.Do("click Partìe", "ok", "ok")); // Gioga
            Assert.True(Play.Progress.femaleAvatar);

            // Scancela twice empties the only slot and goes back to a bare title.
            ToTitle();
            title = Play.Do("click Partìe", "ok", "down 2", "ok", "down", "ok");
            Assert.StartsWith("[Title]", title);
            Assert.DoesNotContain("Cuntinüa", title);
            Assert.DoesNotContain("Partìe", title);
            // Deleting removes the key itself, not just its contents.
            Assert.False(PlayerPrefs.HasKey(Slot1));
            NoFaults();
        }

        [Fact]
        public void OptionsTranslateAndAreKept()
        {
            Play.Boot();
            // From the title, "down" and "ok" open the options, and the next "ok" switches the
            // language to Italian.
            var options = Play.Do("down", "ok", "ok");
            Assert.Contains("Opzioni", options);
            Assert.Contains("> Lingua · Italiano", options);
            Assert.Contains("Frecce · scegli", options);
            // Each "down, ok" after this changes the next option's value: music, effects, then
            // text speed.
            Assert.Contains("Musica · 75%", Play.Do("down", "ok"));
            Assert.Contains("Effetti sonori · 75%", Play.Do("down", "ok"));
            Assert.Contains("Velocità del testo · Veloce", Play.Do("down", "ok"));
            Assert.Equal(0.75f, ValleyMusic.Level);
            var title = Play.Do("esc");
            Assert.Contains("> Nuovo viaggio", title);
            Assert.Contains("Opzioni", title);
            // Prefs are reloaded before they are read, so the asserts see the stored values.
            PlayerPrefs.Reload();
            Assert.Equal("it", PlayerPrefs.GetString("Albefen.Lang"));
            Assert.Equal(0.75f, PlayerPrefs.GetFloat("Albefen.Sound"));
            Assert.Equal(2, PlayerPrefs.GetInt("Albefen.TextSpeed"));

            // Music at 0 fades out a playing clip (the game ships none, so one is handed to the player's cache).
            var music = Play.Get<ValleyMusic>("music");
            // This reads a private AudioSource field of the music object by its name.
            AudioSource Source(string name) => (AudioSource)typeof(ValleyMusic).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(music);
            ((Dictionary<string, AudioClip>)typeof(ValleyMusic).GetField("clips", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(music))["title"] = AudioClip.Create("title", 44100, 1, 44100, false);
            music.Play("title");
            Play.Do("wait 1");
            // The playing volume is the music level times 0.45: 0.45 × 0.75 = 0.3375.
            Assert.Equal(0.45f * 0.75f, Source("playing").volume);
            // This walks back to the music option and lowers it to 0, then waits a second for the
            // fade.
            Play.Do("down", "ok", "down", "ok", "ok", "ok", "wait 1");
            Assert.Equal(0f, ValleyMusic.Level);
            Assert.Equal(0f, Source("playing").volume);
            NoFaults();
        }

        [Fact]
        public void CloudGivesBackALostSlotUnlessLiveOpsIsOff()
        {
            Play.Boot();
            // Boot's FreshHome has just set this variable to the new home folder.
            var home = Environment.GetEnvironmentVariable("ALBEFEN_HOME");
            JobTests.NewJourney();
            Play.Do("right 2");
            SaveFromMenu();
            // The wait gives the cloud sync time to write.
            Play.Do("wait 9");
            // The cloud files hold the save as JSON inside a string, so the quote is escaped. An x
            // of 5 matches the cell reached by "right 2".
            Assert.Contains("x\\u0022:5", string.Concat(Array.ConvertAll(Directory.GetFiles(Path.Combine(home, "cloud")), File.ReadAllText)));

            // Local prefs lost, live features off: the slot stays empty.
            File.WriteAllText(Environment.GetEnvironmentVariable("ALBEFEN_REMOTE_CONFIG"), "{\"liveops_enabled\": false}");
            File.Delete(Path.Combine(home, "prefs.json"));
            // keepHome keeps the cloud folder, which still holds the earlier save.
            Play.Boot(keepHome: true);
            // A second passes, then the options are opened and closed, and Cuntinüa is still
            // absent.
            Assert.DoesNotContain("Cuntinüa", Play.Do("wait 1", "down", "ok", "esc"));
            Assert.False(PlayerPrefs.HasKey(Slot1));

            // Live features on again: the title's check brings the slot back from the cloud.
            File.Delete(Environment.GetEnvironmentVariable("ALBEFEN_REMOTE_CONFIG"));
            File.Delete(Path.Combine(home, "prefs.json"));
            Play.Boot(keepHome: true);
            Assert.Contains("> Cuntinüa", Play.Do("wait 1"));   // on the first title
            Assert.Contains("cell (5, 5)", Play.Do("ok"));
            NoFaults();
        }

        [Fact]
        public void MalformedSlotsAreRefusedWithoutACrash()
        {
            // The slots are written into a fresh home before booting, so Boot with keepHome sees
            // them.
            Services.FreshHome();
            PlayerPrefs.Reload();
            // Slot 1 is cut-off JSON, slot 2 is a whole save with version 2, and slot 3 is an
            // array instead of an object.
            PlayerPrefs.SetString(Slot1, "{\"version\":1,\"zone\":");
            PlayerPrefs.SetString(Slot2, "{\"version\":2,\"zone\":0,\"party\":[],\"reserve\":[],\"flags\":[],\"seen\":[]}");
            PlayerPrefs.SetString(Slot2.Replace('2', '3'), "[1,2]");
            PlayerPrefs.Save();
            Play.Boot(keepHome: true);
            // With no commands, Do only returns the current screen.
            Assert.Contains("> Cuntinüa", Play.Do());
            Assert.Contains("U viagi salvà as pöl nen dörbe.", Play.Do("ok"));
            var slots = Play.Do("ok", "click Partìe");
            Assert.Contains("Partìa 1 · as pöl nen dörbe", slots);
            Assert.Contains("Partìa 2 · Ciüsa · 0 medaje", slots); // another version still lists
            Assert.Contains("Partìa 3 · as pöl nen dörbe", slots);
            // "down, ok" picks slot 2 and "ok" tries to load it.
            Assert.Contains("U viagi salvà as pöl nen dörbe.", Play.Do("down", "ok", "ok")); // but does not load
            Assert.StartsWith("[Title]", Play.Do("ok"));
            NoFaults();
        }
    }
}
