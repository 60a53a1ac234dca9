/*
 * Wraps the engine's spell-resolution and heal coroutines through Harmony so each played spell
 * runs inside a frame on AcademicRuntime, and so healing records how much was healed and how much
 * overflowed. It adds card effects and a trait: consuming a hand spell for status stacks, swapping
 * the front and rear units, and scaling damage. Bound spells are moved to standby and later
 * replayed by Repeat, which pushes a Cast that the target-override prefix reads to force targets.
 * Card text gets a temporary power upgrade while it is built, and is redrawn when its inputs
 * change. Shared static stacks are always pushed and popped in try/finally pairs.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EvdaZa
{
    /// <summary>
    /// The patch target is chosen by reflection as the ApplyEffects overload whose first parameter
    /// is List&lt;CardEffectState&gt;; Single throws if no overload or more than one overload
    /// matches.
    /// </summary>
    [HarmonyPatch]
    internal static class SpellResolutionHook
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return typeof(CombatManager).GetMethods().Single(m => m.Name == nameof(CombatManager.ApplyEffects) &&
                m.GetParameters().FirstOrDefault()?.ParameterType == typeof(List<CardEffectState>));
        }

        /// <summary>
        /// Only spells played from a card count, and unit abilities are excluded. The target is the
        /// character at the drop location if there is one, otherwise selfTarget. Replacing __result
        /// makes the engine iterate the wrapper, which yields the original enumerator itself.
        /// </summary>
        static void Postfix(CardState playedCard, int selectedRoom, bool fromPlayedCard, CharacterState selfTarget,
            SpawnPoint dropLocation, AllGameManagers ___allGameManagers, ref IEnumerator __result)
        {
            if (playedCard == null || !fromPlayedCard || playedCard.IsUnitAbility() || playedCard.GetCardType() != CardType.Spell) return;
            __result = Run(__result, playedCard, selectedRoom, dropLocation?.GetCharacterState() ?? selfTarget,
                ___allGameManagers.GetCoreManagers());
        }

        /// <summary>
        /// Preview runs pass straight through unless PreviewScope.Active. The previous Core is
        /// saved and restored in the outer finally, so a nested spell hands the outer spell's Core
        /// back. FirstDamage is computed before FirstDamageSpell is set below, so it is true only
        /// for the first damage spell.
        /// </summary>
        static IEnumerator Run(IEnumerator original, CardState card, int floor, CharacterState target, ICoreGameManagers core)
        {
            if (core.GetSaveManager().PreviewMode && !PreviewScope.Active) { yield return original; yield break; }
            var previousCore = AcademicRuntime.Core;
            AcademicRuntime.Core = core;
            var frame = new AcademicRuntime.SpellResolution
                { Card = card, Floor = floor, FirstDamage = card.GetIsDamageCard() && AcademicRuntime.FirstDamageSpell == null, WasFrozen = card.HasTrait(typeof(CardTraitFreeze)) };
            try
            {
                // When the target is the "WW_U01" unit, the card is eligible and the room holds
                // hero units, the frame is marked redirected and the feedback coroutine runs
                // first. The room is then queried again, so the new target is the first hero
                // present after the feedback.
                if (target != null && AcademicRuntime.Is(target, "WW_U01") &&
                    LightningRodSafety.Eligible(card) &&
                    RedirectTargets.InRoom(core.GetRoomManager().GetRoom(floor), Team.Type.Heroes).Count > 0)
                {
                    frame.Redirected = true;
                    yield return LightningRodSafety.Feedback(target, card, core);
                    target = RedirectTargets.InRoom(core.GetRoomManager().GetRoom(floor), Team.Type.Heroes).FirstOrDefault();
                }
                // Before-rules run while this frame is not yet on the stack. Replays mark their
                // frames Indirect, so they never update LastPlayedCommonSpell.
                yield return SpellRules.Before(frame, target);
                if (!frame.Indirect && card.GetRarity() == CollectableRarity.Common) AcademicRuntime.LastPlayedCommonSpell = card;
                if (card.GetIsDamageCard())
                {
                    AcademicRuntime.DamageSpellPlayed = true;
                    if (AcademicRuntime.FirstDamageSpell == null) AcademicRuntime.FirstDamageSpell = card;
                }
                // The frame is on the stack only while the original effects run. The pop sits in
                // finally so that an exception or an abandoned coroutine leaves no stale frame for
                // EducationPreview or other readers.
                AcademicRuntime.Frames.Push(frame);
                try { yield return original; }
                finally { AcademicRuntime.Frames.Pop(); }
                yield return AcademicRuntime.AfterSpell(frame);
            }
            finally
            {
                // Cleanup actions registered on the frame run once resolution ends. The nested
                // finally restores Core even if a release action throws.
                try { foreach (var release in frame.Cleanup) release(); }
                finally { AcademicRuntime.Core = previousCore; }
            }
        }
    }
    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyHeal))]
    internal static class HealHook
    {
        /// <summary>
        /// Wraps ApplyHeal's coroutine so that HP before and after the heal can be compared.
        /// </summary>
        static void Postfix(CharacterState __instance, int amount, CardState responsibleCard, bool fromMaxHPChange, ref IEnumerator __result)
            => __result = Run(__result, __instance, amount, responsibleCard, fromMaxHPChange);
        static IEnumerator Run(IEnumerator original, CharacterState unit, int amount, CardState source, bool fromMaxHPChange)
        {
            // Heals outside the runtime, or on units that PreviewDependencies refuses to let this
            // code write, run unchanged.
            if (!AcademicRuntime.Active || !PreviewDependencies.CanWrite(unit, AcademicRuntime.Core)) { yield return original; yield break; }
            int before = unit.GetHP();
            int attempted = unit.GetHealToTarget(amount, source, fromMaxHPChange);
            // The attempted amount is taken before the heal applies. Max-HP changes and heals of
            // 9999 or more never count as excess.
            int excess = fromMaxHPChange || amount >= 9999 ? 0 : AcademicMath.ExcessHealing(attempted, before, unit.GetMaxHP());
            yield return original;
            if (!unit.IsDestroyed && unit.IsAlive)
            {
                // The recorded amount is the real HP gain, clamped at 0 so a heal that coincides
                // with HP loss records nothing. Active is checked again after the original heal
                // has run, before the overheal trigger is dispatched.
                AcademicRuntime.RecordHeal(unit, Math.Max(0, unit.GetHP() - before), excess, source);
                if (AcademicRuntime.Active && unit.HasEffectTrigger(MonsterTrain2.SharedTriggers.OverhealEvent.Trigger))
                    yield return MonsterTrain2.SharedTriggers.OverhealEvent.Dispatch(AcademicRuntime.Core, unit, excess, source);
            }
        }
    }
    /// <summary>
    /// Consumes a spell chosen from the hand and grants the activating unit status stacks scaled by
    /// that spell's base cost.
    /// </summary>
    public sealed class CardEffectAcademicConsumeCredits : AcademicEffectBase, ICardEffectUiDialog
    {
        public override bool CanPlayAfterBossDead => false;
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Playable only when the hand holds a spell other than the card being played.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
            => m.GetCardManager().GetHand(false).Any(c => c != p.playedCard && c.GetCardType() == CardType.Spell);
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // Preview mode does nothing, because choosing a card needs a real hand selection. The
            // unit is the ability's activator, falling back to selfTarget.
            if (m.GetSaveManager().PreviewMode) yield break;
            AcademicRuntime.Core = m;
            CharacterState unit = p.characterThatActivatedAbility ?? p.selfTarget;
            if (unit == null) yield break;
            yield return HandSelection.ChooseHand(m, p.playedCard, c => c.GetCardType() == CardType.Spell, chosen =>
                ResolveCredits(chosen, unit, m, s, systems), true);
        }
        internal static IEnumerator ResolveCredits(CardState chosen, CharacterState unit, ICoreGameManagers m,
            CardEffectState s, ISystemManagers systems)
        {
            AcademicRuntime.Core = m;
            // Base cost times the effect's int parameter, with both clamped at 0 and multiplied in
            // long, then capped at int.MaxValue. For example, cost 3 and parameter 2 give 6
            // stacks.
            int conduit = (int)Math.Min(int.MaxValue, (long)Math.Max(0, chosen.GetCostWithoutAnyModifications()) * Math.Max(0, s.GetParamInt()));
            yield return m.GetCardManager().ConsumeCardWithoutPlaying(new CardManager.DiscardCardParams
            {
                discardCard = chosen, overrideDiscardEffect = HandUI.DiscardEffect.Consume
            });
            // The consume coroutine can end the unit's life, so the unit is checked after it.
            if (unit.IsDestroyed || unit.IsDead) yield break;
            // A fresh effect state is built from the source effect data. The count is set on the
            // result of Copy rather than on s's stack data, and the int parameter is zeroed before
            // the stacks are added to the unit alone.
            var add = new CardEffectState();
            add.Setup(s.GetSourceCardEffectData(), unit.GetTeamType(), m.GetSaveManager());
            var credit = s.GetParamStatusEffectStackData()[0].Copy();
            credit.count = conduit;
            add.SetParamStatusEffects(new[] { credit });
            add.SetParamInt(0);
            yield return new CardEffectAddStatusEffect().ApplyEffect(add, new CardEffectParams
            {
                playedCard = s.GetParentCardState(), selfTarget = unit, targets = new List<CharacterState> { unit }
            }, m, systems);
        }
    }
    public sealed class CardTraitAcademicConsumedDamage : CardTraitState
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        /// <summary>
        /// Feeds the incoming damage, the trait's int parameter and a card statistic into
        /// AcademicMath.ConsumedDamage. The statistic is read with forPreviewText cleared.
        /// </summary>
        public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
        {
            var source = StatValueData; source.forPreviewText = false;
            int statValue = coreGameManagers.GetCardStatistics().GetStatValue(source);
            return AcademicMath.ConsumedDamage(damageParams.damage, GetParamInt(), statValue);
        }
    }
    public sealed class CardEffectAcademicDeskSwap : AcademicEffectBase, ICardEffectChangesUnitPosition
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// A unit can be moved only if it is alive, not destroyed, not the outer train boss and not
        /// immobile.
        /// </summary>
        internal static bool Movable(CharacterState unit)
            => !unit.IsDestroyed && unit.IsAlive && !unit.IsOuterTrainBoss() && !unit.HasStatusEffect("immobile");
        /// <summary>
        /// Needs at least two units in the selected room, with the front and rear ones movable.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers core)
        {
            var units = UnitSpellPassives.Units(core, p.selectedRoom);
            return units.Count >= 2 && Movable(units[0]) && Movable(units[units.Count - 1]);
        }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers core, ISystemManagers systems)
        {
            var units = UnitSpellPassives.Units(core, p.selectedRoom);
            // The checks are repeated because the room may have changed since TestEffect.
            if (units.Count < 2 || !Movable(units[0])) yield break;
            if (!Movable(units[units.Count - 1])) yield break;
            var front = units[0];
            var rear = units[units.Count - 1];
            var room = core.GetRoomManager().GetRoom(p.selectedRoom);
            if (room == null) yield break;
            // Moves the front unit to the end, then the unit now at count-2 (the former rear) to
            // the front. For example, [A,B,C] becomes [B,C,A] and then [C,B,A]. With two units the
            // second call moves index 0 to 0.
            room.RearrangeCharacter(Team.Type.Monsters, 0, units.Count - 1);
            room.RearrangeCharacter(Team.Type.Monsters, units.Count - 2, 0);
            room.UpdateSpawnPointPositions(Team.Type.Monsters, -1, false);
            // Triggers run for both moved units. Presence is checked before each trigger, because
            // an earlier trigger may remove a unit or move it off the floor.
            foreach (var moved in new[] { front, rear })
            {
                if (!Present(moved, p.selectedRoom)) continue;
                yield return core.GetRelicManager().CharacterFloorRearranged(moved, p.playedCard);
                if (!Present(moved, p.selectedRoom)) continue;
                yield return core.GetHeroManager().ShiftCharacterTrigger(moved);
                if (!Present(moved, p.selectedRoom)) continue;
                yield return core.GetCombatManager().SentryCharacterTrigger(moved, p.selectedRoom);
            }
            yield return core.GetRoomManager().HandleRoomUnitOrderPossiblyChanged();
            var save = core.GetSaveManager();
            // Unlock counters change only outside preview.
            if (!save.PreviewMode)
            {
                save.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitPositionsChangedInBattle);
                save.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitsAffectedByEffectsThatChangeUnitPositions);
                save.CheckForNewUnlocks();
            }
            // The follow-up attack happens only if the former rear unit survived and is now the
            // front unit.
            if (!Present(rear, p.selectedRoom) ||
                UnitSpellPassives.Units(core, p.selectedRoom).FirstOrDefault() != rear) yield break;
            // p.targets is narrowed to the rear unit for the attack and restored in finally, so
            // the shared params object keeps its targets afterward.
            var old = p.targets;
            p.targets = new List<CharacterState> { rear };
            try { yield return new CardEffectAttackWithUnit().ApplyEffect(s, p, core, systems); }
            finally { p.targets = old; }
        }
        internal static bool Present(CharacterState unit, int floor)
            => !unit.IsDestroyed && unit.IsAlive && unit.GetCurrentRoomIndex() == floor;
    }
    /// <summary>
    /// Carries no behavior of its own. Its stack count is set by DissertationMarker to mirror the
    /// unit's bindings.
    /// </summary>
    public sealed class StatusEffectAcademicDissertation : StatusEffectState { }
    internal static class DissertationMarker
    {
        /// <summary>
        /// Status id of the marker. It must be assigned before Refresh or Details run.
        /// </summary>
        internal static string StatusId;
        /// <summary>
        /// Sets the marker stacks to the largest remaining count among the unit's bindings, or 0 if
        /// there are none. For example, bindings of 3 and 1 with 1 current stack add 2 stacks.
        /// </summary>
        internal static void Refresh(CharacterState unit)
        {
            if (unit.IsDestroyed) return;
            int wanted = SpellRules.BoundAttacks.TryGetValue(unit, out var bindings) && bindings.Count > 0
                ? bindings.Max(binding => binding.Remaining) : 0;
            int current = unit.GetStatusEffectStacks(StatusId);
            if (wanted > current) unit.AddStatusEffect(StatusId, wanted - current);
            else if (current > wanted) unit.RemoveStatusEffect(StatusId, current - wanted);
        }
        /// <summary>
        /// Returns an empty string when the unit has no binding list. Otherwise it builds one block
        /// per binding: the formatted reserved count, the side label, and the card's tooltip, or
        /// just its title when no card data is found.
        /// </summary>
        internal static string Details(CharacterState unit)
        {
            if (!SpellRules.BoundAttacks.TryGetValue(unit, out var bindings)) return "";
            return string.Join("<br><br>", bindings.Select(binding =>
            {
                var card = binding.Card; var data = AcademicRuntime.Core.GetAllGameData().FindCardData(card.GetCardDataID());
                var text = data == null ? card.GetTitle()
                    : CardTooltipHelper.GetTooltipContentForGeneratedCard(data, card, AcademicRuntime.Core.GetSaveManager(), true, null);
                return string.Format("ixmelix.evdaza.ReservedAttacks".Localize(), binding.Remaining) + " — "
                    + DissertationTargeting.SideLabel(card) + "<br>" + text;
            }));
        }
    }
    [HarmonyPatch(typeof(TooltipUI), nameof(TooltipUI.GetStatusEffectCharacterContent))]
    internal static class DissertationMarkerTooltipHook
    {
        /// <summary>
        /// Appends binding details only to the marker status tooltip, and only when there is text
        /// to add.
        /// </summary>
        static void Postfix(StatusEffectState statusEffectState, CharacterState characterState, ref TooltipContent __result)
        {
            if (statusEffectState.GetStatusId() != DissertationMarker.StatusId) return;
            var details = DissertationMarker.Details(characterState);
            if (!string.IsNullOrWhiteSpace(details)) __result.body += "<br><br>" + details;
        }
    }
    internal static class DissertationPolicy
    {
        /// <summary>
        /// Any Unknown intent returns Choose at once, and a mix of beneficial and harmful also
        /// returns Choose. An empty sequence, or harmful-only intents, returns Enemies.
        /// </summary>
        internal static DissertationSide Resolve(IEnumerable<DissertationIntent> flexibleEffects)
        {
            bool beneficial = false, harmful = false;
            foreach (var intent in flexibleEffects)
            {
                beneficial |= intent == DissertationIntent.Beneficial;
                harmful |= intent == DissertationIntent.Harmful;
                if (intent == DissertationIntent.Unknown) return DissertationSide.Choose;
            }
            if (beneficial && harmful) return DissertationSide.Choose;
            return !beneficial ? DissertationSide.Enemies : DissertationSide.Allies;
        }
    }
    internal static class DissertationTargeting
    {
        /// <summary>
        /// Card data for the two temporary choice cards that Bind shows when the side must be
        /// picked.
        /// </summary>
        internal static CardData AllyChoice = null, EnemyChoice = null;
        /// <summary>
        /// Describes one replay in progress: the card, the binding unit, the enemy, and the team
        /// its flexible effects aim at.
        /// </summary>
        internal sealed class Cast
        {
            internal CardState Card;
            internal CharacterState Owner, Enemy;
            internal Team.Type Side;
        }
        /// <summary>
        /// The top entry is the replay currently resolving. DissertationTargetOverride reads it,
        /// and Repeat pushes and pops it.
        /// </summary>
        internal static readonly Stack<Cast> Casts = new Stack<Cast>();
        // A card with a UI dialog choice should create its own target decision.
        // A card with a random target must retain the whole pool for engine selection.
        internal static bool OpensDialog(CardState card) => card.GetEffectStates()
            .Any(effect => effect.GetCardEffect() is ICardEffectUiDialog);
        /// <summary>
        /// Cards with any random-target effect are never bound or replayed.
        /// </summary>
        internal static bool HasRandomTargets(CardState card, CombatManager combat) => card.GetEffectStates()
            .Any(effect => effect.HasRandomTarget(combat));
        // These actions need neither a target object nor a recipient in the
        // dialog. Bindings consume targetless card text too, so explicitly allow
        // the side-neutral card actions after the random-target action excludes
        // cards whose targeting is genuinely random.
        internal static bool SafeTargetless(CardState card) => card.GetEffectStates().Count > 0 && card.GetEffectStates()
            .All(effect => effect.GetCardEffect() is CardEffectRewardGold or CardEffectAdjustDragonsHoard
                or CardEffectDraw or CardEffectDrawType);
        /// <summary>
        /// Cards that open a dialog or use random targets are rejected. Any other card is accepted
        /// if it is entirely side-neutral, has an effect aimed at either team, or uses train
        /// targeting.
        /// </summary>
        internal static bool CanBind(CardState card, CombatManager combat) {
            if (OpensDialog(card) || HasRandomTargets(card, combat)) return false;
            return SafeTargetless(card) || card.GetEffectStates().Any(effect =>
                (effect.GetTargetTeamType() & (Team.Type.Heroes | Team.Type.Monsters)) != 0 ||
                effect.GetTargetMode() == TargetMode.Train);
        }
        /// <summary>
        /// Only drop-target effects that can hit both teams are weighed. If a card has none,
        /// Resolve gets an empty list and returns Enemies.
        /// </summary>
        internal static DissertationSide PreferredSide(CardState card)
        {
            var flexible = card.GetEffectStates().Where(effect => effect.GetTargetMode() == TargetMode.DropTargetCharacter &&
                effect.GetTargetTeamType().HasFlag(Team.Type.Monsters) && effect.GetTargetTeamType().HasFlag(Team.Type.Heroes)).ToList();
            return DissertationPolicy.Resolve(flexible.Select(Intent));
        }
        /// <summary>
        /// Classifies one effect's intent toward its target. The case order matters: a damage
        /// effect is Harmful before the healing test is ever reached.
        /// </summary>
        internal static DissertationIntent Intent(CardEffectState effect)
        {
            switch (effect.GetCardEffect())
            {
                case CardEffectHealAndDamageRelative _: return DissertationIntent.Unknown; // actual current HP
                case CardEffectDamage _: return DissertationIntent.Harmful;
                // The healing test and gold reward share the Beneficial result.
                case var _ when SpellRules.HealingEffect(effect):
                case CardEffectRewardGold _: return DissertationIntent.Beneficial;
                // Every stack must have known data, a positive count and the same Positive or
                // Negative category. For example, one positive and one negative stack give
                // Unknown.
                case CardEffectAddStatusEffect _:
                    var stacks = effect.GetParamStatusEffectStackData();
                    if (stacks.Length == 0) return DissertationIntent.Unknown;
                    var result = DissertationIntent.Unknown;
                    foreach (var stack in stacks)
                    {
                        var data = StatusEffectManager.Instance.GetStatusEffectDataById(stack.statusId);
                        if (data == null || stack.count <= 0) return DissertationIntent.Unknown;
                        var next = data.GetDisplayCategory() == StatusEffectData.DisplayCategory.Positive ? DissertationIntent.Beneficial
                            : data.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative ? DissertationIntent.Harmful
                            : DissertationIntent.Unknown;
                        if (next == DissertationIntent.Unknown || (result != DissertationIntent.Unknown && next != result)) return DissertationIntent.Unknown;
                        result = next;
                    }
                    return result;
                // The sign of the int parameter decides the intent, and 0 gives Unknown.
                case CardEffectBuffDamage _: case CardEffectBuffMaxHealth _:
                    return effect.GetParamInt() > 0 ? DissertationIntent.Beneficial
                        : effect.GetParamInt() < 0 ? DissertationIntent.Harmful : DissertationIntent.Unknown;
                case CardEffectDebuffDamage _: case CardEffectDebuffMaxHealth _: return DissertationIntent.Harmful;
                default: return DissertationIntent.Unknown;
            }
        }
        /// <summary>
        /// Binds a hand spell to a unit for later replays. Monsters stands for the owner's side and
        /// Heroes for the enemy side.
        /// </summary>
        internal static IEnumerator Bind(CardState selected, CharacterState owner, ICoreGameManagers core,
            ISystemManagers systems)
        {
            if (!CanBind(selected, core.GetCombatManager())) yield break;
            var side = PreferredSide(selected);
            var chosenTeam = side == DissertationSide.Allies ? Team.Type.Monsters : Team.Type.Heroes;
            // A mixed or unknown card asks the player through two temporary choice cards. Closing
            // the selection without a pick cancels the binding.
            if (side == DissertationSide.Choose)
            {
                var allies = new CardState(AllyChoice, core.GetSaveManager(), true);
                var enemies = new CardState(EnemyChoice, core.GetSaveManager(), true);
                CardState choice = null;
                yield return SpellRules.SelectPile(systems, TargetMode.Train, card => card == allies || card == enemies,
                    card => choice = card, false, new List<CardState> { allies, enemies }, "ixmelix.evdaza.DissertationChooseSide");
                if (choice == null) yield break;
                chosenTeam = choice == allies ? Team.Type.Monsters : Team.Type.Heroes;
            }
            // The selection yield lets combat continue, so the owner, the card's place in hand and
            // its bindability are checked again.
            if (owner.IsDestroyed || owner.IsDead || !core.GetCardManager().GetHand(false).Contains(selected) ||
                !CanBind(selected, core.GetCombatManager())) yield break;
            core.GetCardManager().MoveToStandByPile(selected);
            SpellRules.ReservedCards.Add(selected);
            SpellRules.BoundSides[selected] = chosenTeam;
            List<(CardState, int)> bindings;
            if (!SpellRules.BoundAttacks.TryGetValue(owner, out bindings))
                SpellRules.BoundAttacks[owner] = bindings = new List<(CardState, int)>();
            // Each new binding starts with a count of 3, and the marker is updated to match.
            bindings.Add((selected, 3));
            DissertationMarker.Refresh(owner);
        }
        /// <summary>
        /// Side-neutral cards get the no-target label. For a flexible card, the side recorded at
        /// binding wins. Otherwise the card's own targeted team is used, Heroes meaning enemies,
        /// and both flags show both labels.
        /// </summary>
        internal static string SideLabel(CardState card)
        {
            if (SafeTargetless(card)) return "ixmelix.evdaza.DissertationNoTarget".Localize();
            var team = card.GetEffectStates().Any(effect => effect.GetTargetMode() == TargetMode.DropTargetCharacter &&
                effect.GetTargetTeamType().HasFlag(Team.Type.Monsters) && effect.GetTargetTeamType().HasFlag(Team.Type.Heroes)) &&
                SpellRules.BoundSides.TryGetValue(card, out var chosen) ? chosen : card.GetTargetedTeamType();
            if (team.HasFlag(Team.Type.Heroes) && team.HasFlag(Team.Type.Monsters)) return "ixmelix.evdaza.DissertationAllies".Localize() + " / " + "ixmelix.evdaza.DissertationEnemies".Localize();
            return (team.HasFlag(Team.Type.Heroes) ? "ixmelix.evdaza.DissertationEnemies" : "ixmelix.evdaza.DissertationAllies").Localize();
        }
        /// <summary>
        /// Replays a bound card at the owner or the enemy. A card with no recorded side defaults to
        /// the enemy side.
        /// </summary>
        internal static IEnumerator Repeat(CardState card, int floor, CharacterState owner, CharacterState enemy)
        {
            if (owner.IsDestroyed || owner.IsDead || OpensDialog(card)) yield break;
            if (HasRandomTargets(card, AcademicRuntime.Core.GetCombatManager())) yield break;
            var cast = new Cast { Card = card, Owner = owner, Enemy = enemy, Side = SpellRules.BoundSides.TryGetValue(card, out var side) ? side : Team.Type.Heroes };
            var target = cast.Side == Team.Type.Monsters ? owner : enemy;
            // The frame is marked Indirect so the replay is not treated as a directly played
            // spell.
            var frame = new AcademicRuntime.SpellResolution { Card = card, Floor = floor, Target = target, Indirect = true };
            // EffectFloor, Casts and Frames are restored in finally, in reverse order of setup,
            // and AfterSpell runs once they are popped.
            int oldFloor = SpellRules.EffectFloor; SpellRules.EffectFloor = floor;
            Casts.Push(cast); AcademicRuntime.Frames.Push(frame);
            try { yield return SpellReplay.Cast(card, floor, target, owner); }
            finally { AcademicRuntime.Frames.Pop(); Casts.Pop(); SpellRules.EffectFloor = oldFloor; }
            yield return AcademicRuntime.AfterSpell(frame);
        }
    }
    [HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CheckTargetsOverride))]
    internal static class DissertationTargetOverride
    {
        /// <summary>
        /// Acts only while a replay is active, and only on drop-target effects of the card being
        /// replayed.
        /// </summary>
        static bool Prefix(CardEffectState effectState, List<CharacterState> targets, ref CharacterState overrideTargetCharacter)
        {
            if (DissertationTargeting.Casts.Count == 0 || effectState.GetTargetMode() != TargetMode.DropTargetCharacter) return true;
            var cast = DissertationTargeting.Casts.Peek();
            if (effectState.GetParentCardState() != cast.Card) return true;
            var team = effectState.GetTargetTeamType();
            bool friendly = team.HasFlag(Team.Type.Monsters), hostile = team.HasFlag(Team.Type.Heroes);
            // Friendly-only effects go to the owner, hostile-only effects go to the enemy, and
            // effects that can hit both teams follow the side stored on the cast.
            overrideTargetCharacter = friendly && (!hostile || cast.Side == Team.Type.Monsters) ? cast.Owner : cast.Enemy;
            // A dead or destroyed forced target clears the target list and skips the original
            // check, so the effect hits nothing.
            if (overrideTargetCharacter.IsDestroyed || overrideTargetCharacter.IsDead) { targets.Clear(); return false; }
            return true;
        }
    }
    internal static class EducationPreview
    {
        /// <summary>
        /// Greater than 0 while a Scope is active. Power returns 0 then, so text built under the
        /// temporary upgrade does not add it twice.
        /// </summary>
        internal static int TextDepth;
        /// <summary>
        /// Returns 0 inside text building, outside battle or in preview, and for cards that are
        /// unaffected, not in hand, or currently resolving. It also returns 0 outside the player
        /// action phase. Otherwise it uses the selected room's education power, unless that room is
        /// negative or its "FirstSpell:" marker is already in OnceTurn this turn.
        /// </summary>
        internal static int Power(CardState card)
        {
            if (card == null || TextDepth > 0 || !BattlePresentationContext.TryGet(out var core) ||
                core.GetSaveManager().PreviewMode || !RoomPowerEligibility.Affected(card) ||
                !core.GetCombatManager().IsPlayerActionPhase() || !core.GetCardManager().GetHand(false).Contains(card) ||
                AcademicRuntime.Frames.Any(frame => frame.Card == card)) return 0;
            int floor = core.GetRoomManager().GetSelectedRoom();
            return floor < 0 || SpellRules.OnceTurn.Contains("FirstSpell:" + floor) ? 0
                : UnitSpellPassives.EducationPower(core, floor);
        }
        internal sealed class Scope
        {
            private readonly CardState card;
            private readonly CardUpgradeState upgrade;
            private bool finished;
            /// <summary>
            /// Adds a temporary upgrade built from the power and the card's trait multiplier, and
            /// raises TextDepth.
            /// </summary>
            internal Scope(CardState card, int power)
            {
                this.card = card;
                upgrade = AcademicRuntime.PowerUpgrade(power, card.GetMagicPowerMultiplierFromTraits());
                card.GetTemporaryCardStateModifiers().AddUpgrade(upgrade);
                TextDepth++;
            }
            /// <summary>
            /// The finished flag makes repeated calls harmless. TextDepth is lowered even if
            /// removing the upgrade throws.
            /// </summary>
            internal void Finish()
            {
                if (finished) return;
                finished = true;
                try { card.GetTemporaryCardStateModifiers().RemoveUpgrade(upgrade); }
                finally { TextDepth--; }
            }
        }
    }
    [HarmonyPatch(typeof(CardState), nameof(CardState.GetCardText), new Type[] { typeof(CardStatistics), typeof(SaveManager), typeof(bool) })]
    internal static class EducationTextHook
    {
        // When there is bonus power, the upgrade is applied for the length of GetCardText, and
        // trait effect text is forced on.
        static void Prefix(CardState __instance, ref bool includeCurrentTraitEffectText,
            out EducationPreview.Scope __state)
        {
            __state = null;
            int power = EducationPreview.Power(__instance);
            if (power <= 0) return;
            __state = new EducationPreview.Scope(__instance, power);
            includeCurrentTraitEffectText = true;
        }
        // Postfix and Finalizer can both run for the same call. Finish removes the upgrade only
        // once.
        static void Postfix(EducationPreview.Scope __state) => __state?.Finish();
        static void Finalizer(EducationPreview.Scope __state) => __state?.Finish();
    }
    [HarmonyPatch(typeof(CardUI), "LateUpdate")]
    internal static class EducationRefreshHook
    {
        /// <summary>
        /// The inputs that were last used to draw one CardUI's text.
        /// </summary>
        private sealed class View
        {
            internal CardState Card;
            /// <summary>
            /// Power starts at -1 and Card at null, so the first update for a non-null card always
            /// redraws.
            /// </summary>
            internal int Power = -1, Multiplier;
            internal string Language = "";
        }
        /// <summary>
        /// A weak table keeps each cached view tied to its CardUI without keeping destroyed UI
        /// objects alive.
        /// </summary>
        private static readonly ConditionalWeakTable<CardUI, View> views = new ConditionalWeakTable<CardUI, View>();
        static void Postfix(CardUI __instance, CardStatistics ___currentCardStats)
        {
            if (!BattlePresentationContext.TryGet(out _)) return;
            var card = __instance.GetCardState();
            if (card == null || ___currentCardStats == null || !RoomPowerEligibility.Affected(card)) return;
            int power = EducationPreview.Power(card);
            int multiplier = card.GetMagicPowerMultiplierFromTraits();
            string language = LocalizationUtil.CurrentLanguage.ToString();
            var view = views.GetValue(__instance, _ => new View());
            // Text is rebuilt only when the card, the power, the multiplier or the language
            // changes, not on every frame.
            if (view.Card == card && view.Power == power && view.Multiplier == multiplier && view.Language == language) return;
            (view.Card, view.Power, view.Multiplier, view.Language) = (card, power, multiplier, language);
            __instance.UpdateTextContent(card, ___currentCardStats);
        }
    }
    internal static class EffectLifetimes
    {
        /// <summary>
        /// Actions run when the combat turn ends.
        /// </summary>
        internal static readonly List<Action> EndCombatTurn = new List<Action>();
        /// <summary>
        /// Coroutines run at the start of the next player turn.
        /// </summary>
        internal static readonly List<Func<IEnumerator>> NextPlayerTurn = new List<Func<IEnumerator>>();
        internal static void AtEndCombatTurn(Action remove) => EndCombatTurn.Add(remove);
        internal static void AtNextPlayerTurn(Func<IEnumerator> remove) => NextPlayerTurn.Add(remove);
        internal static void FinishCombatTurn()
            => TurnCleanup.Run(EndCombatTurn);
        internal static IEnumerator StartPlayerTurn()
        {
            // The list is copied and cleared before running, so callbacks registered during a
            // release wait for a later turn and do not change the list being iterated.
            var old = NextPlayerTurn.ToArray();
            NextPlayerTurn.Clear();
            foreach (var release in old) yield return release();
        }
        /// <summary>
        /// Drops pending callbacks without running them.
        /// </summary>
        internal static void Reset()
        {
            EndCombatTurn.Clear();
            NextPlayerTurn.Clear();
        }
    }
}
