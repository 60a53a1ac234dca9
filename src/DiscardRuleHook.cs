/*
 * Applies played-card rules around a discard outside simulation. Rules are read before the
 * original discard, and exhaust is suppressed for cards that will come back. After the discard, a
 * spellchain card puts a one-cost ephemeral copy in hand. A deferred card is set apart until next
 * turn, and a kill-return or frozen-return card is restored.
 */
using HarmonyLib;
using System.Collections;

namespace EvdaZa;

[HarmonyPatch(typeof(CardManager), nameof(CardManager.DiscardCard))]
[HarmonyAfter("Conductor")]
internal static class DiscardRuleHook
{
    static IEnumerator Postfix(IEnumerator enumerator, CardManager __instance, CardManager.DiscardCardParams discardCardParams) => Run(__instance, discardCardParams, enumerator);

    static IEnumerator Run(CardManager manager, CardManager.DiscardCardParams parameters, IEnumerator original)
    {
        if (!AcademicRuntime.Active || AcademicRuntime.Simulating) { yield return original; yield break; }
        CardState card = parameters.discardCard;
        // Kill return needs at least one kill recorded for this card in PlayedKills.
        bool chain = parameters.wasPlayed && SpellRules.HasRule(card, "spellchain"), returned = parameters.wasPlayed && SpellRules.HasRule(card, "kill_return") && SpellRules.PlayedKills.TryGetValue(card, out int kills) && kills > 0;
        bool frozenReturn = parameters.wasPlayed && SpellRules.HasRule(card, "return_frozen"), deferred = parameters.wasPlayed && SpellRules.HasRule(card, "defer");
        // return_frozen is removed before the discard; spellchain and defer are removed only after
        // it.
        if (frozenReturn) SpellRules.RemoveRule(card, "return_frozen");
        if (returned || deferred || frozenReturn) parameters.outSuppressTraitOnDiscard = typeof(CardTraitExhaustState);
        yield return original;
        if (chain && card.CanBeCopied()) { SpellRules.RemoveRule(card, "spellchain"); CardState copy = manager.AddNewCardCopy(AcademicRuntime.Core.GetAllGameData().FindCardData(card.GetCardDataID()), card, CardPile.Hand, false, new() { tempCardUpgrade = true, upgradingCardSource = card, ignoreTempUpgrades = false, copyModifiersFromCard = card }, true); if (copy != null) { AcademicRuntime.SetFixedCost(copy, 1, false); AcademicRuntime.Trait(copy, "CardTraitEphemeral"); } }
        // Deferral ends the coroutine so the card is not also restored.
        if (deferred) { SpellRules.RemoveRule(card, "defer"); SpellRules.Apart(card, AcademicRuntime.Turn + 1, false); yield break; }
        if (returned || frozenReturn) { yield return SpellRules.Restore(card, false, false, false, false); if (frozenReturn) CardEffectAcademicReturnFrozen.ProtectUntilNextTurn(card, manager); yield break; }
    }
}
