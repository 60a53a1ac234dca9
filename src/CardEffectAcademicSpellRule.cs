/*
 * Turns a string parameter into one academic spell rule. Some rules only queue a pending effect or
 * stamp the current turn. Others open a card selection from hand or the exhausted pile, then move,
 * restore or tag the chosen cards through SpellRules. TestEffect blocks play when a selection rule
 * has nothing to pick, and ApplyEffect performs the rule. Both share AcademicRuntime.Core and
 * SpellRules' static collections with the damage, discard and death hooks.
 */
namespace EvdaZa;

using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class CardEffectAcademicSpellRule : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;
    /// <summary>
    /// These rules only record state, so they may run during a preview; selection-based rules exit
    /// early in preview mode.
    /// </summary>
    private static bool CanPreview(string rule) => rule is "floors" or "double" or "power" or "healing_area";

    /// <summary>
    /// Returns false only when a selection rule would have nothing to pick; any other rule,
    /// including an unknown one, passes here and throws later in ApplyEffect.
    /// </summary>
    public override bool TestEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core)
    {
        switch (state.GetParamStr())
        {
            case "defer_hand":
                // The played card is excluded so it cannot count as its own candidate.
                return core.GetCardManager().GetHand().Any(c => c != parameters.playedCard && c.GetCardType() == CardType.Spell);
            case "recover_x":
                return SpellRules.RecoveryCandidates(core.GetCardManager(), parameters.playedCard!).Count > 0;
            case "archive":
                return SpellRules.ArchiveCandidates(core.GetCardManager(), parameters.playedCard!).Count > 0;
            case "kill_return":
                return core.GetCardManager().GetHand().Any(c => c != parameters.playedCard && c.GetCardType() == CardType.Spell && c.HasTrait(typeof(CardTraitExhaustState)));
            default:
                return true;
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core, ISystemManagers systems)
    {
        string rule = state.GetParamStr();
        if (core.GetSaveManager().PreviewMode && !CanPreview(rule)) yield break;
        // Stored before any branch so later hooks use the core of this play.
        AcademicRuntime.Core = core;
        // The activating unit takes precedence over the self target; "power" needs a unit because
        // it records that unit's floor, while "floors" and "double" store floor -1.
        CharacterState? unit = parameters.characterThatActivatedAbility ?? parameters.selfTarget;
        if (rule == "power" && unit == null) yield break;
        // In the branches below, defer_hand takes up to three picks from hand and sets each apart
        // until next turn, stopping when nothing is picked. recover_x repeats once per energy last
        // paid for the played card, so X of 3 allows up to three restorations; it recomputes
        // candidates each round and re-adds the exhaust trait to each restored card.
        if (rule is "floors" or "double" or "power") SpellRules.Pending.Add(new() { Kind = rule, Floor = rule == "power" ? unit!.GetCurrentRoomIndex() : -1, Unit = unit });
        else if (rule == "healing_area") SpellRules.HealingAreaTurn = AcademicRuntime.Turn;
        else if (rule == "defer_hand") for (int i = 0; i < 3; i++) { CardState? selected = null; yield return SpellRules.SelectPile(systems, TargetMode.Hand, c => c != parameters.playedCard, c => selected = c); if (selected == null) break; SpellRules.Apart(selected, AcademicRuntime.Turn + 1, true); }
        else if (rule == "recover_x") for (int i = 0; i < (parameters.playedCard?.GetLastPlayedCost() ?? 0); i++) { CardState? selected = null; var candidates = SpellRules.RecoveryCandidates(core.GetCardManager(), parameters.playedCard!); if (candidates.Count == 0) break; yield return SpellRules.SelectPile(systems, TargetMode.ExhaustedPile, c => candidates.Contains(c), c => selected = c, candidates: candidates); if (selected == null) break; yield return SpellRules.Restore(selected, false, true, true, false); AcademicRuntime.Trait(selected, "CardTraitExhaustState"); }
        else if (rule == "archive")
        {
            CardState? selected = null;
            var manager = core.GetCardManager();
            var candidates = SpellRules.ArchiveCandidates(manager, parameters.playedCard!);
            // Archiving needs both a candidate and a unit, because the archived card is stored
            // under that unit.
            if (candidates.Count == 0 || unit == null) yield break;
            yield return SpellRules.SelectPile(systems, TargetMode.ExhaustedPile, c => candidates.Contains(c), c => selected = c, candidates: candidates);
            if (selected != null)
            {
                // A card still in the exhausted pile is restored first so it can move to standby;
                // it is then reserved and listed under the unit so the death hook can return it
                // when the unit is removed.
                if (manager.GetExhaustedPile().Contains(selected)) manager.RestoreExhaustedOrEatenCard(selected);
                manager.MoveToStandByPile(selected);
                SpellRules.ReservedCards.Add(selected);
                if (!SpellRules.Archived.TryGetValue(unit, out List<CardState>? cards)) SpellRules.Archived[unit] = cards = [];
                cards.Add(selected);
            }
        }
        else if (rule == "kill_return") yield return HandSelection.ChooseHand(core, parameters.playedCard!, c => c.GetCardType() == CardType.Spell && c.HasTrait(typeof(CardTraitExhaustState)), selected => SpellRules.AddRule(selected, rule));
        else throw new System.InvalidOperationException("Unknown academic spell rule: " + rule);
    }
}

/// <summary>
/// Applies the same rules as its base, adds the UI dialog interface, and cannot be played once the
/// boss is dead.
/// </summary>
public sealed class CardEffectAcademicInteractiveRule : CardEffectAcademicSpellRule, ICardEffectUiDialog
{
    public override bool CanPlayAfterBossDead => false;
}
