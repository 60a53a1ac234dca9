/*
 * Lets a played card bind a spell from hand to the card's first target. The test passes only when
 * some other hand card both passes the effect's card filter and can be bound under the current
 * combat. Applying opens a hand choice limited to those same cards and hands the pick to
 * DissertationTargeting.Bind.
 */
using System.Collections;
using System.Linq;

namespace EvdaZa;

public sealed class CardEffectAcademicDissertation : AcademicEffectBase
{
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => true;

    /// <summary>
    /// With no card filter on the effect, every card is ineligible rather than every card passing.
    /// </summary>
    private static bool EligibleBoundSpell(CardState card, CardEffectState effect, ICoreGameManagers managers) =>
        effect.GetParamCardFilter() is { } filter && filter.FilterCard(card, managers.GetRelicManager())
            && DissertationTargeting.CanBind(card, managers.GetCombatManager());

    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) =>
        m.GetCardManager().GetHand(false).Any(c => c != p.playedCard && EligibleBoundSpell(c, s, m));

    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        // Preview mode returns before AcademicRuntime.Core is set, so a preview neither binds nor
        // replaces the stored managers.
        if (m.GetSaveManager().PreviewMode) yield break;
        AcademicRuntime.Core = m;
        var target = p.targets.FirstOrDefault();
        // With no target, nothing opens and no card is chosen.
        if (target == null) yield break;
        yield return HandSelection.ChooseHand(
            m,
            p.playedCard,
            c => EligibleBoundSpell(c, s, m),
            selected => DissertationTargeting.Bind(selected, target, m, systems),
            false);
    }
}
