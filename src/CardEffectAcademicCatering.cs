/*
 * Spawns a chosen unit into the room a card targets, and at turn start makes every stand unit
 * summon a serving unit whose stats scale with the conduit stacks in its room. The card effect
 * stores the core managers in AcademicRuntime, and the turn-start pass reads them from there. That
 * pass does nothing until Stand and Serving are set and the runtime is active. Both paths decide
 * whether a room can take a unit through CanSpawn.
 */
using System;
using System.Collections;
using System.Linq;
using DavidArsenault.TrainworksReloaded.Base.Effects;
using DavidArsenault.TrainworksReloaded.Core;
using DavidArsenault.TrainworksReloaded.Core.Extensions;

namespace EvdaZa;

internal static class CateringRules
{
    /// <summary>
    /// Set elsewhere; while either is null, BeginTurn returns at once.
    /// </summary>
    internal static CharacterData Stand;
    internal static CharacterData Serving;

    /// <summary>
    /// A unit is a stand when the name of its source character data ends with this text.
    /// </summary>
    internal static bool IsStand(CharacterState unit) => unit.GetSourceCharacterData().name.EndsWith("WW_Token_IceCreamStand", StringComparison.Ordinal);
    /// <summary>
    /// True only when the floor has a room that is not the pyre room, is enabled, is not
    /// summon-blocked by relics, has monster capacity left for a unit of this size, and accepts a
    /// spawn at the location; a null room returns false before any other check.
    /// </summary>
    internal static bool CanSpawn(ICoreGameManagers core, int floor, SpawnPoint location, int size)
    {
        var room = core.GetRoomManager().GetRoom(floor);
        return room != null && !room.GetIsPyreRoom() && room.IsRoomEnabled() &&
               !room.IsRoomSummonBlocked(core.GetRelicManager()) &&
               !room.WillBeAtCapacity(Team.Type.Monsters, size) &&
               core.GetMonsterManager().GetCanSpawnMonster(floor, location, size, false, false);
    }
    internal static IEnumerator BeginTurn()
    {
        if (!AcademicRuntime.Active || Stand == null || Serving == null) yield break;
        var core = AcademicRuntime.Core; SocialRules.RefreshAuras(); core.GetRoomManager().UpdateEnchantments();
        // Stands are copied with ToArray so that spawning servings cannot change the sequence
        // being iterated.
        foreach (var floor in SocialRules.FloorsBottomUp())
        foreach (var source in SocialRules.VisualUnits(floor).Where(IsStand).ToArray())
        {
            CharacterState created = null;
            // Checked again for each stand because earlier spawns in this loop can fill the room;
            // a stand that has died or left this floor is skipped.
            if (source.IsDead || source.IsDestroyed || source.GetCurrentRoomIndex() != floor || !CanSpawn(core, floor, null, Serving.GetSize())) continue;
            // Negative conduit stacks count as zero, and the sum is taken as long before
            // ServingStats turns it into attack and health.
            var conduits = AcademicRuntime.Units(floor, Team.Type.Monsters).Sum(u => (long)Math.Max(0, u.GetStatusEffectStacks("conduit")));
            var stats = AcademicMath.ServingStats(conduits);
            yield return core.GetMonsterManager().CreateMonsterState(Serving, null, floor, u => created = u, SpawnMode.Summon, null, null, false, null, null, null, true, null, true, null);
            if (created != null)
            {
            // Extra HP is the target minus the base health, so the serving ends at stats.Health;
            // for example base 5 and target 12 give +7.
            var upgrade = new CardUpgradeState(); upgrade.Setup(); upgrade.SetAttackDamage(stats.Attack); upgrade.SetAdditionalHP(stats.Health - Serving.GetHealth());
            yield return created.ApplyCardUpgrade(upgrade, false, "", true, false, null, null, null, false);
            }
        }
    }
}

public sealed class CardEffectAcademicCatering : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;
    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
    {
        // Without character data the size defaults to 1.
        return CateringRules.CanSpawn(m, p.selectedRoom, p.dropLocation, s.GetParamCharacterData()?.GetSize() ?? 1);
    }
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        // Stored so the parameterless turn-start pass can reach the managers.
        AcademicRuntime.Core = m; var data = s.GetParamCharacterData();
        if (data == null || !CateringRules.CanSpawn(m, p.selectedRoom, p.dropLocation, data.GetSize())) yield break;
        // With a drop location the summon is restricted to it; otherwise a plain summon is used,
        // with the played card passed as the source.
        yield return m.GetMonsterManager().CreateMonsterState(data, null, p.selectedRoom, _ => { }, p.dropLocation == null ? SpawnMode.Summon : SpawnMode.SummonRestricted, p.dropLocation, null, false, null, null, null, true, null, true, p.playedCard);
    }
}
