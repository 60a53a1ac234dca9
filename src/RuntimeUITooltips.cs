/*
 * Shows the keyword texts of two traits on the card whose id ends in WW_S32 when it lacks them and
 * the selected room has a mixed adjacent pair. MissingKeywords computes a bit mask, and Text turns
 * it into keyword text. The GetCardText hook prepends that text formatted as upgrade text. The
 * LateUpdate hook re-renders a card UI only when its card, mask or language has changed since the
 * last render.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Conductor.Data;
using Conductor.Interfaces;

namespace EvdaZa;

internal static class PairAssignmentPreview
{
    internal static int MissingKeywords(CardState card)
    {
        // Returns 0 in all of these cases: any other card, unset subtypes, no battle, outside the
        // player action phase, the card not in hand, or no selected room.
        if (card == null || SocialRules.Wizard == null || SocialRules.Witch == null || !AcademicRuntime.Id(card).EndsWith("WW_S32", StringComparison.Ordinal)) return 0;
        if (!BattlePresentationContext.TryGet(out ICoreGameManagers core) ||
            !core.GetCombatManager().IsPlayerActionPhase() || !core.GetCardManager().GetHand().Contains(card)) return 0;
        int room = core.GetRoomManager().GetSelectedRoom(); if (room < 0) return 0;
        var units = UnitSpellPassives.Units(core, room);
        // Zip pairs each unit with its neighbour, and SocialRules.Mixed judges each pair. Fewer
        // than two units gives no pairs, so the result is 0.
        if (!units.Zip(units.Skip(1), SocialRules.Mixed).Any(mixed => mixed)) return 0;
        // Bit 1 means CardTraitDamageOverflow is missing and bit 2 means
        // CardTraitStrongerMagicPower is missing. Lacking only the second gives 2, and lacking
        // both gives 3.
        return (!card.HasTrait(typeof(CardTraitDamageOverflow)) ? 1 : 0) |
               (!card.HasTrait(typeof(CardTraitStrongerMagicPower)) ? 2 : 0);
    }
    internal static string Text(int mask)
    {
        string overflow = (mask & 1) != 0 ? new CardTraitDamageOverflow().GetCardText() : "";
        string magicPower = (mask & 2) != 0 ? new CardTraitStrongerMagicPower().GetCardText() : "";
        // Blank texts are dropped, so mask 0 yields an empty string and the hook leaves the card
        // text unchanged.
        return string.Join(" ", new[] { overflow, magicPower }.Where(t => !string.IsNullOrWhiteSpace(t)));
    }
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GetCardText), new[] { typeof(CardStatistics), typeof(SaveManager), typeof(bool) })]
internal static class PairAssignmentTextHook
{
    private static void Postfix(CardState __instance, ref string __result)
    {
        string text = PairAssignmentPreview.Text(PairAssignmentPreview.MissingKeywords(__instance));
        if (text.Length > 0) __result = CardTextHelper.FormatTextAsUpgrade(text, true, true) + System.Environment.NewLine + __result;
    }
}

[HarmonyPatch(typeof(CardUI), "LateUpdate")]
internal static class PairAssignmentRefreshHook
{
    internal sealed class View { internal CardState Card; internal int Mask = -1; internal string Language = ""; }
    /// <summary>
    /// Keyed weakly per CardUI, so the table does not keep discarded card UIs alive.
    /// </summary>
    private static readonly ConditionalWeakTable<CardUI, View> views = new();
    private static void Postfix(CardUI __instance, CardStatistics ___currentCardStats)
    {
        if (!BattlePresentationContext.TryGet(out ICoreGameManagers _)) return;
        CardState card = __instance.GetCardState();
        if (card == null || ___currentCardStats == null ||
            !AcademicRuntime.Id(card).EndsWith("WW_S32", StringComparison.Ordinal)) return;
        int mask = PairAssignmentPreview.MissingKeywords(card);
        string language = LocalizationUtil.CurrentLanguage.ToString(); View view = views.GetValue(__instance, _ => new View());
        // A fresh View holds no card, so the first pass always renders. After that, text is
        // rebuilt only when the card, mask or language changes.
        if (ReferenceEquals(view.Card, card) && view.Mask == mask && view.Language == language) return;
        view.Card = card; view.Mask = mask; view.Language = language;
        __instance.UpdateTextContent(card, ___currentCardStats, false);
    }
}
