/*
 * Effects fired from the overheal trigger, each scaled by the overheal amount. One grants status
 * stacks multiplied by the amount, and the other deals damage multiplied by it. Both build a fresh
 * effect state for the target's team, so the authored parameters are never changed, and pass it to
 * the built-in status or damage effect.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Conductor.Data;
using MonsterTrain2.SharedTriggers;
using TrainworksReloaded.Core.Extensions;

namespace EvdaZa;

internal static class OverhealEffects
{
    internal static CardEffectState Copy(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
    {
        CardEffectState copy = new CardEffectState(); copy.Setup(s.GetSourceCardEffectData(), p.selfTarget.GetTeamType(), m.GetSaveManager()); return copy;
    }
    /// <summary>
    /// Negatives are clamped to 0, the product is taken in long and capped at int.MaxValue.
    /// Examples: 3 × 4 = 12, -2 × 5 = 0, and 2,000,000 × 2,000 caps at int.MaxValue.
    /// </summary>
    internal static int Scale(int value, int amount) => (int)System.Math.Min(int.MaxValue, (long)System.Math.Max(0, value) * System.Math.Max(0, amount));
}

public sealed class CardEffectOverhealStatus : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;
    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => true;
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        int amount = OverhealEvent.Amount(p); if (amount <= 0) yield break;
        CardEffectState copy = OverhealEffects.Copy(s, p, m);
        // Each stack is copied before scaling, so the source data keeps its counts. Armor stacks
        // are then passed through OverhealArmor together with the target's max HP.
        StatusEffectStackData[] stacks = s.GetParamStatusEffectStackData().Select(stack => { var d = stack.Copy(); d.count = OverhealEffects.Scale(d.count, amount); if (d.statusId == "armor") d.count = AcademicMath.OverhealArmor(d.count, p.selfTarget.GetMaxHP()); return d; }).ToArray();
        copy.SetParamStatusEffects(stacks);
        yield return new CardEffectAddStatusEffect().ApplyEffect(copy, p, m, systems);
    }
}

public sealed class CardEffectOverhealDamage : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;
    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => true;
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        int amount = OverhealEvent.Amount(p);
        // The counter is raised around the damage call, so a nested run of this effect deals no
        // damage while an outer one is still in progress.
        if (amount > 0 && AcademicRuntime.HostileHealingDepth == 0)
        {
            CardEffectState copy = OverhealEffects.Copy(s, p, m);
            copy.SetParamInt(OverhealEffects.Scale(s.GetParamInt(), amount));
            CardState originalSource = p.playedCard;
            // The played card is swapped to the overheal source for the damage call. The finally
            // block lowers both counters and restores the original card even if the damage throws.
            p.playedCard = OverhealEvent.Source;
            AcademicRuntime.ConversionDepth++;
            AcademicRuntime.HostileHealingDepth++;
            try { yield return new CardEffectDamage().ApplyEffect(copy, p, m, systems); }
            finally { AcademicRuntime.HostileHealingDepth--; AcademicRuntime.ConversionDepth--; p.playedCard = originalSource; }
        }
    }
}
