/*
 * Harmony patches and runtime rules that add a pairing mechanic to battles. Equipment uses are
 * tracked per key. A room power upgrade applies only to cards with damage, heal or null effects
 * that scale with magic power, and its pair-power icons and tooltips are hidden on other cards.
 * That trait adds 15 magic power for each adjacent mixed pair of monsters on the current floor. At
 * turn start, depending on relics, chaperone units are spawned between mixed neighbours and
 * debuffs are moved onto a chaperone. SocialRules holds shared static state: until Wizard is
 * assigned, BeginTurn, RefreshAuras and the trait bonus do nothing.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvdaZa
{
    /// <summary>
    /// Remembers which equipment objects were used under the current key. Switching to a new key
    /// drops all earlier records.
    /// </summary>
    internal sealed class RingPermitLedger
    {
        private string ring = "";
        private readonly HashSet<object> used = new HashSet<object>(new IdentityComparer());

        /// <summary>
        /// A replay clears the records even when the key is unchanged; otherwise they carry on for
        /// the same key.
        /// </summary>
        internal void BeginBattle(string key, bool replay)
        {
            if (replay || ring != key)
            {
                ring = key;
                used.Clear();
            }
        }
        /// <summary>
        /// Under a different key everything counts as available, even before any reset, because the
        /// stored set belongs to the old key. With key "A" and x used, Available("B", x) is true.
        /// </summary>
        internal bool Available(string key, object equipment) =>
            ring != key || !used.Contains(equipment);
        /// <summary>
        /// Switching the key here clears the set first, so it never mixes entries from two keys.
        /// </summary>
        internal void MarkUsed(string key, object equipment)
        {
            if (ring != key)
            {
                ring = key;
                used.Clear();
            }
            used.Add(equipment);
        }

        /// <summary>
        /// Compares by reference, so two distinct objects that are equal by value are tracked
        /// separately, and overridden GetHashCode is ignored.
        /// </summary>
        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            public bool Equals(object a, object b) => a == b;
            public int GetHashCode(object value) =>
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }
    }

    internal static class RoomPowerEligibility
    {
        /// <summary>
        /// A card qualifies only if it scales with magic power, is not an ability, and has at least
        /// one damage, heal or CardEffectNULL effect among its own effects or its triggers' effect
        /// parameters.
        /// </summary>
        internal static bool Affected(CardState card) =>
            card != null && card.CanScaleWithMagicPower() && !card.IsAnyAbility() &&
            card.GetEffectStates().Concat(
                card.GetTriggers().SelectMany(t => t.GetCardEffectParams())
            ).Any(e => e.GetCardEffect() is CardEffectDamage || e.GetCardEffect() is CardEffectHeal ||
                       e.GetCardEffect() is CardEffectNULL);
        /// <summary>
        /// Matches by suffix of the trait state name, compared ordinally.
        /// </summary>
        internal static bool IsPairUpgrade(CardUpgradeState upgrade) =>
            upgrade.GetTraitDataUpgrades().Any(t =>
                t.GetTraitStateName().EndsWith(nameof(CardTraitAcademicPairPower),
                    StringComparison.Ordinal));
    }

    [HarmonyPatch(typeof(CardUpgradeDisplayContainer), nameof(CardUpgradeDisplayContainer.DisplayUpgrades))]
    internal static class PairPowerIconHook
    {
        /// <summary>
        /// Replaces both lists with filtered copies before DisplayUpgrades runs, so the caller's
        /// lists stay unchanged. Cards with no parent CardUI, or cards that qualify, keep every
        /// icon.
        /// </summary>
        private static void Prefix(CardUpgradeDisplayContainer __instance, ref List<CardUpgradeState> upgrades,
            ref List<CardUpgradeState> temporaryUpgrades)
        {
            CardState card = __instance.GetComponentInParent<CardUI>()?.GetCardState();
            if (card == null || RoomPowerEligibility.Affected(card)) return;
            if (upgrades != null)
            {
                upgrades = upgrades.Where(u => !RoomPowerEligibility.IsPairUpgrade(u)).ToList();
            }
            if (temporaryUpgrades != null)
            {
                temporaryUpgrades = temporaryUpgrades.Where(
                    u => !RoomPowerEligibility.IsPairUpgrade(u)).ToList();
            }
        }
    }

    [HarmonyPatch(typeof(CardTooltipContainer), nameof(CardTooltipContainer.AddTooltipsCardUpgrade))]
    internal static class PairPowerTooltipHook
    {
        /// <summary>
        /// Returning false skips the original method, so only pair upgrades on non-qualifying cards
        /// lose their tooltip.
        /// </summary>
        private static bool Prefix(CardState cardState, CardUpgradeState upgradeState) =>
            !RoomPowerEligibility.IsPairUpgrade(upgradeState) ||
            RoomPowerEligibility.Affected(cardState);
    }

    public sealed class StatusEffectAcademicScholarship : StatusEffectState
    {
        internal static string Id = null;
    }

    internal static class SocialRules
    {
        internal static CharacterData Chaperon = null;
        internal static CharacterData Chaperona = null;
        internal static SubtypeData Wizard = null, Witch = null, Chaperone = null;
        /// <summary>
        /// Stack amount last granted to each champion, so RefreshAuras applies only the difference.
        /// </summary>
        internal static readonly Dictionary<CharacterState, int> AuraBonuses =
            new Dictionary<CharacterState, int>();

        /// <summary>
        /// Bit mask: 1 for Wizard, 2 for Witch, 3 for both, 0 for neither.
        /// </summary>
        internal static int Kind(CharacterState unit) =>
            (unit.GetHasSubtype(Wizard) ? 1 : 0) | (unit.GetHasSubtype(Witch) ? 2 : 0);

        internal static bool Mixed(CharacterState a, CharacterState b) =>
            AcademicMath.Mixed(Kind(a), Kind(b));

        /// <summary>
        /// Left-to-right order by spawn x; a unit without a spawn point sorts as x 0.
        /// </summary>
        internal static List<CharacterState> VisualUnits(int floor) =>
            AcademicRuntime.Units(floor, Team.Type.Monsters).OrderBy(
                u => u.GetSpawnPoint(false)?.GetPosition().x ?? 0f).ToList();

        /// <summary>
        /// Uses raw unit order, not visual order. With four units where two neighbouring pairs are
        /// mixed, the result is 2 × 15 = 30.
        /// </summary>
        internal static int PairPower(int floor)
        {
            var units = AcademicRuntime.Units(floor, Team.Type.Monsters);
            int count = 0;
            for (int i = 0; i + 1 < units.Count; i++) if (Mixed(units[i], units[i + 1])) count++;
            return count * 15;
        }

        internal static IEnumerator BeginTurn()
        {
            if (Wizard == null) yield break;
            var core = AcademicRuntime.Core;
            if (SpellRules.HasRelic("WW_A07"))
            {
                foreach (int floor in FloorsBottomUp())
                {
                    var room = core.GetRoomManager().GetRoom(floor);
                    if (room == null || room.GetIsPyreRoom()) continue;
                    var visual = VisualUnits(floor);
                    // The room for another chaperone is rechecked against the current count on
                    // each pass.
                    for (int i = 0; i + 1 < visual.Count && AcademicMath.CanInsertChaperone(visual.Count); i++)
                    {
                        if (!Mixed(visual[i], visual[i + 1])) continue;
                        // Raw order is read again each time because RearrangeCharacter works on
                        // raw indices. The unit at index raw.Count is moved to the later of the
                        // pair's two positions.
                        var raw = AcademicRuntime.Units(floor, Team.Type.Monsters);
                        int insertion = Math.Max(raw.IndexOf(visual[i]), raw.IndexOf(visual[i + 1]));
                        CharacterState token = null;
                        // Spawns Chaperon when the left unit is a Wizard, otherwise Chaperona, and
                        // waits on the coroutine while the callback captures the new unit.
                        yield return core.GetMonsterManager().CreateMonsterState(
                            visual[i].GetHasSubtype(Wizard)?Chaperon:Chaperona, null, floor,
                            created => token = created, SpawnMode.Temporary, null, null, false, null,
                            null, null, true, null, true, null);
                        // A failed spawn stops insertion on this floor only.
                        if (token == null) break;
                        room.RearrangeCharacter(Team.Type.Monsters, raw.Count, insertion);
                        room.UpdateSpawnPointPositions(Team.Type.Monsters, -1, false, true);
                        // Re-sorts, then advances two places in total, so the next check starts at
                        // the right-hand unit of the pair just handled.
                        visual = VisualUnits(floor); i++;
                    }
                }
            }
            if (SpellRules.HasRelic("WW_A09"))
            {
                // Only the first floor with a wizard, a witch and a separate chaperone is handled,
                // because of the break below.
                foreach (int floor in FloorsBottomUp())
                {
                    var units = VisualUnits(floor);
                    var wizard = units.FirstOrDefault(u => u.GetHasSubtype(Wizard));
                    var witch = units.FirstOrDefault(u => u != wizard && u.GetHasSubtype(Witch));
                    var chaperone = units.FirstOrDefault(u => u != wizard && u != witch &&
                        u.GetHasSubtype(Chaperone));
                    if (wizard == null || witch == null || chaperone == null) continue;
                    CardEffectAcademicTransfer.TransferDebuffs(wizard, chaperone);
                    CardEffectAcademicTransfer.TransferDebuffs(witch, chaperone);
                    break;
                }
            }
        }

        /// <summary>
        /// Non-null, non-pyre room indices sorted by ascending room y position.
        /// </summary>
        internal static IEnumerable<int> FloorsBottomUp() => Enumerable.Range(0, AcademicRuntime.Core.GetRoomManager().GetNumRooms())
            .Where(i => AcademicRuntime.Core.GetRoomManager().GetRoom(i) != null &&
                !AcademicRuntime.Core.GetRoomManager().GetRoom(i).GetIsPyreRoom())
            .OrderBy(i => AcademicRuntime.Core.GetRoomManager().GetRoom(i).GetPosition().y);

        /// <summary>
        /// Reconciles champion aura stacks with the current counts of witches and wizards. WW_C01
        /// units gain conduit from the witch count, and WW_C02 units gain mageblade from the wizard
        /// count.
        /// </summary>
        internal static void RefreshAuras()
        {
            if (!AcademicRuntime.Active || Wizard == null) return;
            var units = AcademicRuntime.AllAllies().ToArray();
            int witches = units.Count(u => u.GetHasSubtype(Witch));
            int wizards = units.Count(u => u.GetHasSubtype(Wizard));
            foreach (var unit in units)
            {
                bool frat = AcademicRuntime.Is(unit, "WW_C01"), queen = AcademicRuntime.Is(unit, "WW_C02");
                if (!frat && !queen) continue;
                string rank = frat ? "WW_FratBro" : "WW_QueenBee";
                int desired = AcademicMath.ChampionAura(CardEffectAcademicWizardDraw.Rank(unit, rank),
                    frat ? witches : wizards, frat ? 5 : 1);
                int current = AuraBonuses.TryGetValue(unit, out int value) ? value : 0;
                // Capping at the real stacks restores any loss from elsewhere. With desired 10,
                // recorded 10 and 4 actual stacks, current becomes 4 and 6 stacks are added.
                current = Math.Min(current, unit.GetStatusEffectStacks(frat ? "conduit" : "mageblade"));
                int delta = desired - current;
                if (delta > 0) unit.AddStatusEffect(frat ? "conduit" : "mageblade", delta);
                else if (delta < 0) unit.RemoveStatusEffect(frat ? "conduit" : "mageblade", -delta);
                // Stores the target, not the stacks actually present.
                AuraBonuses[unit] = desired;
            }
        }
    }

    public sealed class RoomStateAcademicPower : RoomStateSpellUpgradeModifier
    {
        /// <summary>
        /// Returns false, leaving the card untouched, when it does not qualify or no upgrade data
        /// is set.
        /// </summary>
        protected override bool ApplyRoomUpgrade(CardState card, CardManager manager, RelicManager relics)
        {
            if (!RoomPowerEligibility.Affected(card)) return false;
            CardUpgradeData upgrade = base.GetParamCardUpgradeData();
            if (upgrade == null) return false;
            _cardsWeHaveModified.AddUpgradeToCard(card, upgrade, manager, relics);
            return true;
        }
    }

    public sealed class CardTraitAcademicPairPower : CardTraitState
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() =>
            PropDescriptions.DisplayNone;

        /// <summary>
        /// Floor precedence: SpellRules.EffectFloor when non-negative, else the top frame's floor,
        /// else the selected room. A negative floor gives no bonus.
        /// </summary>
        public override int GetMagicPowerAdditive(CardManager manager)
        {
            if (AcademicRuntime.Core == null || SocialRules.Wizard == null) return 0;
            int floor = SpellRules.EffectFloor >= 0 ? SpellRules.EffectFloor :
                AcademicRuntime.Frames.Count > 0 ? AcademicRuntime.Frames.Peek().Floor :
                AcademicRuntime.Core.GetRoomManager().GetSelectedRoom();
            return floor < 0 ? 0 : SocialRules.PairPower(floor);
        }
    }

    public sealed class RoomStateAcademicPlatonic : RoomStateModifierBase
    {
    }
}
