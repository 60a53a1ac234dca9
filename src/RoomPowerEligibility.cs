/*
 * Decides which cards respond to room power, and hides the pair-power upgrade on cards that do
 * not. Affected is the shared test: the room modifier upgrades only cards that pass it, and the
 * icon and tooltip hooks strip pair-power upgrades from cards that fail it.
 * CardTraitAcademicPairPower adds magic power from mixed neighbours on a floor. RunLoadDiagnostic
 * logs, once per distinct message, when a saved run's main clan cannot be resolved.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    internal static class RoomPowerEligibility
    {
        internal static bool Affected(CardState card)
        {
            // A card qualifies only if it scales with magic power, is not an ability, and has a
            // damage, heal or CardEffectNULL effect, either directly or inside one of its
            // triggers.
            if (card == null || !card.CanScaleWithMagicPower() || card.IsAnyAbility()) return false;
            foreach (CardEffectState effect in card.GetEffectStates().Concat(
                 card.GetTriggers().SelectMany(t => t.GetCardEffectParams())))
            {
                ICardEffect cardEffect = effect.GetCardEffect();
                if (cardEffect is CardEffectDamage || cardEffect is CardEffectHeal || cardEffect is CardEffectNULL) return true;
            }
            return false;
        }

        internal static bool IsPairUpgrade(CardUpgradeState upgrade)
        {
            // Matches by the trait state name ending in this trait's class name, so prefixed names
            // still match.
            return upgrade.GetTraitDataUpgrades().Any(t =>
                t.GetTraitStateName().EndsWith(typeof(CardTraitAcademicPairPower).Name, StringComparison.Ordinal));
        }

    }

    public sealed class RoomStateAcademicPower : RoomStateSpellUpgradeModifier
    {
        protected override bool ApplyRoomUpgrade(CardState card, CardManager manager, RelicManager relics)
        {
            if (!RoomPowerEligibility.Affected(card)) return false;
            CardUpgradeData upgrade = GetParamCardUpgradeData();
            if (upgrade == null) return false;
            // Reports the upgrade as applied only when the card qualifies and the room supplies
            // upgrade data.
            _cardsWeHaveModified.AddUpgradeToCard(card, upgrade, manager, relics);
            return true;
        }
    }

    public sealed class CardTraitAcademicPairPower : CardTraitState
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;

        public override int GetMagicPowerAdditive(CardManager manager)
        {
            if (SocialRules.Wizard == null || !BattlePresentationContext.TryGet(out ICoreGameManagers core)) return 0;
            // Floor priority: an explicit SpellRules.EffectFloor of zero or more, else the floor
            // of the spell now resolving, else the selected room. A negative result gives no
            // power.
            int floor = SpellRules.EffectFloor >= 0 ? SpellRules.EffectFloor
                : AcademicRuntime.Frames.Count > 0 ? AcademicRuntime.Frames.Peek().Floor
                : core.GetRoomManager().GetSelectedRoom();
            if (floor < 0) return 0;
            // Example: two mixed neighbour pairs give 5 + 2 × 10 = 25.
            return SocialRules.PairPower(floor, core);
        }
    }

    [HarmonyPatch(typeof(CardUpgradeDisplayContainer), "DisplayUpgrades")]
    internal static class PairPowerIconHook
    {
        static void Prefix(CardUpgradeDisplayContainer __instance,
            ref System.Collections.Generic.List<CardUpgradeState> upgrades,
            ref System.Collections.Generic.List<CardUpgradeState> temporaryUpgrades)
        {
            CardState card = __instance.GetComponentInParent<CardUI>()?.GetCardState();
            // Qualifying cards keep all their icons. Other cards lose only pair-power upgrades,
            // from both lists.
            if (card == null || RoomPowerEligibility.Affected(card)) return;
            if (upgrades != null) upgrades = upgrades.Where(u => !RoomPowerEligibility.IsPairUpgrade(u)).ToList();
            if (temporaryUpgrades != null) temporaryUpgrades = temporaryUpgrades
                .Where(u => !RoomPowerEligibility.IsPairUpgrade(u)).ToList();
        }
    }

    [HarmonyPatch(typeof(CardTooltipContainer), "AddTooltipsCardUpgrade")]
    internal static class PairPowerTooltipHook
    {
        /// <summary>
        /// A false return skips the original method, so pair-power tooltips appear only on
        /// qualifying cards while other upgrades pass through.
        /// </summary>
        static bool Prefix(CardState cardState, CardUpgradeState upgradeState) =>
            !RoomPowerEligibility.IsPairUpgrade(upgradeState) || RoomPowerEligibility.Affected(cardState);
    }

    internal static class RunLoadDiagnostic
    {
        internal static bool DataReady;

        internal static string RawClassId(SaveManager save, string method)
        {
            // Reads the active save data and the named method by reflection, and yields
            // placeholder text when either is missing or returns null.
            var active = AccessTools.Property(typeof(SaveManager), "ActiveSaveData")?.GetValue(save);
            return active == null
                ? "<no active save>"
                : AccessTools.Method(active.GetType(), method)?.Invoke(active, null)?.ToString() ?? "<unavailable>";
        }

        internal static void Check(ClassData main, ClassData sub, SaveManager save)
        {
            // Reports only an unresolved main class, and only when there is a save to read.
            if (main != null || save == null) return;
            string mainId = RawClassId(save, "GetMainClassID"), subId = RawClassId(save, "GetSubClassID");
            string message = $"W&W LOAD DIAGNOSTIC: unresolved main clan; mainId={mainId}; subId={subId}; " +
                             $"subResolved={sub != null}; wwDataReady={DataReady}; wwClassId={AcademicTooltips.ClassId}; " +
                             $"version={Plugin.Instance.Info.Metadata.Version}. Saved IDs were not changed.";
            // Repeats of the same message are suppressed; a different message replaces the stored
            // one.
            if (message == last) return;
            last = message;
            Plugin.Log(message);
        }
        static string last = "";
    }

    // Reading the two selected classes is enough; no W&W route, overlay, card, or save field exists here.
    [HarmonyPatch(typeof(CardPoolHelper), nameof(CardPoolHelper.GetCardsToLoadForClass))]
    internal static class MissingSavedClanDiagnostic
    {
        static void Prefix(ClassData mainClass, ClassData subClass, SaveManager saveManager) =>
            RunLoadDiagnostic.Check(mainClass, subClass, saveManager);
    }
}
