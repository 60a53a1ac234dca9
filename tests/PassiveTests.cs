/*
 * Checks unit passives and the death hook. Each test places allies and enemies in a new Battle,
 * plays cards or ends turns, and asserts on HP, status stacks, energy, attack and card cost.
 * Champion upgrades a champion card in the deck with one path, draws, plays it and returns the
 * unit it placed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>Unit passives (JOBS.md §11) and the death hook (H-Death).</summary>
[Collection("game")]
public sealed class PassiveTests(GameFixture fixture)
{
    [Fact]
    public void LightningRodTakesTheSpellAndSendsItOn()
    {
        // Two copies, so one is still in hand for the second play.
        var battle = new Battle(fixture, "WW_Discharge", "WW_Discharge");
        var rod = battle.Ally("WW_U01_Character");
        var enemy = battle.Enemy(health: 20);
        battle.StartTurn();
        battle.Play("WW_Discharge", rod); // no dazed yet: no feedback damage, 1 dazed, the cost refunded, the spell sent on
        // The rod ends at 10 HP with 1 dazed, energy is 3 after the refund, and the enemy loses 5
        // of its 20.
        Assert.Equal((10, 1, 3, 15), (rod.GetHP(), rod.GetStatusEffectStacks("dazed"), battle.Game.GetPlayerManager().GetEnergy(), enemy.GetHP()));
        battle.Play("WW_Discharge", rod); // 10 feedback damage per dazed stack
        // The one dazed stack costs the rod its last 10 HP, energy stays at 3, and the enemy drops
        // from 15 to 10.
        Assert.Equal((0, 3, 10), (rod.GetHP(), battle.Game.GetPlayerManager().GetEnergy(), enemy.GetHP()));
    }

    [Fact]
    public void RepresentativeGainsTheFirstDamageSpellsDamageForTheTurn()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S31");
        var representative = battle.Ally("WW_U17_Character");
        var enemy = battle.Enemy(health: 30);
        battle.StartTurn();
        battle.Play("WW_S32", enemy);
        battle.Play("WW_S31");
        // The representative's base attack of 3 gains the 6 from WW_S32 and nothing from the
        // second spell.
        Assert.Equal(3 + 6, representative.GetAttackDamage());
        battle.EndTurn();
        // The gain ends with the turn.
        Assert.Equal(3, representative.GetAttackDamage());
        Assert.Equal(30 - 6 - 5 - 9, enemy.GetHP());
    }

    [Fact]
    public void FirstAidHealsTheFloorThatTookSpellDamage()
    {
        var battle = new Battle(fixture, "WW_Discharge");
        battle.Hero("WW_U02_Character"); // TEAM: First Aid units are found among the Heroes
        var hit = battle.Ally("WW_U06_Character");
        var hurt = battle.Ally("WW_U06_Character");
        // Only 2 of its 8 HP are left, so its heal is visible.
        hurt.SetHealth(2, 8);
        battle.StartTurn();
        battle.Play("WW_Discharge", hit);
        // The ally that was hit loses 5 and is healed 2; the other ally on the floor is healed 2
        // as well.
        Assert.Equal((8 - 5 + 2, 2 + 2), (hit.GetHP(), hurt.GetHP()));
    }

    [Fact]
    public void EducationPowersTheFirstSpellOnTheFloorAndShowsInItsText()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S31");
        battle.Ally("WW_U18_Character"); // front ally, attack 5
        battle.Ally("WW_U04_Character"); // power ⌈5/2⌉ × 1 Education unit = 3
        var enemy = battle.Enemy(health: 30);
        battle.StartTurn();
        var ui = new GameObject("card").AddComponent<CardUI>();
        ui.Show(battle.InHand("WW_S31"), battle.Game.GetCardStatistics());
        // Before any spell is played, the shown text includes the +3 power: 5 becomes 8.
        Assert.Equal("Deal 8 damage.", ui.DisplayedText);
        battle.Play("WW_S32", enemy);
        ui.Tick();
        // After WW_S32 has taken the power, the second spell shows its base 5.
        Assert.Equal("Deal 5 damage.", ui.DisplayedText);
        battle.Play("WW_S31");
        // WW_S32 dealt 6 + 3 = 9 and WW_S31 dealt 5.
        Assert.Equal(30 - 9 - 5, enemy.GetHP());
    }

    [Theory]
    [InlineData(30, 0, 0)] // 30 damage: the frozen card costs 1 less
    [InlineData(20, 0, 1)] // 20: not yet
    [InlineData(20, 1, 0)] // 20 + 20: the remainder carries over
    public void FrozenTuitionDiscountsFrozenCardsEvery30Damage(int attack, int multistrike, int cost)
    {
        var battle = new Battle(fixture, "WW_T02");
        var tutor = battle.Ally("WW_U18_Character");
        // Attack and multistrike set how much damage the tutor deals in the turn, which is checked
        // against the 30 threshold.
        tutor.SetAttackDamage(attack);
        tutor.AddStatusEffect("multistrike", multistrike);
        var enemy = battle.Enemy(health: 100);
        battle.StartTurn();
        battle.Play("WW_T02", enemy); // returns to hand frozen
        var frozen = battle.InHand("WW_T02");
        battle.EndTurn();
        // The cost is read after EndTurn, when the discount is expected to be applied.
        Assert.Equal(cost, frozen.GetCost());
    }

    private CharacterState Champion(Battle battle, string card, string path)
    {
        // First with EndsWith picks the champion card by its id suffix.
        CardUpgradeHelper.TryApplyUpgradeToCard(battle.Game.GetSaveManager().GetDeckState().First(c => c.GetCardDataID().EndsWith(card)), null,
            fixture.Content.GetCardUpgrade(path), false, false, battle.Game, out _);
        battle.StartTurn();
        battle.Play(card);
        // Other allies may be on the board, so the champion is found by its "_Character" data.
        return battle.Allies().Single(u => u.GetSourceCharacterData() == fixture.Content.GetCharacter(card + "_Character"));
    }

    [Theory]
    [InlineData("WW_C01", "WW_FratBro1", "WW_U02_Character", "conduit", 5)]    // per allied Witch
    [InlineData("WW_C02", "WW_QueenBee1", "WW_U01_Character", "mageblade", 1)] // per allied Wizard
    public void ChampionAuraCountsTheOtherKindAtThePathRank(string card, string path, string kind, string status, int each)
    {
        var battle = new Battle(fixture, card);
        battle.Ally(kind);
        var champion = Champion(battle, card, path);
        // One ally of the other kind gives one share of the status; a second doubles it.
        Assert.Equal(each, champion.GetStatusEffectStacks(status));
        battle.Ally(kind);
        Assert.Equal(2 * each, champion.GetStatusEffectStacks(status));
    }

    [Fact]
    public void ChampionAuraRefreshesOnUpgradesMovesAndDeaths()
    {
        var battle = new Battle(fixture, "WW_C01");
        battle.Ally("WW_U02_Character"); // the one Witch, in front
        battle.Enemy(health: 50, attack: 8);
        var champion = Champion(battle, "WW_C01", "WW_FratBro1");
        var rank2 = new CardUpgradeState();
        rank2.Setup(fixture.Content.GetCardUpgrade("WW_FratBro2"), true);
        // Rank two doubles the aura to 10 conduit.
        Coroutines.Run(champion.ApplyCardUpgrade(rank2));
        Assert.Equal(2 * 5, champion.GetStatusEffectStacks("conduit"));
        Coroutines.Run(champion.RemoveCardUpgrade(rank2));
        Assert.Equal(5, champion.GetStatusEffectStacks("conduit"));
        // The stacks are removed by hand so that the next step shows them restored.
        champion.RemoveStatusEffect("conduit", 5);
        // Setting the unit's own spawn point again counts as a move and must restore the 5.
        champion.SetSpawnPoint(champion.GetSpawnPoint());
        Assert.Equal(5, champion.GetStatusEffectStacks("conduit"));
        // The 8-attack enemy kills the lone witch during the turn, and the aura falls to 0.
        battle.EndTurn(); // the Witch dies
        Assert.Equal(0, champion.GetStatusEffectStacks("conduit"));
    }

    [Fact]
    public void DeadTokensVanishAndArchivedSpellsReturn()
    {
        var battle = new Battle(fixture, "WW_S32");
        var archivist = battle.Ally("WW_U06_Character");
        battle.Enemy(health: 30, attack: 8);
        var token = battle.Ally("WW_Token_IceCream", floor: 1);
        battle.Enemy(health: 30, attack: 1, floor: 1);
        battle.StartTurn();
        var spell = battle.InHand("WW_S32");
        // WW_S32 is played on a newly added enemy.
        battle.Play("WW_S32", battle.Enemy(health: 30));
        // The archivist's ability card is played on its own spawn point, sending the spell to the
        // standby pile.
        battle.Cards.PlayAnyCard(archivist.GetUnitAbilityCardState(), 0, archivist.GetSpawnPoint());
        Coroutines.RunAll();
        Assert.True(battle.Cards.IsCardInStandByPile(spell));
        battle.EndTurn();
        // At the end of the turn the token vanishes, while the archivist is destroyed without
        // vanishing.
        Assert.Equal((true, false, true), (token.Vanished, archivist.Vanished, archivist.IsDestroyed));
        // The archived spell must be back in the hand after the turn.
        Assert.Contains(spell, battle.Cards.GetHand());
    }

    [Fact]
    public void WithoutAnEnemyTheLightningRodPassesTheSpellToTheFrontAlly()
    {
        var battle = new Battle(fixture, "WW_Discharge");
        var front = battle.Ally("WW_U06_Character");
        // The other ally is placed first, so it is the room's front ally.
        var rod = battle.Ally("WW_U01_Character");
        battle.StartTurn();
        battle.Play("WW_Discharge", rod); // no enemy on the floor: no feedback, no refund
        Assert.Equal((10, 0, 2), (rod.GetHP(), rod.GetStatusEffectStacks("dazed"), battle.Game.GetPlayerManager().GetEnergy()));
        Assert.Equal(8 - 5, front.GetHP()); // H-Redirect: a drop on the rod resolves to the room's first ally
    }
}
