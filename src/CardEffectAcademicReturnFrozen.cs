/*
 * Refreshes unit auras after the original coroutine of monster creation, and of applying or
 * removing a card upgrade, so the refresh sees the finished state. It also tracks frozen card
 * plays. The Prefix decides whether a play counts: active, not simulating, not an ability, and
 * holding the freeze trait. It passes that flag with the play's result to FrozenCardPlays.Record.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;

namespace EvdaZa;

[HarmonyPatch(typeof(MonsterManager), nameof(MonsterManager.CreateMonsterState))]
internal static class ChampionSpawnAuraHook
{
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);

    static IEnumerator Run(IEnumerator original)
    {
        yield return original;
        SocialRules.RefreshAuras();
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyCardUpgrade))]
internal static class ChampionUpgradeAuraHook
{
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);

    static IEnumerator Run(IEnumerator original)
    {
        yield return original;
        SocialRules.RefreshAuras();
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.RemoveCardUpgrade))]
internal static class ChampionRemovedUpgradeAuraHook
{
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);

    static IEnumerator Run(IEnumerator original)
    {
        yield return original;
        SocialRules.RefreshAuras();
    }
}

[HarmonyPatch(typeof(CardManager), nameof(CardManager.PlayAnyCard))]
internal static class FrozenCardDrawHook
{
    /// <summary>
    /// Harmony hands __state from Prefix to Postfix, so the flag reflects the card as it was before
    /// the play.
    /// </summary>
    static void Prefix(CardState cardState, out bool __state) => __state = AcademicRuntime.Active && !AcademicRuntime.Simulating && !cardState.IsAnyAbility() && cardState.HasTrait(typeof(CardTraitFreeze));
    static void Postfix(CardState cardState, bool __result, bool __state) => FrozenCardPlays.Record(cardState, __result, __state);
}
