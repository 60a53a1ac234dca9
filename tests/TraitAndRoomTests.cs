/*
 * Tests card effects, traits, statuses and room modifiers by playing cards and unit abilities in a
 * Battle, then checking piles, costs, upgrades, status stacks, health, unit order and tracked
 * values. Unit abilities go through a local UseAbility, which aims the ability card at the unit's
 * own room and spawn point and then drains coroutines. Ring-dependent effects are driven by
 * writing the run state's currentDistance directly, and card choices by replacing
 * PlayerInput.ChooseCard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvdaZa;
using UnityEngine;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>Card effects C16–C22 and C30, traits T1/T2/T4, statuses S1/S2 and room modifiers R1/R2.</summary>
[Collection("game")]
public sealed class TraitAndRoomTests(GameFixture fixture)
{
    /// <summary>
    /// Returns PlayAnyCard's result, so a refused ability reads false; RunAll lets the ability's
    /// coroutines finish before anything is asserted.
    /// </summary>
    private static bool UseAbility(Battle battle, CharacterState unit)
    {
        bool played = battle.Cards.PlayAnyCard(unit.GetUnitAbilityCardState(), unit.GetCurrentRoomIndex(), unit.GetSpawnPoint());
        Coroutines.RunAll();
        return played;
    }

    private CardUpgradeData Upgrade(string id) => fixture.Content.GetCardUpgrade(id);

    /// <summary>
    /// Looks only at temporary modifiers and matches by source upgrade data, so upgrades held in
    /// the permanent modifiers are not seen.
    /// </summary>
    private static bool Has(CardState card, CardUpgradeData upgrade)
        => card.GetTemporaryCardStateModifiers().GetCardUpgrades().Any(u => u.GetSourceCardUpgradeData() == upgrade);

    [Fact]
    public void ConsumeCreditsAbilityConsumesTheSpellForConduit()
    {
        var battle = new Battle(fixture, "WW_S31");
        var unit = battle.Ally("WW_U13_Character");
        battle.StartTurn();
        var spell = battle.InHand("WW_S31");
        // The ability consumes the spell straight from the hand, which is why it is looked up in
        // hand before the ability runs.
        Assert.True(UseAbility(battle, unit));
        Assert.Contains(spell, battle.Cards.GetExhaustedPile());
        Assert.Equal(1 * 2, unit.GetStatusEffectStacks("conduit")); // base cost 1 × param_int 2
    }

    [Fact]
    public void DeskSwapSwapsFrontAndRearThenTheNewFrontAttacks()
    {
        var battle = new Battle(fixture, "WW_S20");
        var (a, b, c) = (battle.Ally("WW_U04_Character"), battle.Ally("WW_U13_Character"), battle.Ally("WW_U18_Character"));
        var enemy = battle.Enemy(20);
        battle.StartTurn();
        Assert.True(battle.Play("WW_S20"));
        // Front and rear swap places while the middle unit stays put; the new front, WW_U18, then
        // attacks.
        Assert.Equal(new[] { c, b, a }, battle.Allies());
        Assert.Equal(20 - 5, enemy.GetHP()); // WW_U18 attacks for 5
        // The swap is recorded as one unit-position change for the battle.
        Assert.Equal(1, battle.Game.GetSaveManager().GetTrackedValue(MetagameSaveData.TrackedValue.UnitPositionsChangedInBattle));
    }

    [Fact]
    public void WizardDrawUpgradesTheNextDrawnCard()
    {
        var battle = new Battle(fixture, "WW_S21", "WW_S25", "WW_S25", "WW_S25", "WW_S25", "WW_S31");
        battle.StartTurn();
        Assert.True(battle.Play("WW_S21"));
        // The first hand is WW_S21 and the four WW_S25, so WW_S31 is the card WW_S21 draws and
        // upgrades.
        Assert.True(Has(battle.InHand("WW_S31"), Upgrade("WW_S21_Upgrade")));
    }

    [Fact]
    public void PurgePermitAbilityGrantsExhaustToAHandSpell()
    {
        var battle = new Battle(fixture, "WW_E01", "WW_S31", "WW_S29");
        var unit = battle.Ally("WW_U04_Character");
        battle.StartTurn();
        Assert.True(battle.Play("WW_E01", unit));
        Assert.True(UseAbility(battle, unit));
        Assert.True(battle.InHand("WW_S31").HasTrait(typeof(CardTraitExhaustState)));
    }

    [Fact]
    public void PurgePermitIsUsedUpPerEquipmentUntilTheRingChanges()
    {
        var battle = new Battle(fixture, "WW_E01", "WW_E01", "WW_S31", "WW_S29", "WW_S27");
        var (first, second) = (battle.Ally("WW_U04_Character"), battle.Ally("WW_U13_Character"));
        battle.StartTurn();
        battle.Play("WW_E01", first);
        battle.Play("WW_E01", second);
        // Each equipped permit works once: a second use on the same unit is refused, the other
        // unit's permit still works, and moving to the next ring lets the first work again.
        Assert.True(UseAbility(battle, first));
        Assert.False(UseAbility(battle, first));
        Assert.True(UseAbility(battle, second));
        battle.Game.GetSaveManager().GetRunState().currentDistance++;
        Assert.True(UseAbility(battle, first));
    }

    [Fact]
    public void DiscardForEmberDiscardsForTwiceItsCostAndDraws()
    {
        var battle = new Battle(fixture, "WW_S22", "WW_U16", "WW_S31", "WW_S25", "WW_S25", "WW_S29");
        battle.StartTurn();
        var (unit, discarded) = (battle.InHand("WW_U16"), battle.InHand("WW_S31"));
        // offered starts empty so the DoesNotContain check holds even if no choice is asked for.
        IReadOnlyList<CardState> offered = [];
        PlayerInput.ChooseCard = cards => (offered = cards)[0];
        Assert.True(battle.Play("WW_S22"));
        Assert.DoesNotContain(unit, offered);
        Assert.Contains(unit, battle.Cards.GetHand());
        Assert.Contains(discarded, battle.Cards.GetDiscardPile());
        // 3 − 1 + 2: after WW_S22 is played, discarding WW_S31, whose cost is 1, gives back twice
        // that.
        Assert.Equal(3 - 1 + 2, battle.Game.GetPlayerManager().GetEnergy());
        // WW_S29, the only card left in the draw pile, is the card drawn.
        Assert.NotNull(battle.InHand("WW_S29"));
    }

    [Fact]
    public void CopyLastCommonCopiesTheLastCommonSpellAtCostZeroWithExhaust()
    {
        var battle = new Battle(fixture, "WW_S31", "WW_S24");
        var enemy = battle.Enemy(50);
        battle.StartTurn();
        Assert.True(battle.Play("WW_S31", enemy));
        Assert.True(battle.Play("WW_S24"));
        var copy = battle.InHand("WW_S31");
        // WW_S24 copies WW_S31, the last common spell played, into hand at cost 0 with Exhaust.
        Assert.Equal(0, copy.GetCost());
        Assert.True(copy.HasTrait(typeof(CardTraitExhaustState)));
    }

    [Fact]
    public void CopyLastCommonWithoutItsUpgradeThrows()
    {
        var battle = new Battle(fixture, "WW_S31");
        var enemy = battle.Enemy(50);
        battle.StartTurn();
        battle.Play("WW_S31", enemy);
        var state = new CardEffectState();
        // The effect is built bare, without the card upgrade that supplies its copy traits, so
        // ApplyEffect throws when it looks for them.
        state.Setup(new CardEffectData { effectStateName = nameof(CardEffectAcademicCopyLastCommon) }, Team.Type.Heroes, null);
        var effect = (CardEffectBase)state.GetCardEffect();
        Assert.True(effect.TestEffect(state, new CardEffectParams(), battle.Game));
        var error = Assert.Throws<InvalidOperationException>(() => Coroutines.Run(effect.ApplyEffect(state, new CardEffectParams(), battle.Game, battle.Game)));
        Assert.Equal("Missing configured copy traits", error.Message);
    }

    [Fact]
    public void InterdepartmentalMemoReplaysTheNextSpellOnEveryFloor()
    {
        var battle = new Battle(fixture, "WW_S25", "WW_S31");
        var (first, second) = (battle.Enemy(20, floor: 0), battle.Enemy(20, floor: 1));
        battle.StartTurn();
        Assert.True(battle.Play("WW_S25"));
        Assert.True(battle.Play("WW_S31", first));
        // The replay on floor 1 deals WW_S31's 5 to the second enemy as well.
        Assert.Equal(15, first.GetHP());
        Assert.Equal(15, second.GetHP());
    }

    [Theory]
    [InlineData(0, 10)]
    [InlineData(3, 7)]
    [InlineData(30, 0)]
    public void TrainingWandGrantsConduitFallingPerRing(int distance, int conduit)
    {
        // Conduit is 10 minus the ring distance, held at 0: 0 gives 10, 3 gives 7, 30 gives 0; the
        // card text shows the same number.
        var battle = new Battle(fixture, "WW_G01");
        battle.Game.GetSaveManager().GetRunState().currentDistance = distance;
        var unit = battle.Ally("WW_U04_Character");
        battle.StartTurn();
        var wand = battle.InHand("WW_G01");
        Assert.True(battle.Play("WW_G01", unit));
        Assert.Equal(conduit, unit.GetStatusEffectStacks("conduit"));
        Assert.Contains($"Apply {conduit} conduit.", wand.GetCardText(null, null));
    }

    [Fact]
    public void TrainingWandRemovalTakesTheCurrentRingsCount()
    {
        var battle = new Battle(fixture, "WW_G01", "WW_S08");
        var unit = battle.Ally("WW_U04_Character");
        battle.StartTurn();
        battle.Play("WW_G01", unit);
        // Raising the distance after equipping means removal takes the current ring's 7, not the
        // 10 first granted, leaving 3.
        battle.Game.GetSaveManager().GetRunState().currentDistance = 3;
        Assert.True(battle.Play("WW_S08", unit));
        Assert.Empty(unit.GetEquipment());
        Assert.Equal(10 - 7, unit.GetStatusEffectStacks("conduit"));
    }

    [Fact]
    public void NextUseUpgradeLastsOnePlay()
    {
        var battle = new Battle(fixture, "WW_T01", "WW_S31");
        var enemy = battle.Enemy(50);
        battle.StartTurn();
        Assert.True(battle.Play("WW_T01"));
        var spell = battle.InHand("WW_S31");
        Assert.True(Has(spell, Upgrade("WW_T01_Upgrade")));
        Assert.True(battle.Play("WW_S31", enemy));
        // 50 − 8 with the upgrade; the upgrade is gone from the card after that single play.
        Assert.Equal(50 - 8, enemy.GetHP());
        Assert.False(Has(spell, Upgrade("WW_T01_Upgrade")));
    }

    [Fact]
    public void ConsumedDamageAddsTwicePerSpellPlayedThisBattle()
    {
        var battle = new Battle(fixture, "WW_S31", "WW_S31", "WW_S31", "WW_S25", "WW_S25", "WW_S01");
        var enemy = battle.Enemy(100);
        battle.StartTurn();
        // The first hand is the three WW_S31 and two WW_S25, which leaves WW_S01 to be drawn on
        // the next turn.
        for (int i = 0; i < 3; i++) battle.Play("WW_S31", enemy);
        battle.EndTurn();
        battle.StartTurn();
        int before = enemy.GetHP();
        Assert.True(battle.Play("WW_S01", enemy));
        // WW_S01 deals 10 plus 2 for each of the three spells played earlier, 16 in all.
        Assert.Equal(10 + 2 * 3, before - enemy.GetHP());
    }

    [Fact]
    public void PowerRoomGivesPairPowerToAffectedSpells()
    {
        var battle = new Battle(fixture, "WW_R01", "WW_S31");
        // Among these three allies the expected damage counts two mixed pairs, hence the 2 × 10.
        foreach (var id in new[] { "WW_U01_Character", "WW_U04_Character", "WW_U16_Character" }) battle.Ally(id);
        var enemy = battle.Enemy(100);
        battle.StartTurn();
        Assert.True(battle.Play("WW_R01"));
        Assert.True(battle.Play("WW_S31", enemy));
        Assert.Equal(100 - (5 + 5 + 2 * 10), enemy.GetHP()); // 5 damage + power 5 + 10 per mixed pair
    }

    [Fact]
    public void PowerRoomLeavesUnaffectedCardsUnupgraded()
    {
        var battle = new Battle(fixture, "WW_R01", "WW_T01", "WW_S31");
        battle.StartTurn();
        battle.Play("WW_R01");
        var tome = battle.InHand("WW_T01");
        bool? upgraded = null;
        // The hook runs while WW_T01 is resolving, so upgraded records whether the tome carried
        // the room's upgrade at that moment.
        PlayerInput.ChooseCard = cards => { upgraded = Has(tome, Upgrade("WW_R01_Power")); return cards[0]; };
        Assert.True(battle.Play("WW_T01"));
        Assert.False(upgraded);
    }

    [Theory]
    [InlineData("WW_S31", true)]
    [InlineData("WW_S09", false)]
    public void PairPowerUpgradeShowsOnlyOnCardsRoomPowerAffects(string cardId, bool shown)
    {
        var battle = new Battle(fixture, cardId);
        battle.StartTurn();
        var card = battle.InHand(cardId);
        // The room upgrade is applied directly, so whether it shows depends only on whether room
        // power affects the card.
        CardUpgradeHelper.TryApplyUpgradeToCard(card, null, Upgrade("WW_R01_Power"), true, false, battle.Game, out var power);
        var view = new GameObject("card", typeof(CardUI), typeof(CardUpgradeDisplayContainer));
        view.GetComponent<CardUI>().Show(card, battle.Game.GetCardStatistics());
        var icons = view.GetComponent<CardUpgradeDisplayContainer>();
        icons.DisplayUpgrades(card.GetCardStateModifiers().GetCardUpgrades(), card.GetTemporaryCardStateModifiers().GetCardUpgrades());
        var tooltips = new CardTooltipContainer();
        tooltips.UpdateTooltipsUI(card, battle.Game.GetSaveManager());
        Assert.Equal(shown, icons.Displayed.Contains(power));
        // Icons and tooltips agree: both show the upgrade for WW_S31 and neither does for WW_S09.
        Assert.Equal(shown, tooltips.Tooltips.Any(t => t.title == "WW_R01_Power_Title".Localize()));
    }

    [Fact]
    public void PlatonicRoomRunsItsEffectsAtTurnStart()
    {
        var battle = new Battle(fixture, "WW_R02");
        // A second unit of the same kind on floor 1 serves as the unaffected control.
        var (unit, elsewhere) = (battle.Ally("WW_U04_Character"), battle.Ally("WW_U04_Character", floor: 1));
        battle.StartTurn();
        Assert.True(battle.Play("WW_R02"));
        battle.EndTurn();
        // The room's effects run at turn start, so armor is checked only after a full turn change.
        battle.StartTurn();
        Assert.Equal(2, unit.GetStatusEffectStacks("armor"));
        Assert.Equal(0, elsewhere.GetStatusEffectStacks("armor"));
    }

    [Fact]
    public void PlatonicRoomCutsTheCooldownOfUnitsNextToAMixedPartner()
    {
        var battle = new Battle(fixture, "WW_R02");
        var (wizard, witch, other) = (battle.Ally("WW_U16_Character"), battle.Ally("WW_U13_Character"), battle.Ally("WW_U04_Character"));
        battle.StartTurn();
        // The witch's cooldown is 2 before the room is played, the starting point for the 2 − 1
        // below.
        Assert.Equal(2, witch.GetUnitAbilityCooldown());
        battle.Play("WW_R02");
        // 2 − 1; 0 − 1 held at 1; a witch next to a witch keeps its cooldown
        Assert.Equal((1, 1, 0), (witch.GetUnitAbilityCooldown(), wizard.GetUnitAbilityCooldown(), other.GetUnitAbilityCooldown()));
    }

    [Fact]
    public void ScholarshipHitDiscountsADrawPileCard()
    {
        var battle = new Battle(fixture, "WW_S09", "WW_S31", "WW_S25", "WW_S25", "WW_S25", "WW_S29");
        var enemy = battle.Enemy(50);
        battle.StartTurn();
        // WW_S09 sets up the discount; the next hit, by WW_S31, grants it to the one card in the
        // draw pile, bringing its cost to 0.
        Assert.True(battle.Play("WW_S09", enemy));
        Assert.True(battle.Play("WW_S31", enemy));
        var card = battle.Cards.GetDrawPile().Single();
        Assert.True(Has(card, Upgrade("WW_S09_Discount")));
        Assert.Equal(0, card.GetCost());
    }

    [Fact]
    public void DissertationMarkerFollowsTheLargestRemainingBinding()
    {
        var battle = new Battle(fixture, "WW_S13", "WW_S31");
        var unit = battle.Ally("WW_U04_Character");
        battle.Enemy(50);
        battle.StartTurn();
        Assert.True(battle.Play("WW_S13", unit));
        Assert.Equal(3, unit.GetStatusEffectStacks("ww_dissertation"));
        battle.EndTurn();
        // Three stacks after WW_S13 is played, and one fewer once the turn ends.
        Assert.Equal(2, unit.GetStatusEffectStacks("ww_dissertation"));
    }
}
