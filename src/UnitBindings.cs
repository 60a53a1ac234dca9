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
        CardState[] bound = ((!SpellRules.BoundAttacks.TryGetValue(unit, out var value)) ? Array.Empty<CardState>() : value.Select((ValueTuple<CardState, int> binding) => binding.Item1).ToArray());
        if (AcademicRuntime.BoundForAttack.TryGetValue(unit, out var value2))
        {
            bound = bound.Concat(value2).Distinct().ToArray();
        }
        yield return original;
        SpellRules.BoundAttacks.Remove(unit);
        AcademicRuntime.BoundForAttack.Remove(unit);
        CardState[] array = bound;
        foreach (CardState card in array)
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
