/*
 * Tests the academic spell rule strings and the card rules that DiscardCard runs. Each test plays
 * a rule card and then a spell, and checks enemy health, SpellRules.Deferred, the piles, and the
 * cost and traits of cards that come back. UseAbility and View come in through the static import
 * of TurnAndRuleTests. Several rules take a card out of every pile for a while, which InAnyPile
 * checks across the hand and the draw, discard and exhausted piles.
 */
using System;
using System.Linq;
using EvdaZa;
using Xunit;
using static EvdaZa.Tests.TurnAndRuleTests;

namespace EvdaZa.Tests;

/// <summary>The spell rule strings (§10 A) and the card rules run by DiscardCard (§10 B, D).</summary>
[Collection("game")]
public sealed class SpellRuleTests(GameFixture fixture)
{
    /// <summary>
    /// A card being held by a rule, whether deferred or archived, is in none of the four piles, so
    /// this returns false for it.
    /// </summary>
    private static bool InAnyPile(Battle battle, CardState card)
        => battle.Cards.GetHand().Concat(battle.Cards.GetDrawPile()).Concat(battle.Cards.GetDiscardPile()).Concat(battle.Cards.GetExhaustedPile()).Contains(card);

    [Fact]
    public void FloorsReplaysTheNextSingleTargetSpellOnEveryOtherFloorsFrontEnemy()
    {
        var battle = new Battle(fixture, "WW_S14", "WW_S32", "WW_S31");
        // The third argument is the floor, so front and behind share floor 0 while middle and top
        // stand on floors 1 and 2.
        var front = battle.Enemy(20, 0, 0);
        var behind = battle.Enemy(20, 0, 0);
        var middle = battle.Enemy(20, 0, 1);
        var top = battle.Enemy(20, 0, 2);
        battle.StartTurn();
        battle.Play("WW_S14", front);
        battle.Play("WW_S32", front); // not aimed at a single slot: the rule waits
        battle.Play("WW_S31", front);
        // The replay reaches only the front enemy of each other floor: front takes 6 + 5 = 11 down
        // to 9, behind stays at 20, and middle and top each take 5.
        Assert.Equal(new[] { 9, 20, 15, 15 }, new[] { front, behind, middle, top }.Select(u => u.GetHP()));
    }

    [Fact]
    public void DoubleDoublesTheNextDamageSpellAndDefersItToNextTurn()
    {
        var battle = new Battle(fixture, "WW_S15", "WW_S32");
        var enemy = battle.Enemy(40);
        battle.StartTurn();
        battle.Play("WW_S15", enemy);
        battle.Play("WW_S32", enemy);
        var card = SpellRules.Deferred.Single().Card;
        // 40 − 28 = 12, twice WW_S32's 6; the card then sits in SpellRules.Deferred outside every
        // pile until the next turn puts it in hand.
        Assert.Equal(28, enemy.GetHP());
        Assert.False(InAnyPile(battle, card));
        battle.EndTurn();
        battle.StartTurn();
        Assert.Contains(card, battle.Cards.GetHand());
    }

