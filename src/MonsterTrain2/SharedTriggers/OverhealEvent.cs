/*
 * Fires a custom trigger for healing above a unit's maximum and lets the card effects it runs read
 * the excess amount and the card that caused it. Dispatch queues and runs the trigger with a Data
 * object that carries the amount in paramInt along with the card. The FireTriggers postfix wraps
 * each firing of the trigger in Run, which keeps a context on a stack while the original coroutine
 * runs. Amount and Source read that top context back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MonsterTrain2.SharedTriggers;

/// <summary>Queues excess healing through private trigger data.</summary>
public static class OverhealEvent
{
    public static CharacterTriggerData.Trigger Trigger;
    private static readonly Stack<Context> contexts = new Stack<Context>();

    public static IEnumerator Dispatch(
        ICoreGameManagers core,
        CharacterState unit,
        int excess,
        CardState source)
    {
        // No trigger is queued for zero or negative excess, or for a unit that is destroyed or not
        // alive.
        if (excess <= 0 || unit.IsDestroyed || !unit.IsAlive)
        {
            yield break;
        }
        yield return core.GetCombatManager().QueueAndRunTrigger(
            unit,
            Trigger,
            null,
            true,
            true,
            new Data { paramInt = excess, Source = source },
            1);
    }

    internal static IEnumerator Run(
        IEnumerator original,
        CharacterState unit,
        CharacterState.FireTriggersData data)
    {
        // Any non-null trigger data is accepted here: the amount comes from paramInt with
        // negatives clamped to 0, and the source is set only when the data is this class's Data,
        // otherwise null.
        contexts.Push(new Context
        {
            Unit = unit,
            Amount = Math.Max(0, data.paramInt),
            Source = (data as Data)?.Source
        });
        try
        {
            yield return original;
        }
        finally
        {
            // Popped in finally so the stack stays balanced when the coroutine is disposed before
            // it finishes.
            contexts.Pop();
        }
    }

    public static int Amount(CardEffectParams p)
    {
        // Returns 0 unless the top context is this effect's own unit and the effect came from the
        // overheal trigger; for example a unit overhealed by 7 reads 7, while another unit's
        // effect running at the same time reads 0.
        if (contexts.Count == 0 || contexts.Peek().Unit != p.selfTarget ||
            p.sourceCharacterTriggerState?.GetTrigger() != Trigger)
        {
            return 0;
        }
        return contexts.Peek().Amount;
    }

    /// <summary>
    /// Unlike Amount, this checks neither the unit nor the trigger and returns the top context's
    /// card whenever any overheal firing is in progress.
    /// </summary>
    public static CardState Source => contexts.Count == 0 ? null : contexts.Peek().Source;

    internal sealed class Data : CharacterState.FireTriggersData
    {
        internal CardState Source;
    }

    private sealed class Context
    {
        internal CharacterState Unit;
        internal int Amount;
        internal CardState Source;
    }
}

[HarmonyPatch(
    typeof(CharacterState),
    nameof(CharacterState.FireTriggers))]
internal static class OverhealTriggerHook
{
    private static void Postfix(
        CharacterState __instance,
        CharacterTriggerData.Trigger trigger,
        CharacterState.FireTriggersData fireTriggersData,
        ref IEnumerator __result)
    {
        // Firings with null data are not wrapped, so Amount reads 0 for them.
        if (trigger == OverhealEvent.Trigger && fireTriggersData != null)
        {
            __result = OverhealEvent.Run(
                __result,
                __instance,
                fireTriggersData);
        }
    }
}
