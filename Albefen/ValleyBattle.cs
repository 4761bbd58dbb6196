/*
 * Runs one fight against opposing creatures met one at a time, turning moves into hit-point
 * changes and messages. Two dictionaries keyed by creature reference hold the fight state: stat
 * stages (x attack, y defence, clamped to -4..4 by Use) and ailments with a sleep counter.
 * PlayerActsFirst and Lands settle order and hits, EnemyMove chooses by Score, Use applies a move,
 * CanAct gates each turn and Residual drains HP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Albefen
{
    public sealed class ValleyBattle
    {
        /// <summary>
        /// Move.status holds one of these strings, and the ailment checks below compare against
        /// them.
        /// </summary>
        public const string Burn = "brusà", Poison = "velen", Stuck = "blocà", Asleep = "deurm";

        public static string AilmentLabel(string kind)
        {
            return kind switch
            {
                Burn => "BRÜSÀ",
                Poison => "VELEN",
                Stuck => "BLUCÀ",
                Asleep => "A DÖRM",
                _ => "",
            };
        }

        /// <summary>
        /// Returns an announcement or null. A move without status, a fainted target or an already
        /// afflicted target gets nothing, so ailments never stack. A chance of 30 succeeds when the
        /// 0–99 roll is below 30.
        /// </summary>
        public string TryAfflict(Creature target, Move move)
        {
            if (string.IsNullOrEmpty(move.status) || target.hp == 0 || this.ailments.ContainsKey(target)) return null;
            if (UnityEngine.Random.Range(0, 100) >= move.chance) return null;
            // Sleep gets a counter of 1 to 3 because the upper bound is exclusive. Other kinds
            // store 0 and last until Cure.
            this.ailments[target] = (move.status, move.status == Asleep ? UnityEngine.Random.Range(1, 4) : 0);
            var name = this.data.Species(target.id).name;
            return move.status switch
            {
                Burn => name + " a l'è brüsà!",
                Stuck => name + " a l'è blucà!",
                Poison => name + " a l'è velenà!",
                _ => name + " as andörm!",
            };
        }
        /// <summary>
        /// One hit in sixteen is critical, and Use multiplies its damage by 1.5.
        /// </summary>
        private const float CriticalChance = 0.0625f;

        private readonly ValleyData data;
        private readonly Creature[] opponents;
        /// <summary>
        /// Enemy indexes opponents with this, so it must stay below the array length.
        /// </summary>
        private int opponent;
        public Creature Enemy => this.opponents[this.opponent];
        public Resident Resident { get; }  // who you are fighting, or null for wild
        public bool IsTrainer => this.Resident != null && this.Resident.IsTrainer;
        public bool IsFinalOpponent => this.opponent == this.opponents.Length - 1;
        public IEnumerable<Creature> Opponents => this.opponents;
        public string Weather { get; set; } = "";

        private readonly Dictionary<Creature, Vector2Int> stages = new Dictionary<Creature, Vector2Int>();
        private readonly Dictionary<Creature, (string kind, int left)> ailments = new Dictionary<Creature, (string, int)>();

        public ValleyBattle(ValleyData data, Resident resident, Creature[] opponents)
        {
            this.data = data;
            this.opponents = opponents;
            this.Resident = resident;        // null for a wild fight
        }

        /// <summary>
        /// Stages and ailments of the previous foe remain stored.
        /// </summary>
        public void Advance()
        {
            this.opponent++;
        }

        public Move[] Moves(Creature creature)
        {
            creature.EnsureMoves(this.data);
            return creature.moves.Select(this.data.Move).Where(move => move != null).ToArray();
        }
        /// <summary>
        /// Speed is stat index 3. Stuck halves it by integer division, so 41 becomes 20.
        /// </summary>
        private int Speed(Creature creature)
        {
            var speed = creature.Stat(this.data.Species(creature.id), 3);
            return this.Ailment(creature) == Stuck ? speed / 2 : speed;
        }
        public bool PlayerActsFirst(Creature player) => this.Speed(player) != this.Speed(this.Enemy)
            ? this.Speed(player) > this.Speed(this.Enemy)
            : UnityEngine.Random.value < 0.5f;

        /// <summary>
        /// The ailment riding a creature, or null when it has none.
        /// </summary>
        public string Ailment(Creature creature) => this.ailments.TryGetValue(creature, out var a) ? a.kind : null;

        public void Cure(Creature creature) => this.ailments.Remove(creature);

        /// <summary>
        /// With probability care (0.85 for a trainer, 0.7 for another resident, 0.35 for a wild
        /// creature) it takes the top Score, each jittered by a factor of 0.85–1. Otherwise, or
        /// with a single move, it picks uniformly. The enemy needs at least one move.
        /// </summary>
        public Move EnemyMove(Creature target)
        {
            var options = this.Moves(this.Enemy);
            var care = this.IsTrainer ? 0.85f : this.Resident != null ? 0.7f : 0.35f;
            if (options.Length == 1 || UnityEngine.Random.value >= care) return options[UnityEngine.Random.Range(0, options.Length)];
            var best = options[0];
            var bestScore = float.MinValue;
            foreach (var move in options)
            {
                var score = this.Score(this.Enemy, target, move) * UnityEngine.Random.Range(0.85f, 1f);
                if (score > bestScore) (best, bestScore) = (move, score);
            }
            return best;
        }

        /// <summary>
        /// Support effects score fixed values. Heal is worth 70 under 35% HP and 25 under 60%. Def+
        /// at stage y 1 and 80% HP gives 30 − 10 = 20, and nothing from y 2. Atk- against foe stage
        /// x −1 above half HP gives 28 − 10 = 18.
        /// </summary>
        private float Score(Creature attacker, Creature defender, Move move)
        {
            var speciesA = this.data.Species(attacker.id);
            var condition = (float)attacker.hp / attacker.Stat(speciesA, 0);
            var accuracy = move.accuracy / 100f;
            var myStages = this.Stages(attacker);
            var foeStages = this.Stages(defender);
            // The ailment bonus applies only against an unafflicted defender. A sleep move with
            // chance 50 at accuracy 90 gives 40 × 0.5 × 0.9 = 18, and other kinds start from 30.
            var debuff = !string.IsNullOrEmpty(move.status) && !this.ailments.ContainsKey(defender) ? (move.status == Asleep ? 40f : 30f) * move.chance / 100f * accuracy : 0f;
            switch (move.effect)
            {
                case "heal":
                    return condition < 0.35f ? 70f : condition < 0.6f ? 25f : 0f;
                case "def+":
                    return myStages.y >= 2 ? 0f : condition > 0.6f ? 30f - myStages.y * 10f : 4f;
                case "atk-":
                    return (foeStages.x <= -2 ? 0f : condition > 0.5f ? 28f + foeStages.x * 10f : 4f) + debuff;
            }
            if (move.power == 0) return debuff;
            var damage = this.ExpectedDamage(attacker, defender, move);
            // Percent of the defender's max HP removed, capped at current HP and weighted by
            // accuracy. Expected damage 30 against 20 of 40 HP gives 50, and the knock-out bonus
            // of 60 makes it 110.
            var punch = Mathf.Min(damage, defender.hp) / defender.Stat(this.data.Species(defender.id), 0) * 100f * accuracy;
            return (damage >= defender.hp ? punch + 60f * accuracy
                : punch) + debuff * 0.5f;
        }

        private float ExpectedDamage(Creature attacker, Creature defender, Move move)
        {
            return this.BaseDamage(attacker, defender, move) * 0.925f;   // mean of the 0.85–1.0 roll
        }
        /// <summary>
        /// Uses attack (index 1) and defence (index 2) with their stage multipliers, and attack is
        /// ×0.75 while burned. The result is then ×1.5 for a move of the attacker's own type, times
        /// the type factor and the weather factor.
        /// </summary>
        private float BaseDamage(Creature attacker, Creature defender, Move move)
        {
            var speciesA = this.data.Species(attacker.id);
            var speciesD = this.data.Species(defender.id);
            var offence = attacker.Stat(speciesA, 1) * Multiplier(this.Stages(attacker).x) * (this.Ailment(attacker) == Burn ? 0.75f : 1f);
            var defence = defender.Stat(speciesD, 2) * Multiplier(this.Stages(defender).y);
            var stab = speciesA.type == move.type ? 1.5f : 1f;
            var k = (2f * attacker.Strength / 5f + 2f) * move.power * offence / defence / 50f + 2f;
            // Rain scales EVA moves by 1.2 and FÖ moves by 0.8, and snow scales damage to ROCA
            // defenders by 0.85.
            var front = this.Weather == "rain" ? (move.type == "EVA" ? 1.2f : move.type == "FÖ" ? 0.8f : 1f)
                      : this.Weather == "snow" && speciesD.type == "ROCA" ? 0.85f : 1f;
            return k * this.data.Effect(move.type, speciesD.type) * stab * front;
        }
        /// <summary>
        /// Only stages are cleared here; the ailment stays until Cure.
        /// </summary>
        public void Withdraw(Creature creature) => this.stages.Remove(creature);

        private Vector2Int Stages(Creature creature) => this.stages.TryGetValue(creature, out var s) ? s : Vector2Int.zero;
        /// <summary>
        /// Stage +1 gives 1.5, +4 gives 3, −1 gives 2/3, −4 gives 1/3 and 0 gives 1.
        /// </summary>
        private static float Multiplier(int stage) => stage < 0 ? 2f / (2 - stage) : (2 + stage) / 2f;

        /// <summary>
        /// Does the strike land? (the accuracy field, weathered by the day)
        /// </summary>
        public bool Lands(Move move) => UnityEngine.Random.Range(0, 100) < move.accuracy * (this.Weather == "fog" ? 0.9f : 1f);

        /// <summary>
        /// Applies a move without rolling accuracy or ailments, which are Lands and TryAfflict.
        /// Support effects return early, and a powerless move without effect returns an empty
        /// message.
        /// </summary>
        public string Use(Creature attacker, Creature defender, Move move)
        {
            var speciesA = this.data.Species(attacker.id);
            var speciesD = this.data.Species(defender.id);
            var myStages = this.Stages(attacker);
            var foeStages = this.Stages(defender);
            switch (move.effect)
            {
                case "heal":
                    var ceiling = attacker.Stat(speciesA, 0);
                    // Heals a third of max HP, at least 1, capped at max.
                    attacker.hp = Mathf.Min(ceiling, attacker.hp + Mathf.Max(1, ceiling / 3));
                    return speciesA.name + " as arposa.";
                // At a cap nothing changes and only the message is returned.
                case "def+" when myStages.y == 4:
                    return "La difeisa a l'è già al massim.";
                case "def+":
                    myStages.y = Mathf.Min(4, myStages.y + 1);
                    this.stages[attacker] = myStages;
                    return "Difeisa pì forta.";
                case "atk-" when foeStages.x == -4:
                    return "L'atach a l'è già al minim.";
                case "atk-":
                    foeStages.x = Mathf.Max(-4, foeStages.x - 1);
                    this.stages[defender] = foeStages;
                    return "Atach pì debul.";
            }
            if (move.power == 0) return "";
            var effect = this.data.Effect(move.type, speciesD.type);
            var critical = UnityEngine.Random.value < CriticalChance;
            // Base damage × a 0.85–1 roll × 1.5 on a critical, floored, at least 1 and capped at
            // current HP, so HP stays at or above 0.
            var damage = Mathf.Min(defender.hp, Mathf.Max(1, Mathf.FloorToInt(this.BaseDamage(attacker, defender, move) * UnityEngine.Random.Range(0.85f, 1f) * (critical ? 1.5f : 1f))));
            defender.hp -= damage;
            return speciesD.name + " −" + damage + " PV" + (critical ? " · Culp critich!" : "") + (effect > 1 ? " · Bin fait!" : effect < 1 ? " · Poch efet." : "");
        }

        /// <summary>
        /// Affliction before the turn: may the creature strike, and what is said.
        /// </summary>
        public bool CanAct(Creature creature, out string message)
        {
            message = null;
            if (!this.ailments.TryGetValue(creature, out var ailment)) return true;
            var name = this.data.Species(creature.id).name;
            if (ailment.kind == Asleep)
            {
                // A counter of 2 skips two turns (2→1, 1→0), and the third call wakes the creature
                // so it acts.
                if (ailment.left <= 0)
                {
                    this.ailments.Remove(creature);
                    message = name + " as desvija!";
                    return true;
                }
                this.ailments[creature] = (Asleep, ailment.left - 1);
                message = name + " a dörm...";
                return false;
            }
            // Stuck blocks a quarter of turns and never wears off here.
            if (ailment.kind == Stuck && UnityEngine.Random.value < 0.25f)
            {
                message = name + " a l'è blucà e a pöl nen bugè!";
                return false;
            }
            return true;
        }

        // Burn and venom take their toll at the end of the round.
        public int Residual(Creature creature, out string message)
        {
            message = null;
            var kind = this.Ailment(creature);
            if (creature.hp == 0 || kind != Burn && kind != Poison) return 0;
            var ceiling = creature.Stat(this.data.Species(creature.id), 0);
            // Burn takes max/12 and poison max/10, at least 1 and capped at current HP, so a max
            // of 60 loses 5 or 6.
            var damage = Mathf.Min(creature.hp, Mathf.Max(1, kind == Burn ? ceiling / 12 : ceiling / 10));
            creature.hp -= damage;
            message = this.data.Species(creature.id).name + (kind == Burn ? " a sent la brüsadüra" : " a sent u velen") + " · −" + damage + " PV";
            return damage;
        }
    }
}
