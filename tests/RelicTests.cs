/*
 * Exercises relics WW_A01–WW_A10 by building a Battle from a deck, adding one relic to its relic
 * manager, playing cards against spawned units and then checking health, hand, piles, energy, unit
 * rows, status stacks and the relic's counter text. Most relics get two tests. One shows the
 * effect itself. The other shows the relic ignoring the wrong kind of card, acting on the first
 * matching one, and leaving a later match in the same turn without its bonus. Every test calls
 * Holding before StartTurn, so the relic is already held when the first turn begins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvdaZa;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>The relics WW_A01–WW_A10 held by the battle's relic manager (JOBS.md §8).</summary>
[Collection("game")]
public sealed class RelicTests(GameFixture fixture)
{
    /// <summary>
    /// Builds the battle from the given deck, then looks the relic up in the fixture's content and
    /// adds it to that battle's relic manager.
    /// </summary>
    private Battle Holding(string relic, params string[] deck)
    {
        var battle = new Battle(fixture, deck);
        battle.Game.GetRelicManager().AddRelic(fixture.Content.GetRelic(relic));
        return battle;
    }

    /// <summary>
    /// Collects the units of one team in room 0 and returns their ToString values, which these
    /// tests compare with character ids; the tests ask for the Monsters team to get the player's
    /// allies.
    /// </summary>
    private static string[] Row(Battle battle, Team.Type team)
    {
        var units = new List<CharacterState>();
        battle.Game.GetRoomManager().GetRoom(0).AddCharactersToList(units, team);
        return units.Select(unit => unit.ToString()).ToArray();
    }

    /// <summary>
    /// Single throws unless the relic manager reports exactly one relic effect, so this only suits
    /// battles holding one relic; the text it builds reads like "4/5".
    /// </summary>
    private static string CountDisplay(Battle battle)
    {
        var text = new StringBuilder();
        battle.Game.GetRelicManager().GetRelicEffects(new List<RelicEffectBase>()).Single().AppendConditionCountDisplay(text, battle.Game.GetCardStatistics());
        return text.ToString();
    }

    /// <summary>
    /// True once the relic manager lists the relic, matched by the content object from the fixture,
    /// among its triggered relics.
    /// </summary>
    private bool Triggered(Battle battle, string relic) => battle.Game.GetRelicManager().TriggeredRelics.Contains(fixture.Content.GetRelic(relic));

    [Fact]
    public void StrengthChairAddsHalfTheFrontAllysAttackToTheFirstDamageSpell()
    {
        var battle = Holding("WW_A01", "WW_S32");
        battle.Ally("WW_C01_Character");
        var enemy = battle.Enemy();
        battle.StartTurn();
        battle.Play("WW_S32", enemy);
        // 5 / 2 is integer division, so the bonus is 2 and the enemy ends at 20 − 6 − 2 = 12.
        Assert.Equal(20 - 6 - 5 / 2, enemy.GetHP());
    }

    [Fact]
    public void StrengthChairWaitsForADamageSpellAndActsOncePerTurn()
    {
        var battle = Holding("WW_A01", "WW_S29", "WW_S32", "WW_S32");
        var ally = battle.Ally("WW_C01_Character");
        var enemy = battle.Enemy();
        battle.StartTurn();
        // WW_S29 aimed at an ally leaves the relic unused, so the first WW_S32 still gets the
        // bonus and leaves 12 as in the test above, while the second deals only its own 6.
        battle.Play("WW_S29", ally);
        battle.Play("WW_S32", enemy);
        Assert.Equal(12, enemy.GetHP());
        battle.Play("WW_S32", enemy);
        Assert.Equal(6, enemy.GetHP());
    }

    [Fact]
    public void ConsumeCopyPutsAOneCostEphemeralCopyInHand()
    {
        var battle = Holding("WW_A02", "WW_S30");
        var enemy = battle.Enemy();
        battle.StartTurn();
        battle.Play("WW_S30", enemy);
        // The deck has one card, so after it is played the only card left in hand can be the
        // relic's copy.
        var copy = Assert.Single(battle.Cards.GetHand());
        Assert.EndsWith("WW_S30", copy.GetCardDataID());
        Assert.True(copy.HasTrait(typeof(CardTraitEphemeral)));
        Assert.Equal(1, AcademicRuntime.FixedCosts[copy]); // read directly: the card's own cost is 1 as well
    }

    [Fact]
    public void ConsumeCopyWaitsForAConsumeSpellAndActsOncePerTurn()
    {
        var battle = Holding("WW_A02", "WW_S32", "WW_S30");
        var enemy = battle.Enemy(health: 40);
        battle.StartTurn();
        // WW_S32 does not spend the relic; the first WW_S30 makes the copy, playing that copy
        // succeeds but makes no further copy, and both WW_S30 cards end up exhausted with the hand
        // empty.
        battle.Play("WW_S32", enemy);
        battle.Play("WW_S30", enemy);
        Assert.True(battle.Play("WW_S30", enemy));
        Assert.Empty(battle.Cards.GetHand());
        Assert.Equal(2, battle.Cards.GetExhaustedPile().Count);
    }

    [Fact]
    public void FrozenDrawDrawsAndFreezesACardWhenAFrozenCardIsPlayed()
    {
        var battle = Holding("WW_A03", new[] { "WW_T02" }.Concat(Enumerable.Repeat("WW_S29", 10)).ToArray());
        var enemy = battle.Enemy();
        battle.StartTurn();
        // On the first turn, playing WW_T02 does not trigger the relic; the same play on the next
        // turn draws a card.
        battle.Play("WW_T02", enemy);
        Assert.False(Triggered(battle, "WW_A03"));
        battle.EndTurn();
        battle.StartTurn();
        // The hand is copied before the play so that Except can single out the one card the relic
        // draws.
        var before = battle.Cards.GetHand().ToList();
        battle.Play("WW_T02", enemy);
        var drawn = Assert.Single(battle.Cards.GetHand().Except(before));
        Assert.True(drawn.HasTrait(typeof(CardTraitFreeze)));
        // Two cards in hand now carry the freeze trait, the drawn card among them.
        Assert.Equal(2, battle.Cards.GetHand().Count(card => card.HasTrait(typeof(CardTraitFreeze))));
        Assert.True(Triggered(battle, "WW_A03"));
    }

    [Theory]
    [InlineData(false, 6)]
    [InlineData(true, 5)]
    public void QuietStudyDrawsOneMoreAfterATurnWithoutDamageSpells(bool damage, int drawn)
    {
        // Playing one WW_S32 on the first turn (damage = true) makes the second turn's hand 5
        // instead of 6.
        var battle = Holding("WW_A04", Enumerable.Repeat("WW_S32", 12).ToArray());
        var enemy = battle.Enemy();
        battle.StartTurn();
        if (damage) battle.Play("WW_S32", enemy);
        battle.EndTurn();
        battle.StartTurn();
        Assert.Equal(drawn, battle.Cards.GetHand().Count);
    }

    [Fact]
    public void LethalRefundCountsKillingSpellsAndRefundsTheFifth()
    {
        var battle = Holding("WW_A05", Enumerable.Repeat("WW_S30", 5).ToArray());
        // Each WW_S30 is aimed at its own student, so every play adds one to the relic's count.
        var students = Enumerable.Range(0, 5).Select(_ => battle.Ally("WW_U03_Character")).ToArray();
        battle.StartTurn();
        foreach (var student in students.Take(3)) battle.Play("WW_S30", student);
        battle.EndTurn();
        battle.StartTurn();
        // The count carries over the turn change: three from the first turn plus this one reads
        // "4/5".
        battle.Play("WW_S30", students[3]);
        Assert.Equal("4/5", CountDisplay(battle));
        Assert.False(Triggered(battle, "WW_A05"));
        battle.Play("WW_S30", students[4]);
        Assert.Equal("0/5", CountDisplay(battle));
        // Energy is the turn's 3, minus the two WW_S30 plays this turn at cost 1 each, plus 1
        // refunded on the fifth; the counter wraps to "0/5" at the same moment.
        Assert.Equal(3 - 2 + 1, battle.Game.GetPlayerManager().GetEnergy());
        Assert.True(Triggered(battle, "WW_A05"));
    }

    [Fact]
    public void LethalRefundResetsOnlyAtTheEndOfARealBattle()
    {
        var battle = Holding("WW_A05", "WW_S30");
        battle.StartTurn();
        battle.Play("WW_S30", battle.Ally("WW_U03_Character"));
        var save = battle.Game.GetSaveManager();
        var relics = battle.Game.GetRelicManager();
        // With PreviewMode on, the end-of-battle call leaves the count at "1/5"; only the call
        // with it off resets it to "0/5".
        save.PreviewMode = true;
        relics.ApplyEndOfBattleEffects(new ScenarioData(), battle.Game);
        Assert.Equal("1/5", CountDisplay(battle));
        save.PreviewMode = false;
        relics.ApplyEndOfBattleEffects(new ScenarioData(), battle.Game);
        Assert.Equal("0/5", CountDisplay(battle));
    }

    [Fact]
    public void ExtendedExamReplaysASingleEnemySpellOnTheEnemyBehind()
    {
        var battle = Holding("WW_A06", "WW_S31");
        var front = battle.Enemy();
        var behind = battle.Enemy();
        battle.StartTurn();
        // The counter reads "0/1" before any play and "1/1" once the relic has replayed a spell
        // this turn.
        Assert.Equal("0/1", CountDisplay(battle));
        battle.Play("WW_S31", front);
        // WW_S31 takes 5 from each enemy: once from the front one and once more, replayed, from
        // the enemy behind.
        Assert.Equal((15, 15), (front.GetHP(), behind.GetHP()));
        Assert.Equal("1/1", CountDisplay(battle));
    }

    [Fact]
    public void ExtendedExamWaitsForASingleEnemySpellAndActsOncePerTurn()
    {
        var battle = Holding("WW_A06", "WW_S32", "WW_S31", "WW_S31");
        var front = battle.Enemy();
        var behind = battle.Enemy();
        battle.StartTurn();
        battle.Play("WW_S32", front);
        // WW_S32 does not count as a single-enemy spell, so the enemy behind stays at 20 and the
        // counter at "0/1".
        Assert.Equal((20, "0/1"), (behind.GetHP(), CountDisplay(battle)));
        battle.Play("WW_S31", front);
        battle.Play("WW_S31", front);
        // Front: 20 − 6 − 5 − 5 = 4; behind: only the first WW_S31 is replayed, so 20 − 5 = 15.
        Assert.Equal((4, 15), (front.GetHP(), behind.GetHP()));
    }

    [Theory]
    [InlineData("WW_C01_Character", "WW_C02_Character", "WW_Token_Chaperon")]
    [InlineData("WW_C02_Character", "WW_C01_Character", "WW_Token_Chaperona")]
    public void RelationsCommitteeSeatsAChaperoneBetweenMixedNeighboursAtTurnStart(string left, string right, string chaperone)
    {
        // No deck is needed, since the relic acts at turn start on the row of allies alone.
        var battle = Holding("WW_A07");
        battle.Ally(left);
        battle.Ally(right);
        battle.StartTurn();
        // The chaperone's id depends on which of the two characters stands on the left.
        Assert.Equal(new[] { left, chaperone, right }, Row(battle, Team.Type.Monsters));
    }

    [Fact]
    public void AdministrativeSilenceTakesACooldownStackWhenAChaperoneDies()
    {
        var battle = Holding("WW_A08");
        battle.Ally("WW_Token_Chaperon");
        var ally = battle.Ally("WW_C01_Character");
        ally.AddStatusEffect("cooldown", 2);
        battle.Enemy(attack: 10);
        // The enemy with attack 10 kills the chaperone during the end-turn combat, and the relic
        // then takes one cooldown stack from the ally, 2 to 1.
        battle.StartTurn();
        battle.EndTurn();
        Assert.Equal(1, ally.GetStatusEffectStacks("cooldown"));
    }

    [Fact]
    public void AdministrativeSilenceWaitsForAChaperoneAndActsOncePerTurn()
    {
        var battle = Holding("WW_A08");
        foreach (var id in new[] { "WW_U03_Character", "WW_Token_Chaperon", "WW_Token_Chaperona" }) battle.Ally(id);
        var ally = battle.Ally("WW_C01_Character");
        ally.AddStatusEffect("cooldown", 3);
        // With multistrike on the enemy, all three allies in front die in one combat, leaving only
        // WW_C01 in the row; two chaperones die, yet cooldown drops only once, 3 to 2.
        battle.Enemy(attack: 10).AddStatusEffect("multistrike", 2);
        battle.StartTurn();
        battle.EndTurn();
        Assert.Equal(new[] { "WW_C01_Character" }, Row(battle, Team.Type.Monsters));
        Assert.Equal(2, ally.GetStatusEffectStacks("cooldown"));
    }

    [Fact]
    public void ComplaintsOfficeMovesTheWizardsAndWitchsDebuffsToTheChaperone()
    {
        var battle = Holding("WW_A09");
        var wizard = battle.Ally("WW_C01_Character");
        var witch = battle.Ally("WW_C02_Character");
        var chaperone = battle.Ally("WW_Token_Chaperon");
        wizard.AddStatusEffect("dazed", 2);
        witch.AddStatusEffect("spell weakness", 1);
        // Armor stays on the witch, while dazed and spell weakness move to the chaperone with
        // their full stacks.
        witch.AddStatusEffect("armor", 3);
        battle.StartTurn();
        Assert.Equal((2, 1), (chaperone.GetStatusEffectStacks("dazed"), chaperone.GetStatusEffectStacks("spell weakness")));
        Assert.Equal((0, 0, 3), (wizard.GetStatusEffectStacks("dazed"), witch.GetStatusEffectStacks("spell weakness"), witch.GetStatusEffectStacks("armor")));
    }

    [Fact]
    public void OffensiveMedicineDealsTheFirstHealingSpellsHealingToTheEnemiesOnItsFloor()
    {
        var battle = Holding("WW_A10", "WW_S32", "WW_S29");
        var patient = battle.Enemy();
        var neighbour = battle.Enemy();
        battle.StartTurn();
        // WW_S32 first brings the patient to 14 so WW_S29 has health to restore; the relic then
        // deals that healing to every enemy on the floor, so the patient is back at 14 and the
        // neighbour goes from 20 to 14.
        battle.Play("WW_S32", patient);
        battle.Play("WW_S29", patient);
        Assert.Equal((14, 14), (patient.GetHP(), neighbour.GetHP()));
    }

    [Fact]
    public void OffensiveMedicineWaitsForAHealingSpellAndActsOncePerTurn()
    {
        var battle = Holding("WW_A10", "WW_S32", "WW_S29", "WW_S29");
        var patient = battle.Enemy();
        var neighbour = battle.Enemy();
        battle.StartTurn();
        battle.Play("WW_S32", patient);
        // A damage spell must not mark the relic as used this turn, which is checked in
        // SpellRules.OnceTurn right after it.
        Assert.DoesNotContain("A10", SpellRules.OnceTurn);
        battle.Play("WW_S29", patient);
        battle.Play("WW_S29", patient);
        // Only the first WW_S29 is turned into damage, so the patient ends healed to 20 and the
        // neighbour stays at 14.
        Assert.Equal((20, 14), (patient.GetHP(), neighbour.GetHP()));
    }
}
