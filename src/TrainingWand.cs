/*
 * Gives the mod's wand upgrade a conduit stack count that shrinks as the run's displayed ring
 * rises. The count comes from the template upgrade's own conduit entry, minus one stack per ring
 * after the first, and never goes below zero. Harmony prefixes rewrite the count on matching
 * upgrades just before a unit applies or removes them. Text prefixes shift the conduit number
 * shown on equipment cards carrying the wand effect, so card text follows the ring.
 */
using System;
using System.Linq;
using HarmonyLib;
using TrainworksReloaded.Base.Extensions;
using TrainworksReloaded.Base.Localization;
using UnityEngine;
namespace EvdaZa;

internal static class TrainingWand
{
    /// <summary>
    /// Set elsewhere; only upgrades whose source data is this exact instance are rewritten, and
    /// while it is null nothing is changed.
    /// </summary>
    internal static CardUpgradeData Template;

    /// <summary>
    /// The math runs in long and is clamped at zero; with base 10, ring 4 gives 10-3=7, ring 0
    /// gives 10, ring 15 gives 0.
    /// </summary>
    internal static int Amount(int displayedRing, int baseStacks = 10)
    {
        return (int)Math.Max(0L, (long)baseStacks - Math.Max(0L, displayedRing - 1L));
    }

    /// <summary>
    /// Reads the template's own conduit count, falling back to 10 when there is no template or no
    /// conduit entry.
    /// </summary>
    internal static int BaseAmount
    {
        get
        {
            CardUpgradeData cardUpgradeData = Template;
            int? conduits;
            if (cardUpgradeData == null)
            {
                conduits = null;
            }
            else
            {
                conduits = cardUpgradeData.GetStatusEffectUpgrades().FirstOrDefault(s => s.statusId == "conduit")?.count;
            }
            return conduits ?? 10;
        }
    }

    internal static int CurrentAmount()
    {
        // With no game or save manager it uses ring 1, which yields the full base count.
        int? displayDistance = AllGameManagers.Instance?.GetSaveManager()?.GetDisplayDistance();
        return Amount(displayDistance ?? 1, BaseAmount);
    }

    internal static void Prepare(CardUpgradeState upgrade)
    {
        // The reference check keeps every other upgrade's counts untouched.
        if (Template != null && upgrade.GetSourceCardUpgradeData() == Template)
        {
            upgrade.SetStatusCount("conduit", CurrentAmount());
        }
    }
}

public sealed class CardEffectAcademicTrainingWand : CardEffectAttachEquipment
{
    public override string GetCardText(CardEffectState state, RelicManager relicManager = null)
    {
        CardState parentCardState = state.GetParentCardState() ?? CardState.None;
        CardEffectLocalizationContext context = new CardEffectLocalizationContext(parentCardState, null, null, null, null);
        // Non-equipment cards show the current stack count filled into the text; equipment cards
        // show the decay text instead.
        if (!parentCardState.IsEquipmentCard())
        {
            return string.Format("ixmelix.evdaza.TrainingWandText".Localize(context), TrainingWand.CurrentAmount());
        }
        return "ixmelix.evdaza.TrainingWandDecayText".Localize(context);
    }
}

[HarmonyPatch(typeof(CharacterState), "ApplyCardUpgrade")]
internal static class TrainingWandApplyHook
{
    private static void Prefix(CardUpgradeState cardUpgradeState)
    {
        TrainingWand.Prepare(cardUpgradeState);
    }
}

[HarmonyPatch(typeof(CharacterState), "RemoveCardUpgrade")]
internal static class TrainingWandRemoveHook
{
    private static void Prefix(CardUpgradeState cardUpgradeState)
    {
        TrainingWand.Prepare(cardUpgradeState);
    }
}

internal static class TrainingWandText
{
    internal static StatusEffectStackData Adjust(CardState card, StatusEffectStackData status, bool dualityAlreadyApplied)
    {
        // Anything other than a conduit status on an equipment card with the wand effect passes
        // through unchanged.
        if (status.statusId != "conduit" || !card.IsEquipmentCard() || !card.GetEffectStates().Any((CardEffectState effect) => effect.GetCardEffect() is CardEffectAcademicTrainingWand))
        {
            return status;
        }
        // When duality has already doubled the count, the ring offset is doubled too; with 20
        // shown, base 10 and ring 3, the result is 20+(8-10)*2=16.
        int factor = dualityAlreadyApplied && card.HasDualityStatusEffect() && StatusEffectDualityState.IsStatusEffectedByDuality(status.statusId) ? 2 : 1;
        // The copy keeps the card's stored status data from being changed.
        StatusEffectStackData adjusted = status.Copy();
        adjusted.count = (int)Math.Min(int.MaxValue, Math.Max(0L, status.count + ((long)TrainingWand.CurrentAmount() - TrainingWand.BaseAmount) * factor));
        return adjusted;
    }
}

[HarmonyPatch(typeof(CardTextHelper), "SetUnupgradedStatusEffectText")]
internal static class TrainingWandPlainTextHook
{
    private static void Prefix(CardState cardState, ref StatusEffectStackData statusEffectStackData, bool dualityAlreadyApplied)
    {
        statusEffectStackData = TrainingWandText.Adjust(cardState, statusEffectStackData, dualityAlreadyApplied);
    }
}

[HarmonyPatch(typeof(CardTextHelper), "SetStatusEffectsUpgradeText")]
internal static class TrainingWandUpgradedTextHook
{
    private static void Prefix(CardState cardState, ref StatusEffectStackData status)
    {
        // This text path is always treated as having duality already applied.
        status = TrainingWandText.Adjust(cardState, status, dualityAlreadyApplied: true);
    }
}
