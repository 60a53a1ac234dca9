/*
 * Adds the description of each selected champion path to the card's body text and to the unit's
 * tooltips. Selected gathers upgrades from a card's permanent and temporary modifiers, and also
 * from a spawned unit's applied upgrades when a unit is given. It then picks at most one upgrade
 * per path prefix, at the rank AcademicMath.ChampionRank reports. Both hooks use that selection
 * and localize each entry through Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DavidArsenault.TrainworksReloaded.Core;
using DavidArsenault.TrainworksReloaded.Core.Extensions;
using HarmonyLib;

namespace EvdaZa;

internal static class ChampionPathText
{
    /// <summary>
    /// Only these two paths get text; the other prefixes used for naming are not listed here.
    /// </summary>
    private static readonly string[] Prefixes = { "WW_FratBro", "WW_QueenBee" };

    internal static IEnumerable<CardUpgradeState> Selected(CardState card, CharacterState unit = null)
    {
        if (card == null) return Array.Empty<CardUpgradeState>();
        var id = AcademicRuntime.Id(card);
        if (!id.EndsWith("WW_C01", StringComparison.Ordinal) && !id.EndsWith("WW_C02", StringComparison.Ordinal)) return Array.Empty<CardUpgradeState>();
        var upgrades = new List<CardUpgradeState>(card.GetCardStateModifiers().GetCardUpgrades());
        upgrades.AddRange(card.GetTemporaryCardStateModifiers().GetCardUpgrades());
        // Upgrades held by the unit also count toward the rank and the selection.
        if (unit != null) upgrades.AddRange(unit.GetAppliedCardUpgrades());
        var result = new List<CardUpgradeState>();
        foreach (var prefix in Prefixes)
        {
            var rank = AcademicMath.ChampionRank(upgrades.Select(u => u.GetAssetName()), prefix);
            if (rank == 0) continue;
            // The first upgrade whose asset name ends in the prefix plus the rank is chosen, so
            // each path gives one entry. Upgrades without source data are dropped because
            // Description needs that data.
            var active = upgrades.FirstOrDefault(u => u.GetAssetName().EndsWith(prefix + rank, StringComparison.Ordinal));
            if (active?.GetSourceCardUpgradeData() != null) result.Add(active);
        }
        return result;
    }

    /// <summary>
    /// The upgrade's source data and the card form the localization context, so the description is
    /// localized against that upgrade and that card.
    /// </summary>
    internal static string Description(CardUpgradeState upgrade, CardState card) => LocalizationExtensions.Localize(upgrade.GetUpgradeDescriptionKey(), new CardEffectLocalizationContext(upgrade.GetSourceCardUpgradeData(), null, card, null, null));
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GenerateCardBodyText))]
internal static class ChampionPathCardTextHook
{
    private static void Postfix(CardState __instance, CharacterState associatedCharacterState, ref string generatedText)
    {
        foreach (var upgrade in ChampionPathText.Selected(__instance, associatedCharacterState))
        {
            var text = ChampionPathText.Description(upgrade, __instance);
            // Blank descriptions are skipped. A newline is added only when there is already text,
            // so an empty body does not start with a blank line.
            if (!string.IsNullOrWhiteSpace(text)) generatedText += (string.IsNullOrWhiteSpace(generatedText) ? "" : Environment.NewLine) + text;
        }
    }
}

[HarmonyPatch(typeof(CharacterTooltipHelper), nameof(CharacterTooltipHelper.GetAdditionalTooltipContents))]
internal static class ChampionPathTooltipHook
{
    /// <summary>
    /// The result is wrapped lazily, so the extra entries are built only when the caller enumerates
    /// it.
    /// </summary>
    private static void Postfix(CharacterState characterState, ref IEnumerable<(TooltipContent, bool)> __result) => __result = Append(__result, characterState);
    private static IEnumerable<(TooltipContent Content, bool)> Append(IEnumerable<(TooltipContent Content, bool)> original, CharacterState unit)
    {
        var seen = new HashSet<string>();
        // Every original ID is recorded while its item is passed through unchanged.
        foreach (var item in original) { seen.Add(item.Content.tooltipId); yield return item; }
        var card = unit?.GetSpawnerCard();
        foreach (var upgrade in ChampionPathText.Selected(card, unit))
        {
            var id = "modder.evdaza.path." + upgrade.GetAssetName();
            // An ID that is already present, from the original list or an earlier path, is not
            // added again; new entries use the buff style.
            if (seen.Add(id)) yield return (new TooltipContent(upgrade.GetUpgradeTitle(), ChampionPathText.Description(upgrade, card), TooltipDesigner.TooltipDesignType.Buff, id, false, false), false);
        }
    }
}
