/*
 * Decides whether a non-ability spell has an effect aimed at heroes in one of the listed target
 * modes. For such spells, Feedback damages the unit based on its current dazed stacks and adds one
 * more stack. Outside previews it also refunds the energy the card last cost.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvdaZa;

internal static class LightningRodSafety
{
    internal static bool EnemyEffect(CardEffectState effect)
    {
        return effect.GetTargetTeamType().HasFlag(Team.Type.Heroes)
            && effect.GetTargetMode() is TargetMode.Self or TargetMode.OtherUnit or TargetMode.TargetAlly or TargetMode.UnitAnywhere
                or TargetMode.RoomSelect or TargetMode.AllEnemiesInRoomWithUnit or TargetMode.AllUnitsInRoomWithUnit or TargetMode.CursedHolder
                or TargetMode.RoomWithUnit or TargetMode.Channeler or TargetMode.RestorationRewardCard or TargetMode.RestorationRewardRoom;
    }

    internal static bool Eligible(CardState card) => card.GetCardType() == CardType.Spell && !card.IsAnyAbility() && card.GetEffectStates().Any(EnemyEffect);

    internal static IEnumerator Feedback(CharacterState unit, CardState card, ICoreGameManagers core)
    {
        if (!Eligible(card)) yield break;
        bool preview = core.GetSaveManager().PreviewMode || core.GetCombatManager().IsRunningCardPlayPreview;
        // During a preview the unit is changed only when it allows temporary previews.
        if (preview && !unit.TemporaryPreviewsEnabled) yield break;
        int dazed = unit.GetStatusEffectStacks("dazed");
        // Damage uses the stacks from before the new one is added, so a unit with no dazed takes
        // no damage on the first trigger.
        if (dazed > 0) yield return core.GetCombatManager().ApplyDamageToTarget(AcademicMath.RedirectionDamage(dazed), unit);
        if (!unit.IsDestroyed && !unit.IsDead) unit.AddStatusEffect("dazed", 1);
        // A negative last cost refunds nothing.
        if (!preview) core.GetPlayerManager().AddEnergy(System.Math.Max(0, card.GetLastPlayedCost()));
    }
}
