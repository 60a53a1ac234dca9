/*
 * Tests the battle and turn cycle kept in AcademicRuntime and the spell rules in SpellRules: reset
 * at battle start, the turn counter and hooks at turn start, cleanup at turn end, kills recorded
 * per played card, fixed costs and replays. Each test builds a Battle, places units by floor,
 * drives turns and plays, then checks HP, armor, attack, energy or runtime state. View and
 * UseAbility are internal so other test classes can select a floor or fire a unit's ability card.
 */
using System;
using System.Linq;
using EvdaZa;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>The battle and turn cycle (§2), the spell resolution frame (§3), fixed costs (H-Cost) and replays (H-Replay).</summary>
[Collection("game")]
public sealed class TurnAndRuleTests(GameFixture fixture)
{
    /// <summary>
    /// Runs the room UI's floor selection to completion so the chosen floor is the one being
    /// viewed.
    /// </summary>
    internal static void View(Battle battle, int floor) => Coroutines.Run(battle.Game.GetRoomManager().GetRoomUI().SetSelectedRoom(floor, true));

    internal static void UseAbility(Battle battle, CharacterState unit)
    {
        // Plays the unit's ability card in the unit's own room and asserts the play was accepted.
        Assert.True(battle.Cards.PlayAnyCard(unit.GetUnitAbilityCardState(), unit.GetCurrentRoomIndex()));
        // Drains the pending coroutines so the ability's effects finish before the caller asserts.
        Coroutines.RunAll();
    }

    [Fact]
    public void BattleStartResetsTheRuntime()
    {
        var old = new Battle(fixture, "WW_S14");
        old.StartTurn();
        // This earlier battle leaves runtime state behind, which the new battle below must clear.
        old.Play("WW_S14", old.Enemy());
        var battle = new Battle(fixture, "WW_S31");
        Assert.Same(battle.Game, AcademicRuntime.Core);
        Assert.Equal(0, AcademicRuntime.Turn);
        var front = battle.Enemy(20, 0, 0);
        var above = battle.Enemy(20, 0, 1);
        battle.StartTurn();
        battle.Play("WW_S31", front);
        // Only the front enemy loses 5; the one above stays at 20.
        Assert.Equal((15, 20), (front.GetHP(), above.GetHP())); // the last battle's floors rule is gone
    }

    [Fact]
    public void TurnStartAdvancesTheTurnReturnsDeferredCardsAndRunsTurnHooks()
    {
        // Seven S31 follow the first three cards in the deck.
        var battle = new Battle(fixture, new[] { "WW_R02", "WW_S15", "WW_S32" }.Concat(Enumerable.Repeat("WW_S31", 7)).ToArray());
        var wizard = battle.Ally("WW_U05_Character");
        var witch = battle.Ally("WW_U06_Character");
        battle.Ally("WW_U04_Character");
        var enemy = battle.Enemy(60);
        battle.StartTurn();
        battle.Play("WW_R02");
        battle.Play("WW_S15", enemy);
        battle.Play("WW_S32", enemy);
        battle.Game.GetRelicManager().AddRelic(fixture.Content.GetRelic("WW_A07"));
        battle.EndTurn();
        battle.StartTurn();
        // Two StartTurn calls take the counter to 2.
        Assert.Equal(2, AcademicRuntime.Turn);
        Assert.Equal(2, wizard.GetStatusEffectStacks("armor")); // WW_R02 room hook
        var row = AcademicRuntime.Units(0, Team.Type.Monsters);
        Assert.EndsWith("WW_Token_Chaperon", row[1].GetSourceCharacterData().name); // WW_A07 relic hook
        int hp = enemy.GetHP();
        battle.Play("WW_S32", enemy); // back from the double rule, and the first spell of the turn again: +2 Education
        // The enemy loses 8 from this play.
        Assert.Equal(hp - 8, enemy.GetHP());
    }

    [Fact]
    public void TurnEndRunsTheCleanupsAndDropsUnusedPower()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S32");
        var representative = battle.Ally("WW_U17_Character");
        var miner = battle.Ally("WW_U05_Character");
        var enemy = battle.Enemy(60);
        battle.StartTurn();
        battle.Play("WW_S32", enemy);
        UseAbility(battle, miner);
        // The representative's attack is 9 during the turn and must fall back to 3 once the turn
        // ends.
        Assert.Equal(9, representative.GetAttackDamage());
        battle.EndTurn();
        Assert.Equal(3, representative.GetAttackDamage());
        battle.StartTurn();
        int hp = enemy.GetHP();
        battle.Play("WW_S32", enemy);
        // The enemy loses 6 from this play.
        Assert.Equal(hp - 6, enemy.GetHP());
    }

    [Fact]
    public void APlayedSpellRecordsItsKillsInItsFrame()
    {
        var battle = new Battle(fixture, "WW_S30", "WW_S30");
        var enemy = battle.Enemy(8, 0, 1);
        var ally = battle.Ally("WW_U04_Character", 1); // TEAM: only Monsters are recorded
        View(battle, 1);
        battle.StartTurn();
        battle.Play("WW_S30", enemy);
        // After the first play the exhausted pile holds only that card; the second play's card is
        // then the last one.
        var first = battle.Cards.GetExhaustedPile().Single();
        battle.Play("WW_S30", ally);
        var second = battle.Cards.GetExhaustedPile().Last();
        Assert.True(enemy.IsDead && ally.IsDead);
        // PlayedKills is keyed by the played card state: the first play records 0 kills and the
        // second records 1.
        Assert.Equal((0, 1), (SpellRules.PlayedKills[first], SpellRules.PlayedKills[second]));
    }

    [Fact]
    public void AFixedCostOverridesTheCostAndStopsAnXCostCardFromTakingAllEnergy()
    {
        var battle = new Battle(fixture, new[] { "WW_S17", "WW_S18", "WW_S31" }.Concat(Enumerable.Repeat("WW_S14", 8)).ToArray());
        var enemy = battle.Enemy(40);
        battle.StartTurn();
        // S17's choice prompt picks the first card that is not S14.
        PlayerInput.ChooseCard = cards => cards.FirstOrDefault(c => !c.GetCardDataID().EndsWith("WW_S14"));
        battle.Play("WW_S17", enemy); // WW_S18 (X cost) and WW_S31 come back next turn at a fixed cost of 0
        battle.EndTurn();
        battle.StartTurn();
        Assert.True(battle.Play("WW_S18", enemy));
        Assert.True(battle.Play("WW_S31", enemy));
        // 3 energy is left after both plays, so neither the X cost card nor S31 took all the
        // energy.
        Assert.Equal(3, battle.Game.GetPlayerManager().GetEnergy());
    }

    [Fact]
    public void AReplayTargetsItsFloorAndItsDamageIsTheSpells()
    {
        var battle = new Battle(fixture, "WW_S31", "WW_S01");
        var viewed = battle.Enemy(20, 0, 0);
        var replayed = battle.Enemy(20, 0, 1);
        battle.StartTurn();
        battle.Play("WW_S31", viewed);
        // Replays the discarded S31 with no target, which lands on floor 1, so both enemies end at
        // 15.
        Coroutines.Run(SpellRules.Repeat(battle.Cards.GetDiscardPile().Single(), 1, null));
        Assert.Equal((15, 15), (viewed.GetHP(), replayed.GetHP()));
        Coroutines.Run(SpellRules.Repeat(battle.InHand("WW_S01"), 1, replayed)); // 10 + 2 x 1 spell played, by its own trait
        // The replayed enemy was at 15, so 15 - 12 = 3.
        Assert.Equal(3, replayed.GetHP());
    }
}
