/*
 * Removes one pending floor rule for a direct, eligible use on the given floor and reports whether
 * one was removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvdaZa;

internal static class PendingSpellRules
{
    internal static bool ConsumeFloorUse(List<SpellRules.Rule> pending, int floor, bool indirect, bool eligible)
    {
        if (indirect || !eligible) return false;
        // A rule with a negative Floor matches any floor; only the first matching rule is
        // consumed.
        var rule = pending.FirstOrDefault(rule => rule.Kind == "floors" && (rule.Floor < 0 || rule.Floor == floor));
        return rule != null && pending.Remove(rule);
    }
}
