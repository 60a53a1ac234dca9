/*
 * Handles two frozen-card mechanics. FrozenCardPlays counts accepted plays of cards that were
 * frozen. The Harmony postfix wraps RelicManager.ApplyCardPlayedRelicEffects so that, after the
 * native relic coroutine finishes, one pending play is used up, each frozen-draw relic fires, and
 * the trigger queue runs. The relic draws cards and freezes the ones newly drawn. FrozenTuition
 * collects damage lost by units made from Source into whole discounts plus a carried remainder,
 * and passes each whole amount to frozen cards in hand through a callback.
 */
namespace EvdaZa;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

using Object = UnityEngine.Object;

public sealed class RelicEffectAcademicFrozenDraw : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    internal void OnFrozenCardPlayed(ICoreGameManagers core)
    {
        // Previews never draw or freeze.
        if (core.GetSaveManager().PreviewMode || core.GetCombatManager().IsRunningCardPlayPreview) return;
        CardStatistics activity = core.GetCardStatistics();
        if (!AreConditionsTrue(activity)) return;
        OnTrigger(activity);
        CardManager cards = core.GetCardManager();
        // The hand is recorded before drawing, so only newly drawn cards are frozen. Cards that
        // were already frozen are left alone.
        var before = new HashSet<CardState>(cards.GetHand(false));
        cards.DrawCards(_srcRelicEffectData.GetParamInt(), null, CardType.Any);
        foreach (CardState card in cards.GetHand(false))
            if (!before.Contains(card) && !card.HasTrait(typeof(CardTraitFreeze)))
            {
                var freeze = new CardTraitData();
                freeze.Setup(nameof(CardTraitFreeze));
                cards.AddTemporaryTraitToCard(card, freeze, true);
            }
        NotifyRelicTriggeredScreenCenter(core.GetRelicManager());
    }
}

internal static class FrozenTuition
{
    internal static void Reset() => Remainders.Clear();

    internal static void RecordDamage(ICoreGameManagers core, CharacterState attacker, int lost, System.Action<CardState, int> applyDiscount)
    {
        // Only units whose source data is Source count, and only outside previews.
        if (lost <= 0 || attacker == null || Source == null || attacker.GetSourceCharacterData() != Source
            || core.GetSaveManager().PreviewMode || core.GetCombatManager().IsRunningCardPlayPreview) return;
        (int whole, int remainder) = AcademicMath.Tuition(Remainders.TryGetValue(attacker, out int earlier) ? earlier : 0, lost);
        // The remainder is stored per attacker, so fractional progress carries into the next hit
        // from the same unit.
        Remainders[attacker] = remainder;
        if (whole == 0) return;
        // The hand is copied to an array so the callback can change it while the loop runs.
        foreach (CardState card in core.GetCardManager().GetHand(false).Where(card => card.HasTrait(typeof(CardTraitFreeze))).ToArray())
            applyDiscount(card, whole);
    }

    internal static CharacterData Source;
    internal static readonly Dictionary<CharacterState, int> Remainders = new();
}

internal static class FrozenCardPlays
{
    internal static void Record(CardState card, bool accepted, bool wasFrozen)
    {
        // A count is kept per card, so playing the same card twice queues two relic passes.
        if (accepted && wasFrozen)
            Pending[card] = Pending.TryGetValue(card, out int count) ? count + 1 : 1;
    }

    internal static IEnumerator AfterNativeRelics(IEnumerator original, CardState card)
    {
        yield return original;
        if (!BattlePresentationContext.TryGet(out ICoreGameManagers core) || core.GetSaveManager().PreviewMode
            || core.GetCombatManager().IsRunningCardPlayPreview || !Pending.TryGetValue(card, out int pending)) yield break;
        // Each finished native relic pass uses up one pending play.
        if (pending > 1) Pending[card] = pending - 1; else Pending.Remove(card);
        foreach (var relic in core.GetRelicManager().GetRelicEffects(new List<RelicEffectAcademicFrozenDraw>()))
            relic.OnFrozenCardPlayed(core);
        // Runs triggers queued by the relic before the card play goes on.
        yield return core.GetCombatManager().RunTriggerQueue();
    }

    internal static readonly Dictionary<CardState, int> Pending = new();
}

[HarmonyPatch(typeof(RelicManager), nameof(RelicManager.ApplyCardPlayedRelicEffects))]
internal static class FrozenAfterPlayHook
{
    private static void Postfix(CardState cardState, ref IEnumerator __result) => __result = FrozenCardPlays.AfterNativeRelics(__result, cardState);
}
