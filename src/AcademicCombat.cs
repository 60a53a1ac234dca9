/*
 * Two combat hooks. A Harmony postfix wraps each unit-combat coroutine so ZeroAttack entries for
 * the fought room are cleared when it ends. ArcaneSlayConductor registers a hit callback that
 * queues the shared arcane slay trigger when a spell kills a unit.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Conductor.Extensions;
using TrainworksReloaded.Core.Interfaces.Data;

namespace EvdaZa {
    [HarmonyPatch(typeof(CombatManager), "DoUnitCombat")]
    static class ArmorHonorsRound { static void Postfix(RoomState room, ref IEnumerator __result) { __result = After(__result, room); } internal static IEnumerator After(IEnumerator original, RoomState room) { try { yield return original; } finally { foreach (var unit in AcademicRuntime.ZeroAttack.ToArray()) if (unit.IsDestroyed || unit.GetCurrentRoomIndex() == room.GetRoomIndex()) AcademicRuntime.ZeroAttack.Remove(unit); } } }
    static class ArcaneSlayConductor {
        internal static void Register() { MonsterTrain2.SharedTriggers.ArcaneSlayEvent.Trigger.SetToTriggerOnCharacterHit(OnHit); }
        internal static bool OnHit(TriggerOnCharacterHitParams hit, out QueueTriggerParams? queued) {
            queued = null;
            CardState source = hit.DamageParams.damageSourceCard;
            bool overheal = AcademicRuntime.HostileHealingDepth > 0 && source != null && MonsterTrain2.SharedTriggers.OverhealEvent.Source == source;
            // && binds tighter than ||, so conversion follow-ups block the trigger unless they are
            // overheal damage from the current OverhealEvent source. The trigger owner must be a
            // hero, and the hit must kill a hero or monster.
            if (!AcademicRuntime.Active || !hit.Character.HasEffectTrigger(MonsterTrain2.SharedTriggers.ArcaneSlayEvent.Trigger) || AcademicRuntime.ConversionDepth != 0 && !overheal || source == null || source.GetCardType() != CardType.Spell || source.IsAnyAbility() || (hit.DamagedCharacter.GetTeamType() & (Team.Type.Heroes | Team.Type.Monsters)) == Team.Type.None || !hit.DamagedCharacter.IsDead || hit.Character.GetTeamType() != Team.Type.Heroes) return false;
            // The killing spell stored here is what CardEffectAcademicUpgradeSlayingSpell reads
            // back, along with the original damage and damage type.
            queued = new QueueTriggerParams { fireTriggersData = new MonsterTrain2.SharedTriggers.ArcaneSlayEvent.Data { Source = source, paramInt = hit.OriginalDamage, paramInt2 = (int)hit.DamageParams.damageType, overrideTargetCharacter = hit.DamagedCharacter } };
            return true;
        }
    }
}
