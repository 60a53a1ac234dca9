/*
 * Marks cards held in SpellRules.ReservedCards during a battle: they are listed in the
 * removed-cards deck view and carry a marker upgrade's icon and tooltip. Marker supplies that
 * upgrade state to both the icon hook and the tooltip hook, and returns null whenever a card
 * should show nothing.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    internal static class ReservedSpellMarkers
    {
        /// <summary>
        /// Returns null without a battle context, for a card that is not reserved, or when no
        /// upgrade data name ends with the marker suffix. Otherwise every call builds a new state
        /// from the first match.
        /// </summary>
        internal static CardUpgradeState Marker(CardState card)
        {
            if (card == null || !BattlePresentationContext.TryGet(out ICoreGameManagers core) || !SpellRules.ReservedCards.Contains(card)) return null;
            var data = core.GetAllGameData().GetAllCardUpgradeData().FirstOrDefault(
                u => u != null && u.name.EndsWith("WW_ReservedMarker", System.StringComparison.Ordinal));
            if (data == null) return null; var state = new CardUpgradeState(); state.Setup(data, false, false); return state;
        }
    }

    [HarmonyPatch(typeof(DeckScreen), "CollectCardsForMode")]
    internal static class ReservedCemeteryViewHook
    {
        static void Postfix(DeckScreen.Mode ___mode, ref List<CardState> __result)
        {
            if (___mode != DeckScreen.Mode.REMOVED_CARDS || !BattlePresentationContext.TryGet(out _)) return;
            // Distinct keeps a reserved card that is already in the list from being shown twice.
            __result = __result.Concat(SpellRules.ReservedCards).Distinct().ToList();
        }
    }

    [HarmonyPatch(typeof(CardUpgradeDisplayContainer), "DisplayUpgrades")]
    internal static class ReservedCardIconHook
    {
        static void Prefix(CardUpgradeDisplayContainer __instance, ref List<CardUpgradeState> temporaryUpgrades, bool ____isRegionRunDisplay)
        {
            if (____isRegionRunDisplay) return;
            CardState card = __instance.GetComponentInParent<CardUI>()?.GetCardState();
            CardUpgradeState marker = ReservedSpellMarkers.Marker(card);
            if (marker == null) return;
            // Builds a new list instead of adding to the caller's list, and treats a null list as
            // empty.
            temporaryUpgrades = new List<CardUpgradeState>(temporaryUpgrades ?? new List<CardUpgradeState>()) { marker };
        }
    }

    [HarmonyPatch(typeof(CardTooltipContainer), "AddTooltipsForCardState")]
    internal static class ReservedCardTooltipHook
    {
        static void Postfix(CardTooltipContainer __instance, CardState cardState, SaveManager saveManager)
        {
            CardUpgradeState marker = ReservedSpellMarkers.Marker(cardState);
            if (marker != null) __instance.AddTooltipsCardUpgrade(cardState, marker, saveManager);
        }
    }
}
