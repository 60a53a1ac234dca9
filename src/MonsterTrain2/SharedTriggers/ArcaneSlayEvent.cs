/*
 * Carries the card that caused a room-wide slay trigger through to the card effects that the
 * trigger fires, using two stacks. Dispatch pushes the source card while it asks the combat
 * manager to apply the trigger to the floor's characters. The QueueTrigger prefix reads that
 * pushed card and, when the caller gave no trigger data, attaches a Data object holding it. When a
 * character later fires the trigger with that Data, the FireTriggers postfix wraps the returned
 * coroutine in Run, which keeps the unit and card on a second stack while the coroutine runs.
 * Source then reads the card back from an ordinary effect context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MonsterTrain2.SharedTriggers;

/// <summary>Call source-carrying combat triggers without losing the playing card.</summary>
public static class ArcaneSlayEvent
{
    public static CharacterTriggerData.Trigger Trigger;
    /// <summary>
    /// The top entry is the card of the innermost Dispatch still being enumerated; nested
    /// dispatches push and pop in matching order.
    /// </summary>
    private static readonly Stack<CardState> enqueuing = new Stack<CardState>();
    /// <summary>
    /// Holds one entry per wrapped FireTriggers coroutine in progress, so a slay firing nested
    /// inside another sees only its own unit and card on top.
    /// </summary>
    private static readonly Stack<Context> executing = new Stack<Context>();

    internal static CardState EnqueuingSource =>
        enqueuing.Count == 0 ? null : enqueuing.Peek();

    public static IEnumerator Dispatch(
        ICoreGameManagers core,
        CardState source,
        int floor,
        int kills)
    {
        // Pushed before the room application and popped in finally, so QueueTrigger sees this card
        // only while that application is enumerated, and the pop still happens when the
        // enumeration is disposed early.
        enqueuing.Push(source);
        try
        {
            yield return core.GetCombatManager().ApplyCharacterEffectsForRoom(
                Trigger,
                floor,
                true,
                kills);
        }
        finally
        {
            enqueuing.Pop();
        }
    }

    internal static IEnumerator Run(
        IEnumerator original,
        CharacterState unit,
        Data data)
    {
        // The context stays on the stack for the whole of the original coroutine, which covers
        // every card effect the trigger runs for this unit.
        executing.Push(new Context { Unit = unit, Source = data.Source });
        try
        {
            yield return original;
        }
        finally
        {
            executing.Pop();
        }
    }

    /// <summary>
    /// Reads the described source from an unmodified card-effect context.
    /// </summary>
    public static CardState Source(CardEffectParams p)
    {
        // Returns null unless the innermost slay context belongs to this effect's own unit and the
        // effect came from this trigger, so effects run by other units or other triggers get no
        // source.
        if (executing.Count == 0 || executing.Peek().Unit != p.selfTarget ||
            p.sourceCharacterTriggerState?.GetTrigger() != Trigger)
        {
            return null;
        }
        return executing.Peek().Source;
    }

    internal sealed class Data : CharacterState.FireTriggersData
    {
        internal CardState Source;
    }

    private sealed class Context
    {
        internal CharacterState Unit;
        internal CardState Source;
    }
}

[HarmonyPatch(
    typeof(CombatManager),
    nameof(CombatManager.QueueTrigger),
    new Type[]
    {
        typeof(CharacterState),
        typeof(CharacterTriggerData.Trigger),
        typeof(CharacterState),
        typeof(bool),
        typeof(bool),
        typeof(CharacterState.FireTriggersData),
        typeof(int),
        typeof(CharacterTriggerState)
    })]
internal static class ArcaneSlayQueueHook
{
    private static void Prefix(
        CharacterTriggerData.Trigger trigger,
        ref CharacterState.FireTriggersData fireTriggersData)
    {
        // Only empty data is replaced, so a caller that passes its own trigger data keeps it and
        // gets no source attached.
        if (trigger == ArcaneSlayEvent.Trigger && fireTriggersData == null &&
            ArcaneSlayEvent.EnqueuingSource != null)
        {
            fireTriggersData = new ArcaneSlayEvent.Data
            {
                Source = ArcaneSlayEvent.EnqueuingSource
            };
        }
    }
}

[HarmonyPatch(
    typeof(CharacterState),
    nameof(CharacterState.FireTriggers))]
internal static class ArcaneSlayTriggerHook
{
    private static void Postfix(
        CharacterState __instance,
        CharacterTriggerData.Trigger trigger,
        CharacterState.FireTriggersData fireTriggersData,
        ref IEnumerator __result)
    {
        // The type test leaves slay firings queued outside Dispatch, which carry no Data,
        // unwrapped.
        if (trigger == ArcaneSlayEvent.Trigger &&
            fireTriggersData is ArcaneSlayEvent.Data data)
        {
            __result = ArcaneSlayEvent.Run(__result, __instance, data);
        }
    }
}
