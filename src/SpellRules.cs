/*
 * Keeps the static state and helpers that drive spell resolution. Before runs as a spell starts:
 * it grants one-turn power bonuses, consumes matching Pending rules and records follow-up rules on
 * the SpellResolution frame. After acts on that frame. It repeats the spell on other floors or on
 * the enemy behind, totals kills for relics, and turns recorded healing into damage. Repeat sets
 * EffectFloor and pushes the frame while effects apply. Cleanup closures on the frame undo
 * temporary upgrades, traits and damage factors. Apart and Deferred set cards aside, and BeginTurn
 * restores them when their turn comes. Reset clears the tracking collections and counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Conductor.RoomModifiers;
using HarmonyLib;
using UnityEngine;
using static EvdaZa.AcademicRuntime;

namespace EvdaZa;

internal static class SpellRules
{
    /// <summary>
    /// Cards held out of normal play. Apart adds them, and Restore or ReleaseBoundSpell takes them
    /// out again.
    /// </summary>
    internal static readonly HashSet<CardState> ReservedCards = [];
    /// <summary>
    /// Filtered candidate list for each open deck screen. It exists only while SelectPile waits,
    /// and its finally block removes the entry.
    /// </summary>
    internal static readonly Dictionary<DeckScreen, List<CardState>> PileSelections = [];
    /// <summary>
    /// Rules waiting for a matching spell. Before removes each one as it applies it, and leaves
    /// non-matching rules for later spells.
    /// </summary>
    internal static readonly List<Rule> Pending = [];
    /// <summary>
    /// String tags per card. RemoveRule deletes a card's entry once its set is empty.
    /// </summary>
    internal static readonly Dictionary<CardState, HashSet<string>> CardRules = [];
    internal static readonly Dictionary<CardState, int> PlayedKills = [];
    /// <summary>
    /// Cards bound to a character, each with a remaining count. ReleaseBoundSpell does nothing
    /// while any list still holds the card.
    /// </summary>
    internal static readonly Dictionary<CharacterState, List<(CardState Card, int Remaining)>> BoundAttacks = [];
    internal static readonly Dictionary<CardState, Team.Type> BoundSides = [];
    internal static readonly Dictionary<CharacterState, List<CardState>> Archived = [];
    /// <summary>
    /// Cards waiting to return. BeginTurn restores each entry whose Turn is at or before the
    /// current turn, and Zero is passed on to Restore.
    /// </summary>
    internal static readonly List<(CardState Card, int Turn, bool Zero)> Deferred = [];
    /// <summary>
    /// One-per-turn keys. Add returns false on a duplicate, so a guarded bonus fires once until
    /// BeginTurn clears the set.
    /// </summary>
    internal static readonly HashSet<string> OnceTurn = [];
    /// <summary>
    /// Damage multiplier per card. The "double" rule doubles it, for example from no entry to 2,
    /// and BeginTurn clears it.
    /// </summary>
    internal static readonly Dictionary<CardState, float> DamageFactors = [];
    /// <summary>
    /// The turn on which a card counts as an area spell. It is only honoured while it equals Turn.
    /// </summary>
    internal static readonly Dictionary<CardState, int> AreaTurn = [];
    internal static int HealingAreaTurn = -1;
    internal static int TuitionRefundCount;
    internal static CardUpgradeData HitDiscountUpgrade;
    /// <summary>
    /// Floor whose effects Repeat is applying. Repeat saves and restores it, so a nested repeat
    /// unwinds to the outer floor.
    /// </summary>
    internal static int EffectFloor = -1;

    /// <summary>
    /// The upgrade must apply before any fixed cost is cut. A fixed cost drops by at most 1 and
    /// never below 0: 3 becomes 2, 0 stays 0, and a negative value is left unchanged.
    /// </summary>
    internal static void ApplyHitDiscount(CardState card)
    {
        var managers = Core;
        if (!CardUpgradeHelper.TryApplyUpgradeToCard(card, null, HitDiscountUpgrade, true, false, managers, out _))
            return;
        if (FixedCosts.TryGetValue(card, out var current))
        {
            var reduce = Math.Min(1, Math.Max(0, current));
            FixedCosts[card] = current - reduce;
        }
        card.UpdateCardBodyText();
        managers.GetCardManager().RefreshCardInHand(card, true, false, false);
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

    /// <summary>
    /// True when any academic relic's data name ends with the given suffix, compared ordinally.
    /// </summary>
    internal static bool HasRelic(string id) =>
        Core.GetRelicManager().GetRelicEffects<RelicEffectAcademic>([]).Any(r => r.SourceRelicData.name.EndsWith(id, StringComparison.Ordinal));

    /// <summary>
    /// The rule set is created on first use, and the HashSet ignores a repeated rule.
    /// </summary>
    internal static void AddRule(CardState card, string rule)
    {
        if (!CardRules.TryGetValue(card, out var rules))
            CardRules[card] = rules = [];
        rules.Add(rule);
    }

    internal static bool HasRule(CardState card, string rule) =>
        CardRules.TryGetValue(card, out var rules) && rules.Contains(rule);

    /// <summary>
    /// Empty sets are dropped, so the dictionary holds only cards that still have rules.
    /// </summary>
    internal static void RemoveRule(CardState card, string rule)
    {
        if (!CardRules.TryGetValue(card, out var rules))
            return;
        rules.Remove(rule);
        if (rules.Count == 0)
            CardRules.Remove(card);
    }

    /// <summary>
    /// A power of zero or less adds nothing. Otherwise the upgrade from ModifyCard is queued for
    /// removal on the frame's Cleanup list, so the bonus lasts only until that list runs.
    /// </summary>
    internal static void ResolutionPower(SpellResolution frame, int power)
    {
        if (power <= 0)
            return;
        var upgrade = ModifyCard(frame.Card, power, 0, false);
        frame.Cleanup.Add(() =>
        {
            frame.Card.GetTemporaryCardStateModifiers().RemoveUpgrade(upgrade);
            frame.Card.UpdateCardBodyText();
        });
    }

    /// <summary>
    /// An effect heals when it is CardEffectHeal or its type is listed in the room modifier's
    /// OtherHealingCardEffects.
    /// </summary>
    internal static bool HealingEffect(CardEffectState effect) =>
        effect.GetCardEffect() is CardEffectHeal || RoomStateHealSpellCostModifier.OtherHealingCardEffects.Contains(effect.GetCardEffect().GetType());

    /// <summary>
    /// Non-ability spells count as healing when a direct effect heals, or when an effect under a
    /// trigger of type None heals.
    /// </summary>
    internal static bool IsHealingSpell(CardState card) =>
        card.GetCardType() == CardType.Spell && !card.IsUnitAbility() &&
        (card.GetEffectStates().Any(HealingEffect) ||
         card.GetTriggers().Where(t => t.GetTrigger() == CardTriggerType.None).Any(t => t.GetCardEffectParams().Any(HealingEffect)));

    internal static bool TargetsEnemy(CharacterState target) =>
        target != null && target.GetTeamType() == Team.Type.Monsters;

    internal static bool IsAreaEffect(CardState card, CardEffectState effect) =>
        AreaTurn.TryGetValue(card, out var turn) && turn == Turn &&
        effect.GetTargetMode() == TargetMode.FullBoard &&
        effect.GetTargetTeamType().HasFlag(Team.Type.Monsters);

    /// <summary>
    /// False when the card is marked as area this turn. Otherwise it needs at least one
    /// monster-targeting effect, and every such effect must target Slot_1. A card with no monster
    /// effects returns false.
    /// </summary>
    internal static bool MonoEnemy(CardState card)
    {
        if (AreaTurn.TryGetValue(card, out var turn) && turn == Turn)
            return false;
        var effects = card.GetEffectStates().Where(e => e.GetTargetTeamType().HasFlag(Team.Type.Monsters)).ToArray();
        return effects.Length > 0 && effects.All(e => e.GetTargetMode() == TargetMode.Slot_1);
    }

    /// <summary>
    /// Takes discard pile then draw pile, keeps spells other than the played card, and drops
    /// duplicates.
    /// </summary>
    internal static List<CardState> RecoveryCandidates(CardManager manager, CardState played) =>
        manager.GetDiscardPile().Concat(manager.GetDrawPile()).Where(c => c != played && c.GetCardType() == CardType.Spell).Distinct().ToList();

    /// <summary>
    /// Extends the recovery candidates with the exhausted pile, filtered the same way.
    /// </summary>
    internal static List<CardState> ArchiveCandidates(CardManager manager, CardState played) =>
        RecoveryCandidates(manager, played).Concat(manager.GetExhaustedPile()).Where(c => c != played && c.GetCardType() == CardType.Spell).Distinct().ToList();

    internal static int Cost(CardState card) => card.GetCost(Core.GetCardStatistics(), Core.GetMonsterManager(), Core.GetRelicManager(), null);

    /// <summary>
    /// The coroutine yields every frame until done is set by a cancel, by a choice, or by the
    /// callback getting a non-DeckScreen. filterFunc inverts eligible because the screen hides the
    /// cards it flags. picked runs only for a non-null eligible choice. The finally block removes
    /// the PileSelections entry even if the coroutine is disposed early.
    /// </summary>
    internal static IEnumerator SelectPile(ISystemManagers systems, TargetMode pile, Func<CardState, bool> eligible, Action<CardState> picked, bool cancel = true, List<CardState> candidates = null, string instructions = "ixmelix.evdaza.ChooseSpell")
    {
        var done = false;
        DeckScreen selectedDeck = null;
        var screenManager = systems.GetScreenManager();
        try
        {
            screenManager.SetScreenActive(ScreenName.DeckScreen, true, screen =>
            {
                // Finishing at once here keeps the wait loop from spinning forever when the screen
                // is not a DeckScreen.
                if (screen is not DeckScreen deck)
                {
                    done = true;
                    return;
                }
                selectedDeck = deck;
                if (candidates != null)
                    PileSelections[deck] = [.. candidates.Where(eligible)];
                deck.Setup(new DeckScreen.Params
                {
                    mode = DeckScreen.Mode.SelectCardState,
                    targetMode = pile,
                    cardTypeFilter = CardType.Spell,
                    showCancel = cancel,
                    excludeFilteredOutCards = true,
                    filterFunc = c => !eligible(c),
                    instructionsKey = instructions,
                    includeTemporaryCardsInBattle = true,
                });
                deck.AddDeckScreenCancelCallback(() => done = true);
                deck.AddDeckScreenCardStateChosenDelegate(c =>
                {
                    if (c != null && eligible(c))
                        picked(c);
                    done = true;
                    screenManager.SetScreenActive(ScreenName.DeckScreen, false);
                });
            });
            while (!done)
                yield return null;
        }
        finally
        {
            if (selectedDeck != null)
                PileSelections.Remove(selectedDeck);
        }
    }

    /// <summary>
    /// The card goes to standby and stays reserved until BeginTurn reaches the given turn. zero
    /// tells Restore whether to fix its cost at 0.
    /// </summary>
    internal static void Apart(CardState card, int turn, bool zero = false)
    {
        Core.GetCardManager().MoveToStandByPile(card);
        ReservedCards.Add(card);
        Deferred.Add((card, turn, zero));
    }

    /// <summary>
    /// The copy goes to hand carrying the source's modifiers and temporary upgrades. It is then
    /// given a fixed cost of 0 and the ephemeral trait. Cards that cannot be copied, or a null
    /// copy, are skipped.
    /// </summary>
    internal static void CopyEphemeral(CardState source)
    {
        if (!source.CanBeCopied())
            return;
        var copy = Core.GetCardManager().AddNewCardCopy(Core.GetAllGameData().FindCardData(source.GetCardDataID()), source, CardPile.HandPile, false,
            new CardManager.AddCardUpgradingInfo { tempCardUpgrade = true, upgradingCardSource = source, ignoreTempUpgrades = false, copyModifiersFromCard = source });
        if (copy == null)
            return;
        SetFixedCost(copy, 0);
        Trait(copy, "CardTraitEphemeral");
    }

    /// <summary>
    /// Skipped while simulating, when the card is not reserved, or while a binding still holds it.
    /// The card's standby condition is switched to send it to discard, and CardManager's private
    /// CheckStandByConditions is invoked by reflection and yielded as an IEnumerator. The
    /// reservation and side are cleared only if the card really left standby.
    /// </summary>
    internal static IEnumerator ReleaseBoundSpell(CardState card)
    {
        if (Simulating || !ReservedCards.Contains(card) || BoundAttacks.Values.Any(bindings => bindings.Any(bound => bound.Card == card)))
            yield break;
        var cm = Core.GetCardManager();
        if (cm.IsCardInStandByPile(card))
        {
            cm.ChangeStandbyCondition(card, new RemoveFromStandByCondition(() => CardPile.DiscardPile));
            yield return (IEnumerator)AccessTools.Method(typeof(CardManager), "CheckStandByConditions").Invoke(cm, [null, card]);
        }
        if (!cm.IsCardInStandByPile(card))
        {
            ReservedCards.Remove(card);
            BoundSides.Remove(card);
        }
    }

    /// <summary>
    /// Unreserves the card, brings it back from the exhausted pile, and removes it from the private
    /// pileStandBy dictionary through reflection. It then applies the optional zero cost, ephemeral
    /// trait and attunement. A card already in hand stops there. When the hand is not below its
    /// size limit, the card moves from discard onto the draw pile without duplication. Otherwise it
    /// is drawn directly.
    /// </summary>
    internal static IEnumerator Restore(CardState card, bool ephemeral, bool attuned, bool zero = true, bool attunedThisTurn = false)
    {
        ReservedCards.Remove(card);
        var cm = Core.GetCardManager();
        if (cm.GetExhaustedPile().Contains(card))
            cm.RestoreExhaustedOrEatenCard(card);
        ((System.Collections.IDictionary)AccessTools.Field(typeof(CardManager), "pileStandBy").GetValue(cm)).Remove(card);
        if (zero)
            SetFixedCost(card, 0, true);
        if (ephemeral)
            Trait(card, "CardTraitEphemeral");
        if (attuned)
            Attuned(card, attunedThisTurn);
        if (cm.GetHand().Contains(card))
            yield break;
        if (!cm.GetBelowHandSize())
        {
            cm.GetDiscardPile().Remove(card);
            if (!cm.GetDrawPile().Contains(card))
                cm.GetDrawPile().Add(card);
        }
        else
            cm.DrawSpecificCard(card, false);
    }

    /// <summary>
    /// A card that already has the trait is left alone. The last matching temporary trait is
    /// captured so that end-of-turn removal takes out exactly the instance added here. Scaling is
    /// reapplied after both adding and removing, so existing upgrades follow the change.
    /// </summary>
    internal static void Attuned(CardState card, bool thisTurn = false)
    {
        var data = new CardTraitData();
        data.Setup("CardTraitStrongerMagicPower");
        if (card.HasTrait(typeof(CardTraitStrongerMagicPower)))
            return;
        Core.GetCardManager().AddTemporaryTraitToCard(card, data, true, false);
        var added = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().OfType<CardTraitStrongerMagicPower>().Last();
        card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(Core);
        card.UpdateCardBodyText();
        if (thisTurn)
            EndTurnActions.Add(() =>
            {
                card.RemoveTemporaryTrait(added);
                card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(Core);
                card.UpdateCardBodyText();
            });
    }

    /// <summary>
    /// The trait's paramInt is private, so it is set through reflection before the trait is added.
    /// A card that already has the trait is skipped.
    /// </summary>
    internal static void Explosive(CardState card)
    {
        if (card.HasTrait(typeof(CardTraitDamageOverflow)))
            return;
        var data = new CardTraitData();
        data.Setup("CardTraitDamageOverflow");
        AccessTools.Field(typeof(CardTraitData), "paramInt").SetValue(data, 2);
        Core.GetCardManager().AddTemporaryTraitToCard(card, data, true, false);
    }

    /// <summary>
    /// The deferred entries are snapshotted before removal and restored one at a time, with no
    /// ephemeral trait or attunement. The area marks and damage factors are cleared only after the
    /// restores finish.
    /// </summary>
    internal static IEnumerator BeginTurn()
    {
        OnceTurn.Clear();
        foreach (var entry in Deferred.Where(x => x.Turn <= Turn).ToArray())
        {
            Deferred.Remove(entry);
            yield return Restore(entry.Card, false, false, entry.Zero, false);
        }
        AreaTurn.Clear();
        DamageFactors.Clear();
    }

    /// <summary>
    /// Traits are compared before and after, so the cleanup removes only what this call actually
    /// added and leaves traits the card already had. The finally block registers that cleanup even
    /// if adding a trait throws partway. Scaling is reapplied only when an attuned trait is
    /// removed.
    /// </summary>
    internal static void ApplyPairKeywords(SpellResolution frame)
    {
        var card = frame.Card;
        var before = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().ToArray();
        try
        {
            Explosive(card);
            Attuned(card);
            card.UpdateCardBodyText();
        }
        finally
        {
            var added = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().Except(before).ToArray();
            if (added.Length > 0)
                frame.Cleanup.Add(() =>
                {
                    foreach (var trait in added)
                        card.RemoveTemporaryTrait(trait);
                    if (added.Any(t => t is CardTraitStrongerMagicPower))
                        card.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(Core);
                    card.UpdateCardBodyText();
                });
        }
    }

    /// <summary>
    /// Passes the first hero's attack damage, 0 when the floor has no heroes, and the number of
    /// heroes whose id matches WW_U04 to AcademicMath.EducationPower.
    /// </summary>
    internal static int EducationPowerOnFloor(int floor)
    {
        var units = Units(floor, Team.Type.Heroes);
        return AcademicMath.EducationPower(units.FirstOrDefault()?.GetAttackDamage() ?? 0, units.Count(u => Is(u, "WW_U04")));
    }

    /// <summary>
    /// Zip pairs neighbouring heroes, so [a, b, c] checks (a, b) and (b, c). The A01 bonus uses
    /// integer halving, so an attack of 7 gives 3. A Pending rule with Floor -1 matches every
    /// floor. A "double" rule raises a missing factor from 1 to 2, and its cleanup removes the
    /// entry again. Finally the target is stored, and the next monster after it on the floor
    /// becomes EnemyBehind.
    /// </summary>
    internal static IEnumerator Before(SpellResolution frame, CharacterState target)
    {
        var card = frame.Card;
        var units = Units(frame.Floor, Team.Type.Heroes);
        if (Id(card).EndsWith("WW_S32", StringComparison.Ordinal) &&
            units.Zip(units.Skip(1), SocialRules.Mixed).Any(mixed => mixed))
            ApplyPairKeywords(frame);
        if (!frame.Indirect && OnceTurn.Add("FirstSpell:" + frame.Floor))
            ResolutionPower(frame, EducationPowerOnFloor(frame.Floor));
        if (card.GetIsDamageCard() && HasRelic("WW_A01") && OnceTurn.Add("A01"))
            ResolutionPower(frame, (units.FirstOrDefault()?.GetAttackDamage() ?? 0) / 2);
        // The snapshot lets matched rules be removed from Pending inside the loop.
        foreach (var rule in Pending.ToArray())
        {
            if (rule.Floor >= 0 && rule.Floor != frame.Floor)
                continue;
            if (rule.Kind == "power" && !card.GetIsDamageCard())
                continue;
            if (rule.Kind == "double" && !card.GetIsDamageCard())
                continue;
            if (rule.Kind == "floors" && (!TargetsEnemy(target) || !MonoEnemy(card)))
                continue;
            Pending.Remove(rule);
            if (rule.Kind == "power")
                ResolutionPower(frame, (units.FirstOrDefault()?.GetAttackDamage() ?? 0) / 2);
            else if (rule.Kind == "double")
            {
                var previous = DamageFactors.TryGetValue(card, out var current) ? current : 1f;
                DamageFactors[card] = previous * 2f;
                frame.Cleanup.Add(() =>
                {
                    if (previous == 1f)
                        DamageFactors.Remove(card);
                    else
                        DamageFactors[card] = previous;
                });
                // Doubling also tags the card with the "defer" rule, which stays until someone
                // removes it.
                AddRule(card, "defer");
            }
            else if (rule.Kind == "floors")
                frame.Rules.Add("floors");
        }
        if (!frame.Indirect && IsHealingSpell(card) && HasRelic("WW_A10") && OnceTurn.Add("A10"))
            frame.Rules.Add("offensive_medicine");
        if (TargetsEnemy(target) && MonoEnemy(card) && HasRelic("WW_A06") && OnceTurn.Add("A06"))
            frame.Rules.Add("behind");
        if (card.HasTrait(typeof(CardTraitExhaustState)) && HasRelic("WW_A02") && OnceTurn.Add("A02"))
            AddRule(card, "spellchain");
        frame.Target = target;
        if (target != null)
        {
            var enemies = Units(frame.Floor, Team.Type.Monsters);
            var index = enemies.IndexOf(target);
            if (index >= 0 && index + 1 < enemies.Count)
                frame.EnemyBehind = enemies[index + 1];
        }
        yield break;
    }

    /// <summary>
    /// Repeats pass this frame along, so their kills and healing add to it before the totals below
    /// are read. The floors rule repeats against the first monster of each other floor, bottom-up.
    /// The behind rule needs the stored enemy to be neither dead nor destroyed. Relics are notified
    /// only for direct, non-simulated spells with at least one kill.
    /// </summary>
    internal static IEnumerator After(SpellResolution frame)
    {
        var core = Core;
        var card = frame.Card;
        if (frame.Rules.Count > 0)
        {
            if (frame.Rules.Contains("floors"))
                foreach (var floor in SocialRules.FloorsBottomUp())
                {
                    if (floor == frame.Floor)
                        continue;
                    var target = Units(floor, Team.Type.Monsters).FirstOrDefault();
                    if (target != null)
                        yield return Repeat(card, floor, target, frame);
                }
            if (frame.Rules.Contains("behind") && frame.Target != null)
            {
                Units(frame.Floor, Team.Type.Monsters);
                var target = frame.EnemyBehind;
                if (target != null && !target.IsDead && !target.IsDestroyed)
                    yield return Repeat(card, frame.Floor, target, frame);
            }
        }
        var kills = frame.Kills.Values.Sum();
        PlayedKills[card] = kills;
        if (!frame.Indirect && kills > 0 && !Simulating)
            foreach (var relic in core.GetRelicManager().GetRelicEffects<RelicEffectAcademic>([]))
                relic.RecordKillingSpell(card, kills, core);
        // Each healing amount recorded for a floor is dealt as damage to every monster on that
        // floor. ConversionDepth is raised for the duration and lowered in finally, even if the
        // coroutine is abandoned.
        if (frame.Rules.Contains("offensive_medicine") || HealingAreaTurn == Turn)
        {
            ConversionDepth++;
            try
            {
                foreach (var (floor, amount) in frame.Healing)
                    foreach (var enemy in Units(floor, Team.Type.Monsters))
                        yield return core.GetCombatManager().ApplyDamageToTarget(amount, enemy, new(){ playedCard = card });
            }
            finally
            {
                ConversionDepth--;
            }
        }
    }

    /// <summary>
    /// With an aggregate frame, effects feed that frame and AfterSpell is left to the caller.
    /// Otherwise a new Indirect frame is made, and AfterSpell runs once the effects finish. The
    /// finally block pops the frame and restores EffectFloor even if the effects throw.
    /// </summary>
    internal static IEnumerator Repeat(CardState card, int floor, CharacterState target, SpellResolution aggregate = null)
    {
        var frame = aggregate ?? new SpellResolution { Card = card, Floor = floor, Target = target, Indirect = true };
        var previousFloor = EffectFloor;
        EffectFloor = floor;
        Frames.Push(frame);
        try
        {
            yield return Core.GetCombatManager().ApplyEffects(card.GetEffectStates(), floor, card, false, null, target, null, true, null, null, null, false, null, null, 1, target, false, CardTriggerType.OnPlayed);
        }
        finally
        {
            Frames.Pop();
            EffectFloor = previousFloor;
        }
        if (aggregate == null)
            yield return AfterSpell(frame);
    }

    /// <summary>
    /// Before recognises the kinds "power", "double" and "floors". A Floor of -1 matches any floor.
    /// </summary>
    internal sealed class Rule
    {
        internal CharacterState Unit;
        /// <summary>
        /// An empty Kind passes every filter in Before, so on a matching floor the rule is removed
        /// without any effect.
        /// </summary>
        internal string Kind = "";
        internal int Floor = -1;
    }
}
