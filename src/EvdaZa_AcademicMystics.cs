/*
 * Hooks combat through Harmony patches and adds several card effects, all coordinated through
 * static state in AcademicRuntime and SpellRules that most patches only consult while
 * AcademicRuntime.Active is set. Damage and cost patches overwrite native results for cards or
 * units held in runtime collections. Redirect patches let monster-targeting cards also reach live
 * "WW_U01" hero units whenever the same room still holds live monsters, across target collection,
 * target override, UI listing and drop validation. HandSelection wraps the native select-from-hand
 * flow for the effects that pick a hand card, re-checking eligibility at each step. The attack
 * sequence patch hands spells bound to a unit over to each of its attacks and releases them after
 * the turn.
 */
using BepInEx;
using SimpleInjector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Extensions.Configuration;
using UnityEngine;
using TrainworksReloaded.Base.Extension;
using TrainworksReloaded.Core.Extension;

namespace EvdaZa
{
    // Apply 0 retains native damage modifier execution while preventing this hit from mutating HP or hit reactions.
    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.GetAttackDamage))]
    internal static class ZeroAttackHook
    {
        private static void Postfix(CharacterState __instance, ref int __result)
        {
            // The native method still runs in full and only its return value is replaced, so units
            // outside ZeroAttack, or any unit while the runtime is inactive, keep their computed
            // damage.
            if (AcademicRuntime.Active && AcademicRuntime.ZeroAttack.Contains(__instance)) __result = 0;
        }
    }

    /// <summary>
    /// Runs a hand choice as a coroutine: callers give an eligibility predicate and a coroutine to
    /// apply, and every stage re-checks combat state, hand membership and eligibility, because the
    /// hand can change while the UI is open.
    /// </summary>
    internal static class HandSelection
    {
        /// <summary>
        /// True outside the combat sequence, in save preview mode or during a card-play preview,
        /// and every entry point stops on it, so previews never open the selection UI or change the
        /// hand.
        /// </summary>
        private static bool CannotResolve(ICoreGameManagers core)
        {
            var save = core.GetSaveManager();
            return save.GetGameSequence() != SaveData.GameSequence.Battle || save.PreviewMode || core.GetCombatManager().IsRunningCardPlayPreview;
        }

        // Selection may stay open after a failed stateless confirmation and finish on the next valid target.
        internal static IEnumerator ChooseHand(ICoreGameManagers core, CardState source,
            Func<CardState, bool> eligible, Action<CardState> picked)
        {
            // The lambda returns an IEnumerator, so this resolves to the coroutine overload with
            // auto-select off, and Complete turns the plain action into a one-step coroutine.
            return ChooseHand(core, source, eligible, card => Complete(card, picked));
        }

        // Refetch once per card so stale manager presentation cannot mutate an old hand cluster.
        private static IEnumerator ApplyChoice(ICoreGameManagers core, CardState card, CardState source,
            Func<CardState, bool> eligible, Func<CardState, IEnumerator> apply, CardManager manager)
        {
            // The card may have left the hand or stopped matching since it was offered, and a
            // different CardManager means the battle changed, so any of these cancels the apply.
            if (CannotResolve(core) || manager != core.GetCardManager() || card == source
                || !manager.GetHand().Contains(card) || !eligible(card)) yield break;
            yield return apply(card);
            // Checked again because the apply step may end combat; otherwise the trigger queue
            // drains here, so triggers raised by the apply resolve before the caller continues.
            if (!CannotResolve(core)) yield return core.GetCombatManager().RunTriggerQueue();
        }
        private static IEnumerator Complete(CardState card, Action<CardState> picked)
        {
            // Runs the action synchronously and ends without yielding anything.
            picked(card);
            yield break;
        }
        // Own the native selection lifecycle; unlimited exclusions otherwise persist across presentation cycles.
        internal static IEnumerator ChooseHand(ICoreGameManagers core, CardState source,
            Func<CardState, bool> eligible, Func<CardState, IEnumerator> apply, bool autoSelectSingleEligible = false)
        {
            // The snapshot excludes the source card, and with no eligible card the selection UI is
            // never opened.
            if (CannotResolve(core)) yield break;
            var manager = core.GetCardManager();
            CardState[] initial = manager.GetHand().Where(card => card != source && eligible(card)).ToArray();
            if (initial.Length == 0) yield break;
            // Example: a hand of the source plus cards A and B, with only A eligible, applies A
            // straight away without showing any UI, but only when the caller asked for
            // auto-select.
            if (autoSelectSingleEligible && initial.Length == 1)
            {
                yield return ApplyChoice(core, initial[0], source, eligible, apply, manager);
                yield break;
            }
            // Shared by Chosen, the filter and the completion callback, so the first valid choice
            // is final and later clicks or filter calls see the selection as closed.
            bool completed = false;
            IEnumerator Chosen(CardState card, CardManager owner)
            {
                // Rejects a second choice, a choice from a different manager, or a card that left
                // the hand or lost eligibility while the UI was open.
                if (completed || CannotResolve(core) || manager != owner || card == source
                    || !manager.GetHand().Contains(card) || !eligible(card)) yield break;
                completed = true;
                yield return ApplyChoice(core, card, source, eligible, apply, owner);
            }
            // The filter returns true for the source and for ineligible cards; once completed, or
            // outside combat, it returns false for every card.
            yield return manager.SelectCardFromHand(new HandSelectionUI.Params
            {
                descriptionKey = "alex.evdaza.ChooseCard",
                filterCallback = card => !completed && !CannotResolve(core) && (card == source || !eligible(card)),
                cardChosenCallback = Chosen,
                disableIneligibleCards = true, selectionHandState = CardUI.CardUIState.ExitButtonClickable
            });
            // Registered after the selection coroutine returns; when invoked it marks the choice
            // closed and restores hand presentation for this battle only.
            manager.AddSelectCardFromHandOnCompletedCallback(() =>
            {
                completed = true;
                HandSelectionPresentation.Restore(core);
            });
        }
    }

    // Completion can clean before UI code that still reads current combat hand selection state.
    internal static class HandSelectionPresentation
    {
        // Posting before the close animation begins preserved pending hand targeting; restore only this battle's active cluster.
        internal static void Restore(ICoreGameManagers owner)
        {
            // A call carrying managers from another battle does nothing, so a late completion
            // cannot touch the current hand.
            if (!BattlePresentationContext.TryGet(out var core) || core != owner) return;
            var ui = core.GetHandUI();
            // If a newer selection is already open, its presentation is left alone.
            if (ui == null || ui.IsHandSelectionActive()) return;
            var manager = core.GetCardManager();
            // Enumerates a snapshot, so a hand that changes during a refresh does not break the
            // loop.
            foreach (CardState card in manager.GetHand().ToArray())
            {
                // Stops as soon as another selection opens part-way through, leaving the cards
                // that selection is presenting untouched.
                if (ui.IsHandSelectionActive()) break;
                manager.RefreshCardInHand(card, false);
            }
        }
    }

    // Continuing an unchanged hard block leaves no gain/consume event for Try Again.
    public sealed class StatusEffectAcademicInsurance : StatusEffectState { }

    /// <summary>
    /// Queues a temporary upgrade onto the next drawn card and then delegates the draw itself to
    /// the native draw effect.
    /// </summary>
    public sealed class CardEffectAcademicWizardDraw : AcademicEffectBase, ICardTargetingCardEffect, ICardEffectDrawsCards
    {
        /// <summary>
        /// One native draw instance per effect supplies both the target count and the draw.
        /// </summary>
        private readonly CardEffectDrawType nativeDraw = new CardEffectDrawType();
        public override bool CanPlayAfterBossDead => false;
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        {
            CardManager cards = m.GetCardManager(); CardUpgradeMaskData filter = s.GetParamCardFilter();
            // Requires upgrade data, drawing not disabled this turn, room below hand size, and a
            // non-null filter that matches at least one card in the draw or discard pile other
            // than the played card.
            return s.GetParamCardUpgradeData() != null && !cards.GetDrawingDeckCardsDisabledThisTurn()
                && cards.GetBelowHandSize() && filter != null && cards.GetDrawPile().Concat(cards.GetDiscardPile())
                .Any(c => c != p.playedCard && filter.FilterCard(c, m.GetRelicManager()));
        }
        public int GetNumCardTargets(CardState card, CardEffectState effect, CardStatistics statistics) => nativeDraw.GetNumCardTargets(card, effect, statistics);

        public override System.Collections.IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // Retested at apply time, because a queued card may resolve after the pile or hand
            // state it was tested against has changed.
            if (m.GetSaveManager().PreviewMode || !TestEffect(s, p, m)) yield break;
            AcademicRuntime.Core = m; // A delayed queued card may be the first access after battle state creation.
            // The upgrade must be queued before the native draw runs, otherwise it would land on a
            // later draw instead of this one.
            var granted = new CardUpgradeState(); granted.Setup(s.GetParamCardUpgradeData(), false, false);
            granted.SetAvoidClobberingExistingTraits(true); m.GetCardManager().AddTempCardUpgradeToNextDrawnCard(granted);
            yield return nativeDraw.ApplyEffect(s, p, m, systems);
        }
        /// <summary>
        /// A null unit ranks 0; otherwise the asset names of the champion path upgrades selected
        /// for the unit's spawner card are ranked against the prefix.
        /// </summary>
        internal static int Rank(CharacterState unit, string prefix) => unit == null ? 0 : AcademicMath.ChampionRank(
            ChampionPathText.Selected(unit.GetSpawnerCard(), unit).Select(u => u.GetAssetName()), prefix);
    }

    /// <summary>
    /// Lets the player pick a filtered hand card and grant it the configured traits, limited by a
    /// permit ledger keyed on the current ring and the granting equipment.
    /// </summary>
    public sealed class CardEffectAcademicPurgePermit : AcademicEffectBase, ICardEffectUiDialog
    {
        /// <summary>
        /// Static, so every instance of this effect shares one ledger; BeginBattle passes it the
        /// ring key and whether undo mode is active.
        /// </summary>
        private static readonly RingPermitLedger Permit = new RingPermitLedger();
        internal static void BeginBattle(ICoreGameManagers core)
        {
            Permit.BeginBattle(Ring(core), SaveManager.IsInUndoModeStatic);
        }
        public override bool CanPlayAfterBossDead => false;
        public override bool CanApplyInPreviewMode => true;
        private static string Ring(ICoreGameManagers core)
        {
            // Builds the key as runId:loopIndex:distance; for example run "abc" at loop 1 and
            // distance 4 gives "abc:1:4".
            return core.GetSaveManager().GetRunId() + ":" + core.GetSaveManager().GetRunState().GetLoopIndex()
                + ":" + core.GetSaveManager().GetRunState().GetCurrentDistance();
        }
        private static CardState Equipment(CardEffectState effect, CardEffectParams parameters)
        {
            // Uses the effect's parent equipment first; otherwise it takes the last equipment on
            // the activating unit, or else on the self target, whose id ends with "WW_E01" under
            // ordinal comparison.
            var card = effect.GetParentEquipment();
            if (card == null)
            {
                CharacterState unit = parameters.characterThatActivatedAbility ?? parameters.selfTarget;
                // With no unit there is no equipment, and TestEffect then fails.
                if (unit == null) return null;
                card = unit.GetEquipment().LastOrDefault(c => AcademicRuntime.Id(c).EndsWith("WW_E01", StringComparison.Ordinal));
            }
            return card;
        }
        private static bool Eligible(CardState card, CardEffectState effect, ICoreGameManagers managers,
            CardState equipment)
        {
            CardUpgradeMaskData filter = effect.GetParamCardFilter();
            // A missing filter makes every card ineligible, even while the permit is still
            // available.
            return Permit.Available(Ring(managers), equipment)
                && filter != null && filter.FilterCard(card, managers.GetRelicManager());
        }
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        {
            CardState equipment = Equipment(s, p);
            return equipment != null && m.GetCardManager().GetHand().Any(c => c != p.playedCard
                && Eligible(c, s, m, equipment));
        }
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            if (m.GetSaveManager().PreviewMode) { yield break; }
            AcademicRuntime.Core = m;
            CardState equipment = Equipment(s, p);
            // Equipment is derived again and the test re-run, because hand and ledger can change
            // between the test and the apply.
            if (equipment == null || !TestEffect(s, p, m)) yield break;
            yield return HandSelection.ChooseHand(m, p.playedCard, card => Eligible(card, s, m, equipment), card =>
            {
                AcademicRuntime.Core = m;
                // The ring key is read when the card is picked, and the permit is marked only if
                // the grant reports success, so a failed grant does not use it up.
                string ring = Ring(m);
                if (SpellRules.GrantConfiguredTraits(card, s.GetParamCardUpgradeData()))
                    Permit.MarkUsed(ring, equipment);
            });
        }
    }

    internal static class RedirectTargets
    {
        /// <summary>
        /// A null room yields an empty list, and dead or destroyed units are dropped from the
        /// result.
        /// </summary>
        internal static List<CharacterState> InRoom(RoomState room, Team.Type team)
        {
            var units = new List<CharacterState>();
            if (room != null) room.AddCharactersToList(units, team, false, true);
            return units.Where(unit => !unit.IsDead && !unit.IsDestroyed).ToList();
        }
    }

    [HarmonyPatch]
    internal static class EligibleRedirectHook
    {
        /// <summary>
        /// Picks the CollectTargets overload whose first parameter is CardEffectState; Single
        /// throws if there is no such overload or more than one.
        /// </summary>
        private static MethodBase TargetMethod() => typeof(TargetHelper).GetMethods().Single(m =>
            m.Name == "CollectTargets" && m.GetParameters()[0].ParameterType == typeof(CardEffectState));
        // Source-card harm includes enemy summons; Weak or other debuffs never decide retarget eligibility.
        private static void Postfix(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
        {
            CardState sourceCard = cardEffectParams.playedCard;
            if (sourceCard == null || !LightningRodSafety.Eligible(sourceCard)) return;
            // In preview mode targets are only added while PreviewScope is active.
            if (coreGameManagers.GetSaveManager().PreviewMode && !PreviewScope.Active) return;
            AcademicRuntime.Core = coreGameManagers;
            if (SpellRules.IsAreaEffect(sourceCard, effectState)) return;
            if (!effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters)) return;
            // Only single-character drop targeting in a room that still has live monsters
            // qualifies; each live "WW_U01" hero there is then appended once, for example two
            // monsters and one such unit add that unit a single time.
            if (effectState.GetTargetMode() == TargetMode.DropTargetCharacter
                && RedirectTargets.InRoom(coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom), Team.Type.Monsters).Count > 0)
                cardEffectParams.targets.AddRange(RedirectTargets.InRoom(coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom), Team.Type.Heroes)
                    .Where(u => AcademicRuntime.Is(u, "WW_U01") && !cardEffectParams.targets.Contains(u)));
        }
    }
    [HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CheckTargetsOverride))]
    internal static class RedirectTargetHook
    {
        private static bool Prefix(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation, ref CharacterState overrideTargetCharacter)
        {
            CardState sourceCard = effectState.GetParentCardState(); if (sourceCard == null || !LightningRodSafety.Eligible(sourceCard)) return true;
            // Any non-negative EffectFloor leaves native override resolution unchanged.
            if (SpellRules.EffectFloor >= 0) return true; // NormalEffect anchored source rules.
            // Copy only those resolved source-card effects that exposed an enemy target axis.
            if (AcademicRuntime.Frames.Count > 0 && AcademicRuntime.Frames.Peek().Card == sourceCard
                && AcademicRuntime.Frames.Peek().Redirected && effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters))
            { overrideTargetCharacter = AcademicRuntime.Frames.Peek().Target; return true; }
            CharacterState destination = dropLocation?.GetCharacterState();
            // Dropping on a "WW_U01" unit swaps the override to the first live monster in that
            // unit's room; with no monster left the override stays as it was.
            if (destination != null && AcademicRuntime.Is(destination, "WW_U01")
                && effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters))
            {
                CharacterState replacement = RedirectTargets.InRoom(destination.GetCurrentRoom(false), Team.Type.Monsters).FirstOrDefault();
                if (replacement != null) overrideTargetCharacter = replacement; // Dropped targets resolve a room, not a unit.
            }
            // Always true, so the native CheckTargetsOverride still runs after any change made
            // here.
            return true;
        }
    }

    public sealed class CardEffectAcademicDiscardForEmber : AcademicEffectBase, ICardEffectUiDialog
    {
        public override bool CanPlayAfterBossDead => false;
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Accepts spell cards (equipment and room cards among them), never unit cards, except
        /// spells carrying the Persistent or Infusion trait.
        /// </summary>
        internal static bool Eligible(CardState card)
        {
            return card.GetCardType() == CardType.Spell
                && !card.HasTrait(typeof(CardTraitPersistent)) && !card.HasTrait(typeof(CardTraitInfusion));
        }
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
            => m.GetCardManager().GetHand().Any(c => c != p.playedCard && Eligible(c));
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            if (m.GetSaveManager().PreviewMode) { yield break; }
            AcademicRuntime.Core = m;
            // Each resolved discard is followed by a trigger queue drain inside HandSelection
            // before the effect ends.
            yield return HandSelection.ChooseHand(m, p.playedCard, Eligible, card => ResolveWithdrawal(card, p, m, s.GetParamInt()));
        }
        private static IEnumerator ResolveWithdrawal(CardState card, CardEffectParams p, ICoreGameManagers m, int drawCount)
        {
            AcademicRuntime.Core = m;
            CardManager manager = m.GetCardManager();
            if (!manager.GetHand().Contains(card) || !Eligible(card)) yield break;
            // The cost is read while the card is still in hand and doubled in 64-bit, with
            // negatives as 0 and the result capped at int.MaxValue; for example cost 3 gives 6
            // energy.
            int cost = (int)Math.Min(int.MaxValue, 2L * Math.Max(0, SpellRules.Cost(card)));
            yield return manager.DiscardCard(new CardManager.DiscardCardParams
            {
                discardCard = card, triggeredByCard = true, triggeredCard = p.playedCard, wasPlayed = false
            });
            // Energy and draws are granted only if the discard really removed the card from the
            // hand.
            if (!manager.GetHand().Contains(card))
            {
                m.GetPlayerManager().AddEnergy(cost);
                manager.DrawCards(drawCount, p.playedCard, CardType.Any);
            }
        }
    }

    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.GetTargetCharacters))]
    internal static class RedirectUiHook
    {
        /// <summary>
        /// Adds live "WW_U01" heroes to the UI target list for eligible cards when the room still
        /// has live monsters, without duplicates, matching what EligibleRedirectHook adds at
        /// resolution.
        /// </summary>
        private static void Postfix(List<CharacterState> outCharacters, CardState cardState, RoomState room)
        {
            if (cardState == null || room == null || !LightningRodSafety.Eligible(cardState)) return;
            if (RedirectTargets.InRoom(room, Team.Type.Monsters).Count == 0) return;
            foreach (CharacterState unit in RedirectTargets.InRoom(room, Team.Type.Heroes)
                .Where(u => AcademicRuntime.Is(u, "WW_U01")))
                if (!outCharacters.Contains(unit)) outCharacters.Add(unit);
        }
    }
    /// <summary>
    /// Returning false skips the native GetCost and returns the stored cost; cards without an entry
    /// run natively.
    /// </summary>
    [HarmonyPatch(typeof(CardState), nameof(CardState.GetCost))]
    internal static class FixedCostHook { private static bool Prefix(CardState __instance, ref int __result) { if (AcademicRuntime.Active && AcademicRuntime.FixedCosts.TryGetValue(__instance, out int c)) { __result = c; return false; } return true; } }
    /// <summary>
    /// A card in FixedCosts also reports that it does not consume all remaining energy, so X-cost
    /// cards pay their fixed value.
    /// </summary>
    [HarmonyPatch(typeof(CardState), nameof(CardState.IsConsumeRemainingEnergyCostType))]
    internal static class FixedXCostHook { private static void Postfix(CardState __instance, ref bool __result) { if (AcademicRuntime.Active && AcademicRuntime.FixedCosts.ContainsKey(__instance)) __result = false; } }

    // Removal is coupled to the following attack VFX callback and uses try/finally for interrupted coroutines.
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.RunUnitTurn))]
    internal static class AttackSequenceHook
    {
        /// <summary>
        /// __state starts as an empty list even while inactive, so Postfix and Run always receive
        /// one.
        /// </summary>
        private static void Prefix(CharacterState attackerState, ref Action<int> perAttackVfxCallback, out List<CardState> __state)
        {
            __state = new List<CardState>();
            if (!AcademicRuntime.Active) return;
            List<CardState> seen = __state; Action<int> original = perAttackVfxCallback;
            // Each attack rebuilds the attacker's bound list; for example an entry (card, 2) is
            // handed to this attack and stays as (card, 1), then the next attack takes it and
            // removes it.
            perAttackVfxCallback = index => { AcademicRuntime.BoundForAttack[attackerState] = new List<CardState>();
                if (SpellRules.BoundAttacks.TryGetValue(attackerState, out var list))
                {
                    // Iterates a copy because entries are removed and re-added during the loop.
                    foreach ((CardState card, int uses) in list.ToArray())
                    { AcademicRuntime.BoundForAttack[attackerState].Add(card); seen.Add(card); list.Remove((card, uses));
                        // Integral uses remove after the corresponding attack; others remain pending a later attack.
                        if (uses > 1) list.Add((card, uses - 1)); }
                    // An attacker with no pending entries is removed from the map entirely.
                    if (list.Count == 0) SpellRules.BoundAttacks.Remove(attackerState);
                }
                // The marker refreshes before the original callback, and a null original callback
                // is skipped.
                DissertationMarker.Refresh(attackerState); original?.Invoke(index); };
        }
        /// <summary>
        /// The native turn coroutine is replaced by a wrapper that runs it and then cleans up.
        /// </summary>
        private static void Postfix(CharacterState attackerState, List<CardState> __state, ref IEnumerator __result) { __result = Run(__result, attackerState, __state); }
        private static IEnumerator Run(IEnumerator original, CharacterState unit, List<CardState> seen)
        {
            // The finally clears BoundForAttack even if the turn coroutine is stopped part-way.
            try { yield return original; }
            finally { AcademicRuntime.BoundForAttack.Remove(unit); }
            // Each card seen during the turn is released once, even if it was handed to several
            // attacks.
            foreach (CardState card in seen.Distinct()) yield return SpellRules.ReleaseBoundSpell(card);
        }
    }

    internal static class RedirectTeamScope
    {
        /// <summary>
        /// A stack, so nested validation calls each pop only the card they pushed.
        /// </summary>
        internal static readonly Stack<CardState> Cards = new Stack<CardState>();
    }

    [HarmonyPatch(typeof(CharacterTargetValidator), nameof(CharacterTargetValidator.IsValidTarget))]
    internal static class RedirectTeamValidationHook
    {
        private static void Prefix(CharacterTargetValidator __instance, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, out bool __state)
        {
            // Only non-ability spell cards dropped on a live "WW_U01" unit, in a room with live
            // monsters, qualify.
            __state = false; CardState card = __instance.GetActiveCard();
            CharacterState destination = selectedSpawnPointUI?.GetParentSpawnPoint()?.GetCharacterState();
            if (card == null || selectedRoom == null || destination == null || destination.IsDead || destination.IsDestroyed
                || card.IsAnyAbility() || card.GetCardType() != CardType.Spell
                || !AcademicRuntime.Is(destination, "WW_U01") || !LightningRodSafety.Eligible(card)
                || RedirectTargets.InRoom(selectedRoom, Team.Type.Monsters).Count == 0) return;
            // __state tells the finalizer that this call pushed, so it pops exactly once.
            RedirectTeamScope.Cards.Push(card); __state = true;
        }
        /// <summary>
        /// A finalizer runs even when IsValidTarget throws, which keeps the stack balanced.
        /// </summary>
        private static void Finalizer(bool __state) { if (__state) RedirectTeamScope.Cards.Pop(); }
    }

    [HarmonyPatch(typeof(CardState), nameof(CardState.GetTargetedTeamType))]
    internal static class RedirectCardTeamHook
    {
        private static void Postfix(CardState __instance, ref Team.Type __result)
        {
            // Adds Heroes to the targeted team only for the card on top of the stack, so the
            // widening lasts just for that validation.
            if (RedirectTeamScope.Cards.Count > 0 && RedirectTeamScope.Cards.Peek() == __instance)
                __result |= Team.Type.Heroes;
        }
    }

    public sealed class CardEffectAcademicCopyLastCommon : AcademicEffectBase
    {
        /// <summary>
        /// Needs a recorded last common spell that can be copied and room below hand size.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        { CardState c = AcademicRuntime.LastPlayedCommonSpell; return c != null && c.CanBeCopied() && m.GetCardManager().GetBelowHandSize(); }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        { if (m.GetSaveManager().PreviewMode) { yield break; }
            // The spell is read again at apply time and copied with this effect's upgrade data.
            AcademicRuntime.Core = m; CardState c = AcademicRuntime.LastPlayedCommonSpell; if (c != null) SpellRules.CopyEphemeral(c, s.GetParamCardUpgradeData()); yield break; } }

    public sealed class CardEffectAcademicInterdepartmentalMemo : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => true;
        /// <summary>
        /// Queues a floors rule at Floor -1 for the activating unit, falling back to the self
        /// target, which may itself be null.
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) { AcademicRuntime.Core = m; SpellRules.Pending.Add(new SpellRules.Rule { Kind="floors", Floor=-1, Unit=p.characterThatActivatedAbility ?? p.selfTarget }); yield break; } }
}
