using System;
using System.Collections.Generic;
using System.Linq;
using EvdaZa;
using UnityEngine;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>The card effects C01–C14, each played from the hand (or a unit's ability) in a stand-in battle.</summary>
[Collection("game")]
public sealed class CardEffectTests(GameFixture fixture)
{
    /// <summary>
    /// Opening the first turn here means every test can play its cards straight away.
    /// </summary>
    private Battle Start(params string[] deck)
    {
        var battle = new Battle(fixture, deck);
        battle.StartTurn();
        return battle;
    }

    private static void NextTurn(Battle battle) { battle.EndTurn(); battle.StartTurn(); }

    /// <summary>
    /// Asset names carry a prefix before the upgrade id, so the match is on the "-" + id suffix;
    /// only the temporary modifiers are searched, which is where this test expects the tome's
    /// upgrade to land.
    /// </summary>
    private static bool Upgraded(CardState card, string upgrade) => card.GetTemporaryCardStateModifiers().GetCardUpgrades().Any(u => u.GetAssetName().EndsWith("-" + upgrade));

    [Fact]
    public void TomeUpgradesTheChosenHandCard()
    {
        // The upgraded spell then deals 9 to an enemy at 50, three more than the 6 the same spell
        // deals unmodified at the end of the collective assessment test.
        var battle = Start("WW_T01", "WW_S32");
        var enemy = battle.Enemy(50);
        Assert.True(battle.Play("WW_T01", enemy));
        Assert.True(Upgraded(battle.InHand("WW_S32"), "WW_T01_Upgrade"));
        battle.Play("WW_S32", enemy);
        Assert.Equal(50 - 9, enemy.GetHP());
    }

    [Fact]
    public void ReturnFrozenBringsTheSpellBackLockedUntilTheNextTurn()
    {
        var battle = Start("WW_T02");
        var enemy = battle.Enemy(50);
        // Each cast deals 4 (50 to 46, later 42); the returned card carries the freeze trait, so a
        // second play this turn is refused, and after NextTurn the very same CardState instance is
        // in hand and playable again.
        Assert.True(battle.Play("WW_T02", enemy));
        var card = battle.InHand("WW_T02");
        Assert.Equal(46, enemy.GetHP());
        Assert.True(card.HasTrait(typeof(CardTraitFreeze)));
        Assert.False(battle.Play("WW_T02", enemy));
        NextTurn(battle);
        Assert.Same(card, battle.InHand("WW_T02"));
        Assert.True(battle.Play("WW_T02", enemy));
        Assert.Equal(42, enemy.GetHP());
    }

    [Fact]
    public void TransferMovesTheEnemiesWeaknessOntoTheTarget()
    {
        var battle = Start("WW_S02");
        var ally = battle.Ally("WW_U04_Character");
        // The weakness on both enemies, 2 on a and 3 on b at floor 1, adds up to 5 on the chosen
        // ally and leaves none behind.
        var (a, b) = (battle.Enemy(), battle.Enemy(floor: 1));
        a.AddStatusEffect("spell weakness", 2);
        b.AddStatusEffect("spell weakness", 3);
        Assert.True(battle.Play("WW_S02", ally));
        Assert.Equal((5, 0, 0), (ally.GetStatusEffectStacks("spell weakness"), a.GetStatusEffectStacks("spell weakness"), b.GetStatusEffectStacks("spell weakness")));
    }

    [Fact]
    public void TransferMovesTheRoomsDebuffsOntoTheTarget()
    {
        var battle = Start("WW_S03");
        var target = battle.Ally("WW_U04_Character");
        var other = battle.Ally("WW_U02_Character");
        // Armor sits next to dazed so the test shows that only the debuff moves: the 2 dazed go to
        // the target while the 3 armor stay put.
        other.AddStatusEffect("dazed", 2);
        other.AddStatusEffect("armor", 3);
        Assert.True(battle.Play("WW_S03", target));
        Assert.Equal((2, 0, 3), (target.GetStatusEffectStacks("dazed"), other.GetStatusEffectStacks("dazed"), other.GetStatusEffectStacks("armor")));
    }

    [Fact]
    public void TransferWithAnotherModeFails()
    {
        var battle = Start();
        var state = new CardEffectState();
        // The state is set up by hand with paramStr "swap", which the transfer effect does not
        // accept, and Coroutines.Run drives ApplyEffect to its end so the exception surfaces
        // inside Assert.Throws.
        state.Setup(new CardEffectData { effectStateName = nameof(CardEffectAcademicTransfer), paramStr = "swap" }, Team.Type.Monsters, null);
        var parameters = new CardEffectParams { targets = { battle.Ally("WW_U04_Character") } };
        var error = Assert.Throws<InvalidOperationException>(() => Coroutines.Run(((CardEffectBase)state.GetCardEffect()).ApplyEffect(state, parameters, battle.Game, battle.Game)));
        Assert.StartsWith("Unknown academic transfer", error.Message);
    }

    [Fact]
    public void HealthExchangeSwapsFrontAndRearHealth()
    {
        var battle = Start("WW_S04");
        var front = battle.Ally("WW_C01_Character");
        var rear = battle.Ally("WW_U04_Character");
        // Front is at 10 of 20 and rear at 35 of 40: the front takes the rear's 35 but only fills
        // its maximum of 20, the 15 over it come back as armor, and the rear drops to the front's
        // 10.
        front.SetHealth(10, 20);
        rear.SetHealth(35, 40);
        Assert.True(battle.Play("WW_S04", floor: 0));
        Assert.Equal((20, 15, 10), (front.GetHP(), front.GetStatusEffectStacks("armor"), rear.GetHP()));
    }

    [Fact]
    public void SabbaticalGivesTheStatusNowAndHealsAtTheNextTurn()
    {
        var battle = Start("WW_S05");
        var ally = battle.Ally("WW_C01_Character");
        // From 9 of 40 the cast leaves health at 9 with 2 immobile; after NextTurn the ally is at
        // 27, 18 healed, and the immobile is gone.
        ally.SetHealth(9, 40);
        Assert.True(battle.Play("WW_S05", ally));
        Assert.Equal((9, 2), (ally.GetHP(), ally.GetStatusEffectStacks("immobile")));
        NextTurn(battle);
        Assert.Equal((27, 0), (ally.GetHP(), ally.GetStatusEffectStacks("immobile")));
    }

    [Fact]
    public void ArmorHonorsTurnsAttackIntoArmorAndZeroesItUntilTheRoomFought()
    {
        var battle = Start("WW_S06");
        var ally = battle.Ally("WW_C01_Character");
        var enemy = battle.Enemy(30);
        // The ally's attack of 5 becomes 5 armor plus 1 damage shield and its attack drops to 0,
        // so the enemy at 30 is untouched by the turn's combat; once the room has fought, attack
        // is back to 5.
        Assert.True(battle.Play("WW_S06", ally));
        Assert.Equal((5, 1, 0), (ally.GetStatusEffectStacks("armor"), ally.GetStatusEffectStacks("damage shield"), ally.GetAttackDamage()));
        battle.EndTurn();
        Assert.Equal(30, enemy.GetHP());
        Assert.Equal(5, ally.GetAttackDamage());
    }

    [Fact]
    public void ConversionAbilityRecordsTheMode()
    {
        var battle = Start();
        var unit = battle.Ally("WW_U16_Character");
        // The unit's ability card goes through PlayAnyCard with cost 0 and the unit's spawn point
        // rather than through Battle.Play, and RunAll then runs any pending coroutines before the
        // recorded healing mode is read.
        Assert.True(battle.Cards.PlayAnyCard(unit.GetUnitAbilityCardState(), 0, unit.GetSpawnPoint()));
        Coroutines.RunAll();
        Assert.Equal(1, AcademicRuntime.HealingModes[unit]);
    }

    [Fact]
    public void ConduitTransferMovesTheAlliesConduitOntoTheChosenSpell()
    {
        var battle = Start("WW_S07", "WW_S32");
        var (a, b) = (battle.Ally("WW_U04_Character"), battle.Ally("WW_U02_Character", 1));
        // The 2 and 4 conduit on the two allies are both taken off; the chosen hand spell gains
        // the damage overflow trait instead and then hits for 12 rather than its unmodified 6.
        a.AddStatusEffect("conduit", 2);
        b.AddStatusEffect("conduit", 4);
        var enemy = battle.Enemy(50);
        Assert.True(battle.Play("WW_S07", enemy));
        Assert.Equal((0, 0), (a.GetStatusEffectStacks("conduit"), b.GetStatusEffectStacks("conduit")));
        Assert.True(battle.InHand("WW_S32").HasTrait(typeof(CardTraitDamageOverflow)));
        battle.Play("WW_S32", enemy);
        Assert.Equal(50 - 12, enemy.GetHP());
    }

    [Fact]
    public void ConduitTransferWithoutItsUpgradeFails()
    {
        var battle = Start("WW_S32");
        var state = new CardEffectState();
        // The effect data holds the conduit stack but no paramCardUpgradeData, so the effect has
        // no upgrade to grant and is expected to throw with exactly the message checked below.
        state.Setup(new CardEffectData { effectStateName = nameof(CardEffectAcademicConduitTransfer), paramStatusEffects = { new StatusEffectStackData { statusId = "conduit", count = 1 } } }, Team.Type.Heroes, null);
        var error = Assert.Throws<InvalidOperationException>(() => Coroutines.Run(((CardEffectBase)state.GetCardEffect()).ApplyEffect(state, new CardEffectParams(), battle.Game, battle.Game)));
        Assert.Equal("Missing Explosive grant", error.Message);
    }

    [Theory]
    [InlineData("WW_T01")]
    [InlineData("WW_S07", "WW_U04")]
    [InlineData("WW_S12", "WW_T01")]
    [InlineData("WW_S13", "WW_U04")]
    public void AHandWithNothingEligibleCannotPlayTheHandPicker(params string[] deck)
    {
        var battle = Start(deck);
        var enemy = battle.Enemy();
        Assert.False(battle.Play(deck[0], enemy));
    }

    [Fact]
    public void EquipmentReturnSendsTheEquipmentBackFreeForTheTurn()
    {
        var battle = Start("WW_E02", "WW_S08");
        var ally = battle.Ally("WW_C01_Character");
        // The equipment raises the ally's base attack of 5 to 7; returning it removes the bonus,
        // leaves 1 damage shield, and puts the same card in the draw pile at cost 0 until the turn
        // ends, when its cost of 1 comes back.
        var equipment = battle.InHand("WW_E02");
        Assert.True(battle.Play("WW_E02", ally));
        Assert.Equal(7, ally.GetAttackDamage());
        Assert.True(battle.Play("WW_S08", ally));
        Assert.Empty(ally.GetEquipment());
        Assert.Equal((5, 1), (ally.GetAttackDamage(), ally.GetStatusEffectStacks("damage shield")));
        Assert.Contains(equipment, battle.Cards.GetDrawPile());
        Assert.Equal(0, equipment.GetCost());
        battle.EndTurn();
        Assert.Equal(1, equipment.GetCost());
    }

    [Fact]
    public void OneTurnUpgradeLastsUntilTheNextPlayerTurn()
    {
        var battle = Start("WW_S10");
        var ally = battle.Ally("WW_C01_Character");
        // Attack goes from 5 to 10, stays 10 through EndTurn while the room fights, and falls back
        // to 5 only when the next player turn starts.
        Assert.True(battle.Play("WW_S10", ally));
        Assert.Equal(10, ally.GetAttackDamage());
        battle.EndTurn();
        Assert.Equal(10, ally.GetAttackDamage());
        battle.StartTurn();
        Assert.Equal(5, ally.GetAttackDamage());
    }

    [Fact]
    public void CateringSpawnsAStandThatServesIceCreamEachTurn()
    {
        var battle = Start("WW_S11");
        var ally = battle.Ally("WW_C01_Character");
        ally.AddStatusEffect("conduit", 3);
        Assert.True(battle.Play("WW_S11", ally));
        // Floor 0 of the monster side lists the new stand first, ahead of the ally the spell was
        // cast on; the next turn brings an ice cream token with 3 attack and 4 health.
        var units = AcademicRuntime.Units(0, Team.Type.Monsters);
        Assert.Equal(new[] { "WW_Token_IceCreamStand", "WW_C01_Character" }, units.Select(u => u.ToString()));
        NextTurn(battle);
        var iceCream = AcademicRuntime.Units(0, Team.Type.Monsters).Single(u => u.ToString() == "WW_Token_IceCream");
        Assert.Equal((3, 4), (iceCream.GetAttackDamage(), iceCream.GetHP()));
    }

    [Fact]
    public void CollectiveAssessmentMarksASpellToHitTheWholeRoomAtHalfDamageThisTurn()
    {
        var battle = Start("WW_S12", "WW_S32");
        // Both enemies start at 20: with the marker the spell hits both for 3, half of its 6;
        // after NextTurn the marker icon is gone and the spell hits only the target for the full
        // 6, taking it from 17 to 11.
        var (a, b) = (battle.Enemy(20), battle.Enemy(20));
        Assert.True(battle.Play("WW_S12", a));
        var spell = battle.InHand("WW_S32");
        Assert.Contains(Icons(spell), u => u.GetAssetName().EndsWith("-WW_U06_AreaMarker"));
        var tooltips = new CardTooltipContainer();
        tooltips.UpdateTooltipsUI(spell, battle.Game.GetSaveManager());
        Assert.Contains(tooltips.Tooltips, t => t.title == "Collective Assessment");
        battle.Play("WW_S32", a);
        Assert.Equal((17, 17), (a.GetHP(), b.GetHP()));
        NextTurn(battle);
        Assert.DoesNotContain(Icons(spell), u => u.GetAssetName().EndsWith("-WW_U06_AreaMarker"));
        battle.Play("WW_S32", a);
        Assert.Equal((11, 17), (a.GetHP(), b.GetHP()));
    }

    private static List<CardUpgradeState> Icons(CardState card)
    {
        // The icon container is made a child of the card UI before Show runs, and both permanent
        // and temporary upgrades go to DisplayUpgrades, so a marker held as either kind appears in
        // Displayed.
        var ui = new GameObject("card", typeof(CardUI));
        var icons = new GameObject("icons", typeof(CardUpgradeDisplayContainer));
        icons.transform.SetParent(ui.transform, false);
        ui.GetComponent<CardUI>().Show(card, AllGameManagers.Instance.GetCardStatistics());
        var display = icons.GetComponent<CardUpgradeDisplayContainer>();
        display.DisplayUpgrades(card.GetCardStateModifiers().GetCardUpgrades(), card.GetTemporaryCardStateModifiers().GetCardUpgrades());
        return display.Displayed;
    }

    [Fact]
    public void DissertationReplaysTheBoundSpellOnEachAttackThreeTimes()
    {
        var battle = Start("WW_S13", "WW_S32");
        var ally = battle.Ally("WW_C01_Character");
        ally.AddStatusEffect("multistrike", 3);
        var enemy = battle.Enemy(100);
        var spell = battle.InHand("WW_S32");
        // Playing binds the spell, which waits in the standby pile while the ally holds 3
        // dissertation stacks and a marker tooltip naming the side.
        Assert.True(battle.Play("WW_S13", ally));
        Assert.True(battle.Cards.IsCardInStandByPile(spell));
        Assert.Equal(3, ally.GetStatusEffectStacks("ww_dissertation"));
        Assert.Contains("Reserved for 3 attacks — Enemies", MarkerTooltip(ally));
        battle.EndTurn();
        // With multistrike 3 the ally attacks four times at 5, and three replays of the bound
        // 6-damage spell follow: 100 - 20 - 18 = 62, after which the stacks are used up and the
        // spell is back in hand.
        Assert.Equal(100 - 4 * 5 - 3 * 6, enemy.GetHP());
        Assert.Equal(0, ally.GetStatusEffectStacks("ww_dissertation"));
        Assert.Contains(spell, battle.Cards.GetHand());
    }

    [Theory]
    [InlineData("Allies", 15, 95)]
    [InlineData("Enemies", 20, 91)]
    public void DissertationAsksTheSideOfAMixedSpell(string side, int allyHp, int enemyHp)
    {
        var battle = Start("WW_S13");
        var ally = battle.Ally("WW_C01_Character");
        var enemy = battle.Enemy(100);
        // No shipped card aims both ways with mixed intent: a foreign spell that heals or hurts either side.
        var both = Team.Type.Heroes | Team.Type.Monsters;
        var mixed = battle.Cards.AddNewCard(new CardData { name = "Mixed", effects = {
            new CardEffectData { effectStateName = nameof(CardEffectHeal), targetTeamType = both, paramInt = 1 },
            new CardEffectData { effectStateName = nameof(CardEffectDamage), targetTeamType = both, paramInt = 5 } } }, CardPile.Hand);
        var offered = new List<string>();
        // A prompt that offers the mixed spell gets it back; any other prompt has its titles
        // recorded and is answered with the card titled as the row's side, so offered ends up
        // holding only the side question's choices.
        PlayerInput.ChooseCard = cards =>
        {
            if (cards.Contains(mixed)) return mixed;
            offered.AddRange(cards.Select(c => c.GetTitle()));
            return cards.First(c => c.GetTitle() == side);
        };
        Assert.True(battle.Play("WW_S13", ally));
        Assert.Equal(new[] { "Allies", "Enemies" }, offered);
        Assert.Contains("Reserved for 3 attacks — " + side, MarkerTooltip(ally));
        battle.EndTurn();
        Assert.Equal((allyHp, enemyHp), (ally.GetHP(), enemy.GetHP()));
    }

    private static string MarkerTooltip(CharacterState unit)
        => string.Join("|", CharacterTooltipHelper.GetAdditionalTooltipContents(unit).Select(t => t.Item1.body));
}
