/*
 * Lets a unit holding the custom Trigger take kill credit when a non-ability spell's non-default
 * damage kills a hero. The damage hook pushes a context for each such hit. When the victim dies,
 * Claim picks the first holder on the victim's floor, writes it as the victim's last attacker and
 * records the claim. The death hook fires the custom trigger once, and other OnKill triggers for
 * that victim are suppressed. When the trigger's effect runs, GrantSlay fires the owner's own
 * OnKill, which the grantingSlay stack lets through. The three stacks keep nested hits and
 * triggers paired with their own victims.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace EvdaZa;

internal static class MineMineMine
{
    internal static CharacterTriggerData.Trigger Trigger;
    /// <summary>
    /// One context per tracked hit in progress; Owner is cached after the first successful claim,
    /// and Dispatched stops the custom trigger firing twice for one hit.
    /// </summary>
    internal sealed class DamageContext { internal CharacterState Victim = null!; internal CardState Spell = null!; internal int Floor; internal CharacterState? Owner; internal bool Dispatched; }
    internal sealed class Data : CharacterState.FireTriggersData { internal CharacterState Victim = null!; internal CardState Spell = null!; }
    private sealed class Execution { internal CharacterState Owner = null!; internal Data Data = null!; internal bool SlayGranted; }
    /// <summary>
    /// Victims credited outside simulation; a victim's entry is cleared at the start of each new
    /// damage call on it.
    /// </summary>
    internal static readonly HashSet<CharacterState> Claimed = new();
    private static readonly Stack<DamageContext> damageContexts = new();
    private static readonly Stack<Execution> executions = new();
    private static readonly Stack<CharacterState> grantingSlay = new();

    /// <summary>
    /// Writes the owner into lastAttackerCharacter inside the victim's PrimaryStateInformation by
    /// reflection. Throws MissingMemberException when the property or field is absent, static or of
    /// another type.
    /// </summary>
    private static void SetLastAttacker(CharacterState victim, CharacterState owner)
    {
        PropertyInfo state = AccessTools.Property(typeof(CharacterState), "PrimaryStateInformation");
        MethodInfo? getter = state?.GetGetMethod(true);
        if (getter == null || getter.IsStatic) throw new MissingMemberException("CharacterState.PrimaryStateInformation");
        FieldInfo? attacker = AccessTools.Field(state!.PropertyType, "lastAttackerCharacter");
        if (attacker == null || attacker.IsStatic || attacker.FieldType != typeof(CharacterState)) throw new MissingMemberException("CharacterState.PrimaryStateInformation.lastAttackerCharacter: CharacterState");
        attacker.SetValue(state.GetValue(victim), owner);
    }
    /// <summary>
    /// Only the innermost context counts; when the top hit belongs to a different victim, the
    /// result is null.
    /// </summary>
    internal static DamageContext? Current(CharacterState victim) => damageContexts.Count > 0 && damageContexts.Peek().Victim == victim ? damageContexts.Peek() : null;
    internal static bool Holds(CharacterState unit) => unit.HasEffectTrigger(Trigger);

    /// <summary>
    /// Returns null unless the victim is dead and not destroyed. The owner is chosen once per
    /// context, as the first holder in the order AcademicRuntime.Units returns for the floor:
    /// holders [false, true, true] pick index 1. Later calls reuse it and rewrite the last
    /// attacker.
    /// </summary>
    internal static CharacterState? Claim(DamageContext? context)
    {
        if (context == null || context.Victim.IsDestroyed || !context.Victim.IsDead) return null;
        if (context.Owner == null)
        {
            var units = AcademicRuntime.Units(context.Floor, Team.Type.Monsters);
            int index = MineMineMineRules.FirstHolder(units.ConvertAll(Holds));
            if (index >= 0) context.Owner = units[index];
        }
        if (context.Owner != null)
        {
            SetLastAttacker(context.Victim, context.Owner);
            if (!AcademicRuntime.Simulating) Claimed.Add(context.Victim);
        }
        return context.Owner;
    }

    internal static System.Collections.IEnumerator ObserveDamage(System.Collections.IEnumerator original, CharacterState victim, CharacterState.ApplyDamageParams parameters)
    {
        if (!AcademicRuntime.Active) { yield return original; yield break; }
        // The victim's claim record is reset before each damage call so earlier credit does not
        // carry over.
        if (!AcademicRuntime.Simulating) Claimed.Remove(victim);
        CardState? spell = parameters.damageSourceCard;
        // Only non-default spell damage on a living hero is tracked; everything else passes
        // straight through.
        if (spell == null || spell.GetCardType() != CardType.Spell || spell.IsAnyAbility() || parameters.damageType == Damage.Type.Default || victim.IsDestroyed || victim.IsDead || victim.GetTeamType() != Team.Type.Heroes)
        {
            yield return original;
            yield break;
        }
        damageContexts.Push(new() { Victim = victim, Spell = spell, Floor = victim.GetCurrentRoomIndex() });
        // Popped in finally so the stack stays balanced when the original throws or is disposed
        // early.
        try { yield return original; }
        finally { damageContexts.Pop(); }
    }

    /// <summary>
    /// An OnKill is suppressed when a claim succeeds, except when its victim is the one GrantSlay
    /// is currently granting, since that is the owner's own OnKill.
    /// </summary>
    internal static bool SuppressOriginalSlay(CharacterState victim) => (grantingSlay.Count <= 0 || grantingSlay.Peek() != victim) && Claim(Current(victim)) != null;

    internal static System.Collections.IEnumerator BeforeDeath(System.Collections.IEnumerator original, CharacterState victim)
    {
        DamageContext? context = Current(victim);
        CharacterState? owner = Claim(context);
        // The custom trigger is queued and run before the original death triggers.
        if (owner != null && context != null && !context.Dispatched)
        {
            context.Dispatched = true;
            yield return AcademicRuntime.Core.GetCombatManager().QueueAndRunTrigger(owner, Trigger, victim, true, true, new Data { Victim = victim, Spell = context.Spell });
        }
        yield return original;
    }

    /// <summary>
    /// Keeps the owner and data available while the custom trigger's effects run, so GrantSlay can
    /// find them.
    /// </summary>
    internal static System.Collections.IEnumerator Execute(System.Collections.IEnumerator original, CharacterState owner, Data data)
    {
        executions.Push(new() { Owner = owner, Data = data });
        try { yield return original; }
        finally { executions.Pop(); }
    }

    internal static System.Collections.IEnumerator GrantSlay(CardEffectParams parameters, ICoreGameManagers core)
    {
        // Acts only inside the custom trigger's execution, for its owner.
        if (executions.Count == 0 || parameters.selfTarget != executions.Peek().Owner || parameters.sourceCharacterTriggerState?.GetTrigger() != Trigger) yield break;
        Execution execution = executions.Peek();
        // SlayGranted allows one OnKill per execution even if several claim effects run.
        if (execution.SlayGranted) yield break;
        execution.SlayGranted = true;
        grantingSlay.Push(execution.Data.Victim);
        try { yield return core.GetCombatManager().QueueAndRunTrigger(execution.Owner, CharacterTriggerData.Trigger.OnKill, execution.Data.Victim, true, true); }
        finally { grantingSlay.Pop(); }
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyDamage))]
[HarmonyAfter("Conductor")]
internal static class MineMineMineDamageHook
{
    static IEnumerator Postfix(IEnumerator enumerator, CharacterState __instance, CharacterState.ApplyDamageParams damageParams) => MineMineMine.ObserveDamage(enumerator, __instance, damageParams);
}

[HarmonyPatch(typeof(CombatManager), nameof(CombatManager.QueueTrigger), new Type[] { typeof(CharacterState), typeof(CharacterTriggerData.Trigger), typeof(CharacterState), typeof(bool), typeof(bool), typeof(CharacterState.FireTriggersData), typeof(int), typeof(CharacterTriggerState) })]
internal static class MineMineMineSlayHook
{
    // Returning false skips the original QueueTrigger call.
    static bool Prefix(CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter) => trigger != CharacterTriggerData.Trigger.OnKill || dyingCharacter == null || !MineMineMine.SuppressOriginalSlay(dyingCharacter);
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.CheckDeathCardTriggers))]
internal static class MineMineMineDeathHook
{
    static void Postfix(CharacterState __instance, ref IEnumerator __result) => __result = MineMineMine.BeforeDeath(__result, __instance);
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.CheckForDeath))]
internal static class MineMineMineCreditHook
{
    static void Prefix(CharacterState __instance, bool forSacrifice, ref CharacterState? attacker)
    {
        // Sacrifice deaths keep their own attacker.
        if (!forSacrifice && MineMineMine.Claim(MineMineMine.Current(__instance)) is CharacterState owner) attacker = owner;
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.FireTriggers))]
internal static class MineMineMineTriggerHook
{
    static void Postfix(CharacterState __instance, CharacterTriggerData.Trigger trigger, CharacterState.FireTriggersData fireTriggersData, ref IEnumerator __result)
    {
        // Only fires of the custom trigger that carry MineMineMine.Data are wrapped.
        if (trigger == MineMineMine.Trigger && fireTriggersData is MineMineMine.Data data) __result = MineMineMine.Execute(__result, __instance, data);
    }
}

/// <summary>
/// Grants the owner's OnKill through GrantSlay; it always passes its test and may run in previews
/// and after the boss is dead.
/// </summary>
public sealed class CardEffectMineMineMineClaim : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;
    public override bool CanPlayAfterBossDead => true;
    public override bool TestEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core) => true;
    public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core, ISystemManagers systems) => MineMineMine.GrantSlay(parameters, core);
}

internal static class MineMineMineRules
{
    /// <summary>
    /// Returns the index of the first true, or -1 when there is none or the list is empty.
    /// </summary>
    internal static int FirstHolder(IReadOnlyList<bool> holders)
    {
        for (int index = 0; index < holders.Count; index++) if (holders[index]) return index;
        return -1;
    }
}
