/*
 * Supplies the card list for spell selections and carries excess damage from this add-on's own
 * spells on to the next enemies on the same floor. Apply drives each carried hit. The
 * damage-notification patch feeds Observe, which records how much is left to carry. Other patches
 * swap in the trample tooltip, log tooltip failures for the add-on's class, and give tooltips
 * without an id one made from their title or body.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa;

[HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.CollectCardsForSelection))]
internal static class AcademicPileSelectionHook
{
    /// <summary>
    /// Hands over a copy, so changes the screen makes never touch the stored list.
    /// </summary>
    private static void Postfix(DeckScreen __instance, ref List<CardState> __result)
    { if (SpellRules.PileSelections.TryGetValue(__instance, out var cards)) __result = new(cards); }
}

internal static class SpellTrample
{
    internal sealed class Hit
    {
        internal CharacterState Target;
        internal CardState Card;
        internal int Incoming;
        internal int Remaining;
    }
    /// <summary>
    /// One entry per carried hit in progress. Observe acts only on the top entry, and only when
    /// both the target and the card match it.
    /// </summary>
    private static readonly Stack<Hit> hits = new();

    /// <summary>
    /// Only non-ability spells whose id carries this add-on's card prefix count as its own.
    /// </summary>
    internal static bool Own(CardState card)
    { return card != null && card.GetCardType() == CardType.Spell && !card.IsAnyAbility() && AcademicRuntime.Id(card).StartsWith(Plugin.Guid + "-Card-", System.StringComparison.Ordinal); }
    /// <summary>
    /// The subtraction is done in long and the result capped at int.MaxValue. Damage 10 against
    /// health 4 gives 6. Damage exactly equal to health gives the life-link amount. Damage 3
    /// against health 5 gives 0.
    /// </summary>
    internal static int Excess(int damage, int health, int lifeLink = 0)
    {
        long remaining = (long)System.Math.Max(0, damage) - System.Math.Max(0, health);
        return (int)System.Math.Min(int.MaxValue, remaining == 0 ? System.Math.Max(0, lifeLink) : System.Math.Max(0L, remaining));
    }
    /// <summary>
    /// The damage counted is capped at what was carried in. If no notification arrives, Remaining
    /// stays 0 and the carrying loop stops.
    /// </summary>
    internal static void Observe(CharacterState target, CardState card, int damage)
    {
        if (hits.Count == 0 || hits.Peek().Target != target || hits.Peek().Card != card) return;
        var hit = hits.Peek();
        hit.Remaining = Excess(System.Math.Min(hit.Incoming, System.Math.Max(0, damage)), target.GetHP());
    }
    /// <summary>
    /// Default and Loss damage are skipped, and the carried hits themselves use Loss, so they never
    /// start a new carry. The processed list makes sure no enemy is hit twice, and the loop ends
    /// when nothing is left or no enemy remains.
    /// </summary>
    internal static System.Collections.IEnumerator Apply(CardTraitState.ApplyingDamageParameters damage, ICoreGameManagers core)
    {
        var target = damage.targetCharacter; var card = damage.damageSourceCard;
        if (target != null && !target.IsDestroyed && card != null && damage.damageType is not (Damage.Type.Default or Damage.Type.Loss))
        {
            int floor = target.GetCurrentRoomIndex();
            int remaining = Excess(damage.damage, target.GetHP(), damage.damagePreventedByLifeLink);
            var processed = new List<CharacterState> { target };
            while (remaining > 0)
            {
                var next = SpellReplay.FrontEnemy(core, floor, processed);
                if (next == null) break;
                processed.Add(next);
                var hit = new Hit { Target = next, Card = card, Incoming = remaining };
                hits.Push(hit);
                try { yield return core.GetCombatManager().ApplyDamageToTarget(remaining, next, new CombatManager.ApplyDamageToTargetParameters { playedCard = card, damageType = Damage.Type.Loss }); }
                finally { hits.Pop(); }
                remaining = hit.Remaining;
            }
        }
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.DoNotifyDamageWasApplied))]
internal static class SpellTrampleDamageObservation
{ private static void Prefix(CharacterState attacked, CardState damageSourceCard, int damage) => SpellTrample.Observe(attacked, damageSourceCard, damage); }

[HarmonyPatch(typeof(CardTraitTrample), nameof(CardTraitTrample.GetCardTooltipText))]
internal static class SpellTrampleTooltip
{ private static void Postfix(CardTraitTrample __instance, ref string __result)
    { if (SpellTrample.Own(__instance.GetCard())) __result = "jdoe.evdaza.SpellTrample".Localize(); } }

[HarmonyPatch(typeof(CardTooltipContainer), nameof(CardTooltipContainer.UpdateTooltipsUI))]
internal static class TooltipFailureDiagnostic
{
    /// <summary>
    /// A void finalizer lets the exception keep propagating. This one only adds a log line naming
    /// the card and the exception type.
    /// </summary>
    private static void Finalizer(CardState cardState, System.Exception __exception)
    {
        if (__exception != null && cardState != null && cardState.GetLinkedClassID() == AcademicTooltips.ClassId)
            Plugin.Log("W&W tooltip failed: card=" + cardState.GetAssetName() + "; exception=" + __exception.GetType().Name);
    }
}

internal static class TooltipIdentity
{
    /// <summary>
    /// Returns false for empty content, or when no id can be formed. An existing id is kept.
    /// Otherwise the id is the add-on's tooltip prefix plus the title, or the body when the title
    /// is blank.
    /// </summary>
    internal static bool Prepare(ref TooltipContent content)
    {
        if (content.IsEmpty()) return false;
        if (!string.IsNullOrWhiteSpace(content.tooltipId)) return true;
        var source = string.IsNullOrWhiteSpace(content.title) ? content.body : content.title;
        if (string.IsNullOrWhiteSpace(source)) return false;
        content.tooltipId = "jdoe.evdaza.tooltip." + source;
        return true;
    }
}
