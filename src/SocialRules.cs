/*
 * Tracks wizard and witch units and the rules between neighbours of mixed kind. Kind encodes a
 * unit as a bitmask, and Mixed compares two kinds; PairPower, CreateSeparators and RefreshAuras
 * all build on this. BeginTurn runs the relic turn hooks first, then each floor's platonic room
 * modifiers, visiting floors from the lowest position upward. AuraBonuses holds the last aura
 * amount granted to each unit, so RefreshAuras adds or removes only the difference.
 * CreateSeparators, TransferComplaints and RefreshAuras do nothing while Wizard is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvdaZa
{
    internal static class SocialRules
    {
        internal static CharacterData Chaperon, Chaperona;
        internal static SubtypeData Wizard, Witch, Chaperone;
        internal static readonly Dictionary<CharacterState, int> AuraBonuses = new Dictionary<CharacterState, int>();

        /// <summary>
        /// 1 for Wizard, 2 for Witch, 3 for both, 0 for neither.
        /// </summary>
        internal static int Kind(CharacterState unit) =>
            (unit.GetHasSubtype(Wizard) ? 1 : 0) | (unit.GetHasSubtype(Witch) ? 2 : 0);

        internal static bool Mixed(CharacterState a, CharacterState b) => AcademicMath.Mixed(Kind(a), Kind(b));

        /// <summary>
        /// Orders a floor's units left to right by spawn point x; a unit without a spawn point
        /// sorts as x = 0.
        /// </summary>
        internal static List<CharacterState> VisualUnits(int floor) => AcademicRuntime
            .Units(floor, Team.Type.Monsters)
            .OrderBy(u => u.GetSpawnPoint(false)?.GetPosition().x ?? 0f)
            .ToList();

        internal static int PairPower(int floor, ICoreGameManagers core)
        {
            // Counts adjacent mixed pairs in the order UnitSpellPassives.Units returns, not in
            // visual order, so one unit can be in two pairs. Example: wizard, witch, wizard gives
            // 2 pairs and 25, and an empty floor gives 5.
            List<CharacterState> units = UnitSpellPassives.Units(core, floor);
            int pairs = 0;
            for (int i = 0; i + 1 < units.Count; i++)
                if (Mixed(units[i], units[i + 1])) pairs++;
            return 5 + pairs * 10;
        }

        internal static IEnumerator BeginTurn()
        {
            yield return AcademicRelics.BeginTurn();
            ICoreGameManagers core = AcademicRuntime.Core;
            foreach (int floor in FloorsBottomUp())
            {
                RoomState room = core.GetRoomManager().GetRoom(floor);
                // ToArray takes a copy of the modifiers before any effect runs, so the loop does
                // not enumerate a collection that the effects may change.
                foreach (RoomStateAcademicPlatonic rule in room
                    .GetRoomStateModifiersFromTrainRoomAttachments<RoomStateAcademicPlatonic>(Team.Type.Monsters)
                    .ToArray())
                    yield return rule.BeginTurn(core, floor);
            }
        }

        internal static IEnumerator CreateSeparators()
        {
            if (Wizard == null) yield break;
            ICoreGameManagers core = AcademicRuntime.Core;
            foreach (int floor in FloorsBottomUp())
            {
                RoomState room = core.GetRoomManager().GetRoom(floor);
                if (room == null || room.GetIsPyreRoom()) continue;
                List<CharacterState> visualOrder = VisualUnits(floor);
                // CanInsertChaperone is checked again after each insertion because the unit count
                // grows.
                for (int i = 0; i + 1 < visualOrder.Count && AcademicMath.CanInsertChaperone(visualOrder.Count); i++)
                {
                    if (!Mixed(visualOrder[i], visualOrder[i + 1])) continue;
                    List<CharacterState> raw = AcademicRuntime.Units(floor, Team.Type.Monsters);
                    // The separator goes to the later of the two neighbours' indexes in the room's
                    // own list, which is between them in that list.
                    int insertion = Math.Max(raw.IndexOf(visualOrder[i]), raw.IndexOf(visualOrder[i + 1]));
                    CharacterState token = null;
                    // The left neighbour picks the type: Chaperon if it has the Wizard subtype,
                    // Chaperona otherwise.
                    yield return core.GetMonsterManager().CreateMonsterState(
                        visualOrder[i].GetHasSubtype(Wizard) ? Chaperon : Chaperona, null, floor,
                        created => token = created, SpawnMode.Summon);
                    // If no unit was created, this floor stops and the next floor is tried.
                    if (token == null) break;
                    // raw was read before the creation, so raw.Count is the first index past the
                    // earlier units, and the unit there is moved to the insertion index.
                    room.RearrangeCharacter(Team.Type.Monsters, raw.Count, insertion);
                    room.UpdateSpawnPointPositions(Team.Type.Monsters);
                    visualOrder = VisualUnits(floor);
                    // Rereads the visual order and skips one extra index, so the next check starts
                    // at the former right neighbour instead of the new separator.
                    i++;
                }
            }
        }

        internal static IEnumerator TransferComplaints()
        {
            if (Wizard == null) yield break;
            foreach (int floor in FloorsBottomUp())
            {
                List<CharacterState> units = VisualUnits(floor);
                CharacterState wizard = units.FirstOrDefault(u => u.GetHasSubtype(Wizard));
                // The witch must be a different unit from the wizard, so one unit with both
                // subtypes cannot fill both roles.
                CharacterState witch = units.FirstOrDefault(u => u != wizard && u.GetHasSubtype(Witch));
                CharacterState chaperone = units.FirstOrDefault(u => u != wizard && u != witch
                    && u.GetHasSubtype(SocialRules.Chaperone));
                if (wizard != null && witch != null && chaperone != null)
                {
                    CardEffectAcademicTransfer.TransferDebuffs(wizard, chaperone);
                    CardEffectAcademicTransfer.TransferDebuffs(witch, chaperone);
                    // Only the lowest floor with all three units transfers debuffs; higher floors
                    // are not visited.
                    yield break;
                }
            }
        }

        /// <summary>
        /// Skips empty and pyre rooms and orders the rest by room y position, lowest first.
        /// </summary>
        internal static IEnumerable<int> FloorsBottomUp() => Enumerable
            .Range(0, AcademicRuntime.Core.GetRoomManager().GetNumRooms())
            .Where(i => AcademicRuntime.Core.GetRoomManager().GetRoom(i) != null && !AcademicRuntime.Core.GetRoomManager().GetRoom(i).GetIsPyreRoom())
            .OrderBy(i => AcademicRuntime.Core.GetRoomManager().GetRoom(i).GetPosition().y);

        internal static void RefreshAuras()
        {
            if (!AcademicRuntime.Active || Wizard == null) return;
            CharacterState[] allies = AcademicRuntime.AllAllies().ToArray();
            int witches = allies.Count(u => u.GetHasSubtype(Witch)), wizards = allies.Count(u => u.GetHasSubtype(Wizard));
            foreach (CharacterState unit in allies)
            {
                // Units that cannot be written in the current state are left alone, and their
                // stored bonus is not updated.
                if (!PreviewDependencies.CanWrite(unit, AcademicRuntime.Core)) continue;
                bool frat = AcademicRuntime.Is(unit, "WW_C01"), queen = AcademicRuntime.Is(unit, "WW_C02");
                if (!frat && !queen) continue;
                // A unit with both markers is treated as WW_C01 and gets conduit scaled by the
                // witch count; WW_C02 units get mageblade scaled by the wizard count.
                string prefix = frat ? "WW_FratBro" : "WW_QueenBee";
                int target = AcademicMath.ChampionAura(CardEffectAcademicWizardDraw.Rank(unit, prefix), frat ? witches : wizards, frat ? 5 : 1);
                int previous = AuraBonuses.TryGetValue(unit, out int stored) ? stored : 0;
                // The stored amount is capped at the current stacks, so stacks lost elsewhere are
                // granted again. Example: a target of 10, a stored 6 and 4 stacks left give
                // previous 4, so 6 stacks are added.
                previous = Math.Min(previous, unit.GetStatusEffectStacks(frat ? "conduit" : "mageblade"));
                int need = target - previous;
                // Stacks are added silently during simulation or a card play preview.
                if (need > 0) unit.AddStatusEffect(frat ? "conduit" : "mageblade", need,
                    applyingOrRemovingPreExistingStatus: true,
                    silent: AcademicRuntime.Simulating || AcademicRuntime.Core.GetCombatManager().IsRunningCardPlayPreview);
                else if (need < 0) unit.RemoveStatusEffect(frat ? "conduit" : "mageblade", -need);
                // Stores the target even when nothing changed, so the next refresh compares
                // against it.
                AuraBonuses[unit] = target;
            }
        }
    }

    public sealed class RoomStateAcademicPlatonic : RoomStateModifierBase
    {
        /// <summary>
        /// Builds fresh effect states from the modifier's effect data each turn and applies them to
        /// the floor with no source card. Nothing runs when no effects are configured.
        /// </summary>
        internal IEnumerator BeginTurn(ICoreGameManagers core, int floor)
        {
            List<CardEffectState> effects = new List<CardEffectState>();
            foreach (CardEffectData data in GetRoomModifierData().GetParamCardEffectData())
            {
                CardEffectState effect = new CardEffectState();
                effect.Setup(data, Team.Type.Monsters, core.GetSaveManager());
                effects.Add(effect);
            }
            if (effects.Count > 0)
                yield return core.GetCombatManager().ApplyEffects(effects, floor, null,
                    sourceTrigger: CardTriggerType.None);
        }
    }
}
