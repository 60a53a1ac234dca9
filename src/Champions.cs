/*
 * Builds a champion's displayed name from the upgrade paths it has taken, replacing both the card
 * title and the name of the unit spawned from that card. Select maps each of the champion's path
 * prefixes to the asset name of the upgrade at that path's rank. ForCard turns those assets back
 * into upgrade titles, and two Harmony postfixes override the game's result whenever a name comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DavidArsenault.TrainworksReloaded.Base.Upgrades;
using DavidArsenault.TrainworksReloaded.Core;
using DavidArsenault.TrainworksReloaded.Core.Extensions;
using HarmonyLib;

namespace EvdaZa;

internal static class ChampionNameRules
{
    internal static string[] Select(string champion, IEnumerable<string> assets)
    {
        string[] prefixes;
        // Champions are told apart by ID suffix; any other card gets an empty array, which ForCard
        // treats as no override.
        if (champion.EndsWith("WW_C01", StringComparison.Ordinal)) prefixes = new[] { "WW_FratBro", "WW_Explosive", "WW_Attuned" };
        else if (champion.EndsWith("WW_C02", StringComparison.Ordinal)) prefixes = new[] { "WW_QueenBee", "WW_PublishOrIncant", "WW_TenureOfProtection" };
        else return Array.Empty<string>();
        var all = assets.ToArray(); var result = new List<string>();
        // Paths at rank 0 are left out, so a champion with two paths taken gets a two-part name,
        // in prefix-list order.
        foreach (var path in prefixes) { var rank = AcademicMath.ChampionRank(all, path); if (rank > 0) result.Add(all.First(a => a.EndsWith(path + rank, StringComparison.Ordinal))); }
        return result.ToArray();
    }
}

internal static class ChampionNames
{
    internal static string ForCard(CardState card)
    {
        if (card == null) return null; var id = AcademicRuntime.Id(card);
        if (!id.EndsWith("WW_C01", StringComparison.Ordinal) && !id.EndsWith("WW_C02", StringComparison.Ordinal)) return null;
        // Both permanent and temporary upgrades count toward the name.
        var upgrades = (card.GetCardStateModifiers().GetCardUpgrades().Concat(card.GetTemporaryCardStateModifiers().GetCardUpgrades())).ToArray();
        var names = ChampionNameRules.Select(id, upgrades.Select(u => u.GetAssetName())); if (names.Length == 0) return null;
        // Titles are joined with " / ", so two paths give "A / B".
        return string.Join(" / ", names.Select(asset => upgrades.First(u => u.GetAssetName() == asset).GetUpgradeTitle()));
    }
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GetTitle))]
internal static class ChampionCardNameHook { private static void Postfix(CardState __instance, ref string __result) { var name = ChampionNames.ForCard(__instance); if (!string.IsNullOrEmpty(name)) __result = name; } }
/// <summary>
/// Units use their spawner card, so they show the same name as that card.
/// </summary>
[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.GetName))]
internal static class ChampionCharacterNameHook { private static void Postfix(CharacterState __instance, ref string __result) { var name = ChampionNames.ForCard(__instance.GetSpawnerCard()); if (!string.IsNullOrEmpty(name)) __result = name; } }
