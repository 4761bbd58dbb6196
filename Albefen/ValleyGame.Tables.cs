/*
 * The valley's fixed tables (starters, wares, foods, goals, chapters, rewards, views, option steps,
 * the day's light and the marker colours) and the coroutines that run under Transition: the walk
 * onto an exit, the evolution scene, the gate quiz and the cloud download of the save slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Albefen
{
	public sealed partial class ValleyGame : MonoBehaviour
	{
		// The Professor's three.
		static readonly string[] Starters = { "CASTAGNIN", "GUTIN", "BRASIN" };

		// Ware ids are the stock names Count and AddItem know.
		static readonly Goods[] Wares =
		{
			new Goods { id = "ball", name = "Castagneta", price = 20, note = "Per ciapè le creatüre salvaje." },
			new Goods { id = "gold", name = "Castagneta d'or", price = 120, note = "A ciapa cun pì facilità." },
			new Goods { id = "cheese", name = "Testun", price = 15, note = "A turna 20 PV.", heal = 20 },
			new Goods { id = "toma", name = "Tuma", price = 40, note = "A turna 50 PV.", heal = 50 },
			new Goods { id = "herbs", name = "Erbe", price = 25, note = "A guarìsu i mal." },
			new Goods { id = "bagna", name = "Bagna cauda", price = 150, note = "Tüti i PV, e a guarìs.", heal = FullHeal },
		};

		// The wares that feed a creature; herbs only cure, so they have their own entry.
		static readonly string[] Foods = { "cheese", "toma", "bagna" };

		// Flag to meet, and the objective shown until it is met, in story order.
		static readonly (string, string)[] Goals =
		{
			("gianni", "Sfida Gianni sül Sentè du Pesio."),
			("bertu", "Passa u Bosch dle Gorre: Bertu at speta."),
			("elsa", "Al Gias du Marguareis, la guardia-parch Elsa a fa la pröva."),
			(CarsenioEncounter, CarsenioObjective),
			("campion", "Al Pis du Pesio, sfida u Campiun Tunin."),
		};

		// Goal flag, title, the flag StoryBeat keeps once told (also the key of its view) and the
		// pages.
		static readonly (string, string, string, string[])[] Chapters =
		{
			(Prologue, "La nebia", "viagi/" + Prologue, new[] { "Da la pianüra a munta na nebia strana, e i merlu a cantu pì nen.", "U Prufesur a dis che le creatüre a san perché. U viagi a cumensa!" }),
			("elsa", "U Pas du Pis", "viagi/elsa", new[] { "Elsa a l'ha dürbì u sentè du Pis.", "Dzura, ent le borne, a dörm quaicün ch'a veglia l'eva du Pesio." }),
			(CarsenioEncounter, "U spirit dle borne", "viagi/" + CarsenioEncounter, new[] { "Carsenio a camina cun ti.", "La nebia as leva e la surgent a cur turna ciaira." }),
			("campion", "U guardian dla valada", "viagi/campion", new[] { "Tunin a l'ha dait la Medaja dla Valada.", "Da la Tur Sivica al Pis, la valada a l'ha u so guardian." }),
		};

		// Caught species needed, flag, item, amount, coins and the Professor's line.
		static readonly (int, string, string, int, int, string)[] BestiaryRewards =
		{
			(3, "bestiari/3", "cheese", 2, 0, "Tre creatüre ent u Bestiari: pija 2 Testun."),
			(6, "bestiari/6", "gold", 1, 50, "Ses creatüre! Na Castagneta d'or e 50 palanche."),
			(9, "bestiari/tüt", "bagna", 1, 100, "U Bestiari a l'è cumplet: Bagna cauda e 100 palanche!"),
		};

		// Stories found, then as above.
		static readonly (int, string, string, int, int, string)[] StoryRewards =
		{
			(2, "storie/2", "herbs", 2, 0, "Doe storie ent u Quadernet: pija 2 Erbe."),
			(5, "storie/tüte", "toma", 2, 80, "Tüte le storie dla valada! 2 Tume e 80 palanche."),
		};

		// Discovery id to its picture under ValPesio/views.
		static readonly Dictionary<string, string> Views = new()
		{
			["ciusa/funtana"] = "funtana", ["sente/pilun"] = "pilun", ["certusa/ciostr"] = "certusa",
			["gorre/castagn"] = "castagn", ["pis/surgent"] = "surgent",
		};

		// A sign's first line prefix and its picture.
		static readonly (string, string)[] SignViews = { ("Ciüsa", "funtana"), ("Sentè", "pilun"), ("Certusa", "certusa") };

		// Volume steps for music and sound, loudest first.
		static readonly float[] Levels = { 1f, 0.75f, 0.5f, 0.25f, 0f };

		// Text speed label and letters per second; zero shows the page at once.
		static readonly (string, float)[] Speeds = { ("Adasi", 30f), ("Nurmal", 60f), ("Svelt", 120f), ("Sübit", 0f) };

		// Hour and overlay tint, from midnight to midnight; alpha is the tint's strength.
		static readonly (float, Color)[] Daylight =
		{
			(0f, new Color(0.05f, 0.07f, 0.2f, 0.45f)), (6f, new Color(1f, 0.6f, 0.3f, 0.15f)), (9f, Color.clear),
			(17f, Color.clear), (20f, new Color(0.9f, 0.4f, 0.2f, 0.2f)), (24f, new Color(0.05f, 0.07f, 0.2f, 0.45f)),
		};

		static readonly Color Lantern = new Color(1f, 0.9f, 0.65f);
		static readonly Color TrailGold = new Color(0.95f, 0.75f, 0.25f);
		static readonly Color DiscoveryViolèt = new Color(0.7f, 0.45f, 0.95f);

		/// <summary>
		/// Runs a Transition's routine to its end, then lets input through again.
		/// </summary>
		IEnumerator RunRoutine(IEnumerator routine)
		{
			yield return routine;
			transitioning = false;
		}

		/// <summary>
		/// The delegate form of Transition: the swap runs behind a black curtain, and a swap that
		/// leaves a panel up returns to the field.
		/// </summary>
		private void Transition(Action swap)
		{
			Transition(Swap());
			IEnumerator Swap()
			{
				yield return hud.Curtain(Color.black, 0f, 1f, 0.2f);
				swap();
				if (mode == Mode.Panel) Field();
				yield return hud.Curtain(Color.black, 1f, 0f, 0.3f);
			}
		}

		/// <summary>
		/// Slides the walker from one cell onto another over `seconds`, through the fields
		/// AnimateWalker reads.
		/// </summary>
		IEnumerator Move(Vector2Int from, Vector2Int to, float seconds)
		{
			previous = World(from);
			cell = to;
			stepDuration = seconds;
			movingUntil = Time.unscaledTime + seconds;
			yield return new WaitForSecondsRealtime(seconds);
		}

		// Loads zone id with the walker at the given cell, back in the field.
		private void Travel(int id, Vector2Int at)
		{
			LoadZone(id, at);
			Field();
		}

		/// <summary>
		/// The old form flickers into the new one, the change is named, and the next queued
		/// evolution follows through PlayEvolutions, which runs `then` once the queue is empty.
		/// </summary>
		IEnumerator EvolutionScene(Creature creature, string from, string to, string before, string after, Action then)
		{
			yield return hud.EvolutionAnimation(creature.shiny ? ShinyArt(from) : art[from], creature.shiny ? ShinyArt(to) : art[to], () => Sfx("blip", 0.5f));
			Sfx("evolve");
			Dialogue(after, new[] { before + " a l'è dventà " + after + "!" }, () => { hud.CloseEvolution(); PlayEvolutions(then); });
		}

		/// <summary>
		/// One question per call with its answers shuffled; the first answer in the data is the
		/// right one. All right sets "quiz" and the guard's battle follows; otherwise back to the
		/// field, to try again.
		/// </summary>
		private void AskQuiz(Resident guard, QuizQuestion[] questions, int index, int right)
		{
			if (index == questions.Length)
			{
				if (right < questions.Length) { Dialogue(guard.tr.name, new[] { right + " rispòste giüste sü " + questions.Length + ". Impara la valada e turna!" }); return; }
				Remember("quiz");
				Save();
				Challenge(guard);
				return;
			}
			var quiz = questions[index];
			hud.Show(guard.tr.name, quiz.question, quiz.answers.OrderBy(_ => UnityEngine.Random.value)
				.Select(answer => (answer, (Action)(() => AskQuiz(guard, questions, index + 1, right + (answer == quiz.answers[0] ? 1 : 0))))).ToArray());
		}

		/// <summary>
		/// Stops when live operations are off. A cloud save newer than the slot's local one, or one
		/// for an empty slot, replaces it; an empty or unreadable cloud entry changes nothing.
		/// </summary>
		IEnumerator DownloadSlot(int n)
		{
			var live = LiveOps.IsEnabledAsync();
			while (!live.IsCompleted) yield return null;
			if (!live.Result) yield break;
			var task = PlayerSave.LoadAsync(SlotCloudKey(n), "");
			while (!task.IsCompleted) yield return null;
			if (string.IsNullOrEmpty(task.Result)) yield break;
			Progress cloud = null, local = ReadSlot(n);
			try { cloud = JsonUtility.FromJson<Progress>(task.Result); }
			catch (ArgumentException) { }
			if (cloud == null || local != null && local.savedAt >= cloud.savedAt) yield break;
			PlayerPrefs.SetString(SlotSaveKey(n), task.Result);
			PlayerPrefs.Save();
			// The title on screen is drawn again, so it offers the restored slot.
			if (mode == Mode.Title && hud.Splashing) Title();
		}
	}
}
