/*
 * Ties AcademicRuntime to the battle's life cycle. The runtime resets after cards are set up, runs
 * its turn start before the hand is drawn, and runs its turn end after the monster turn finishes.
 */
using System.Collections;
using HarmonyLib;

namespace EvdaZa;

[HarmonyPatch(typeof(CardManager), nameof(CardManager.SetupCards))]
internal static class BattleStartHook { private static void Postfix(CardManager __instance) => AcademicRuntime.Reset(__instance); }

[HarmonyPatch(typeof(CardManager), nameof(CardManager.DrawHand))]
internal static class TurnStartHook
{
    private static void Postfix(ref IEnumerator __result) => __result = Run(__result);
    /// <summary>
    /// The original draw enumerator runs only after BeginTurn has finished.
    /// </summary>
    private static IEnumerator Run(IEnumerator original) { yield return AcademicRuntime.BeginTurn(); yield return original; }
}

[HarmonyPatch(typeof(CombatManager), "RunEndMonsterTurn")]
internal static class TurnEndHook
{
    private static void Postfix(ref IEnumerator __result) => __result = Run(__result);
    private static IEnumerator Run(IEnumerator original) { yield return original; AcademicRuntime.EndTurn(); }
}
