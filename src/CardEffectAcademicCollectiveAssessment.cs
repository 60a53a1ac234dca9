/*
 * Lets a card pick an eligible damage spell in hand and mark it for the current turn; while the
 * mark lasts, each supported damage effect of that spell hits the whole enemy room. Marking only
 * records the turn and a damage factor in SpellRules, and everything else here reads that mark.
 * Target collection is rewritten through a stack. The outer CollectTargets overload pushes the
 * effect being resolved, and the inner overload converts a matching query to Room and Heroes. The
 * icon and tooltip hooks show a marker upgrade built from Template for marked cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DavidArsenault.TrainworksReloaded.Base.Effects;
using DavidArsenault.TrainworksReloaded.Core;
using HarmonyLib;

namespace EvdaZa;

internal static class CollectiveAssessmentMarker
{
    internal static CardUpgradeData Template;

    internal static CardUpgradeState Marker(CardState card)
    {
        // A fresh state is built on each call and handed to the display hooks; it is not stored on
        // the card.
        if (card == null || Template == null || !CollectiveAssessmentTargets.Marked(card)) return null;
        var state = new CardUpgradeState();
        state.Setup(Template, false, false);
        return state;
    }
}

[HarmonyPatch(typeof(CardUpgradeDisplayContainer), nameof(CardUpgradeDisplayContainer.DisplayUpgrades))]
internal static class CollectiveAssessmentIconHook
{
    private static void Prefix(CardUpgradeDisplayContainer __instance, ref List<CardUpgradeState> temporaryUpgrades, bool ____isRegionRunDisplay)
    {
        // Run-region displays are left untouched.
        if (____isRegionRunDisplay) return;
        var marker = CollectiveAssessmentMarker.Marker(__instance.GetComponentInParent<CardUI>()?.GetCardState());
        // The marker is appended to a copy, so the caller's list is not changed; a null list
        // becomes a list holding only the marker.
        if (marker != null) temporaryUpgrades = new List<CardUpgradeState>(temporaryUpgrades ?? new List<CardUpgradeState>()) { marker };
    }
}

[HarmonyPatch(typeof(CardTooltipContainer), nameof(CardTooltipContainer.AddTooltipsForCardState))]
internal static class CollectiveAssessmentTooltipHook
{
    private static void Postfix(CardTooltipContainer __instance, CardState cardState, SaveManager saveManager)
    {
        var marker = CollectiveAssessmentMarker.Marker(cardState);
        if (marker != null) __instance.AddTooltipsCardUpgrade(cardState, marker, saveManager);
    }
}

internal static class CollectiveAssessmentTargets
{
    /// <summary>
    /// Holds one entry per CollectTargets call in progress: either the effect to widen, or null
    /// when that call must not be widened. Nested calls therefore each see their own entry.
    /// </summary>
    internal static readonly Stack<CardEffectState> Queries = new();

    /// <summary>
    /// Only damage effects aimed at heroes, using one of these four room-based or dropped-on target
    /// modes, can be widened.
    /// </summary>
    internal static bool Supported(CardEffectState effect) => effect.GetCardEffect() is CardEffectDamage
        && effect.GetTargetTeamType().HasFlag(Team.Type.Heroes)
        && (effect.GetTargetMode() is TargetMode.Room or TargetMode.FrontInRoom or TargetMode.BackInRoom or TargetMode.DropTargetCharacter);

    internal static bool Eligible(CardState card, CombatManager combat)
    {
        if (card.GetCardType() != CardType.Spell || card.IsAnyAbility() || !card.GetIsDamageCard()) return false;
        var effects = card.GetEffectStates().Where(effect => effect.GetCardEffect() is CardEffectDamage).ToArray();
        // Every damage effect of the card must qualify and none may pick random targets; a spell
        // with no damage effect fails.
        return effects.Length > 0 && effects.All(effect => Supported(effect) && !effect.HasRandomTarget(combat));
    }

    /// <summary>
    /// The mark holds only while the stored turn equals the current turn, so it lapses on the next
    /// turn without being removed.
    /// </summary>
    internal static bool Marked(CardState card) => AcademicRuntime.Active && SpellRules.AreaTurn.TryGetValue(card, out var turn) && turn == AcademicRuntime.Turn;
    internal static bool Applied(CardState card, CardEffectState effect) => Marked(card) && Supported(effect);

    /// <summary>
    /// Null is pushed when the effect does not apply, so every Begin is matched by the pop in End.
    /// </summary>
    internal static void Begin(CardEffectState effect, CardState card) => Queries.Push(effect != null && card != null && Applied(card, effect) ? effect : null);
    internal static void End() => Queries.Pop();

    internal static void Convert(ref TargetHelper.CollectTargetsData data)
    {
        // Only a query whose mode and team still match the effect on top is changed; other queries
        // made while that effect is on top keep their settings.
        if (Queries.Count == 0 || Queries.Peek() is not { } effect || data.targetMode != effect.GetTargetMode() || data.targetTeamType != effect.GetTargetTeamType()) return;
        data.targetMode = TargetMode.Room;
        data.targetTeamType = Team.Type.Heroes;
    }
}

[HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CollectTargets), typeof(CardEffectState), typeof(CardEffectParams), typeof(ICoreGameManagers), typeof(bool))]
internal static class CollectiveTargetScopeHook
{
    /// <summary>
    /// __state becomes true only after the push, so the finalizer pops only when something was
    /// pushed; as a finalizer it runs even if CollectTargets throws.
    /// </summary>
    internal static void Prefix(CardEffectState effectState, CardEffectParams cardEffectParams, out bool __state) { __state = false; CollectiveAssessmentTargets.Begin(effectState, cardEffectParams.playedCard); __state = true; }
    internal static void Finalizer(bool __state) { if (__state) CollectiveAssessmentTargets.End(); }
}

[HarmonyPatch]
internal static class CollectiveNativeTargetsHook
{
    private static MethodBase TargetMethod() => typeof(TargetHelper).GetMethod(nameof(TargetHelper.CollectTargets), new[] { typeof(TargetHelper.CollectTargetsData), typeof(ICoreGameManagers), typeof(List<CharacterState>).MakeByRefType() });
    internal static void Prefix(ref TargetHelper.CollectTargetsData data, out TargetHelper.CollectTargetsData? __state)
    {
        var original = data;
        CollectiveAssessmentTargets.Convert(ref data);
        // The unconverted data is kept only for the first effect of the played card, and only when
        // Convert actually changed it.
        __state = data.firstEffectInPlayedCard == true && (data.targetMode != original.targetMode || data.targetTeamType != original.targetTeamType) ? original : null;
    }
    internal static void Postfix(TargetHelper.CollectTargetsData? __state, ICoreGameManagers coreGameManagers)
    {
        if (__state is not { } original) return;
        // Null on top turns conversion off, so this repeat runs the original query. Its list is
        // thrown away, and End pops the null even if the query throws, so whatever the query does
        // besides filling the list still happens.
        CollectiveAssessmentTargets.Queries.Push(null);
        try { var unused = new List<CharacterState>(); TargetHelper.CollectTargets(original, coreGameManagers, ref unused); }
        finally { CollectiveAssessmentTargets.End(); }
    }
}

[HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CheckTargetsOverride))]
internal static class CollectiveOriginalTargetHook
{
    internal static void Prefix(CardEffectState effectState, ref List<CharacterState> targets)
    {
        // For a marked card's dropped-on effect, the override check receives an empty list instead
        // of the original targets.
        if (effectState.GetParentCardState() is { } card && effectState.GetTargetMode() == TargetMode.DropTargetCharacter && CollectiveAssessmentTargets.Applied(card, effectState))
            targets = new List<CharacterState>();
    }
}

public sealed class CardEffectAcademicCollectiveAssessment : AcademicEffectBase, ICardEffectUiDialog
{
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => true;
    private static bool Eligible(CardState card, ICoreGameManagers managers) => CollectiveAssessmentTargets.Eligible(card, managers.GetCombatManager());

    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        => m.GetCardManager().GetHand(false).Any(c => c != p.playedCard && Eligible(c, m));
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        // Nothing is marked in preview mode.
        if (m.GetSaveManager().PreviewMode) yield break;
        AcademicRuntime.Core = m;
        yield return HandSelection.ChooseHand(m, p.playedCard, c => Eligible(c, m), selected =>
        {
            SpellRules.AreaTurn[selected] = AcademicRuntime.Turn;
            SpellRules.DamageFactors[selected] = 0.5f;
            // Refreshing the card in hand lets its display pick up the new mark.
            m.GetCardManager().RefreshCardInHand(selected, false, false, false);
        });
    }
}
