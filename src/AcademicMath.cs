/*
 * Integer rules behind the academic effects and a dispatcher that forwards turn and spell events
 * to every academic relic. The math helpers treat negative inputs as 0 and do the arithmetic in
 * long before capping at int.MaxValue, so large stats cannot wrap. The relic dispatcher reads
 * AcademicRuntime.Core, which must be set before any of its calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvdaZa;

internal static class AcademicMath
{
    /// <summary>
    /// Caps the increment so current plus the result stays within int.MaxValue: current 2147483640
    /// with amount 10 gives 7.
    /// </summary>
    internal static int CreditDamageIncrement(long current, int amount) => (int)Math.Max(0, Math.Min(Math.Max(0, amount), int.MaxValue - Math.Max(0, current)));

    /// <summary>
    /// Damage left over after sustained damage, never below 0: 12 and 5 give 7.
    /// </summary>
    internal static int OverdamageAmount(int damage, int sustained) => (int)Math.Min(int.MaxValue, Math.Max(0, (long)damage - Math.Max(0, sustained)));

    /// <summary>
    /// Integer division truncates: 7 at 150 percent gives 1050 / 100 = 10.
    /// </summary>
    internal static int ScaleOverdamage(int excess, int percent) => (int)Math.Min(int.MaxValue, (long)Math.Max(0, excess) * Math.Max(0, percent) / 100);

    /// <summary>
    /// The remainder of the even split is dropped: 10 among 3 gives 3 each; no allies gives 0.
    /// </summary>
    internal static int SharedHealing(int damage, int allies) => allies <= 0 ? 0 : Math.Max(0, damage) / allies;

    /// <summary>
    /// Healing beyond the missing health: 10 healing at 15 of 20 gives 5; healing of 9999 or more
    /// gives 0.
    /// </summary>
    internal static int ExcessHealing(int healing, int health, int maximum) => healing >= 9999 ? 0 : (int)Math.Max(0, Math.Min(int.MaxValue, Math.Max(0, healing) - Math.Max(0, (long)maximum - health)));

    internal static int OverhealArmor(int excess, int maximum) =>
        Math.Min(Math.Max(0, excess), Math.Max(0, maximum));

    /// <summary>
    /// Incoming damage plus the per-card amount times the count, floored at 0 and capped at
    /// int.MaxValue.
    /// </summary>
    internal static int ConsumedDamage(int incoming, int perCard, int count) => (int)Math.Max(0, Math.Min(int.MaxValue, incoming + (long)Math.Max(0, perCard) * Math.Max(0, count)));

    /// <summary>
    /// Kills advance the counter from 0 to 4; the call made at 4 or above resets it to 0 and
    /// reports the refund; calls without kills leave it unchanged.
    /// </summary>
    internal static (int Count, bool Obtained) RefundProgress(int count, int kills) => kills <= 0 ? (count, false) : count < 4 ? (count + 1, false) : (0, true);

    /// <summary>
    /// Half the attack rounded up, times the number of educators: attack 5 with 2 educators gives 3
    /// × 2 = 6.
    /// </summary>
    internal static int EducationPower(int attack, int educators) => (int)Math.Min(int.MaxValue, (Math.Max(0, (long)attack) + 1) / 2 * Math.Max(0, educators));

    /// <summary>
    /// True once per kind and floor; a zero amount returns before the key is recorded, so it does
    /// not use up the floor.
    /// </summary>
    internal static bool FirstQualifyingSpell(HashSet<string> used, string kind, int floor, int amount) => amount > 0 && used.Add(kind + ":" + floor);

    internal static int EffectiveX(int paid, int modifier) => (int)Math.Max(0, Math.Min(int.MaxValue, paid + (long)modifier));

    /// <summary>
    /// Highest rank from 1 to 3 for which some upgrade name ends with the prefix followed by that
    /// digit, compared ordinally; no match gives 0.
    /// </summary>
    internal static int ChampionRank(IEnumerable<string> upgrades, string prefix)
    {
        int rank = 0;
        foreach (string upgrade in upgrades)
        {
            for (int i = 1; i <= 3; i++)
            {
                if (upgrade.EndsWith(prefix + i, StringComparison.Ordinal))
                {
                    rank = Math.Max(rank, i);
                }
            }
        }
        return rank;
    }

    /// <summary>
    /// Rank 2 with 3 allies at the default 5 gives 30.
    /// </summary>
    internal static int ChampionAura(int rank, int allies, int perMage = 5) =>
        (int)Math.Min(int.MaxValue, (long)Math.Max(0, rank) * Math.Max(0, perMage) *
            Math.Max(0, allies));

    internal static (int Attack, int Health) ServingStats(long conduit)
    {
        // Attack stops one below int.MaxValue so health, attack plus 1, cannot overflow.
        int attack = (int)Math.Max(0, Math.Min(int.MaxValue - 1, conduit));
        return (attack, attack + 1);
    }

    /// <summary>
    /// True when one side has bit 1 and the other has bit 2: 1 and 2 give true, while 3 and 0 or 1
    /// and 1 give false.
    /// </summary>
    internal static bool Mixed(int left, int right) =>
        ((left & 1) != 0 && (right & 2) != 0) || ((left & 2) != 0 && (right & 1) != 0);

    internal static bool CanInsertChaperone(int count) => count < 7;

    /// <summary>
    /// Gains one per 30 accumulated damage and carries the rest: 25 previous plus 40 damage gives 2
    /// gained and 5 left.
    /// </summary>
    internal static (int Gained, int Remainder) Tuition(int previous, int actualDamage)
    {
        long total = Math.Max(0, (long)previous) + Math.Max(0, actualDamage);
        return ((int)(total / 30), (int)(total % 30));
    }

    /// <summary>
    /// The checked multiply throws OverflowException for counts above 214748364.
    /// </summary>
    internal static int RedirectionDamage(int previousDazed) => checked(Math.Max(0, previousDazed) * 10);
}

internal static class AcademicRelics
{
    internal static List<RelicEffectAcademic> Effects(ICoreGameManagers core) => core.GetRelicManager().GetRelicEffects<RelicEffectAcademic>([]);

    internal static void BeforePower(AcademicRuntime.SpellResolution frame, List<CharacterState> units)
    {
        foreach (RelicEffectAcademic relic in Effects(AcademicRuntime.Core))
        {
            relic.BeforePower(frame, units);
        }
    }

    internal static void BeforeRules(AcademicRuntime.SpellResolution frame, CharacterState target)
    {
        foreach (RelicEffectAcademic relic in Effects(AcademicRuntime.Core))
        {
            relic.BeforeRules(frame, target);
        }
    }

    internal static void EndTurn(bool damagePlayed)
    {
        foreach (RelicEffectAcademic relic in Effects(AcademicRuntime.Core))
        {
            relic.EndTurn(damagePlayed);
        }
    }

    internal static void UnitDied(bool chaperone, int floor)
    {
        foreach (RelicEffectAcademic relic in Effects(AcademicRuntime.Core))
        {
            relic.UnitDied(chaperone, floor);
        }
    }

    internal static System.Collections.IEnumerator BeginTurn()
    {
        // Ascending TurnOrder; OrderBy is stable, so relics with equal order keep the relic
        // manager's order.
        foreach (RelicEffectAcademic relic in Effects(AcademicRuntime.Core).OrderBy(relic => relic.TurnOrder))
        {
            yield return relic.BeginTurn();
        }
    }
}