    [Fact]
    public void PowerAddsHalfTheFrontAllysAttackToTheNextDamageSpellOnItsFloor()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S32");
        var miner = battle.Ally("WW_U05_Character"); // attack 4
        var here = battle.Enemy(40, 0, 0);
        var elsewhere = battle.Enemy(40, 0, 1);
        battle.StartTurn();
        // The miner's ability arms the bonus for its floor: WW_S32 played after View(battle, 1)
        // leaves 40 − 6 = 34, while the one on floor 0 adds half the miner's 4, giving 40 − 6 − 2
        // = 32.
        UseAbility(battle, miner);
        View(battle, 1);
        battle.Play("WW_S32", elsewhere);
        View(battle, 0);
        battle.Play("WW_S32", here);
        Assert.Equal((34, 32), (elsewhere.GetHP(), here.GetHP()));
    }

    [Fact]
    public void HealingAreaDealsEachSpellsRecordedHealingToTheEnemiesOnItsFloor()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S16", "WW_S29");
        var hurt = battle.Enemy(20);
        var other = battle.Enemy(20);
        battle.StartTurn();
        battle.Play("WW_S32", hurt);
        // After WW_S16, the healing that WW_S29 does is dealt to both enemies on the floor: hurt
        // goes 14 → 20 → 14 and other goes 20 → 14.
        battle.Play("WW_S16", hurt);
        battle.Play("WW_S29", hurt); // TEAM: the healing recorded is the 6 restored to an enemy
        Assert.Equal((14, 14), (hurt.GetHP(), other.GetHP()));
    }

    [Fact]
    public void DeferHandSetsUpToThreeCardsApartUntilNextTurnAtCostZero()
    {
        // The first hand holds WW_S17 and the four cards after it, since playing WW_S17 leaves
        // three set apart and only WW_S15 in hand; the WW_S01 cards stay in the draw pile.
        var battle = new Battle(fixture, new[] { "WW_S17", "WW_S32", "WW_S31", "WW_S14", "WW_S15" }.Concat(Enumerable.Repeat("WW_S01", 5)).ToArray());
        battle.StartTurn();
        battle.Play("WW_S17", battle.Enemy());
        var apart = SpellRules.Deferred.Select(d => d.Card).ToArray();
        // Cards are set apart in hand order, at most three, so WW_S15 is the one left behind.
        Assert.Equal(new[] { "WW_S32", "WW_S31", "WW_S14" }, apart.Select(c => c.ToString()));
        Assert.DoesNotContain(apart, c => InAnyPile(battle, c));
        Assert.Equal("WW_S15", battle.Cards.GetHand().Single().ToString());
        battle.EndTurn();
        battle.StartTurn();
        // After the turn change every card that was set apart is back in hand and costs 0.
        Assert.All(apart, c => Assert.True(battle.Cards.GetHand().Contains(c) && c.GetCost() == 0));
    }

    [Fact]
    public void RecoverXRestoresXSpellsAtCostZeroAttunedAndExhausting()
    {
        var battle = new Battle(fixture, "WW_S31", "WW_S18", "WW_S14", "WW_S14", "WW_S14", "WW_S32", "WW_S30");
        var enemy = battle.Enemy(40);
        battle.StartTurn();
        battle.Play("WW_S31", enemy);
        battle.Play("WW_S18", enemy); // X = 2
        // The recovered cards are found by id in hand; each costs 0 and carries both the Attuned
        // and the Exhaust trait, and only WW_S30 is left in the draw pile.
        var back = battle.Cards.GetHand().Where(c => c.ToString() is "WW_S31" or "WW_S32").ToArray();
        Assert.Equal(2, back.Length);
        Assert.All(back, c => Assert.True(c.GetCost() == 0 && c.HasTrait(typeof(CardTraitStrongerMagicPower)) && c.HasTrait(typeof(CardTraitExhaustState))));
        Assert.Equal("WW_S30", battle.Cards.GetDrawPile().Single().ToString());
    }

    [Fact]
    public void ArchiveHoldsASpellUnderTheUnitUntilTheUnitIsRemoved()
    {
        var battle = new Battle(fixture, "WW_S30", "WW_S30");
        var enemy = battle.Enemy(40);
        var keeper = battle.Ally("WW_U06_Character"); // 8 health
        battle.StartTurn();
        battle.Play("WW_S30", enemy);
        // WW_S30 goes to the exhausted pile when played, and the keeper's ability takes it out of
        // every pile from there.
        var archived = battle.Cards.GetExhaustedPile().Single();
        UseAbility(battle, keeper);
        Assert.False(InAnyPile(battle, archived));
        // The second WW_S30 kills the keeper, and that sends the archived card back to hand at
        // cost 0 with the Attuned trait.
        battle.Play("WW_S30", keeper);
        Assert.Contains(archived, battle.Cards.GetHand());
        Assert.True(archived.GetCost() == 0 && archived.HasTrait(typeof(CardTraitStrongerMagicPower)));
    }

    [Fact]
    public void KillReturnBringsTheSpellBackOnlyAfterAKill()
    {
        var battle = new Battle(fixture, "WW_S19", "WW_S30");
        var enemy = battle.Enemy(40);
        var victim = battle.Ally("WW_U04_Character"); // 8 health; TEAM: only kills of Monsters are recorded
        battle.StartTurn();
        // WW_S19 arms the rule for later spells; killing the 8-health ally sends WW_S30 back to
        // hand, while the later play on the 40-health enemy kills nothing, so the card is
        // exhausted.
        battle.Play("WW_S19", enemy);
        var card = battle.InHand("WW_S30");
        battle.Play("WW_S30", victim);
        Assert.True(victim.IsDead);
        Assert.Contains(card, battle.Cards.GetHand());
        battle.Play("WW_S30", enemy);
        Assert.Contains(card, battle.Cards.GetExhaustedPile());
    }

    [Fact]
    public void S32IsExplosiveAndAttunedWhileAMixedPairStandsOnItsFloor()
    {
        var battle = new Battle(fixture, "WW_S32");
        battle.Ally("WW_U05_Character"); // Wizard, attack 4
        battle.Ally("WW_U04_Character"); // Witch, Education: +2, doubled by Attuned
        var first = battle.Enemy(4);
        var next = battle.Enemy(20);
        battle.StartTurn();
        battle.Play("WW_S32", first);
        Assert.Equal(14, next.GetHP()); // 10 damage, 6 past the first enemy's health overflow
        // Neither Explosive nor Attuned stays on the card once it has been discarded.
        var card = battle.Cards.GetDiscardPile().Single();
        Assert.False(card.HasTrait(typeof(CardTraitDamageOverflow)) || card.HasTrait(typeof(CardTraitStrongerMagicPower)));
    }

    [Theory]
    [InlineData("WW_S17")]
    [InlineData("WW_S18")]
    [InlineData("WW_S19")]
    [InlineData("WW_U06")]
    public void ASelectionRuleWithNothingToPickCannotBePlayed(string id)
    {
        // WW_U06 is tried through its unit's ability card, so its deck is empty; each spell case
        // has a deck of that one card, leaving nothing for the rule to select.
        var battle = new Battle(fixture, id == "WW_U06" ? [] : [id]);
        var enemy = battle.Enemy();
        battle.StartTurn();
        var card = id == "WW_U06" ? battle.Ally("WW_U06_Character").GetUnitAbilityCardState() : battle.InHand(id);
        // PlayAnyCard returning false means the play is refused outright, with no coroutines left
        // to run.
        Assert.False(battle.Cards.PlayAnyCard(card, 0, enemy.GetSpawnPoint()));
    }

    [Fact]
    public void AnUnknownRuleEndsInTheCodesOwnError()
    {
        var battle = new Battle(fixture);
        var state = new CardEffectState();
        state.Setup(new CardEffectData { effectStateName = nameof(CardEffectAcademicSpellRule), paramStr = "tenure" }, Team.Type.Heroes, null);
        var effect = (CardEffectAcademicSpellRule)state.GetCardEffect();
        // TestEffect accepts the unknown string "tenure"; only running ApplyEffect through
        // Coroutines.Run raises the error.
        Assert.True(effect.TestEffect(state, new CardEffectParams(), battle.Game));
        var error = Assert.Throws<InvalidOperationException>(() => Coroutines.Run(effect.ApplyEffect(state, new CardEffectParams(), battle.Game, battle.Game)));
        Assert.Equal("Unknown academic spell rule: tenure", error.Message);
    }
}
