/*
 * Drives the valley game's frame loop and session lifecycle. Awake loads the valley data, art,
 * HUD, audio and input bindings and then opens the title screen; each frame, Update sends
 * keyboard, gamepad and touch input either to the HUD's menus or to single tile steps on the
 * field. Continue reads a stored progress record, checks it, moves positions saved under older map
 * revisions and writes it back through Save, which also hands the JSON to UploadLater. Step moves
 * the walker one cell and can set off exits, trainers or wild encounters. AnimateWalker,
 * AnimateWorld and LateUpdate then slide the sprite, animate the scenery and keep the
 * pixel-snapped camera inside the zone, sharing cell, previous, movingUntil, stepDuration,
 * direction and mode across frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Albefen;
using Random = UnityEngine.Random;

namespace Albefen {

public sealed partial class ValleyGame : MonoBehaviour
{
	/// <summary>
	/// Called from every Update after the reload check, in any mode, and timed with unscaled time,
	/// so changes to timeScale don't stop the scenery.
	/// </summary>
	private void AnimateWorld()
	{
		if (Time.unscaledTime >= nextClock) UpdateClock();

		var now = Time.unscaledTime;
		// Walks the list backwards so RemoveAt(i) never shifts an entry that hasn't been visited
		// yet.
		for (var i = rustles.Count - 1; i >= 0; i--) {
			var (sprite, started) = rustles[i];
			// Age is normalised to a 0.35 s life. A rustle started 0.175 s ago has age 0.5 and
			// alpha 0.5, and at age 1 it is destroyed. Entries whose sprite was destroyed
			// elsewhere are dropped too.
			var age = (now - started) / 0.35f;
			if (sprite == null || age >= 1f) {
				if (sprite != null) Destroy(sprite.gameObject);
				rustles.RemoveAt(i);
			} else {
				// i % 2 - 0.5 is -0.5 or 0.5, so even indices drift left and odd ones right at 0.9
				// units/s. Vertical speed starts at 2.2 upward and drops by 5 per unit of age, so
				// it turns downward after age 0.44.
				sprite.transform.position += new Vector3(Mathf.Sign(i % 2 - 0.5f) * 0.9f, 2.2f - age * 5f, 0f) * Time.unscaledDeltaTime;
				var colour = sprite.color; colour.a = 1f - age; sprite.color = colour;
			}
		}

		foreach (var sparkle in twinkles) {
			if (sparkle == null) continue;
			// Adding x to the phase puts neighbouring sparkles out of step. swell runs from 0 to 1
			// and maps scale from 0.55 to 1.1.
			var swell = Mathf.Abs(Mathf.Sin(now * 2.4f + sparkle.transform.position.x));
			sparkle.transform.localScale = Vector3.one * Mathf.Lerp(0.55f, 1.1f, swell);
			sparkle.color = Color.Lerp(TrailGold, Color.white, swell);
		}
		foreach (var nut in nuts) {
			if (nut == null) continue;
			// The clamped sine raised to the 6th power gives a short peak and a long rest: a sine
			// of 0.8 gives only about 0.26. Scale grows by gust times 0.12.
			var gust = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(now * 1.7f + nut.transform.position.x)), 6f);
			nut.transform.localScale = Vector3.one * (1f + gust * 0.12f);
			nut.color = Color.Lerp(Color.white, new Color(1f, 0.95f, 0.8f), gust);
		}
		foreach (var mark in auras) {
			if (mark == null) continue;
			// glow ignores position, so all auras pulse together, from 0 to 1 over a period of π
			// seconds.
			var glow = (Mathf.Sin(now * 2f) + 1f) / 2f;
			mark.color = Color.Lerp(Color.white, new Color(1f, 0.9f, 0.55f), glow);
			mark.transform.localScale = Vector3.one * (1f + glow * 0.06f);
		}
		for (var i = 0; i < critters.Count; i++) {
			var (glow, home, offset) = critters[i];
			if (glow == null) continue;
			// Critters wander at less than half speed at night, and each critter's offset keeps
			// them out of step. The path is a sum of sines around home.
			var wander = now * (night ? 0.35f : 0.8f) + offset;
			var path = new Vector2(Mathf.Sin(wander * 1.3f) * 2.2f + Mathf.Sin(wander * 3.1f) * 0.4f, Mathf.Cos(wander * 0.9f) * 1.4f);
			glow.transform.position = home + path;
			// At night alpha swings between 0.35 and 1. By day only the x scale flickers, between
			// 0.15 and 0.65.
			if (night) {
				var colour = glow.color; colour.a = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(wander * 2.7f));
				glow.color = colour;
			} else glow.transform.localScale = new Vector3(0.5f * Mathf.Abs(Mathf.Sin(wander * 14f)) + 0.15f, 0.5f, 1f);
			// A squared distance over 100 means the critter's home is more than 10 units from the
			// walker. The home is then re-rolled within 6 units of the walker, so the critters
			// stay near the player.
			if (((Vector2)walker.transform.position - home).sqrMagnitude > 100f)
				critters[i] = (glow, (Vector2)walker.transform.position + Random.insideUnitCircle * 6f, offset);
		}

		// Only in field mode, every 1.2 to 3 s, one random idler turns to look in a random
		// direction.
		if (mode == Mode.Field && now >= nextIdle && idlers.Count > 0) {
			nextIdle = now + Random.Range(1.2f, 3f);
			var (who, body) = idlers[Random.Range(0, idlers.Count)];
			// The timer has already moved forward, so an idler whose body is gone just waits for
			// the next interval.
			if (body == null) return;
			var glance = new[] { "down", "up", "right", "left" }[Random.Range(0, 4)];
			// Left reuses the right-facing sprite with flipX set. If art has no such key, the
			// sprite stays unchanged.
			if (art.TryGetValue(who.pal + "_" + (glance == "left" ? "right" : glance), out var look)) { body.sprite = look; body.flipX = glance == "left"; }
		}
	}

	private void Awake()
	{
		SetUpFrameRate();
		data = JsonUtility.FromJson<ValleyData>(Resources.Load<TextAsset>(ResourcePath + "valley").text);
		// Taken before any zone loads, so LoadZone can restore it after a building has changed the
		// background.
		outdoorBackground = followCamera.backgroundColor;
		LoadBuildings();
		LoadScenery();
		LoadAtlas();
		marker = CreateMarker();
		// The HUD's buttons call back into Interact, OpenMenu and SetTouchDirection. The last of
		// these feeds touchStep, which Update reads.
		hud = new ValleyHud(transform, Interact, OpenMenu, SetTouchDirection, Application.isMobilePlatform);
		music = gameObject.AddComponent<ValleyMusic>();
		sound = gameObject.AddComponent<AudioSource>();
		sound.playOnAwake = false;
		sound.volume = 0.2f;
		ApplyOptions();
		hud.Blip = () => Sfx("blip", 0.5f);
		hud.Sound = name => Sfx(name, 0.6f);
		// The walker has to exist before CreateWorld and Title, because Title loads zone 0 and
		// places the walker there.
		walker = NewSprite("Viagiatur", null, 3, transform);
		// WASD, arrows, d-pad and left stick all feed this one Vector2 action, which Update reads
		// for field movement.
		moveInput = new InputAction("Camminé");
		moveInput.AddCompositeBinding("2DVector")
			.With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
		moveInput.AddCompositeBinding("2DVector")
			.With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
		moveInput.AddBinding("<Gamepad>/dpad"); moveInput.AddBinding("<Gamepad>/leftStick");
		moveInput.Enable();
		CreateWorld();
		Title();
	}

	private void OnDestroy()
	{
		// The action is built in code rather than taken from an asset, so it is disposed here.
		moveInput?.Dispose();
	}

	private void SetUpFrameRate()
	{
		// Runs only on mobile. The refresh rate, at least 60, is divided by its rounded ratio to
		// 75: 120 Hz gives round(1.6)=2 and 60 fps, 90 Hz gives 90, and 144 Hz gives 72.
		if (!UnityEngine.Device.Application.isMobilePlatform) return;
		var measured = Mathf.Max(60, Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value));
		Application.targetFrameRate = measured / Mathf.Max(1, Mathf.RoundToInt(measured / 75f));
		followCamera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
	}

	private void Title()
	{
		// A fresh record with zone 0 loaded at home serves as the backdrop behind the splash.
		progress = new Progress();
		SetHome();
		LoadZone(0, new Vector2Int(progress.healX, progress.healY));
		mode = Mode.Title;
		// The cloud is asked before the choices are built, so a slot it has already restored is offered.
		CheckCloud();
		slot = LastSlot;
		var buttons = new List<(string label, Action action)> {
			("Növ viagi", NewJourney), ("Upsiun", () => Options(Title))
		};
		// Both buttons are inserted at index 0, so when both apply the continue entry comes first
		// and the slots entry second.
		if (AnySlotUsed) buttons.Insert(0, ("Partìe", SlotsMenu));
		if (SlotUsed(slot)) buttons.Insert(0, ("Cuntinüa", Continue));
		music.Play("title");
		hud.ShowVeduta("title", Hour, System.DateTime.Now.Month, WeatherFor(zone.id, Hour), true);
		hud.Splash("CEREAMON", "Le legende du Pesio", "Da la Tur Sivica fina a la surgent du Pesio.", buttons.ToArray());
		UpdateHud();
	}

	public void NewJourney()
	{
		NewJourneySlot();
	}

	/// <summary>
	/// Prefix for art keys such as "me_down" or "me-f_right_walk".
	/// </summary>
	private static string AvatarKey(bool female) => female ? "me-f" : "me";

	private void ChooseAvatar()
	{
		hud.ShowChoices("Persunagi", "Sern u tò persunagi.", null,
			new ValleyChoice("Mascc", () => BeginJourney(false), art[AvatarKey(false) + "_down"]),
			new ValleyChoice("Fumla", () => BeginJourney(true), art[AvatarKey(true) + "_down"]),
			new ValleyChoice("Turna", Title));
	}

	private void BeginJourney(bool female)
	{
		hud.HideVeduta();
		// Replaces the title screen's placeholder record, keeping only the avatar choice, before
		// setting home and loading zone 0.
		progress = new Progress { femaleAvatar = female };
		SetHome();
		direction = Vector2Int.down;
		LoadZone(0, new Vector2Int(progress.healX, progress.healY));
		Dialogue("Mama", new[] {
			"Bundì! Anchöj a l'è u gran dì.",
			"Stanöit a l'è muntà na nebia strana da la pianüra, e ent u bosch as sent pì nen cantè i merlu.",
			"U Prufesur at speta al müseu, suta la Tur Sivica 'd piassa Cavour.",
			"At darà la tua prima creatüra!"
		});
	}

	public void Continue()
	{
		Progress loaded = null;
		// JsonUtility throws ArgumentException on malformed JSON. The exception is swallowed, so
		// loaded stays null and the check below rejects the save.
		try { loaded = JsonUtility.FromJson<Progress>(PlayerPrefs.GetString(CurrentSaveKey)); }
		catch (System.ArgumentException) {}
		// Rejects any other version, a zone index out of range, missing lists, and creatures whose
		// species the data no longer has. The player is then sent back to Title.
		if (loaded == null || loaded.version != 1 || loaded.zone < 0 || loaded.zone >= data.zones.Length ||
			loaded.party == null || loaded.reserve == null || loaded.flags == null || loaded.seen == null ||
			loaded.party.Concat(loaded.reserve).Any(creature => creature == null || data.Species(creature.id) == null)) {
			hud.Show("Quadernet", "U viagi salvà as pöl nen dörbe.", ("Turna", Title));
			return;
		}
		hud.HideVeduta();
		progress = loaded;
		// Gives records that have no caught list an empty one before RegisterCaught fills it from
		// party and reserve.
		progress.caught ??= new List<string>();
		foreach (var creature in progress.party.Concat(progress.reserve)) {
			RegisterCaught(creature.id);
			creature.EnsureMoves(data);
			// Clamping catches creatures whose maximum HP has dropped since the save. Reserve
			// creatures are then fully healed.
			creature.hp = Mathf.Min(creature.hp, MaxHp(creature));
		}
		foreach (var creature in progress.reserve) creature.hp = MaxHp(creature);
		if (loaded.healZone < 0 || loaded.healZone >= data.zones.Length) SetHome();
		// Save stamps revision 8, so this migration runs at most once for each save.
		var saveMoved = loaded.mapRevision < MapRevision;
		var arrival = new Vector2Int(loaded.x, loaded.y);
		if (saveMoved) {
			var healZone = data.zones[loaded.healZone];
			if (healZone.heals.Length > 0) {
				progress.healX = healZone.heals[0].x;
				progress.healY = healZone.heals[0].y;
			} else SetHome();
			var destination = data.zones[loaded.zone];
			// From revision 4, or for zones above 6, the cell centre is rescaled between metre
			// sizes. Example: x=10, previousMetres 2, offset 0, metres 4 gives floor(10.5*2/4)=5.
			// Zone 0 uses MigratePosition, and the other zones snap to their first heal or exit
			// point.
			if (loaded.mapRevision < 5) {
				if (loaded.mapRevision >= 4 || loaded.zone > 6)
					arrival = new Vector2Int(
						Mathf.FloorToInt(((arrival.x + 0.5f) * destination.previousMetres + destination.previousOffsetX) / destination.metres),
						Mathf.FloorToInt(((arrival.y + 0.5f) * destination.previousMetres + destination.previousOffsetY) / destination.metres));
				else if (loaded.zone == 0) arrival = MigratePosition(destination, arrival);
				else arrival = destination.heals.Concat(destination.exits).First().Cell;
			}
			// Saves in zone 2 from revisions 4 to 7 are shifted right by 12 cells.
			if (loaded.zone == 2 && loaded.mapRevision >= 4 && loaded.mapRevision < MapRevision) arrival.x += VignaShift;
		}
		LoadZone(loaded.zone, arrival);
		if (saveMoved) {
			// ReachableArrival moves the point onto a reachable cell. Setting previous to the same
			// position stops AnimateWalker from sliding in from elsewhere.
			cell = ReachableArrival(arrival);
			walker.transform.position = previous = World(cell);
			Save();
		}
		Field();
	}

	/// <summary>
	/// Scales the old cell to the new grid, then snaps to the nearest heal or exit point. Example:
	/// legacy width 40, width 80 and x=10 give an estimate of 20. Unchanged sizes return the cell
	/// as it is.
	/// </summary>
	private static Vector2Int MigratePosition(Zone destination, Vector2Int former)
	{
		if (destination.legacyWidth == destination.width && destination.legacyHeight == destination.height) return former;
		var estimate = new Vector2(former.x * destination.width / (float)destination.legacyWidth, former.y * destination.height / (float)destination.legacyHeight);
		return destination.heals.Concat(destination.exits).OrderBy(point => (point.Cell - estimate).sqrMagnitude).First().Cell;
	}

	private void SetHome()
	{
		// The heal point is the front cell of the first "home" building in zone 0.
		var home = buildings[0].First(building => building.kind == "home");
		progress.healZone = 0;
		progress.healX = home.Front.x;
		progress.healY = home.Front.y;
	}

	public void Save()
	{
		progress.mapRevision = MapRevision;
		progress.zone = zone.id;
		// Inside a building the outdoor cell is saved instead, because LoadZone always clears
		// insideBuilding and the player reloads outdoors.
		var savedPosition = insideBuilding == null ? cell : outsideCell;
		progress.x = savedPosition.x;
		progress.y = savedPosition.y;
		progress.savedAt = System.DateTime.UtcNow.Ticks;
		// The same JSON string goes to PlayerPrefs and to UploadLater.
		var json = JsonUtility.ToJson(progress);
		PlayerPrefs.SetString(CurrentSaveKey, json);
		PlayerPrefs.Save();
		UploadLater(slot, json);
	}

	private void Update()
	{
		if (ScriptsReloaded()) return;
		if (mode == Mode.Field || mode == Mode.Battle || mode == Mode.Panel) AnimateWalker();
		AnimateWorld();

		var keyboard = Keyboard.current;
		var pad = Gamepad.current;
		DetectScheme(keyboard, pad);
		// While a turn resolves or a transition runs, scenery and the walker still animate but
		// input is ignored.
		if (resolvingTurn || transitioning) return;
		running = (keyboard != null &&
			(keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed)) ||
			(pad != null && pad.buttonEast.isPressed) || (touchStep != Vector2Int.zero && touchRun) || (holdStep != Vector2Int.zero && holdRun) || RouteRunning;

		var confirm = Pressed(keyboard, Key.Enter, Key.NumpadEnter, Key.Space, Key.E) ||
			(pad != null && pad.buttonSouth.wasPressedThisFrame);
		var cancel = Pressed(keyboard, Key.Escape, Key.Backspace, Key.Tab) ||
			(pad != null && (pad.buttonEast.wasPressedThisFrame || pad.startButton.wasPressedThisFrame));
		if (mode != Mode.Field) {
			if (confirm) hud.Confirm();
			else if (cancel) hud.Cancel();
			else {
				var menuDirection = MenuDirection(keyboard, pad);
				// Only one action per frame: confirm beats cancel, and cancel beats navigation.
				if (menuDirection != Vector2Int.zero) hud.Navigate(menuDirection);
			}
			return;
		}

		if (Pressed(keyboard, Key.Tab, Key.Escape) || (pad != null && pad.startButton.wasPressedThisFrame)) {
			OpenMenu();
			return;
		}
		if (Pressed(keyboard, Key.M) || (pad != null && pad.selectButton.wasPressedThisFrame)) {
			OpenMap();
			return;
		}
		if (confirm) {
			CancelRoute();
			Interact();
			return;
		}

		var stick = moveInput.ReadValue<Vector2>();
		// Touch or stick input drops any tap route or hold. With neither, a tap on the field may
		// start one and end the frame.
		if (touchStep != Vector2Int.zero || stick.sqrMagnitude >= 0.2f) {
			CancelRoute();
			StopHold();
		} else if (TapOnField()) return;
		if (Time.unscaledTime < nextStep) return;
		// Touch wins over hold, hold over a route, and a route over the stick. nextStep throttles
		// all of them.
		if (touchStep != Vector2Int.zero || holdStep != Vector2Int.zero) { Step(touchStep != Vector2Int.zero ? touchStep : holdStep); return; }
		if (FollowRoute()) return;
		if (stick.sqrMagnitude < 0.2f) return;
		var direction = stick.normalized;
		// Each axis of the normalised stick counts once it reaches 0.38, about 22°: (0.9, 0.44)
		// becomes diagonal. Up on the stick is -1, because grid rows grow downward.
		var delta = new Vector2Int(
			Mathf.Abs(direction.x) >= 0.38f ? (direction.x > 0f ? 1 : -1) : 0,
			Mathf.Abs(direction.y) >= 0.38f ? (direction.y > 0f ? -1 : 1) : 0);
		Step(delta);
	}

	private static bool Pressed(Keyboard keyboard, params Key[] keys)
	{
		if (keyboard == null) return false;
		foreach (var key in keys)
			if (keyboard[key].wasPressedThisFrame) return true;
		return false;
	}

	private Vector2Int MenuDirection(Keyboard keyboard, Gamepad pad)
	{
		// Menus use the same row convention: up is y -1.
		if (Pressed(keyboard, Key.UpArrow, Key.W) || (pad != null && pad.dpad.up.wasPressedThisFrame)) return new Vector2Int(0, -1);
		if (Pressed(keyboard, Key.DownArrow, Key.S) || (pad != null && pad.dpad.down.wasPressedThisFrame)) return new Vector2Int(0, 1);
		if (Pressed(keyboard, Key.LeftArrow, Key.A) || (pad != null && pad.dpad.left.wasPressedThisFrame)) return Vector2Int.left;
		if (Pressed(keyboard, Key.RightArrow, Key.D) || (pad != null && pad.dpad.right.wasPressedThisFrame)) return Vector2Int.right;
		if (pad == null) return Vector2Int.zero;
		var stick = pad.leftStick.ReadValue();
		// 0.36 is a stick magnitude of 0.6. A held stick repeats every 0.25 s, and letting go
		// resets the timer, so the next push acts at once.
		if (stick.sqrMagnitude < 0.36f) { nextChoice = 0f; return Vector2Int.zero; }
		if (Time.unscaledTime < nextChoice) return Vector2Int.zero;
		nextChoice = Time.unscaledTime + 0.25f;
		return Mathf.Abs(stick.x) > Mathf.Abs(stick.y) ? new Vector2Int(stick.x > 0f ? 1 : -1, 0) : new Vector2Int(0, stick.y > 0f ? -1 : 1);
	}

	private void DetectScheme(Keyboard keyboard, Gamepad pad)
	{
		// Only fresh input switches the scheme, checked in order: touch, then keys or a mouse
		// click off mobile, then pad. Pad sticks need a magnitude over 0.5.
		if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
			hud.SetScheme(ControlScheme.Touch);
		else if ((keyboard != null && keyboard.anyKey.wasPressedThisFrame) ||
			(Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && !UnityEngine.Device.Application.isMobilePlatform))
			hud.SetScheme(ControlScheme.Keyboard);
		else if (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame ||
			pad.startButton.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame || pad.dpad.ReadValue().sqrMagnitude > 0.25f ||
			pad.leftStick.ReadValue().sqrMagnitude > 0.25f))
			hud.SetScheme(ControlScheme.Pad);
	}

	private void SetTouchDirection(Vector2Int delta, bool run) { touchStep = delta; touchRun = run; }
	private Vector2Int Resolve(Vector2Int delta)
	{
		// Diagonal input keeps Valley's precise side-rail grid: it turns toward
		// one free component instead of cutting a corner through a rock.
		if (delta.x == 0 || delta.y == 0) return delta;
		var horizontal = new Vector2Int(delta.x, 0);
		var vertical = new Vector2Int(0, delta.y);
		var target = cell + delta;
		// Both side neighbours must be walkable too, so a diagonal never squeezes between two
		// blocked corners.
		if (Inside(target) && Walkable(target) && Walkable(cell + horizontal) && Walkable(cell + vertical)) return delta;
		// Keeps the vertical part if the walker already faces that way, otherwise the horizontal
		// one. If both are blocked, preferred is returned anyway, so Step turns and bumps.
		var preferred = direction == vertical ? vertical : horizontal;
		var alternate = preferred == horizontal ? vertical : horizontal;
		if (Inside(cell + preferred) && Walkable(cell + preferred)) return preferred;
		if (Inside(cell + alternate) && Walkable(cell + alternate)) return alternate;
		return preferred;
	}

	public void Step(Vector2Int delta)
	{
		// Only unit steps in field mode and outside a transition are accepted.
		if (mode != Mode.Field || transitioning || delta == Vector2Int.zero || Mathf.Abs(delta.x) > 1 || Mathf.Abs(delta.y) > 1) return;
		delta = Resolve(delta);
		var diagonal = delta.x != 0 && delta.y != 0;
		direction = diagonal ? (direction == new Vector2Int(0, delta.y) ? direction : new Vector2Int(delta.x, 0)) : delta;
		// Diagonal steps last 1.35 times longer. The extra 0.01 s on nextStep lets the current
		// slide finish first.
		stepDuration = (running ? RunStep : WalkStep) * (diagonal ? 1.35f : 1f);
		nextStep = Time.unscaledTime + stepDuration + 0.01f;
		var next = cell + delta;
		if (insideBuilding != null && next == insideBuilding.room.door) { ChangeBuilding(insideBuilding); return; }
		var exit = EdgeExit(next);
		if (exit != null) { Travel(exit); return; }
		// The facing has already changed, so a bump turns the walker in place.
		if (!Walkable(next)) { UpdateHud(); return; }
		previous = walker.transform.position;
		cell = next;
		movingUntil = Time.unscaledTime + stepDuration;
		var tile = zone.Tile(cell);
		if (tile == ',') { Sfx("grass", running ? 0.7f : 1f); Rustle(cell); } else Sfx("step", running ? 0.7f : 1f);
		UpdateHud();
		// With an empty party, only door and edge exits work: no exit tiles, trainers or wild
		// encounters.
		if (progress.party.Count == 0) return;
		var crossed = zone.exits.FirstOrDefault(e => e.Cell == cell);
		if (crossed != null) { Travel(crossed); return; }
		if (insideBuilding != null) return;
		// Takes the first trainer that is not a gate, not yet recorded by Has, has its needs met
		// and can see the player.
		var scout = FieldResidents.FirstOrDefault(e => e.IsTrainer && !e.gate && !Has(e.id) && NeedsMet(e) && Sees(e));
		if (scout != null) { Spotted(scout); return; }
		CheckWildEncounter(tile);
	}

	private bool ScriptsReloaded()
	{
		// A null hud means Awake's state is gone. The scene reloads once, guarded by
		// reloadingScene, and Update and LateUpdate do nothing until then.
		if (hud != null) return false;
		if (!reloadingScene) {
			reloadingScene = true;
			Debug.Log("Albefen: script ricompilati durante il gioco, ricarico la scena.");
			SceneManager.LoadScene(gameObject.scene.buildIndex);
		}
		return true;
	}

	private void LateUpdate()
	{
		if (ScriptsReloaded()) return;
		hud.FitSafeArea(); hud.FitBestiary(); hud.FitAtlas(); hud.FitTypes();
		if (noticeUntil != 0f && Time.unscaledTime > noticeUntil) { noticeUntil = 0f; UpdateHud(); }
		var target = walker.transform.position;
		var halfHeight = followCamera.orthographicSize;
		var halfWidth = halfHeight * followCamera.aspect;
		SyncApron();
		var apron = ApronWidth;
		// If the zone plus an apron on each side is wider than the view, x is clamped. Example:
		// width 20, apron 1 and halfWidth 8 give 22 > 16, so x stays within [7, 13]. Otherwise the
		// view is centred.
		target.x = zone.width + 2f * apron > 2f * halfWidth
			? Mathf.Clamp(target.x, halfWidth - apron, zone.width + apron - halfWidth)
			: zone.width * 0.5f;
		// The HUD bars' share of the screen, scaled to world height, is taken off the usable view.
		// Rows lie at negative y, so the clamp runs from -height up to 0.
		var cover = hud.BarCover() * 2f * halfHeight;
		target.y = zone.height > 2f * halfHeight - cover.x - cover.y
			? Mathf.Clamp(target.y, -zone.height + halfHeight - cover.x, -halfHeight + cover.y)
			: -zone.height * 0.5f + (cover.y - cover.x) * 0.5f;
		target.z = -10f;
		// Snapped so the camera lands on the pixel grid.
		followCamera.transform.position = followCamera.GetComponent<PixelPerfectCamera>().RoundToPixel(target);
	}

	private void AnimateWalker()
	{
		// It runs from 1 to 0 over a step, sliding the sprite from previous to the cell's world
		// position.
		var remaining = Mathf.Clamp01((movingUntil - Time.unscaledTime) / stepDuration);
		walker.transform.position = Vector3.Lerp(World(cell), previous, remaining);
		var facing = direction.x != 0 ? "right" : direction.y < 0 ? "up" : "down";
		// The walk frame shows only while remaining exceeds 0.4, the early part of each step.
		if (remaining > 0.4f) facing = facing == "down" ? "walk" : facing + "_walk";
		walker.sprite = art[AvatarKey(this.progress.femaleAvatar) + "_" + facing];
		walker.flipX = direction.x < 0;
		// Sorts by row, plus 1, so the walker draws over scenery in its own row.
		walker.sortingOrder = DepthOrder(Mathf.FloorToInt(-walker.transform.position.y)) + 1;
	}

	private void LoadZone(int id, Vector2Int requested)
	{
		insideBuilding = null;
		followCamera.backgroundColor = outdoorBackground;
		zone = data.zones[id];
		ShowScenery(id);
		if (id == 0) map.sprite = townGround;
		else {
			// At most one non-town terrain sprite is cached. Loading another zone unloads the
			// cached texture first.
			if (!terrain.TryGetValue(id, out var ground)) {
				foreach (var loaded in terrain.Values) {
					Resources.UnloadAsset(loaded.texture);
					Destroy(loaded);
				}
				terrain.Clear();
				var texture = Resources.Load<Texture2D>(ResourcePath + "zone" + id);
				// Pixels per unit of texture.width / zone.width make the sprite span exactly
				// zone.width units.
				ground = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f, texture.width / (float)zone.width);
				terrain.Add(id, ground);
			}
			map.sprite = ground;
		}
		ShowApron(id);
		PlaceWalker(requested);
	}
}
}
