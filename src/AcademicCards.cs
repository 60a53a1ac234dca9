/*
 * Provides three card effects: a chosen eligible card in hand receives the effect's upgrade, the
 * played card gets the "return_frozen" spell rule, and the spell behind an arcane slay kill is
 * upgraded. Also offers a helper that freezes a card and locks it until the next player turn. Each
 * effect skips its work in preview mode.
 */
using System;
using System.Collections;
using HarmonyLib;
using Conductor.Extensions;
using UnityEngine;
using UnityEngine.UI;
using TrainworksReloaded.Base.Extension;
using TrainworksReloaded.Core.Extension;
using TrainworksReloaded.Core.Interfaces;
using EvdaZa;

namespace EvdaZa {
    public sealed class CardEffectAcademicTome : AcademicEffectBase, ICardEffectUiDialog {
        public override bool CanPlayAfterBossDead { get { return false; } }
        public override bool CanApplyInPreviewMode { get { return true; } }
        /// <summary>
        /// A card qualifies only when the effect has upgrade data and every filter accepts the
        /// card; with no filters, any card passes.
        /// </summary>
        static bool Eligible(CardState card, CardEffectState effect, ICoreGameManagers m) { var data = effect.GetParamCardUpgradeData(); return data != null && System.Linq.Enumerable.All(data.GetFilters(), filter => filter.FilterCard(card, m.GetRelicManager())); }
        /// <summary>
        /// The played card is excluded, so this needs at least one other eligible card in hand.
        /// </summary>
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { return System.Linq.Enumerable.Any(m.GetCardManager().GetHand(), c => c != p.playedCard && Eligible(c, s, m)); }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) {
            if (m.GetSaveManager().PreviewMode) yield break;
            // Stores the managers so AcademicRuntime helpers that read Core work during the
            // selection.
            AcademicRuntime.Core = m;
            yield return HandSelection.ChooseHand(m, p.playedCard, c => Eligible(c, s, m), selected => CardEffectAddTempCardUpgradeToCardsInHand.TryApplyUpgradeToCard(selected, false, s, p, m));
        }
    }
    public sealed class CardEffectAcademicReturnFrozen : AcademicEffectBase {
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { return p.playedCard != null; }
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) { if (m.GetSaveManager().PreviewMode || p.playedCard == null) yield break; SpellRules.AddRule(p.playedCard, "return_frozen"); yield break; }
        /// <summary>
        /// Freeze is added if absent. If the card is already Unplayable, nothing is scheduled and
        /// that lock stays. Otherwise the new Unplayable trait, taken as the last temporary one, is
        /// removed at the next player turn.
        /// </summary>
        internal static void ProtectUntilNextTurn(CardState card, CardManager manager) { if (!card.HasTrait(typeof(CardTraitFreeze))) AcademicRuntime.Trait(card, "CardTraitFreeze"); if (card.HasTrait(typeof(CardTraitUnplayable))) return; AcademicRuntime.Trait(card, "CardTraitUnplayable"); var added = System.Linq.Enumerable.Last(card.GetTemporaryCardStateModifiers().GetTemporaryTraits(), t => t is CardTraitUnplayable); EffectLifetimes.AtNextPlayerTurn(() => Unlock(card, added, manager)); }
        /// <summary>
        /// The card view is refreshed only if the card is still in hand.
        /// </summary>
        static IEnumerator Unlock(CardState card, CardTraitState added, CardManager manager) { card.RemoveTemporaryTrait(added); card.UpdateCardBodyText(null); if (manager.GetHand().Contains(card)) manager.RefreshCardInHand(card, false, false); yield break; }
    }
    public sealed class CardEffectAcademicUpgradeSlayingSpell : AcademicEffectBase {
        public override bool CanPlayAfterBossDead { get { return true; } }
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { return true; }
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) {
            if (m.GetSaveManager().PreviewMode || AcademicRuntime.Simulating) yield break;
            // Source reads the card stored by ArcaneSlayConductor.OnHit; abilities and non-spells
            // get nothing.
            CardState card = MonsterTrain2.SharedTriggers.ArcaneSlayEvent.Source(p); if (card == null || card.GetCardType() != CardType.Spell || card.IsAnyAbility()) yield break;
            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, s.GetParamCardUpgradeData(), false, p.isFromHiddenTrigger, m, out _); card.UpdateCardBodyText(); m.GetCardManager().RefreshCardInHand(card, false, false);
        }
    }
}
