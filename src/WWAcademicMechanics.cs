/*
 * Adds combat rules for a card set: a damage trait that reads a tracked card statistic, a marker
 * status kept in step with each unit's bound attacks, a tooltip patch that lists those bindings,
 * and a rule that picks the target side from effect intents. DissertationMarker.StatusId must be
 * assigned before Refresh or the tooltip patch can match the marker. Refresh and Details both read
 * SpellRules.BoundAttacks, so the stack count and the tooltip lines come from the same bindings.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Conductor;
using Conductor.Effects;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    // ---------------------------------------------------------------
    // Damage scaled by a card statistic.
    // ---------------------------------------------------------------
    public sealed class CardTraitAcademicConsumedDamage : CardTraitState
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() =>
            PropDescriptions.DisplayNone;
        public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
        {
            var statistics = StatValueData;
            // The statistic is looked up with the preview flag off, because this path runs when
            // damage is actually applied.
            statistics.forPreviewText = false;
            int sacrificed = coreGameManagers.GetCardStatistics().GetStatValue(statistics);
            // The value returned here becomes the damage dealt, computed from the incoming damage,
            // the trait's integer parameter and the statistic just read.
            return AcademicMath.ConsumedDamage(damageParams.damage, GetParamInt(), sacrificed);
        }
    }

    // Marker status whose stacks mirror the largest attack bound to the unit.
    public sealed class StatusEffectAcademicDissertation : StatusEffectState { }

    internal static class DissertationMarker
    {
        /// <summary>
        /// Stays null until it is assigned elsewhere; Refresh and the tooltip patch compare against
        /// it.
        /// </summary>
        internal static string StatusId = null!;

        internal static void Refresh(CharacterState unit)
        {
            if (unit.IsDestroyed) return;
            // Example: bindings with Remaining 2 and 5 give expected 5; with 3 current stacks, 2
            // are added. A unit with no entry or an empty list gets 0, so all its stacks are
            // removed.
            int expected = SpellRules.BoundAttacks.TryGetValue(unit, out var bindings) && bindings.Count > 0
                ? bindings.Max(binding => binding.Remaining) : 0;
            int current = unit.GetStatusEffectStacks(StatusId);
            if (expected > current) unit.AddStatusEffect(StatusId, expected - current);
            else if (current > expected) unit.RemoveStatusEffect(StatusId, current - expected, false);
        }
        internal static string Details(CharacterState unit)
        {
            // Units without an entry give an empty string, and the tooltip patch then appends
            // nothing; otherwise each binding becomes one line joined by <br>.
            if (!SpellRules.BoundAttacks.TryGetValue(unit, out var bindings)) return "";
            return string.Join("<br>", bindings.Select(binding => binding.Card.GetTitle() + " — " +
                string.Format("modder.evdaza.ReservedAttacks".Localize(), binding.Remaining) + " — " +
                DissertationTargeting.SideLabel(binding.Card)));
        }
    }

    [HarmonyPatch(typeof(TooltipUI), nameof(TooltipUI.GetStatusEffectCharacterContent))]
    internal static class DissertationMarkerTooltipHook
    {
        static void Postfix(StatusEffectState statusEffectState, CharacterState characterState, ref TooltipContent __result)
        {
            // Runs after the game builds the tooltip and changes it only for the marker status.
            if (statusEffectState.GetStatusId() != DissertationMarker.StatusId) return;
            string details = DissertationMarker.Details(characterState);
            if (!string.IsNullOrWhiteSpace(details)) __result.body += "<br><br>" + details;
        }
    }

    // ---------------------------------------------------------------
    // Only beneficial effects target allies; otherwise enemies.  Mixed or
    // unknown intents leave the choice open.
    // ---------------------------------------------------------------
    internal static class DissertationPolicy
    {
        internal static DissertationSide Resolve(IEnumerable<DissertationIntent> flexibleEffects)
        {
            // Empty input sets no flag and resolves to Enemies. Example: Beneficial and Beneficial
            // give Allies; Beneficial and Harmful give Choose; any Unknown gives Choose.
            bool ally = false;
            bool enemy = false;
            bool unknown = false;
            foreach (var intent in flexibleEffects)
            {
                ally |= intent == DissertationIntent.Beneficial;
                enemy |= intent == DissertationIntent.Harmful;
                unknown |= intent == DissertationIntent.Unknown;
            }
            return unknown || (ally && enemy) ? DissertationSide.Choose :
                ally ? DissertationSide.Allies : DissertationSide.Enemies;
        }
    }
}
