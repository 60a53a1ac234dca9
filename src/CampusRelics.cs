/*
 * Relic effects that override RelicEffectAcademic hooks to change a spell while it resolves, show
 * a progress counter, refund energy or add a draw, plus a damage observer. The once-per-turn
 * relics each gate themselves on their own key in SpellRules.OnceTurn, and an effect applies only
 * when Add reports that key as new this turn. RepresentativeDamage keeps a stack of hits opened by
 * Begin and closed by End. The Harmony prefix passes each applied-damage notification to Record,
 * which adds the damage to the spell frame on top of AcademicRuntime.Frames.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    // The first Consume spell played each turn gains the spellchain rule.
    public sealed class RelicEffectConsumeCopy : RelicEffectAcademic
    {
        internal override void BeforeRules(AcademicRuntime.SpellResolution frame, CharacterState target)
        {
            // Because the checks short-circuit, the key is claimed only for a card with
            // CardTraitExhaustState, so an earlier spell without that trait does not use up the
            // turn's bonus.
            if (frame.Card.HasTrait(typeof(CardTraitExhaustState)) && SpellRules.OnceTurn.Add("A02")) SpellRules.AddRule(frame.Card, "spellchain");
        }
    }

    // Once per turn, the first eligible single-enemy spell adds one behind rule.
    public sealed class RelicEffectExtendedExam : RelicEffectAcademic
    {
        internal override void BeforeRules(AcademicRuntime.SpellResolution frame, CharacterState target)
        {
            // The key is checked last, so indirect plays, spells not aimed at an enemy and spells
            // not limited to one enemy leave the turn's use unclaimed.
            if (!frame.Indirect && SpellRules.TargetsEnemy(target) && SpellRules.MonoEnemy(frame.Card) && SpellRules.OnceTurn.Add("A06")) frame.Rules.Add("behind");
        }

        /// <summary>
        /// Fills the localized divide format with the uses this turn (1 once A06 is claimed, else
        /// 0) and the limit 1.
        /// </summary>
        internal override bool Count(StringBuilder builder, CardStatistics statistics)
        {
            builder.Append(
                string.Format(
                    "TextFormat_Divide".Localize(),
                    SpellRules.OnceTurn.Contains("A06") ? 1 : 0,
                    1
                )
            );
            return true;
        }
    }

    // Kills progress toward refunding the spell's last played cost.
    // The progress is cleared at the end of a battle that is not a preview.
    public sealed class RelicEffectLethalRefund : RelicEffectAcademic, ITurnPhaseEndOfBattleRelicEffect
    {
        public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
        {
            // Only the end of a real battle clears the counter; in preview mode it is left as it
            // is.
            if (!coreGameManagers.GetSaveManager().PreviewMode) SpellRules.TuitionRefundCount = 0;
        }

        internal override bool Refund(CardState card, int kills, ICoreGameManagers core)
        {
            // AcademicMath.RefundProgress turns the stored count and this spell's kills into a new
            // count and a refund flag; the new count is stored even when no refund follows.
            var (count, eligible) = AcademicMath.RefundProgress(SpellRules.TuitionRefundCount, kills);
            SpellRules.TuitionRefundCount = count;
            if (!eligible) return false;
            // Grants the card's last played cost as energy, clamped so that a negative cost grants
            // nothing.
            core.GetPlayerManager().AddEnergy(Math.Max(0, card.GetLastPlayedCost()), false);
            return true;
        }

        internal override bool Count(StringBuilder builder, CardStatistics statistics)
        {
            // Shows the progress against a fixed 5 in the same localized divide format.
            builder.Append(string.Format("TextFormat_Divide".Localize(), SpellRules.TuitionRefundCount, 5));
            return true;
        }
    }

    // The first direct healing spell each turn turns its recorded healing into damage.
    public sealed class RelicEffectOffensiveMedicine : RelicEffectAcademic
    {
        internal override void BeforeRules(AcademicRuntime.SpellResolution frame, CharacterState target)
        {
            // The key is checked last, so indirect plays and spells without healing leave the
            // turn's use unclaimed.
            if (!frame.Indirect && SpellRules.IsHealingSpell(frame.Card) && SpellRules.OnceTurn.Add("A10")) frame.Rules.Add("offensive_medicine");
        }
    }

    // Each turn with no spell damage receives one extra draw.
    public sealed class RelicEffectQuietStudy : RelicEffectAcademic
    {
        internal override void EndTurn(bool damagePlayed)
        {
            if (!damagePlayed) AcademicRuntime.Core.GetCardManager().AdjustDrawCountModifier(1);
        }
    }

    // Separators are created between mixed neighbours at turn start.
    public sealed class RelicEffectRelationsCommittee : RelicEffectAcademic
    {
        internal override int TurnOrder => 0;

        /// <summary>
        /// Returns the separator coroutine without starting it, and the caller must iterate it for
        /// any separator to appear.
        /// </summary>
        internal override System.Collections.IEnumerator BeginTurn() => SocialRules.CreateSeparators();
    }

    // The first damage spell each turn gains half its first unit's attack as Power.
    public sealed class RelicEffectStrengthChair : RelicEffectAcademic
    {
        internal override void BeforePower(AcademicRuntime.SpellResolution frame, System.Collections.Generic.List<CharacterState> units)
        {
            // Power is half the first unit's attack, rounded down by integer division: attack 7
            // gives 3, and an empty list gives 0. The key is claimed only for damage cards.
            if (frame.Card.GetIsDamageCard() && SpellRules.OnceTurn.Add("A01")) SpellRules.ResolutionPower(frame, (units.FirstOrDefault()?.GetAttackDamage() ?? 0) / 2);
        }
    }

    internal static class RepresentativeDamage
    {
        /// <summary>
        /// Stores the victim's armor before the damage so that Record can count the armor the hit
        /// removed. Each Begin must be closed by End with the same Hit.
        /// </summary>
        internal static Hit Begin(CharacterState unit)
        {
            Hit hit = new Hit { Unit = unit, ArmorBefore = unit.GetStatusEffectStacks("armor") };
            hits.Push(hit);
            return hit;
        }

        internal static void End(Hit hit)
        {
            // End must close the most recent Begin; an empty or mismatched stack throws instead of
            // popping the wrong hit.
            if (hits.Count == 0 || hits.Peek() != hit) throw new InvalidOperationException("Unbalanced damage observation");
            hits.Pop();
        }

        /// <summary>
        /// Health damage plus armor lost, each clamped at zero and summed as long to avoid
        /// overflow, then capped at int.MaxValue. Example: 7 health damage with armor falling from
        /// 10 to 4 gives 7 + 6 = 13, and armor that rose adds nothing.
        /// </summary>
        internal static int Total(int healthDamage, int armorBefore, int armorAfter) => (int)Math.Min(int.MaxValue, Math.Max(0L, (long)healthDamage) + Math.Max(0L, (long)armorBefore - armorAfter));
        internal static void Record(CharacterState victim, CardState spell, int healthDamage)
        {
            // Counts only while the runtime is active and outside a conversion, for a non-ability
            // spell hitting a Heroes unit, when the open hit is for this victim and the top
            // resolution frame belongs to this spell.
            if (!AcademicRuntime.Active || AcademicRuntime.ConversionDepth != 0 || spell == null || spell.IsAnyAbility()
                || victim.GetTeamType() != Team.Type.Heroes || hits.Count == 0 || hits.Peek().Unit != victim
                || AcademicRuntime.Frames.Count == 0 || AcademicRuntime.Frames.Peek().Card != spell) return;
            var frame = AcademicRuntime.Frames.Peek();
            long total = Total(healthDamage, hits.Peek().ArmorBefore, victim.GetStatusEffectStacks("armor"));
            // Accumulates over every hit in the frame, saturating at int.MaxValue.
            frame.RepresentativeDamage = (int)Math.Min(int.MaxValue, (long)frame.RepresentativeDamage + total);
        }

        internal sealed class Hit { internal CharacterState Unit; internal int ArmorBefore; }
        static readonly System.Collections.Generic.Stack<Hit> hits = new System.Collections.Generic.Stack<Hit>();
    }

    [HarmonyPatch(typeof(CharacterState), "DoNotifyDamageWasApplied")]
    internal static class RepresentativeDamageHook
    {
        /// <summary>
        /// Forwards the victim, the source card and the health damage of every applied-damage
        /// notification to Record.
        /// </summary>
        static void Prefix(CharacterState attacked, CardState damageSourceCard, int damage) => RepresentativeDamage.Record(attacked, damageSourceCard, damage);
    }
}
