/*
 * Stateless arithmetic helpers for combat rules. Most integer helpers treat negative inputs as
 * zero and compute in long before capping at int.MaxValue, so they return a non-negative value
 * instead of wrapping; RedirectionDamage throws on overflow instead. FirstQualifyingSpell changes
 * caller state by adding to the given set. RefundProgress returns the next counter value for the
 * caller to keep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Conductor;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    internal static class AcademicMath
    {
        /// <summary>
        /// Caps the increment at the headroom left below int.MaxValue, so current plus the result
        /// cannot overflow: current int.MaxValue - 3 with amount 10 gives 3, and a current above
        /// int.MaxValue gives 0.
        /// </summary>
        internal static int CreditDamageIncrement(long current, int amount) => (int)Math.Max(0L, Math.Min(Math.Max(0, amount), int.MaxValue - Math.Max(0L, current)));
        internal static int OverdamageAmount(int damage, int sustained) => (int)Math.Min(int.MaxValue, Math.Max(0L, (long)damage - Math.Max(0, sustained)));
        internal static int ScaleOverdamage(int excess, int percent) => (int)Math.Min(int.MaxValue, (long)Math.Max(0, excess) * Math.Max(0, percent) / 100);
        internal static int SharedHealing(int damage, int allies) => allies <= 0 ? 0 : Math.Max(0, damage) / allies;
        /// <summary>
        /// Healing of 9999 or more returns 0 outright; otherwise the result is healing minus
        /// missing health, e.g. healing 30 at 80 of 100 health gives 10.
        /// </summary>
        internal static int ExcessHealing(int healing, int health, int maximum) => healing >= 9999 ? 0 : (int)Math.Max(0L, Math.Min(int.MaxValue, Math.Max(0, healing) - Math.Max(0L, (long)maximum - health)));
        internal static int OverhealArmor(int excess, int maximum) => Math.Min(Math.Max(0, excess), Math.Max(0, maximum));
        internal static int ConsumedDamage(int incoming, int perCard, int count) => (int)Math.Max(0L, Math.Min(int.MaxValue, incoming + (long)Math.Max(0, perCard) * Math.Max(0, count)));
        /// <summary>
        /// The counter moves only when kills is positive: 0, 1, 2, 3, 4, then the next call returns
        /// (0, true), so every fifth call triggers and restarts the count.
        /// </summary>
        internal static (int Count, bool Triggered) RefundProgress(int count, int kills) => kills <= 0 ? (count, false) : count < 4 ? (count + 1, false) : (0, true);
        internal static int EducationPower(int attack, int educators) => (int)Math.Min(int.MaxValue, (long)(Math.Max(0, attack) / 2) * Math.Max(0, educators));
        /// <summary>
        /// A non-positive amount short-circuits before Add, leaving the set untouched; Add returns
        /// false for a repeated kind:floor key, so only the first call per key returns true.
        /// </summary>
        internal static bool FirstQualifyingSpell(HashSet<string> used, string kind, int floor, int amount) => amount > 0 && used.Add(kind + ":" + floor);
        internal static int EffectiveX(int paid, int modifier) => (int)Math.Max(0L, Math.Min(int.MaxValue, (long)paid + modifier));
        internal static int ChampionRank(IEnumerable<string> upgrades, string prefix)
        {
            int rank = 0;
            // Keeps the highest level from 1 to 3 for which prefix plus that digit ends any
            // upgrade; no upgrades give 0.
            foreach (var upgrade in upgrades) for (int level = 1; level <= 3; level++) if (upgrade.EndsWith(prefix + level, StringComparison.Ordinal)) rank = Math.Max(rank, level);
            return rank;
        }
        internal static int ChampionAura(int rank, int allies, int perMage = 5) => (int)Math.Min(int.MaxValue, (long)Math.Max(0, rank) * Math.Max(0, perMage) * Math.Max(0, allies));
        /// <summary>
        /// Conduit is clamped to int.MaxValue - 1 so that health, one above attack, cannot
        /// overflow; conduit 4 gives (4, 5).
        /// </summary>
        internal static (int Attack, int Health) ServingStats(long conduit) { int value = (int)Math.Max(0L, Math.Min(int.MaxValue - 1, conduit)); return (value, value + 1); }
        /// <summary>
        /// True when bit 1 of one value pairs with bit 2 of the other, e.g. 1 and 2; 3 and 0 give
        /// false.
        /// </summary>
        internal static bool Mixed(int left, int right) => (left & 1) != 0 && (right & 2) != 0 || (left & 2) != 0 && (right & 1) != 0;
        internal static bool CanInsertChaperone(int count) => count < 7;
        internal static (int Height, int Position) Tuition(int previous, int actualDamage)
        {
            // Adds in long and splits by 30: previous 25 plus 40 gives height 2, position 5.
            long damage = Math.Max(0, previous) + Math.Max(0, actualDamage);
            return ((int)(damage / 30), (int)(damage % 30));
        }
        /// <summary>
        /// checked makes any input above 214748364 throw OverflowException rather than wrap.
        /// </summary>
        internal static int RedirectionDamage(int previousDazed) => checked(Math.Max(0, previousDazed) * 10);
    }
}
