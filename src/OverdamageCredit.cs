/*
 * Turns a killing attack with excess damage into an overdamage trigger on the attacker, and gives
 * the excess to the effects that trigger runs. The attack hook measures the excess before the
 * attack coroutine runs and dispatches the trigger after it. The FireTriggers hook wraps that
 * trigger's coroutine so that a context stack holds the unit, the amount and the source card while
 * its effects execute. Effects read the amount through Amount, which checks the top context
 * against their parameters. The extra-credit effect passes that amount into excess-credit
 * generation.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace EvdaZa;

internal static class OverdamageEvent
{
    /// <summary>
    /// Assigned from the registered trigger enum once content is ready, and compared by value in
    /// Amount and in the FireTriggers hook.
    /// </summary>
    internal static CharacterTriggerData.Trigger Trigger;
    internal sealed class Data : CharacterState.FireTriggersData { internal CardState Source; }
    private sealed class Context { internal CharacterState Unit; internal bool FromSpell; internal int Amount; internal CardState Source; }
    /// <summary>
    /// A stack is used so that nested trigger runs each see their own context. The try/finally
    /// pairs in Run and RunSpell pop the context even if the wrapped coroutine throws.
    /// </summary>
    private static readonly Stack<Context> contexts = new();
    internal static CardState Source => contexts.Count == 0 ? null : contexts.Peek().Source;
    internal static IEnumerator Dispatch(CharacterState unit, int excess, CardState source)
    {
        // Does nothing for zero or negative excess, for dead or destroyed units, and for units
        // with no effect on this trigger.
        if (!AcademicRuntime.Active || excess <= 0 || unit.IsDestroyed || !unit.IsAlive || !unit.HasEffectTrigger(Trigger)) yield break;
        yield return AcademicRuntime.Core.GetCombatManager().QueueAndRunTrigger(
            unit, Trigger, null, true, true, new Data { paramInt = excess, Source = source });
    }
    internal static IEnumerator Run(IEnumerator original, CharacterState unit, Data data)
    {
        // Negative amounts are clamped to 0 before they are stored.
        contexts.Push(new Context { Unit = unit, Amount = System.Math.Max(0, data.paramInt), Source = data.Source });
        try { yield return original; } finally { contexts.Pop(); }
    }
    /// <summary>
    /// Spell contexts are matched by the played card rather than by a unit. FromSpell tells Amount
    /// which of the two comparisons to use.
    /// </summary>
    internal static IEnumerator RunSpell(IEnumerator original, CardState source, int amount)
    {
        contexts.Push(new Context { FromSpell = true, Source = source, Amount = System.Math.Max(0, amount) });
        try { yield return original; } finally { contexts.Pop(); }
    }
    /// <summary>
    /// Returns 0 unless the effect comes from the overdamage trigger and matches the top context.
    /// Example: unit A is dispatched with excess 4. An effect fired from A's trigger reads 4, and
    /// an effect whose self target is another unit reads 0.
    /// </summary>
    internal static int Amount(CardEffectParams parameters)
    {
        return contexts.Count > 0 &&
               parameters.sourceCharacterTriggerState?.GetTrigger() == Trigger &&
               (contexts.Peek().FromSpell ? parameters.playedCard == contexts.Peek().Source : parameters.selfTarget == contexts.Peek().Unit)
            ? contexts.Peek().Amount : 0;
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.Attacking))]
internal static class OverdamageAttackHook
{
    private static void Postfix(CharacterState __instance, CharacterState attackedCharacter, int damage,
        int damageSustained, Damage.Type damageType, CardState damageSourceCard, ref IEnumerator __result)
        => __result = Run(__result, __instance, attackedCharacter, damage, damageSustained, damageType, damageSourceCard);
    private static IEnumerator Run(IEnumerator original, CharacterState attacker, CharacterState victim,
        int damage, int sustained, Damage.Type kind, CardState source)
    {
        // Kill state and excess are read before the original attack coroutine runs. Only enemy
        // kills made with attack damage produce excess; every other case gives 0.
        bool killed = victim != null && !victim.IsDestroyed && victim.IsDead && victim.GetTeamType() != attacker.GetTeamType();
        int excess = kind == Damage.Type.Attack && killed ? AcademicMath.OverdamageAmount(damage, sustained) : 0;
        yield return original;
        // The trigger is dispatched only after the original attack has fully run, so its effects
        // follow the attack.
        if (excess > 0) yield return OverdamageEvent.Dispatch(attacker, excess, source);
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.FireTriggers))]
internal static class OverdamageTriggerHook
{
    private static void Postfix(CharacterState __instance, CharacterTriggerData.Trigger trigger,
        CharacterState.FireTriggersData fireTriggersData, ref IEnumerator __result)
    {
        // The coroutine is wrapped only when the data is the custom Data type built by Dispatch.
        // Other fires of this trigger run with no context, and Amount returns 0 for them.
        if (trigger == OverdamageEvent.Trigger && fireTriggersData is OverdamageEvent.Data data)
            __result = OverdamageEvent.Run(__result, __instance, data);
    }
}

public sealed class CardEffectOverdamageExtraCredit : AcademicEffectBase
{
    public override bool TestEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core) => true;
    public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core, ISystemManagers systems)
    {
        // Nothing is generated in preview mode or without a self target.
        if (core.GetSaveManager().PreviewMode || parameters.selfTarget == null) yield break;
        CardPool pool = state.GetParamCardPool();
        // A pool with zero cards or several cards is a configuration error, so it throws instead
        // of picking one.
        if (pool == null || pool.GetNumCards() != 1)
            throw new System.InvalidOperationException("Overdamage generation requires exactly one configured card");
        ExcessCredit.Generate(parameters.selfTarget, OverdamageEvent.Amount(parameters), state.GetParamInt(),
            state.GetParamCardUpgradeData(), pool.GetCardAtIndex(0));
    }
}
