/*
 * Wraps a unit-removal coroutine so that spells bound to the unit are released after the removal
 * finishes.
 */
using System;
using System.Collections;
using System.Linq;

namespace EvdaZa;

internal static class UnitBindings
{
    internal static IEnumerator AfterRemoval(IEnumerator original, CharacterState unit)
    {
        // Bound cards are gathered before the original runs; duplicates across both tables are
        // dropped when the second has an entry.
        CardState[] bound = !SpellRules.BoundAttacks.TryGetValue(unit, out var bindings) ? Array.Empty<CardState>() : bindings.Select(binding => binding.Card).ToArray();
        if (AcademicRuntime.BoundForAttack.TryGetValue(unit, out var floorBinders))
        {
            bound = bound.Concat(floorBinders).Distinct().ToArray();
        }
        yield return original;
        SpellRules.BoundAttacks.Remove(unit);
        AcademicRuntime.BoundForAttack.Remove(unit);
        foreach (CardState card in bound)
        {
            yield return SpellRules.ReleaseBoundSpell(card);
        }
        // A destroyed unit's marker is not refreshed.
        if (!unit.IsDestroyed)
        {
            DissertationMarker.Refresh(unit);
        }
    }
}
