/*
 * Keeps the trample and overflow traits from setting each other off when the damage comes from
 * this mod's own cards. Each trait's damage-applied handler is prefixed. If the incoming damage is
 * of the other trait's type and its source card id has the mod prefix, the original handler is
 * skipped and an empty enumerator is returned. The mod's own trample spells are routed to a
 * separate handler first.
 */
using System;
using System.Collections;
using HarmonyLib;

namespace EvdaZa;

internal static class TrampleOverflowGuard
{
    internal const Damage.Type TrampleDamage = Damage.Type.Trample;

    internal const Damage.Type OverflowDamage = Damage.Type.Overflow;

    /// <summary>
    /// True only when the damage is of the given type and its source card id starts with the mod's
    /// card prefix.
    /// </summary>
    internal static bool Block(CardTraitState.ApplyingDamageParameters damage, Damage.Type secondaryType)
    {
        return damage.damageType == secondaryType && AcademicRuntime.Id(damage.damageSourceCard).StartsWith("ixmelix.evdaza-Card-", StringComparison.Ordinal);
    }

    /// <summary>
    /// False for trample and overflow damage, true for every other type.
    /// </summary>
    internal static bool ScalePrimaryDamage(Damage.Type kind)
    {
        if (kind != TrampleDamage)
        {
            return kind != OverflowDamage;
        }
        return false;
    }

    /// <summary>
    /// Returned in place of the original coroutine so a skipped handler still yields a valid,
    /// immediately finished enumerator.
    /// </summary>
    internal static IEnumerator Empty()
    {
        yield break;
    }
}

[HarmonyPatch(typeof(CardTraitTrample), "OnDamageWasApplied")]
internal static class TrampleFromOverflowHook
{
    internal static bool Prefix(CardTraitState.ApplyingDamageParameters damageParams, ref IEnumerator __result, ICoreGameManagers coreGameManagers = null)
    {
        // The mod's own trample spells take a custom path, but only when managers are passed in;
        // otherwise they fall through to the checks below.
        if (SpellTrample.Own(damageParams.damageSourceCard) && coreGameManagers != null)
        {
            __result = SpellTrample.Apply(damageParams, coreGameManagers);
            return false;
        }
        if (!TrampleOverflowGuard.Block(damageParams, TrampleOverflowGuard.OverflowDamage))
        {
            return true;
        }
        __result = TrampleOverflowGuard.Empty();
        return false;
    }
}

[HarmonyPatch(typeof(CardTraitDamageOverflow), "OnDamageWasApplied")]
internal static class OverflowFromTrampleHook
{
    internal static bool Prefix(CardTraitState.ApplyingDamageParameters damageParams, ref IEnumerator __result)
    {
        if (!TrampleOverflowGuard.Block(damageParams, TrampleOverflowGuard.TrampleDamage))
        {
            return true;
        }
        __result = TrampleOverflowGuard.Empty();
        return false;
    }
}
