/*
 * Keeps static combat state for this add-on's spell rules, along with the helpers that read and
 * change it. Apart puts a card on stand-by and queues it in Deferred, and BeginTurn later hands
 * each due entry to Restore. Before runs ahead of a spell resolution: it adds power, turns pending
 * rules into frame rules, registers undo steps in frame.Cleanup and records the enemy behind the
 * target. After then replays the card through Repeat, records kills and can turn recorded healing
 * into damage. Reset clears every collection and turn marker in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Conductor.RoomModifiers;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa;

internal static class SpellRules
{
    /// <summary>
    /// A queued effect that waits for a later spell. Kind is "power", "double" or "floors", and a
    /// negative Floor matches a spell on any floor.
    /// </summary>
    internal sealed class Rule
    {
        internal CharacterState Unit;
        internal string Kind = "";
        internal int Floor = -1;
    }

    internal static int TuitionRefundCount;
    /// <summary>
    /// Cards held back by Apart. Restore removes them, and so does ReleaseBoundSpell once the card
    /// has left stand-by.
    /// </summary>
    internal static readonly HashSet<CardState> ReservedCards = new();
    /// <summary>
    /// Candidate lists keyed by open deck screen. AcademicPileSelectionHook uses them in place of
    /// the screen's own collection, and SelectPile removes the entry when it ends.
    /// </summary>
    internal static readonly Dictionary<DeckScreen, List<CardState>> PileSelections = new();
    internal static readonly List<Rule> Pending = new();
    internal static readonly Dictionary<CardState, HashSet<string>> CardRules = new();
    internal static readonly Dictionary<CardState, int> PlayedKills = new();
    internal static readonly Dictionary<CharacterState, List<(CardState Card, int Remaining)>> BoundAttacks = new();
    internal static readonly Dictionary<CardState, Team.Type> BoundSides = new();
    internal static readonly Dictionary<CharacterState, List<CardState>> Archived = new();
    /// <summary>
    /// Each entry holds the card, the turn from which BeginTurn restores it, and whether the
    /// restored card's cost becomes zero.
    /// </summary>
    internal static readonly List<(CardState Card, int Turn, bool Zero)> Deferred = new();
    /// <summary>
    /// Per-turn keys such as "FirstSpell:" plus the floor. BeginTurn clears the set, so a true
    /// result from Add means first use this turn.
    /// </summary>
    internal static readonly HashSet<string> OnceTurn = new();
    internal static readonly Dictionary<CardState, float> DamageFactors = new();
    /// <summary>
    /// The turn on which a card counted as area, which makes MonoEnemy return false for the rest of
    /// that turn.
    /// </summary>
    internal static readonly Dictionary<CardState, int> AreaTurn = new();
    /// <summary>
    /// When this equals the current turn, After applies the resolution's recorded healing as damage
    /// to enemies.
    /// </summary>
    internal static int HealingAreaTurn = -1;
    internal static CardUpgradeData HitDiscountUpgrade = null;
    /// <summary>
    /// The floor that Repeat is replaying, or -1. Each Repeat saves the old value and puts it back,
    /// so nested repeats unwind correctly.
    /// </summary>
    internal static int EffectFloor = -1;

    /// <summary>
    /// Changes nothing further if the upgrade fails to apply. A fixed cost then drops by at most
    /// one and never below zero: 3 becomes 2, 0 stays 0, and a negative cost gets a refund of 0.
    /// </summary>
    internal static void ApplyHitDiscount(CardState card)
    {
        var core = AcademicRuntime.Core;
        if (!CardUpgradeHelper.TryApplyUpgradeToCard(card, null, HitDiscountUpgrade,
            true, false, core, out _)) return;
        if (AcademicRuntime.FixedCosts.TryGetValue(card, out var fixedCost))
        {
            int refund = Math.Min(1, Math.Max(0, fixedCost));
            AcademicRuntime.FixedCosts[card] = fixedCost - refund;
        }
        card.UpdateCardBodyText();
        core.GetCardManager().RefreshCardInHand(card);
    }

    internal static void Reset()
    {
        ReservedCards.Clear();
        PileSelections.Clear();
        Pending.Clear();
        CardRules.Clear();
        PlayedKills.Clear();
        BoundAttacks.Clear();
        BoundSides.Clear();
        Archived.Clear();
        Deferred.Clear();
        OnceTurn.Clear();
        TuitionRefundCount = 0;
        DamageFactors.Clear();
        AreaTurn.Clear();
        HealingAreaTurn = -1;
        EffectFloor = -1;
    }
    internal static void AddRule(CardState card, string rule)
    {
        if (!CardRules.TryGetValue(card, out var rules)) CardRules[card] = rules = new HashSet<string>();
        rules.Add(rule);
    }
    internal static bool HasRule(CardState card, string rule)
    { return CardRules.TryGetValue(card, out var rules) && rules.Contains(rule); }
    /// <summary>
    /// Drops a card's set once it is empty, so CardRules only holds cards that still carry a rule.
    /// </summary>
    internal static void RemoveRule(CardState card, string rule)
    {
        if (!CardRules.TryGetValue(card, out var rules)) return;
        rules.Remove(rule);
        if (rules.Count == 0) CardRules.Remove(card);
    }
    /// <summary>
    /// Power of zero or less is ignored. Otherwise the upgrade lasts only for this resolution,
    /// because the registered cleanup removes it and refreshes the card text.
    /// </summary>
    internal static void ResolutionPower(AcademicRuntime.SpellResolution frame, int power)
    {
        if (power <= 0) return;
        var upgrade = AcademicRuntime.ModifyCard(frame.Card, power, 0, false);
        frame.Cleanup.Add(() =>
        {
            frame.Card.GetTemporaryCardStateModifiers().RemoveUpgrade(upgrade);
            frame.Card.UpdateCardBodyText();
        });
    }

    /// <summary>
    /// The listed healing types are compared by exact type, so a subclass of one of them does not
    /// count. CardEffectHeal matches through `is`.
    /// </summary>
    internal static bool HealingEffect(CardEffectState effect)
    {
        return effect.GetCardEffect() is CardEffectHeal || RoomStateHealSpellCostModifier.OtherHealingCardEffects.Contains(effect.GetCardEffect().GetType());
    }
    /// <summary>
    /// A healing spell has a healing effect either directly or inside an OnCast trigger. Unit
    /// abilities never qualify.
    /// </summary>
    internal static bool IsHealingSpell(CardState card)
    { return card.GetCardType() == CardType.Spell &&
        !card.IsUnitAbility() && (card.GetEffectStates().Any(HealingEffect) ||
            card.GetTriggers().Where(t => t.GetTrigger() == CardTriggerType.OnCast)
                .Any(t => t.GetCardEffectParams().Any(HealingEffect))); }
    /// <summary>
    /// The enemy side here is Team.Type.Heroes.
    /// </summary>
    internal static bool TargetsEnemy(CharacterState target)
    {
        return target != null && target.GetTeamType() == Team.Type.Heroes;
    }
    internal static bool IsAreaEffect(CardState card, CardEffectState effect)
    {
        return CollectiveAssessmentTargets.Applied(card, effect);
    }
    /// <summary>
    /// True only when the card has at least one effect aimed at Heroes and every such effect uses
    /// Slot_1. A card marked as area this turn is excluded.
    /// </summary>
    internal static bool MonoEnemy(CardState card)
    {
        if (AreaTurn.TryGetValue(card, out var turn) && turn == AcademicRuntime.Turn) return false;
        var effects = card.GetEffectStates().Where(e => e.GetTargetTeamType().HasFlag(Team.Type.Heroes)).ToArray();
        return effects.Length > 0 && effects.All(e => e.GetTargetMode() == TargetMode.Slot_1);
    }
    /// <summary>
    /// Takes the discard pile first, then the draw pile. It leaves out the played card and
    /// non-spells, and Distinct drops any card that appears twice.
    /// </summary>
    internal static List<CardState> RecoveryCandidates(CardManager manager, CardState played)
    {
        return manager.GetDiscardPile().Concat(manager.GetDrawPile())
            .Where(c => c != played && c.GetCardType() == CardType.Spell).Distinct().ToList();
    }
    /// <summary>
    /// Adds the exhausted pile, then filters again because those cards have not yet been screened.
    /// </summary>
    internal static List<CardState> ArchiveCandidates(CardManager manager, CardState played)
    {
        return RecoveryCandidates(manager, played).Concat(manager.GetExhaustedPile())
            .Where(c => c != played && c.GetCardType() == CardType.Spell).Distinct().ToList();
    }

    /// <summary>
    /// Cost is worked out against the room currently selected.
    /// </summary>
    internal static int Cost(CardState card)
    {
        var core = AcademicRuntime.Core;
        var rooms = core.GetRoomManager();
        return card.GetCost(core.GetCardStatistics(), core.GetMonsterManager(), core.GetRelicManager(), rooms.GetRoom(rooms.GetSelectedRoom()));
    }
    /// <summary>
    /// A coroutine that opens the deck screen and yields once per frame until it closes. picked
    /// runs only for a non-null card that passes eligible. Cancelling chooses nothing. The finally
    /// removes the PileSelections entry even when the coroutine is stopped early.
    /// </summary>
    internal static IEnumerator SelectPile(ISystemManagers systems, TargetMode pile, Func<CardState, bool> eligible, Action<CardState> picked,
        bool cancel = true, List<CardState> candidates = null, string instructions = "jdoe.evdaza.ChooseSpell")
    {
        bool done = false;
        DeckScreen selectedDeck = null;
        var manager = systems.GetScreenManager();
        try
        {
            manager.SetScreenActive(ScreenName.Deck, true, screen =>
            {
                // A screen that is not a DeckScreen must end the wait here, or the loop would
                // never stop.
                if (screen is not DeckScreen deck) { done = true; return; }
                selectedDeck = deck;
                // The list is registered before Setup so the collection hook can find it. Without
                // candidates, the screen lists its own pile.
                if (candidates != null) PileSelections[deck] = candidates.Where(eligible).ToList();
                deck.Setup(new DeckScreen.Params
                {
                    mode = DeckScreen.Mode.CustomCards,
                    targetMode = pile,
                    cardTypeFilter = CardType.Spell,
                    showCancel = cancel,
                    excludeFilteredOutCards = true,
                    filterFunc = c => !eligible(c),
                    instructionsKey = instructions,
                    includeTemporaryCardsInBattle = true
                });
                deck.AddDeckScreenCancelCallback(() => { done = true; });
                deck.AddDeckScreenCardStateChosenDelegate(card =>
                {
                    if (card != null && eligible(card)) picked(card);
                    done = true;
                    manager.SetScreenActive(ScreenName.Deck, false);
                });
            });
            while (!done) yield return null;
        }
        finally { if (selectedDeck != null) PileSelections.Remove(selectedDeck); }
    }
    internal static void Apart(CardState card, int turn, bool zero = false)
    {
        AcademicRuntime.Core.GetCardManager().MoveToStandByPile(card);
        ReservedCards.Add(card);
        Deferred.Add((card, turn, zero));
    }
    /// <summary>
    /// Throws if no copy upgrade is configured. It returns quietly when the source cannot be copied
    /// or no copy is made. A copy that is made costs zero and gets the configured traits.
    /// </summary>
    internal static void CopyEphemeral(CardState source, CardUpgradeData copyUpgrade)
    {
        if (copyUpgrade == null) throw new InvalidOperationException("Missing configured copy traits");
        if (!source.CanBeCopied()) return;
        var copy = AcademicRuntime.Core.GetCardManager().AddNewCardCopy(
            AcademicRuntime.Core.GetAllGameData().FindCardData(source.GetCardDataID()), source,
            CardPile.TemporaryCardDontUse, false,
            new CardManager.AddCardUpgradingInfo { tempCardUpgrade = true, upgradingCardSource = source, ignoreTempUpgrades = false, copyModifiersFromCard = source });
        if (copy == null) return;
        AcademicRuntime.SetFixedCost(copy, 0, false);
        GrantConfiguredTraits(copy, copyUpgrade);
    }
    /// <summary>
    /// Does nothing while simulating, for a card that is not reserved, or while any BoundAttacks
    /// entry still holds the card. The stand-by condition is pointed at the hand and the non-public
    /// check is called through reflection. The reservation ends only if that check actually moves
    /// the card.
    /// </summary>
    internal static IEnumerator ReleaseBoundSpell(CardState card)
    {
        if (AcademicRuntime.Simulating || !ReservedCards.Contains(card)
            || BoundAttacks.Values.Any(bindings => bindings.Any(bound => bound.Card == card))) yield break;
        var cm = AcademicRuntime.Core.GetCardManager();
        if (cm.IsCardInStandByPile(card))
        {
            cm.ChangeStandbyCondition(card, new RemoveFromStandByCondition(() => CardPile.Hand));
            var method = HarmonyLib.AccessTools.Method(typeof(CardManager), "CheckStandByConditions",
                new[] { typeof(CharacterState), typeof(CardState) });
            if (method == null || method.IsStatic || method.ReturnType != typeof(IEnumerator))
                throw new MissingMethodException($"{nameof(CardManager)}.CheckStandByConditions(CharacterState, CardState): {nameof(IEnumerator)}");
            yield return (IEnumerator)method.Invoke(cm, new object[] { null, card });
        }
        if (!cm.IsCardInStandByPile(card)) { ReservedCards.Remove(card); BoundSides.Remove(card); }
    }
    /// <summary>
    /// Removes the card from the reserved set, the exhausted pile and the stand-by map. If the card
    /// is already in hand it stops there. With a full hand the card goes to the draw pile, leaving
    /// the discard pile and never added twice. Otherwise it is drawn.
    /// </summary>
    internal static IEnumerator Restore(CardState card, bool ephemeral, bool attuned, bool zero = true, bool attunedThisTurn = false)
    {
        ReservedCards.Remove(card);
        var cm = AcademicRuntime.Core.GetCardManager();
        if (cm.GetExhaustedPile().Contains(card)) cm.RestoreExhaustedOrEatenCard(card);
        ((IDictionary)AccessTools.Field(typeof(CardManager), "pileStandBy").GetValue(cm)).Remove(card);
        if (zero) AcademicRuntime.SetFixedCost(card, 0, true);
        if (ephemeral) AcademicRuntime.Trait(card, "CardTraitEphemeral");
        if (attuned) Attuned(card, attunedThisTurn);
        if (cm.GetHand().Contains(card)) yield break;
        if (!cm.GetBelowHandSize()) { cm.GetDiscardPile().Remove(card); if (!cm.GetDrawPile().Contains(card)) cm.GetDrawPile().Add(card); yield break; }
        cm.DrawSpecificCard(card, false, HandUI.DrawSource.AutomaticAtStartOfTurn);
    }
    /// <summary>
    /// Skipped when the trait is already present. The newest trait instance is captured so that the
    /// end-of-turn removal takes off only this one.
    /// </summary>
    internal static void Attuned(CardState card, bool thisTurn = false)
    {
        var data = new CardTraitData(); data.Setup(nameof(CardTraitStrongerMagicPower));
        if (card.HasTrait(typeof(CardTraitStrongerMagicPower))) return;
        AcademicRuntime.Core.GetCardManager().AddTemporaryTraitToCard(card, data);
        var added = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().Last(t => t is CardTraitStrongerMagicPower);
        card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(AcademicRuntime.Core);
        card.UpdateCardBodyText();
        if (thisTurn) EffectLifetimes.AtEndCombatTurn(() =>
        {
            card.RemoveTemporaryTrait(added);
            card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(AcademicRuntime.Core);
            card.UpdateCardBodyText();
        });
    }
    /// <summary>
    /// Returns true with no change when every configured trait is already on the card. An empty
    /// trait list still applies the upgrade, and existing traits are not overwritten.
    /// </summary>
    internal static bool GrantConfiguredTraits(CardState card, CardUpgradeData data)
    {
        if (data == null) throw new InvalidOperationException("Missing configured granted traits");
        var traits = data.GetTraitDataUpgrades();
        if (traits.Count > 0 && traits.All(t => card.HasTrait(ShinyShoe.TypeNameCache.GetType(t.GetTraitStateName())))) return true;
        var upgrade = new CardUpgradeState();
        upgrade.Setup(data, false); upgrade.SetAvoidClobberingExistingTraits(true);
        return CardUpgradeHelper.TryApplyUpgradeToCard(card, null, upgrade, true, AcademicRuntime.Core);
    }
    internal static void Explosive(CardState card)
    {
        if (card.HasTrait(typeof(CardTraitDamageOverflow))) return;
        var data = new CardTraitData(); data.Setup(nameof(CardTraitDamageOverflow));
        // The trait's parameter is set to 2 through reflection before the trait is added.
        HarmonyLib.AccessTools.Field(typeof(CardTraitData), "paramInt").SetValue(data, 2);
        AcademicRuntime.Core.GetCardManager().AddTemporaryTraitToCard(card, data);
    }

    /// <summary>
    /// Iterates over a snapshot, so removing from Deferred is safe. Due cards come back without
    /// Ephemeral or Attuned. AreaTurn and DamageFactors are cleared only after the restores finish.
    /// </summary>
    internal static IEnumerator BeginTurn()
    {
        OnceTurn.Clear();
        foreach (var deferred in Deferred.Where(x => x.Turn <= AcademicRuntime.Turn).ToArray())
        { Deferred.Remove(deferred); yield return Restore(deferred.Card, false, false, deferred.Zero, false); }
        AreaTurn.Clear();
        DamageFactors.Clear();
    }
    /// <summary>
    /// Compares the temporary traits before and after, so cleanup removes only what this call
    /// added. The finally still registers that cleanup if Explosive or Attuned throws partway
    /// through.
    /// </summary>
    internal static void ApplyPairKeywords(AcademicRuntime.SpellResolution frame)
    {
        var card = frame.Card;
        var previous = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().ToArray();
        try
        {
            Explosive(card); Attuned(card);
            card.UpdateCardBodyText();
        }
        finally
        {
            var added = card.GetTemporaryCardStateModifiers().GetTemporaryTraits()
                .Except(previous).ToArray();
            if (added.Length > 0) frame.Cleanup.Add(() =>
            {
                foreach (var trait in added) card.RemoveTemporaryTrait(trait);
                if (added.Any(t => t is CardTraitStrongerMagicPower)) card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(AcademicRuntime.Core);
                card.UpdateCardBodyText();
            });
        }
    }

    internal static int EducationPowerOnFloor(int floor) => UnitSpellPassives.EducationPower(AcademicRuntime.Core, floor);
    internal static IEnumerator Before(AcademicRuntime.SpellResolution frame, CharacterState target)
    {
        var card = frame.Card;
        var units = AcademicRuntime.Units(frame.Floor, Team.Type.Monsters);

        // Pairs neighbouring monsters: for [a, b, c] it checks (a, b) and (b, c).
        if (AcademicRuntime.Id(card).EndsWith("WW_S32", StringComparison.Ordinal)
            && units.Zip(units.Skip(1), SocialRules.Mixed).Any(mixed => mixed))
            ApplyPairKeywords(frame);
        // The first direct spell on each floor each turn gets the floor's education power.
        if (!frame.Indirect && OnceTurn.Add("FirstSpell:" + frame.Floor)) ResolutionPower(frame, EducationPowerOnFloor(frame.Floor));
        AcademicRelics.BeforePower(frame, units);
        if (PendingSpellRules.ConsumeFloorUse(Pending, frame.Floor, frame.Indirect, TargetsEnemy(target) && MonoEnemy(card))) frame.Rules.Add("floors");
        // "power" and "double" rules stay queued until a damage card on a matching floor uses
        // them. "floors" rules are only consumed through ConsumeFloorUse.
        foreach (var rule in Pending.ToArray()) if (rule.Floor < 0 || rule.Floor == frame.Floor)
        {
            if (rule.Kind == "power" && !card.GetIsDamageCard()) continue;
            if (rule.Kind == "double" && !card.GetIsDamageCard()) continue;
            if (rule.Kind == "floors") continue;
            Pending.Remove(rule);
            // Half the front monster's attack, using integer division: an attack of 7 gives 3.
            // With no monsters this is 0, which ResolutionPower ignores.
            if (rule.Kind == "power") ResolutionPower(frame, (units.FirstOrDefault()?.GetAttackDamage() ?? 0) / 2);
            else if (rule.Kind == "double") { var previous = DamageFactors.TryGetValue(card, out var old) ? old : 1f; DamageFactors[card] = previous * 2f;
                frame.Cleanup.Add(() => { if (previous == 1f) DamageFactors.Remove(card); else DamageFactors[card] = previous; });
                AddRule(card, "defer"); }
            else if (rule.Kind == "floors") frame.Rules.Add("floors");
        }
        AcademicRelics.BeforeRules(frame, target);
        frame.Target = target;
        if (target != null)
        {
            // The enemy behind is the next unit in the row. The last unit has none.
            var row = AcademicRuntime.Units(frame.Floor, Team.Type.Heroes); int index = row.IndexOf(target);
            if (index >= 0 && index + 1 < row.Count) frame.EnemyBehind = row[index + 1];
        }
        yield break;
    }
    /// <summary>
    /// Repeats pass this frame in as the aggregate, so their kills and healing add to it and
    /// AfterSpell is not run again for each one.
    /// </summary>
    internal static IEnumerator After(AcademicRuntime.SpellResolution frame)
    {
        var core = AcademicRuntime.Core;
        var card = frame.Card;
        if (frame.Rules.Count > 0)
        {
            if (frame.Rules.Contains("floors")) foreach (var floor in SocialRules.FloorsBottomUp())
            { if (floor == frame.Floor) continue; var enemy = SpellReplay.FrontEnemy(core, floor);
              if (enemy != null) yield return Repeat(card, floor, enemy, frame); }
            if (frame.Rules.Contains("behind") && frame.Target != null)
            { var enemy = frame.EnemyBehind;
              if (enemy != null && !enemy.IsDead && !enemy.IsDestroyed) yield return Repeat(card, frame.Floor, enemy, frame); }
        }
        // Kills are always stored. Relics record only a direct, non-simulated spell that killed at
        // least one unit.
        int killed = frame.Kills.Values.Sum(); PlayedKills[card] = killed;
        if (!frame.Indirect && killed > 0 && !AcademicRuntime.Simulating) foreach (var relic in AcademicRelics.Effects(core)) relic.RecordKillingSpell(card, killed, core);
        // Each Healing entry maps a floor to an amount, which is dealt to every enemy on that
        // floor. ConversionDepth is lowered in the finally even if the coroutine is stopped.
        if (frame.Rules.Contains("offensive_medicine") || HealingAreaTurn == AcademicRuntime.Turn) { AcademicRuntime.ConversionDepth++; try { foreach (var pair in frame.Healing) foreach (var target in AcademicRuntime.Units(pair.Key, Team.Type.Heroes)) yield return core.GetCombatManager().ApplyDamageToTarget(pair.Value, target, new CombatManager.ApplyDamageToTargetParameters { playedCard = card }); } finally { AcademicRuntime.ConversionDepth--; } }
    }
    /// <summary>
    /// Without an aggregate this builds its own indirect frame and runs AfterSpell after the cast.
    /// The frame stays on Frames only while the cast runs.
    /// </summary>
    internal static IEnumerator Repeat(CardState card, int floor, CharacterState target, AcademicRuntime.SpellResolution aggregate = null)
    {
        var frame = aggregate ?? new AcademicRuntime.SpellResolution { Card = card, Floor = floor, Target = target, Indirect = true };
        int previousFloor = EffectFloor; EffectFloor = floor;
        AcademicRuntime.Frames.Push(frame);
        try { yield return SpellReplay.Cast(card, floor, target); }
        finally { AcademicRuntime.Frames.Pop(); EffectFloor = previousFloor; }
        if (aggregate == null) yield return AcademicRuntime.AfterSpell(frame);
    }
}
