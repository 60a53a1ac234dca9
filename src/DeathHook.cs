/*
 * Wraps monster removal so each removed unit's archived spells return and relic and aura state
 * update afterward. Prefix makes dying units whose source data name contains "WW_Token_" vanish.
 * Postfix chains Run after the original coroutine. Run captures floor, chaperone status and
 * archived cards before the original runs, and skips archive restoration while simulating.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;

namespace EvdaZa;

[HarmonyPatch(typeof(MonsterManager), nameof(MonsterManager.RemoveCharacter))]
internal static class DeathHook
{
    static void Prefix(CharacterState removeCharacter, bool death, ref bool vanishUnit)
    {
        if (AcademicRuntime.Active && death && removeCharacter.GetSourceCharacterData()!.name.Contains("WW_Token_")) vanishUnit = true;
    }

    /// <summary>
    /// Non-death removals are wrapped only outside simulation.
    /// </summary>
    static void Postfix(CharacterState removeCharacter, bool death, ref IEnumerator __result) { if (AcademicRuntime.Active && (death || !AcademicRuntime.Simulating)) __result = Run(__result, removeCharacter, death); }

    static IEnumerator Run(IEnumerator original, CharacterState unit, bool death)
    {
        int floor = unit.GetCurrentRoomIndex();
        bool chaperone = SocialRules.Chaperone != null && unit.GetHasSubtype(SocialRules.Chaperone);
        // Copied to an array so the restore loop does not depend on the dictionary entry removed
        // below.
        CardState[] archived = SpellRules.Archived.TryGetValue(unit, out List<CardState>? cards) ? [.. cards] : [];
        yield return UnitBindings.AfterRemoval(original, unit);
        if (!AcademicRuntime.Simulating && archived.Length != 0)
        {
            SpellRules.Archived.Remove(unit);
            foreach (CardState card in archived) yield return SpellRules.Restore(card, false, true, true, true);
        }
        if (death) AcademicRelics.UnitDied(chaperone, floor);
        SocialRules.RefreshAuras();
    }
}
