/*
 * Card effects whose ApplyEffect coroutines change units through status effects, health, room
 * order, equipment and card upgrades. Each ApplyEffect stores the supplied managers in
 * AcademicRuntime.Core before using AcademicRuntime helpers, after any preview-mode early return.
 * Work that must wait is queued as closures on AcademicRuntime.NextTurnActions or EndTurnActions.
 * Per-unit state lives in AcademicRuntime.ZeroAttack and HealingModes. Effects that pick a card
 * from hand return early in preview mode and handle the chosen card in a callback passed to
 * ChooseHand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvdaZa
{
    /// <summary>
    /// Hides all properties in the editor inspector and refuses preview mode; every subclass here
    /// overrides CanApplyInPreviewMode back to true.
    /// </summary>
    public abstract class AcademicEffectBase : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        public override bool CanApplyInPreviewMode => false;
    }

    public sealed class CardEffectAcademicTransfer : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// ApplyEffect reads targets[0], so the effect is only usable with at least one target.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => p.targets.Count > 0;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            var target = p.targets[0];
            var mode = s.GetParamStr();
            // The string parameter selects the mode: weakness gathers spell weakness from all
            // hero-side characters onto the target, and debuffs pulls negative statuses from the
            // target's room-mates; any other value throws.
            if (mode == "weakness")
            {
                var all = new List<CharacterState>(); m.GetHeroManager().AddCharactersToList(all);
                // The total is summed before any removal, and every unit is stripped before the
                // target receives the stacks, so a target that is in the list keeps its own stacks
                // once; stacks 2, 3 and the target's 1 leave the target with 6.
                int total = all.Sum(u => u.GetStatusEffectStacks("spell weakness"));
                foreach (var unit in all) unit.RemoveStatusEffect("spell weakness", unit.GetStatusEffectStacks("spell weakness"), false);
                target.AddStatusEffect("spell weakness", total, null, false);
            }
            else if (mode == "debuffs")
            {
                // Every other monster in the target's room hands its debuffs to the target, one
                // source at a time.
                foreach (var source in AcademicRuntime.Units(target.GetCurrentRoomIndex(), Team.Type.Monsters).Where(u => u != target))
                    TransferDebuffs(source, target);
            }
            else throw new InvalidOperationException($"Unknown academic transfer: {mode}");
            yield break;
        }
        internal static void TransferDebuffs(CharacterState source, CharacterState target)
        {
            var sourceEffects = new List<CharacterState.StatusEffectStack>(); source.GetStatusEffects(ref sourceEffects);
            foreach (var stack in sourceEffects)
            {
                _ = stack.State.GetSourceStatusEffectData();
                // Only stacks whose display category is Negative move; the count is read before
                // removal, so the whole stack moves under the same id.
                if (stack.State.GetDisplayCategory() != StatusEffectData.DisplayCategory.Negative) continue;
                int count = stack.Count; var id = stack.State.GetStatusId();
                source.RemoveStatusEffect(id, count, false); target.AddStatusEffect(id, count, null, false);
            }
        }
    }
    public sealed class CardEffectAcademicHealthExchange : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Needs two monsters in the selected room, because the first and last are swapped.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { AcademicRuntime.Core = m; return AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters).Count >= 2; }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // ApplyEffect repeats the check and does nothing with fewer than two monsters.
            AcademicRuntime.Core = m; var units = AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters); if (units.Count < 2) yield break;
            // Both health values are captured before either SetHealth call; otherwise the second
            // unit would receive the first unit's new health.
            var left = units[0]; var right = units[units.Count - 1]; int leftHealth = left.GetHP(), rightHealth = right.GetHP();
            left.SetHealth(Math.Min(rightHealth, left.GetMaxHP()), left.GetMaxHP()); right.SetHealth(Math.Min(leftHealth, right.GetMaxHP()), right.GetMaxHP());
            // Health that does not fit under the receiver's maximum becomes armor: left 30/40 and
            // right 60/80 leave left at 40 with 20 armor and right at 30.
            if (rightHealth > left.GetMaxHP()) left.AddStatusEffect("armor", rightHealth - left.GetMaxHP(), null, true);
            if (leftHealth > right.GetMaxHP()) right.AddStatusEffect("armor", leftHealth - right.GetMaxHP(), null, true);
        }
    }
    public sealed class CardEffectAcademicDeskSwap : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { AcademicRuntime.Core = m; return AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters).Count >= 2; }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m; var units = AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters); if (units.Count < 2) yield break;
            // The last monster is captured before the two rearrangements, so the turn that follows
            // runs for that unit wherever it ends up.
            var active = units[units.Count - 1]; var room = p.GetSelectedRoom(m.GetRoomManager());
            room.RearrangeCharacter(Team.Type.Monsters, 0, units.Count - 1); room.RearrangeCharacter(Team.Type.Monsters, units.Count - 2, 0);
            // Spawn points are refreshed after the reorder, then the captured unit's turn is run
            // through the combat manager and awaited before the effect finishes.
            room.UpdateSpawnPointPositions(Team.Type.Monsters, -1, false, true);
            yield return m.GetCombatManager().RunUnitTurn(active, m.GetMonsterManager(), m.GetHeroManager(), room.GetRoomIndex(), false, null, true);
        }
    }
    public sealed class CardEffectAcademicSabbatical : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Usable when any target lacks untouchable; targets that already have it are skipped in
        /// ApplyEffect.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => p.targets.Any(u => !u.HasStatusEffect("untouchable"));
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            foreach (var unit in p.targets)
            {
                if (unit.HasStatusEffect("untouchable")) continue;
                unit.AddStatusEffect("untouchable", 1, null, true);
                // Each iteration captures its own unit, and the int parameter is read only when
                // the queued action runs.
                AcademicRuntime.NextTurnActions.Add(() => Wake(unit, p.playedCard, s.GetParamInt()));
            }
            yield break;
        }
        static IEnumerator Wake(CharacterState unit, CardState card, int extra)
        {
            // A unit that is destroyed or dead by then is left alone.
            if (unit.IsDestroyed || unit.IsDead) yield break;
            unit.RemoveStatusEffect("untouchable", 1, false);
            // Heals half the missing health, rounded down, plus the extra amount: 21 of 50 health
            // with extra 3 heals 14 + 3 = 17.
            yield return unit.ApplyHeal(Math.Max(0, unit.GetMaxHP() - unit.GetHP()) / 2 + extra, true, card, null);
        }
    }
    public sealed class CardEffectAcademicArmorHonors : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            foreach (var unit in p.targets)
            {
                // Attack is read before the unit joins ZeroAttack, so the armor equals its attack
                // at that moment.
                int armor = unit.GetAttackDamage(); unit.AddStatusEffect("armor", armor, null, true);
                AcademicRuntime.ZeroAttack.Add(unit); unit.AddStatusEffect("dazed", 1, null, true);
                // The queued end-of-turn action takes the unit out of ZeroAttack again unless it
                // has been destroyed.
                AcademicRuntime.EndTurnActions.Add(() => { if (!unit.IsDestroyed) AcademicRuntime.ZeroAttack.Remove(unit); });
            }
            yield break;
        }
    }
    public sealed class CardEffectAcademicConversion : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // Keyed by the activating unit, or by the self target when there is none; the indexer
            // overwrites any earlier mode for that unit, and with no unit nothing is stored.
            AcademicRuntime.Core = m; var unit = p.characterThatActivatedAbility ?? p.selfTarget;
            if (unit != null) AcademicRuntime.HealingModes[unit] = s.GetParamInt();
            yield break;
        }
    }
    public sealed class CardEffectAcademicConsumeCredits : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Requires a spell in hand other than the card being played.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => m.GetCardManager().GetHand().Any(c => c != p.playedCard && c.GetCardType() == CardType.Spell);
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // Preview mode returns before anything is chosen or consumed.
            if (m.GetSaveManager().PreviewMode) yield break; AcademicRuntime.Core = m;
            var unit = p.characterThatActivatedAbility ?? p.selfTarget; if (unit == null) yield break;
            yield return AcademicRuntime.ChooseHand(p.playedCard, c => c.GetCardType() == CardType.Spell, chosen => ResolveCredits(chosen, unit, m));
        }
        static IEnumerator ResolveCredits(CardState chosen, CharacterState unit, ICoreGameManagers m)
        {
            // Conduit is five times the card's unmodified cost, floored at zero and read before
            // the card is consumed; a cost 3 spell gives 15.
            AcademicRuntime.Core = m; int conduit = Math.Max(0, chosen.GetCostWithoutAnyModifications()) * 5;
            // The card is consumed without being played, shown as self-destroyed, before the
            // conduit is added to the unit.
            yield return m.GetCardManager().ConsumeCardWithoutPlaying(new CardManager.DiscardCardParams { discardCard = chosen, overrideDiscardEffect = HandUI.DiscardEffect.SelfDestroyed });
            unit.AddStatusEffect("conduit", conduit, null, true);
        }
    }
    public sealed class CardEffectAcademicConduitTransfer : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => m.GetCardManager().GetHand().Any(c => c != p.playedCard && c.GetCardType() == CardType.Spell);
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            if (m.GetSaveManager().PreviewMode) yield break; AcademicRuntime.Core = m;
            yield return AcademicRuntime.ChooseHand(p.playedCard, c => c.GetCardType() == CardType.Spell, chosen =>
            {
                AcademicRuntime.Core = m; int moved = 0;
                // Each ally's stack count is read, added to the total and then removed in full:
                // allies with 4 and 6 conduit give 10.
                foreach (var ally in AcademicRuntime.AllAllies()) { int stacks = ally.GetStatusEffectStacks("conduit"); moved += stacks; ally.RemoveStatusEffect("conduit", stacks, false); }
                // The gathered total goes to the chosen spell through ModifyCard before
                // SpellRules.Explosive is applied to it.
                AcademicRuntime.ModifyCard(chosen, moved, 0); SpellRules.Explosive(chosen);
            });
        }
    }
    public sealed class CardEffectAcademicEquipmentReturn : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            foreach (var unit in p.targets)
            {
                // Only the first equipment of each target is returned; targets without equipment
                // are skipped.
                var equipment = unit.GetEquipment().FirstOrDefault(); if (equipment == null) continue;
                bool preview = m.GetSaveManager().PreviewMode;
                // Outside preview the card is routed to the discard pile before removal, and its
                // cost is fixed at 0 afterwards.
                if (!preview) equipment.SetRemoveFromStandByPileOverride(CardPile.DiscardPile);
                if (preview) AcademicRuntime.EquipmentPreviewDepth++;
                // The finally block lowers EquipmentPreviewDepth even if RemoveEquipment throws or
                // the coroutine is disposed early, so the depth stays balanced.
                try { yield return unit.RemoveEquipment(m, equipment); }
                finally { if (preview) AcademicRuntime.EquipmentPreviewDepth--; }
                if (!preview) AcademicRuntime.SetFixedCost(equipment, 0, true);
                // The damage shield is added both in preview and outside it.
                unit.AddStatusEffect("damage shield", 1, null, true);
            }
        }
    }
    public sealed class CardEffectAcademicOneTurnUpgrade : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            foreach (var unit in p.targets)
            {
                // A fresh upgrade state for each unit gives each queued removal its own instance
                // to remove.
                var upgrade = new CardUpgradeState(); upgrade.Setup(s.GetParamCardUpgradeData(), false, false);
                // The upgrade is applied and awaited before its removal is queued on
                // NextTurnActions.
                yield return unit.ApplyCardUpgrade(upgrade); AcademicRuntime.NextTurnActions.Add(() => Remove(unit, upgrade));
            }
        }
        static IEnumerator Remove(CharacterState unit, CardUpgradeState upgrade)
        {
            // Removal is skipped for a unit that has been destroyed.
            if (!unit.IsDestroyed) yield return unit.RemoveCardUpgrade(upgrade);
        }
    }
}
