/*
 * Drives the valley's menus and panels: stories found on the map, talks and favours with
 * residents, the notebooks of favours and stories, the options, the shop and feeding, the three
 * save slots and the chapter beats. Progress lives in string flags read with Has and written with
 * Remember, and Save is called after each change that should last. Most panels set the mode to
 * Panel, refresh the HUD, then hand hud.Show label and action pairs whose actions open the next
 * panel or go back to Field. Listings page five at a time by offset, and slots are numbered 1 to 3
 * with UseSlot deciding where later saves go.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace Albefen
{
	public sealed partial class ValleyGame : MonoBehaviour
	{
		// The nearest findable story here, whichever way you are looking.
		// A found site yields its place to anything new.
		private Discovery NearbyDiscovery()
		{
			// A zone with no discoveries array is treated as having none.
			Discovery[] sites = zone.discoveries ?? Array.Empty<Discovery>();
			// A site in the facing cell wins whether found or not; only failing that does a site
			// under the player count, and then only while unfound, so standing on a found site
			// with nothing ahead gives null.
			return sites.FirstOrDefault(site => site.Cell == Facing)
				?? sites.FirstOrDefault(site => site.Cell == cell && !Has(DiscoveryFlag(site)));
		}

		// A story told at its own post. The journal's scrap is kept the
		// first time the story is heard aloud.
		private void Examine(Discovery site)
		{
			mode = Mode.Panel;
			UpdateHud();
			// The second line is chosen when the panel opens, from whether the story's flag was
			// already kept.
			hud.Show(site.title, Has(DiscoveryFlag(site)) ? "Già scrit ent u Quadernet." : "Et ses rivà a en post da cunose.",
				(DiscoveryAction(site), () =>
				{
					// Checked again inside the action so rereading a known story neither saves,
					// redraws markers nor plays the gain sound; the flag is set before Save so the
					// saved state holds it.
					if (!Has(DiscoveryFlag(site)))
					{
						Remember(DiscoveryFlag(site));
						Save();
						RedrawMarkers();
						Sfx("gain", 1f);
					}
					// The story itself is shown on every reading, first or not.
					ShowView(ViewOf(site), site.title, site.lines);
				}),
				("Turna", Field));
		}

		// A favour first, then the rest of what the person has to say.
		private void Converse(Resident resident)
		{
			// While a favour is unfinished it takes over the talk entirely, so the resident's
			// ordinary lines are reached only once the quest flag is kept.
			if (resident.HasQuest && !Has("quest/" + resident.quest.id))
			{
				Favour(resident);
				return;
			}
			// Residents with no lines fall back to a single stock line.
			string[] words = resident.talk != null && resident.talk.Length > 0 ? resident.talk : new[] { "Bun viagi per la valada!" };
			if (resident.lore != null && resident.lore.Length > 0)
			{
				// A curiosity opens a little menu, with the way onward
				// beside it. The rest of what they have to say waits
				// behind "Cuntinüa".
				mode = Mode.Panel;
				UpdateHud();
				var items = new List<(string, Action)>();
				// The first line is the panel text, so the continue row appears only when there
				// are further lines.
				if (words.Length > 1)
				{
					items.Add(("Cuntinüa", () => Dialogue("La valada", words.Skip(1).ToArray(), null)));
				}
				items.Add((resident.loreTopic, () => Dialogue(resident.loreTopic, resident.lore, null)));
				// Each exit is given a heading from the resident's cell, for example an exit at
				// offset (-4, 1) gives the west label, with the zone name looked up by indexing
				// data.zones with exit.id.
				items.Add(("Per andua?", () => Dialogue("I sentè", zone.exits.Select(exit =>
					RouteHeading(exit.Cell - resident.Cell) + " · " + data.zones[exit.id].name).ToArray(), null)));
				items.Add(("Turna", Field));
				hud.Show("Due parole", words[0], items.ToArray());
			}
			else
			{
				Dialogue("La valada", words, null);
			}
		}

		// A neighbour's wish. Bring the named creature to the party; the
		// thanks arrives with it.
		private void Favour(Resident resident)
		{
			Quest quest = resident.quest;
			// Any party member of the wanted species counts; the creature stays in the party.
			bool brought = progress.party.Any(member => member.id == quest.want);
			if (!brought)
			{
				// The ask flag is kept and saved only the first time; it is what lets the favour
				// notebook list the favour as open.
				if (!Has("ask/" + quest.id))
				{
					Remember("ask/" + quest.id);
					Save();
				}
				Dialogue("Na dumanda", quest.ask, () => { RedrawMarkers(); Field(); });
				return;
			}
			// Setting the quest flag first ends the favour route in Converse for good.
			Remember("quest/" + quest.id);
			RedrawMarkers();
			if (!string.IsNullOrEmpty(quest.item))
			{
				// AddItem ignores ids it does not know, so an unknown item reward adds nothing.
				AddItem(quest.item, quest.amount);
			}
			progress.money += quest.coins;
			Save();
			Sfx("gain", 1f);
			var reward = new List<string>();
			// The reward text names the item only for a positive amount and the coins only when
			// above zero, joined with " e ", e.g. 2 of an item and 30 coins.
			if (!string.IsNullOrEmpty(quest.item) && quest.amount > 0)
			{
				reward.Add(quest.amount + " " + Ware(quest.item).name);
			}
			if (quest.coins > 0)
			{
				reward.Add(quest.coins + " palanche");
			}
			Dialogue("Grassie!", new[] { quest.thanks, "T'has arsevü " + string.Join(" e ", reward) + "!" }, null);
		}

		// Every favour anywhere, with who asked for it.
		private IEnumerable<(Zone area, Resident person)> Favours() =>
			data.zones.SelectMany(area => area.entities.Where(e => e.HasQuest)
				.Select(e => (area, e)));

		// A favour counts as done once it has been heard through to its
		// thanked end. The thanks is kept, so the please is never asked
		// again.
		private bool FavourDone(Resident person) =>
			Has("quest/" + person.quest.id);

		// The little notebook of favours, a handful to a page like every
		// other listing in the valley.
		private void FavourBook(int offset)
		{
			var favours = Favours().ToArray();
			// Only favours already asked or done are listed; OrderBy puts false first and keeps
			// the original order within each group, so open favours come before done ones.
			var ordered = favours.Where(favour => FavourDone(favour.person) || Has("ask/" + favour.person.quest.id))
				.OrderBy(favour => FavourDone(favour.person))
				.ToArray();
			// The count and the total run over every favour, asked or not.
			int done = favours.Count(favour => FavourDone(favour.person));
			var items = new List<(string label, Action action)>();
			// Five to a page: with 12 listed, offset 10 shows the last two, keeps the back row and
			// drops the forward row since 15 is not below 12.
			foreach (var favour in ordered.Skip(offset).Take(5))
			{
				string wanted = data.Species(favour.person.quest.want).name;
				string place = favour.area.shortName ?? favour.area.name;
				bool finished = FavourDone(favour.person);
				items.Add((finished ? "Fait · " + wanted : "Da fè · " + wanted,
						() => hud.Show(wanted, favour.person.quest.want + " · chi dmanda a l'ha da " + place + ".",
						("Turna", () => FavourBook(offset)))));
			}
			if (offset > 0)
			{
				items.Add(("Indrè", () => FavourBook(offset - 5)));
			}
			if (offset + 5 < ordered.Length)
			{
				items.Add(("Anans", () => FavourBook(offset + 5)));
			}
			items.Add(("Turna", ShowMenu));
			hud.Show("Favur", (ordered.Length == 0 ? "Gnün a t'ha encù ciamà en favur."
				: done + "/" + favours.Length + " favur fait.")
				+ "\nU segn ! d'or a mustra chi ch'a l'ha na dumanda; verd quand t'has la creatüra ch'a serca.", items.ToArray());
		}

		// An offset as a compass heading.
		private static string RouteHeading(Vector2Int offset) =>
			Mathf.Abs(offset.x) > Mathf.Abs(offset.y) ? (offset.x < 0 ? "A punent" : "A levant")
			: (offset.y >= 0 ? "A mesdì" : "A tramuntana");

		// The notebook of discoveries, a handful to a page like the Dex.
		private void Journal(int offset)
		{
			(Zone area, Discovery site)[] all = data.zones.SelectMany(area => (area.discoveries ?? Array.Empty<Discovery>()).Select(site => (area, site))).ToArray();
			(Zone area, Discovery site)[] seen = all.Where(entry => Has(DiscoveryFlag(entry.site))).ToArray();
			var items = new List<(string label, Action action)>();
			// Opening an entry goes through Examine, whose back row returns to the field rather
			// than to this page.
			foreach ((Zone area, Discovery site) in seen.Skip(offset).Take(5))
			{
				items.Add((site.title, () => Examine(site)));
			}
			if (offset > 0)
			{
				items.Add(("Indrè", () => Journal(offset - 5)));
			}
			if (offset + 5 < seen.Length)
			{
				items.Add(("Anans", () => Journal(offset + 5)));
			}
			items.Add(("Turna", ShowMenu));
			// The count is of found stories over all stories in every zone.
			string foreword = seen.Length == 0 ? "Varda i segn viola per truvè le storie."
				: seen.Length + "/" + all.Length + " storie truvà.";
			hud.Show("Storie dla valada", foreword, items.ToArray());
		}

		// The options are per device - one player's taste.
		private static bool StickOn => PlayerPrefs.GetInt(StickKey, 0) == 1;

		/// <summary>
		/// Reads the stored options and pushes them into music, sound, text speed and the stick,
		/// each defaulting when never set.
		/// </summary>
		private void ApplyOptions()
		{
			ValleyMusic.Level = PlayerPrefs.GetFloat(MusicKey, 1f);
			// The sound option is scaled by 0.2, so a full setting plays at a fifth of the
			// source's volume.
			sound.volume = 0.2f * PlayerPrefs.GetFloat(SoundKey, 1f);
			// The stored speed index is clamped, so a value out of range picks the nearest end of
			// Speeds; the default 1 is the second entry.
			ValleyTypewriter.LettersPerSecond = Speeds[Mathf.Clamp(PlayerPrefs.GetInt(SpeedKey, 1), 0, Speeds.Length - 1)].Item2;
			// The HUD may not exist yet when options are first applied.
			hud?.SetStick(StickOn);
		}

		/// <summary>
		/// Zero or below shows a word; otherwise the level is rounded to a percent, 0.75 giving
		/// 75%.
		/// </summary>
		private static string Percent(float level) => level <= 0f ? "Gnente" : Mathf.RoundToInt(level * 100f) + "%";

		private static float NextLevel(float level)
		{
			// A level not found in Levels gives index -1, so the next level is the first; the last
			// level also wraps to the first.
			int index = Array.FindIndex(Levels, value => Mathf.Approximately(value, level));
			return Levels[(index + 1) % Levels.Length];
		}

		/// <summary>
		/// Each row changes one stored value, applies it, then rebuilds this panel with the focus
		/// on that same row, so the cursor stays put.
		/// </summary>
		private void Options(Action back, int focus = 0)
		{
			float music = PlayerPrefs.GetFloat(MusicKey, 1f);
			float sounds = PlayerPrefs.GetFloat(SoundKey, 1f);
			int speed = Mathf.Clamp(PlayerPrefs.GetInt(SpeedKey, 1), 0, Speeds.Length - 1);
			var items = new List<(string, Action)>();
			items.Add(("Lenga · " + (ValleyText.Italian ? "Italian" : "Piemunteis"), () =>
			{
				ValleyText.SetItalian(!ValleyText.Italian);
				RefreshLanguage();
				Options(back, 0);
			}));
			items.Add(("Müsica · " + Percent(music), () =>
			{
				PlayerPrefs.SetFloat(MusicKey, NextLevel(music));
				ApplyOptions();
				Options(back, 1);
			}));
			items.Add(("Efet sunur · " + Percent(sounds), () =>
			{
				PlayerPrefs.SetFloat(SoundKey, NextLevel(sounds));
				ApplyOptions();
				// Played after ApplyOptions so the player hears the new sound level.
				Sfx("confirm", 0.6f);
				Options(back, 2);
			}));
			items.Add(("Velucità du test · " + Speeds[speed].Item1, () =>
			{
				PlayerPrefs.SetInt(SpeedKey, (speed + 1) % Speeds.Length);
				ApplyOptions();
				Options(back, 3);
			}));
			// The stick row exists only on touch devices, which is why it is the only row with
			// focus 4.
			if (hud.HasTouch)
			{
				items.Add(("Levetta · " + (StickOn ? "Ativa" : "Stüa"), () =>
				{
					PlayerPrefs.SetInt(StickKey, StickOn ? 0 : 1);
					ApplyOptions();
					Options(back, 4);
				}));
			}
			// The stored options are written to disk only on leaving.
			items.Add(("Turna", () => { PlayerPrefs.Save(); back(); }));
			hud.Show("Upsiun", hud.HasTouch
				? "Tuca na riga per cambiela.\nSensa levetta: tuca andua andè, o ten u dì giü per caminè vers cul post."
				: "Tuca na riga per cambiela.", items.ToArray());
			hud.Focus(focus);
		}

		// Redraw every text that depends on the language.
		private void RefreshLanguage()
		{
			// Inactive labels are included so hidden panels also show the new language when
			// opened.
			var labels = FindObjectsByType<ValleyLabel>(FindObjectsInactive.Include);
			for (int index = 0; index < labels.Length; index++)
			{
				labels[index].Retranslate();
			}
			RedrawMarkers();
			UpdateHud();
		}

		/// <summary>
		/// Gives null when no ware has the id.
		/// </summary>
		private static Goods Ware(string id) => Array.Find(Wares, ware => ware.id == id);

		/// <summary>
		/// Ids with no stock field count as zero.
		/// </summary>
		private int Count(string id)
		{
			switch (id)
			{
				case "ball": return progress.balls;
				case "gold": return progress.goldBalls;
				case "cheese": return progress.cheese;
				case "toma": return progress.toma;
				case "herbs": return progress.herbs;
				case "bagna": return progress.bagna;
			}
			return 0;
		}

		/// <summary>
		/// Negative amounts remove stock, which is how feeding spends one item.
		/// </summary>
		private void AddItem(string id, int amount)
		{
			switch (id)
			{
				case "ball": progress.balls += amount; break;
				case "gold": progress.goldBalls += amount; break;
				case "cheese": progress.cheese += amount; break;
				case "toma": progress.toma += amount; break;
				case "herbs": progress.herbs += amount; break;
				case "bagna": progress.bagna += amount; break;
			}
		}

		// In the first zone the rest point only rests; elsewhere it also
		// keeps a small shop and the reserve.
		private void RestPoint()
		{
			// Zone 0 skips the menu and rests straight away.
			if (zone.id == 0)
			{
				Rest();
				return;
			}
			mode = Mode.Panel;
			UpdateHud();
			hud.Show("Arpos", "Na cita butega e en post per arpusese.",
				("Arpos e cüra", Rest),
				("Butega", () => Shop(RestPoint)),
				("Riserva", () => ReserveMenu(0, RestPoint)),
				("Turna", Field));
		}

		// Own items, or an honest refusal naming what is missing. A tap,
		// or A, buys, and the shelf reopens where the pointer left it.
		private void Shop(Action back, int focus = 0, string note = null)
		{
			mode = Mode.Panel;
			UpdateHud();
			// Each ware's index goes to Buy so the shelf reopens focused on the row just used.
			var choices = Wares.Select((ware, index) => new ValleyChoice(ware.name + " · " + ware.price, () => Buy(ware, index, back)))
				.Append(new ValleyChoice("Turna", back)).ToArray();
			string wares = string.Join("\n", Wares.Select(ware => ware.name + " ×" + Count(ware.id) + " · " + ware.note));
			hud.ShowChoices("Butega", (note ?? "Cosa 't piji?") + "   Palanche: " + progress.money + "\n\n" + wares, null, choices);
			hud.Focus(focus);
		}

		private void Buy(Goods ware, int index, Action back)
		{
			// The price is checked before anything is taken, so a purchase never leaves money
			// below zero.
			if (progress.money < ware.price)
			{
				Shop(back, index, "T'has nen abasta palanche per " + ware.name + ".");
				return;
			}
			progress.money -= ware.price;
			AddItem(ware.id, 1);
			Save();
			Sfx("coin", 1f);
			Shop(back, index, "Grassie! " + ware.name + " ent la bursa.");
		}

		// Food from the bag for a hurt party member, one item at a time,
		// healing no further than full health.
		private IEnumerable<ValleyChoice> FeedChoices(Creature member, Action after)
		{
			if (member.hp >= MaxHp(member))
			{
				yield break;
			}
			foreach (string food in Foods)
			{
				// Foods with none left are not offered.
				if (Count(food) <= 0)
				{
					continue;
				}
				Goods ware = Ware(food);
				yield return new ValleyChoice(ware.name + " ×" + Count(food), () =>
				{
					AddItem(food, -1);
					// Healing stops at the maximum, e.g. 18 of 20 with a heal of 5 ends at 20.
					member.hp = Math.Min(MaxHp(member), member.hp + ware.heal);
					Save();
					Sfx("heal", 0.7f);
					after();
				});
			}
		}

		// What the knapsack holds, castagnette d'or included.
		private string BagSummary() =>
			"Palanche " + progress.money + "   Castagnete " + progress.balls
			+ (progress.goldBalls > 0 ? " (+" + progress.goldBalls + " d'or)" : "")
			+ "\nTestun " + progress.cheese + "   Tuma " + progress.toma + "   Erbe " + progress.herbs
			+ (progress.bagna > 0 ? "   Bagna cauda " + progress.bagna : "");

		// Slot 1 keeps the key of the first save, so older journeys still
		// load.
		private static string SlotSaveKey(int n) => n == 1 ? SaveKey : SaveKey + ".slot" + n;
		/// <summary>
		/// Slot 1 likewise keeps the plain cloud name; other slots get a numbered suffix.
		/// </summary>
		private static string SlotCloudKey(int n) => n == 1 ? "progress" : "progress-" + n;
		/// <summary>
		/// Only the key's presence counts, so a slot holding unreadable text is still used.
		/// </summary>
		private static bool SlotUsed(int n) => PlayerPrefs.HasKey(SlotSaveKey(n));
		private static bool AnySlotUsed => Enumerable.Range(1, SlotCount).Any(SlotUsed);
		private string CurrentSaveKey => SlotSaveKey(slot);
		private static int LastSlot
		{
			get
			{
				int n = PlayerPrefs.GetInt(LastSlotKey, 1);
				// A stored slot outside 1 to 3 falls back to slot 1.
				return n < 1 || n > SlotCount ? 1 : n;
			}
		}

		private void UseSlot(int n)
		{
			slot = n;
			// The chosen slot is written to disk at once, so the next launch remembers it.
			PlayerPrefs.SetInt(LastSlotKey, n);
			PlayerPrefs.Save();
		}

		// Read one slot; null when it is empty or unreadable.
		private static Progress ReadSlot(int n)
		{
			if (!SlotUsed(n))
			{
				return null;
			}
			try
			{
				// Malformed text that makes JsonUtility throw ArgumentException yields null.
				return JsonUtility.FromJson<Progress>(PlayerPrefs.GetString(SlotSaveKey(n)));
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		private string SlotLine(int n)
		{
			string head = "Partìa " + n;
			if (!SlotUsed(n))
			{
				return head + " · vöida";
			}
			Progress saved = ReadSlot(n);
			// Flags and the zone index are checked before data.zones is indexed, so a damaged save
			// shows a refusal line instead of failing.
			if (saved?.flags == null || saved.zone < 0 || saved.zone >= data.zones.Length)
			{
				return head + " · as pöl nen dörbe";
			}
			Zone area = data.zones[saved.zone];
			// Medals are the defeated gym leaders whose flag is in the save.
			int medals = GymLeaders().Count(gym => saved.flags.Contains(gym.Item2.id));
			var row = new List<string> { head, area.shortName ?? area.name, medals + (medals == 1 ? " medaja" : " medaje") };
			Creature lead = saved.party?.FirstOrDefault();
			if (lead != null && data.Species(lead.id) != null)
			{
				row.Add(data.Species(lead.id).name + " Liv. " + lead.level);
			}
			if (saved.savedAt > 0)
			{
				// savedAt is read as UTC ticks and shown in local time as day/month and
				// hours:minutes.
				row.Add(new DateTime(saved.savedAt, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM HH:mm"));
			}
			return string.Join(" · ", row);
		}

		private string SlotsText() => string.Join("\n", Enumerable.Range(1, SlotCount).Select(SlotLine));

		/// <summary>
		/// Calls the other SlotsMenu with a default prompt.
		/// </summary>
		private void SlotsMenu() => SlotsMenu("Sern na partìa.");

		// The three save slots, each opening its own actions.
		private void SlotsMenu(string why)
		{
			var chosen = Enumerable.Range(1, SlotCount).Select(n => new ValleyChoice("Partìa " + n, () => SlotActions(n))).ToList();
			chosen.Add(new ValleyChoice("Turna", Title));
			hud.ShowChoices("Partìe", why + "\n\n" + SlotsText(), null, chosen.ToArray());
		}

		private void SlotActions(int n)
		{
			if (!SlotUsed(n))
			{
				// Starting on an empty slot only points the game at it; nothing is stored until a
				// save.
				hud.Show("Partìa " + n, "Na partìa vöida. Scumensa en növ viagi?", ("Scumensa", () => { UseSlot(n); ChooseAvatar(); }), ("Turna", SlotsMenu));
				return;
			}
			// Starting anew on a used slot does not delete its save; UseSlot only redirects later
			// saves to it.
			hud.Show("Partìa " + n, SlotLine(n), ("Gioga", () => { UseSlot(n); Continue(); }), ("Növ viagi", () => hud.Show("Növ viagi",
				"Se 't scumensi turna, u viagi növ a pija u post 'd cul salvà quand 't salvi.", ("Turna", () => SlotActions(n)), ("Scumensa", () => { UseSlot(n); ChooseAvatar(); }))),
				("Scancela", () => hud.Show("Scancela", "Scancelè la Partìa " + n + "? A s'pöl pì nen turnè andarè.", ("Turna", () => SlotActions(n)), ("Scancela", () => DeleteSlot(n)))), ("Turna", SlotsMenu));
		}

		private void DeleteSlot(int n)
		{
			PlayerPrefs.DeleteKey(SlotSaveKey(n));
			PlayerPrefs.Save();
			// The empty string is passed for this slot to UploadLater after the local key is
			// removed.
			UploadLater(n, "");
			// With no slot left in use the player is sent back to the title.
			if (AnySlotUsed)
			{
				SlotsMenu("Partìa scancelà.");
				return;
			}
			Title();
		}

		// A new journey begins in the first empty slot. Full is an answer
		// too: then the player chooses which journey to give up.
		private void NewJourneySlot()
		{
			// Slots start at 1, so FirstOrDefault's 0 means every slot is full.
			int free = Enumerable.Range(1, SlotCount).FirstOrDefault(n => !SlotUsed(n));
			if (free == 0)
			{
				SlotsMenu("Tüte le partìe a sun piene: sern cula da rimpiassè.");
				return;
			}
			UseSlot(free);
			ChooseAvatar();
		}

		// A journey in progress always has a way home: a save, in this
		// slot or another.
		private void SaveMenu()
		{
			hud.Show("Salva", "Adess i t'ses ent la Partìa " + slot + ".\n\n" + SlotsText(),
				("Salva", SaveFromMenu),
				("Salva ent n'autra partìa", SaveElsewhere),
				("Turna", ShowMenu));
		}

		// The same save under another name; from then on that slot is the
		// one being played.
		private void SaveElsewhere()
		{
			// The slot being played is left out; an empty slot saves at once, a used one asks
			// first.
			var choices = Enumerable.Range(1, SlotCount)
				.Where(n => n != slot)
				.Select<int, ValleyChoice>(n => new ValleyChoice("Partìa " + n, () =>
				{
					if (!SlotUsed(n))
					{
						SaveInto(n);
						return;
					}
					hud.Show("Partìa " + n, SlotLine(n) + "\n\nU viagi d'adess a pija u post 'd cul salvà sì.",
						("Turna", SaveElsewhere), ("Salva", () => SaveInto(n)));
				}))
				.Append<ValleyChoice>(new ValleyChoice("Turna", SaveMenu))
				.ToArray();
			hud.ShowChoices("Salva ent n'autra partìa", "Da adess i giughi ent la partìa ch'it serni.\n\n" + SlotsText(), null, choices);
		}

		private void SaveInto(int n)
		{
			// The slot is switched before saving so the save lands under the new slot's key.
			UseSlot(n);
			SaveFromMenu();
		}

		// The prologue is reached once the party has a member; every other
		// chapter once its goal is met.
		private bool ChapterReached(string flag)
		{
			// Every chapter other than the prologue defers to GoalMet.
			return flag == Prologue ? progress.party.Count > 0 : GoalMet(flag);
		}

		// Tell once per save that a chapter has been reached; otherwise
		// walk on.
		private void StoryBeat(string flag, Action then = null)
		{
			// Array.Find gives a default tuple when no chapter matches, with a null Item1.
			var chapter = Array.Find(Chapters, c => c.Item1 == flag);
			// An unknown flag, a chapter already told or one not yet reached all continue straight
			// on, to then or else to the field.
			if (chapter.Item1 == null || Has("viagi/" + flag) || !ChapterReached(flag))
			{
				if (then != null)
				{
					then();
				}
				else
				{
					Field();
				}
				return;
			}
			// Kept and saved before the dialogue, so the chapter is not told twice even if the
			// dialogue is left early.
			Remember("viagi/" + flag);
			Save();
			Dialogue(chapter.Item2, chapter.Item4, then);
		}
	}
}
