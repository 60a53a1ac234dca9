/*
 * Applies spell-related passives of specific unit types on one floor. It can raise Representative
 * units' attack and queue matching undo actions for turn cleanup. It can compute an Education
 * value from the floor's monsters and split healing among them. All of these work from the same
 * list of living, non-destroyed monsters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TrainworksReloaded.Base;
using TrainworksReloaded.Base.Extensions;
using UnityEngine;

namespace EvdaZa;

internal static class UnitSpellPassives
{
    /// <summary>
    /// Units are matched against these by reference to their source character data.
    /// </summary>
    internal static CharacterData Representative;

    internal static CharacterData FirstAid;

    internal static CharacterData Education;

    internal static List<CharacterState> Units(ICoreGameManagers core, int floor)
    {
        List<CharacterState> characters = new List<CharacterState>();
        // A missing room leaves the list empty; the filter then drops dead or destroyed units that
        // were still added.
        core.GetRoomManager().GetRoom(floor)?.AddCharactersToList(characters, Team.Type.Monsters, includeDead: false, includeDestroyed: true);
        return characters.Where(unit => !unit.IsDead && !unit.IsDestroyed).ToList();
    }

    internal static void ApplyRepresentative(IEnumerable<CharacterState> allies, int damage, List<Action> cleanup)
    {
        foreach (CharacterState unit in allies.Where(ally => ally.GetSourceCharacterData() == Representative))
        {
            // While simulating, only units in preview mode or with temporary previews are changed.
            if (!AcademicRuntime.Simulating || unit.PreviewMode || unit.TemporaryPreviewsEnabled)
            {
                unit.SetAttackDamage(unit.GetAttackDamageWithoutStatusEffectBuffs() + damage);
                // The undo subtracts the same amount, floored at zero, and is skipped for
                // destroyed units.
                cleanup.Add(delegate
                {
                    if (!unit.IsDestroyed)
                    {
                        unit.SetAttackDamage(Math.Max(0, unit.GetAttackDamageWithoutStatusEffectBuffs() - damage));
                    }
                });
            }
        }
    }

    internal static int EducationPower(ICoreGameManagers core, int floor)
    {
        List<CharacterState> units = Units(core, floor);
        // Uses the first unit's attack (0 on an empty floor) and the count of Education units.
        return AcademicMath.EducationPower(units.FirstOrDefault()?.GetAttackDamage() ?? 0, units.Count(unit => unit.GetSourceCharacterData() == Education));
    }

    internal static IEnumerator HealShared(ICoreGameManagers core, int floor, int damage, CardState source)
    {
        // The snapshot fixes the unit set and the split count before any heal runs.
        CharacterState[] units = Units(core, floor).ToArray();
        int amount = AcademicMath.SharedHealing(damage, units.Length);
        if (amount <= 0)
        {
            yield break;
        }
        foreach (CharacterState unit in units)
        {
            // Each unit is checked again before it is healed, because an earlier heal can change
            // state.
            if (!unit.IsDestroyed && unit.IsAlive && PreviewDependencies.CanWrite(unit, core))
            {
                yield return unit.ApplyHeal(amount, useInvulnerability: true, source);
            }
        }
    }
}
