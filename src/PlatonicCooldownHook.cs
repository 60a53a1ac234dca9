/*
 * Attaches unit rules to cooldown, spawn-point and damage calls. In a room with the
 * RoomStateAcademicPlatonic modifier, a unit next to a unit it forms a mixed pair with gets its
 * cooldown cut by one, never below 1. Setting a spawn point refreshes auras. Damage is scaled by
 * the source card's factor before it lands. Afterward the damage is recorded, bound spells repeat
 * on direct attacks, and a Scholarship target discounts a random draw-pile card.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdaZa;

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.GetUnitAbilityCooldown))]
internal static class PlatonicCooldownHook
{
    static void Postfix(CharacterState __instance, ref int __result)
    {
        if (SocialRules.Wizard == null || __instance.IsDestroyed || !BattlePresentationContext.TryGet(out var core)) return;
        RoomState room = __instance.GetCurrentRoom();
        if (room == null || !room.GetRoomStateModifiersFromTrainRoomAttachments<RoomStateAcademicPlatonic>(Team.Type.Monsters).Any()) return;
        var units = UnitSpellPassives.Units(core, room.GetRoomIndex());
        // Only neighbouring pairs in list order are checked, and the first match returns. Example:
        // units A, B, C where only B and C are mixed; C's cooldown goes 3 to 2, while a cooldown
        // of 1 stays 1.
        for (int i = 0; i + 1 < units.Count; i++) if (SocialRules.Mixed(units[i], units[i + 1]) && (units[i] == __instance || units[i + 1] == __instance)) { __result = Math.Max(1, __result - 1); return; }
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.SetSpawnPoint))]
internal static class AuraPositionHook
{
    static void Postfix() => SocialRules.RefreshAuras();
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyDamage))]
[HarmonyAfter("Conductor")]
internal static class UnitAttackHook
{
    static void Prefix(ref int damage, CharacterState.ApplyDamageParams damageParams)
    {
        if (!AcademicRuntime.Active) return;
        // The result is floored: a factor of 0.5 on 7 damage gives 3.
        if (damageParams.damageSourceCard != null && TrampleOverflowGuard.ScalePrimaryDamage(damageParams.damageType) && SpellRules.DamageFactors.TryGetValue(damageParams.damageSourceCard, out float factor)) damage = (int)Math.Floor(damage * factor);
    }

    static System.Collections.IEnumerator Postfix(System.Collections.IEnumerator enumerator, CharacterState __instance, int damage, CharacterState.ApplyDamageParams damageParams) => Run(enumerator, __instance, damage, damageParams);

    static System.Collections.IEnumerator Run(System.Collections.IEnumerator original, CharacterState target, int damage, CharacterState.ApplyDamageParams parameters)
    {
        // When not active, or when preview writes are not allowed for the target, the original
        // runs unchanged.
        if (!AcademicRuntime.Active || !PreviewDependencies.CanWrite(target, AcademicRuntime.Core)) { yield return original; yield break; }
        CharacterState attacker = parameters.attacker;
        bool direct = parameters.damageType == Damage.Type.Default;
        // HP, floor and death state are read before the original so the damage dealt and a fresh
        // kill can be computed afterward, with a destroyed target counted as 0 HP. Example: 10 HP
        // falling to 4 records 6.
        int hp = target.GetHP(), floor = target.GetCurrentRoomIndex();
        bool dead = target.IsDead;
        var observed = RepresentativeDamage.Begin(target);
        // The finally ends observation even if the original throws or the enumerator is disposed
        // early.
        try { yield return original; }
        finally { RepresentativeDamage.End(observed); }
        AcademicRuntime.RecordDamage(target, Math.Max(0, hp - (target.IsDestroyed ? 0 : target.GetHP())), !dead && (target.IsDead || target.IsDestroyed), parameters.damageSourceCard, attacker, floor);
        if (attacker != null && direct)
        {
            List<CardState> repeat = [];
            List<CardState> completed = [];
            // Floor binders repeat on every attack without being used up. Otherwise each of the
            // attacker's bindings repeats once and loses one use: 2 left becomes 1, and a binding
            // with 1 left is released after all repeats have run.
            if (AcademicRuntime.BoundForAttack.TryGetValue(attacker, out var floorBinders)) repeat.AddRange(floorBinders);
            else if (SpellRules.BoundAttacks.TryGetValue(attacker, out var bindings))
            {
                // Iterates a copy because the list is edited inside the loop.
                foreach (var binding in bindings.ToArray())
                {
                    repeat.Add(binding.Card);
                    bindings.Remove(binding);
                    if (binding.Remaining > 1) bindings.Add((binding.Card, binding.Remaining - 1));
                    else completed.Add(binding.Card);
                }
                if (bindings.Count == 0) SpellRules.BoundAttacks.Remove(attacker);
                DissertationMarker.Refresh(attacker);
            }
            foreach (CardState card in repeat) yield return DissertationTargeting.Repeat(card, floor, attacker, target);
            foreach (CardState card in completed) yield return SpellRules.ReleaseBoundSpell(card);
        }
        // The draw-pile discount applies only outside simulation and only when the hit carried
        // positive damage.
        if (!AcademicRuntime.Simulating && damage > 0 && target.HasStatusEffect(StatusEffectAcademicScholarship.Id))
        {
            CardState[] draw = AcademicRuntime.Core.GetCardManager().GetDrawPile().ToArray();
            if (draw.Length != 0) SpellRules.ApplyHitDiscount(CoreUtil.RandomElement(draw));
        }
    }
}
