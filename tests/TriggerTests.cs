/*
 * Tests custom character triggers (kill, overdamage and overheal effects) and the extra credit
 * card that remembers the unit which earned it, including how that link is saved and reloaded
 * through SaveDataRegistry. Each test builds a Battle from the shared fixture with a named deck,
 * places heroes, allies and enemies, then drives turns and card plays. Assertions read HP, armor
 * stacks, card upgrades, the deck in the save manager, or the recorded killer. The "game"
 * collection shares one fixture across these tests, so their battles run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Conductor.Data.Registers;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>Custom triggers (JOBS.md §9) and the Extra Credit save data (§12).</summary>
[Collection("game")]
public sealed class TriggerTests(GameFixture fixture)
{
    /// <summary>The unit the game credits with the victim's death (read by reflection: no other observable).</summary>
    private static CharacterState Killer(CharacterState victim)
    {
        // Covers public and non-public instance members, because both lookups below go by member
        // name on game types.
        const BindingFlags any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        var info = typeof(CharacterState).GetProperty("PrimaryStateInformation", any)!.GetValue(victim)!;
        // A cast of null gives null, so this returns null when no attacker was recorded; the
        // save/load test relies on that.
        return (CharacterState)info.GetType().GetField("lastAttackerCharacter", any)!.GetValue(info)!;
    }

    /// <summary>
    /// Matches by suffix of the upgrade's asset name and is true if any upgrade on the card ends
    /// with the given text.
    /// </summary>
    private static bool Has(CardState card, string upgrade) => card.GetCardStateModifiers().GetCardUpgrades().Any(u => u.GetAssetName().EndsWith(upgrade));

    /// <summary>U08, played from its card, kills a 2 HP enemy with 6 attack: the 4 excess makes a credit.</summary>
    private static (CharacterState Earner, CardState Credit) EarnCredit(Battle battle)
    {
        // With U08's 6 attack, a 2 HP enemy leaves 6 - 2 = 4 excess, which becomes the credit's
        // bonus damage.
        battle.Enemy(health: 2);
        battle.StartTurn();
        battle.Play("WW_U08");
        // Single fails unless U08's unit is the only ally on the field.
        var earner = battle.Allies().Single();
        // The attack and kill happen while the turn ends, so the credit exists only after this
        // call.
        battle.EndTurn();
        Assert.Contains(battle.Cards.GetHand(), ExcessCredit.IsCredit); // the hand has room: the new credit goes there
        // The credit is returned from the save manager's deck state; Single fails if zero or
        // several credits were made.
        return (earner, battle.Game.GetSaveManager().GetDeckState().Single(c => c.GetCardDataID().EndsWith("WW_Token_ExtraCredit")));
    }

    [Fact]
    public void ArcaneSlayUpgradesTheKillingSpell()
    {
        var battle = new Battle(fixture, "WW_S32");
        battle.Hero("WW_U03_Character"); // TEAM: the holder must be on the Heroes team
        var victim = battle.Enemy(health: 5);
        battle.StartTurn();
        var spell = battle.InHand("WW_S32");
        battle.Play("WW_S32", victim);
        Assert.True(victim.IsDestroyed);
        Assert.True(Has(spell, "WW_U03_SlayUpgrade"));
    }

    [Fact]
    public void ArcaneSlayCountsAnOverhealKillForTheHealingSpell()
    {
        var battle = new Battle(fixture, "WW_S29");
        var victim = battle.Enemy(health: 10);
        battle.Hero("WW_U03_Character");
        var healer = battle.Ally("WW_U11_Character");
        battle.StartTurn();
        var spell = battle.InHand("WW_S29");
        // S29 heals 10 and the healer is at full health, so all 10 is overheal; the 10 damage
        // exactly kills the 10 HP victim.
        battle.Play("WW_S29", healer); // 10 overheal: 10 damage to the front enemy
        Assert.True(victim.IsDestroyed);
        Assert.True(Has(spell, "WW_U03_SlayUpgrade"));
    }

    [Fact]
    public void MineMineMineGivesTheKillToTheFirstHolderOnce()
    {
        var battle = new Battle(fixture, "WW_S32");
        var owner = battle.Ally("WW_U05_Character");
        // A second holder of the same character must gain nothing from the same kill.
        var second = battle.Ally("WW_U05_Character");
        var victim = battle.Enemy(health: 5);
        battle.StartTurn();
        battle.Play("WW_S32", victim);
        Assert.Equal(2, owner.GetStatusEffectStacks("armor")); // its own OnKill once; the victim's other OnKill is skipped
        Assert.Equal(0, second.GetStatusEffectStacks("armor"));
    }

    [Theory]
    [InlineData(2, 2)] // 6 attack on 2 HP: excess 4, healed 50%
    [InlineData(3, 1)] // excess 3: the half is floored
    [InlineData(6, 0)] // no excess: no heal
    public void OverdamageFromAnAttackHealsTheRoom(int enemyHealth, int healed)
    {
        var battle = new Battle(fixture);
        var unit = battle.Ally("WW_U06_Character");
        battle.Enemy(health: enemyHealth, attack: 3);
        battle.StartTurn();
        battle.EndTurn();
        // Expected HP is 8 minus the enemy's 3 attack plus the heal; for health 3 that is 8 - 3 +
        // 1 = 6.
        Assert.Equal(8 - 3 + healed, unit.GetHP());
    }

    [Theory]
    [InlineData(4, 4)]  // 12 damage on 4 HP: excess 8, healed 50%
    [InlineData(20, 0)] // the victim lives: no trigger
    public void OverdamageFromASpellHealsTheRoom(int enemyHealth, int healed)
    {
        var battle = new Battle(fixture, "WW_S26");
        var ally = battle.Ally("WW_U04_Character");
        // Dropping to 1 of 8 HP leaves room for the heal to show.
        ally.SetHealth(1, 8);
        battle.StartTurn();
        battle.Play("WW_S26", battle.Enemy(health: enemyHealth));
        // For a 4 HP enemy: 12 damage leaves 8 excess, half is 4, so the ally ends at 1 + 4 = 5.
        Assert.Equal(1 + healed, ally.GetHP());
    }

    [Fact]
    public void OverdamageExtraCreditHitsAsTheUnitThatEarnedIt()
    {
        var battle = new Battle(fixture, "WW_U08");
        var (earner, credit) = EarnCredit(battle);
        // The credit carries exactly one bonus-damage entry, the 4 excess from EarnCredit.
        Assert.Equal(new[] { 4 }, credit.GetCardStateModifiers().GetAdditionalDamage());
        Assert.True(credit.HasTrait(typeof(CardTraitExhaustState))); // WW_U08_CreditUpgrade
        var victim = battle.Enemy(health: 4);
        battle.StartTurn();
        battle.Play("WW_Token_ExtraCredit", victim);
        Assert.True(victim.IsDestroyed);
        // The player plays the card, yet the kill is credited to the unit that earned it.
        Assert.Equal(earner, Killer(victim));
    }

    [Theory]
    [InlineData(10, 10, 10)] // heal 10 at full health: 10 overheal, 1 armor each
    [InlineData(5, 5, 5)]    // armor is capped at the maximum health
    [InlineData(8, 10, 8)]   // only the healing past the missing 2 counts
    [InlineData(1, 20, 0)]   // no overheal: no trigger
    public void OverhealGivesArmor(int health, int maximum, int armor)
    {
        var battle = new Battle(fixture, "WW_S29");
        var unit = battle.Ally("WW_U10_Character");
        // For (8, 10): S29's 10 healing fills the missing 2, so 8 is overheal and 8 armor is
        // given.
        unit.SetHealth(health, maximum);
        battle.StartTurn();
        battle.Play("WW_S29", unit);
        Assert.Equal(armor, unit.GetStatusEffectStacks("armor"));
    }

    [Fact]
    public void OverhealDealsDamage()
    {
        var battle = new Battle(fixture, "WW_S29");
        var unit = battle.Ally("WW_U11_Character");
        var enemy = battle.Enemy(health: 20);
        battle.StartTurn();
        battle.Play("WW_S29", unit);
        // The unit is at full health, so S29's 10 healing is all overheal and takes the 20 HP
        // enemy down to 10.
        Assert.Equal(10, enemy.GetHP());
    }

    [Fact]
    public void ArcaneSlayNeedsAHeroHolderAndASpellKill()
    {
        var battle = new Battle(fixture, "WW_S32", "WW_S01");
        battle.Ally("WW_U03_Character"); // TEAM: an allied holder does not fire
        battle.StartTurn();
        var first = battle.InHand("WW_S32");
        battle.Play("WW_S32", battle.Enemy(health: 5));
        battle.Hero("WW_U03_Character"); // a hero holder does, but only for a kill
        var second = battle.InHand("WW_S01");
        // The 50 HP enemy survives S01, so this spell gets no kill and no upgrade.
        battle.Play("WW_S01", battle.Enemy(health: 50));
        Assert.False(Has(first, "WW_U03_SlayUpgrade"));
        Assert.False(Has(second, "WW_U03_SlayUpgrade"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // the deck shifted: the link is dropped
    public void ExtraCreditLinksSurviveASaveAndAFreshLoad(bool sameDeck)
    {
        // The earning battle is thrown away; only the registry snapshot taken next keeps the link.
        EarnCredit(new Battle(fixture, "WW_U08"));
        var saved = SaveDataRegistry.Save();
        // The false case swaps the deck order, so the credit no longer sits where the saved link
        // expects it.
        var reloaded = sameDeck ? new Battle(fixture, "WW_U08", "WW_Token_ExtraCredit") : new Battle(fixture, "WW_Token_ExtraCredit", "WW_U08");
        // The game's own card save keeps the credit's bonus damage.
        reloaded.Game.GetSaveManager().GetDeckState().Single(c => c.GetCardDataID().EndsWith("WW_Token_ExtraCredit")).GetCardStateModifiers().IncrementAdditionalDamage(4);
        // Loading comes after the fresh battle exists, so the saved links are matched against its
        // deck.
        SaveDataRegistry.Load(saved);
        var victim = reloaded.Enemy(health: 4);
        reloaded.StartTurn();
        // U08 is played first so the earning unit is on the field again when the credit hits.
        reloaded.Play("WW_U08");
        reloaded.Play("WW_Token_ExtraCredit", victim);
        Assert.True(victim.IsDestroyed);
        // A killer is recorded only when the link was restored, that is, only for the same deck
        // order.
        Assert.Equal(sameDeck, Killer(victim) != null);
    }

    [Fact]
    public void ACopyOfACreditKeepsItsLink()
    {
        var battle = new Battle(fixture, "WW_U08");
        var (earner, credit) = EarnCredit(battle);
        // The copy is added to the hand with copyModifiersFromCard set to the credit, and Owner
        // must still resolve to the earner.
        var copy = battle.Cards.AddNewCardCopy(fixture.Content.GetCard("WW_Token_ExtraCredit"), credit, CardPile.Hand, true,
            new CardManager.AddCardUpgradingInfo { copyModifiersFromCard = credit });
        Assert.Equal(earner, ExcessCredit.Owner(copy));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void ExtraCreditNeedsAPoolOfOneCard(int cards)
    {
        var battle = new Battle(fixture);
        var pool = new CardPool();
        // Builds a pool of zero or two credit cards, both outside the one card that generation
        // accepts.
        for (int i = 0; i < cards; i++) pool.cards.Add(fixture.Content.GetCard("WW_Token_ExtraCredit"));
        var state = new CardEffectState();
        // The effect state is set up by hand, with no card or trigger around it, so only its own
        // check of the pool decides the outcome.
        state.Setup(new CardEffectData { effectStateName = nameof(CardEffectOverdamageExtraCredit), paramCardPool = pool, paramInt = 100 }, Team.Type.Monsters, null);
        var parameters = new CardEffectParams { selfTarget = battle.Ally("WW_U08_Character") };
        // Coroutines.Run steps the effect's enumerator, so the exception is thrown inside this
        // call and Assert.Throws can catch it.
        var error = Assert.Throws<InvalidOperationException>(() => Coroutines.Run(((CardEffectBase)state.GetCardEffect()).ApplyEffect(state, parameters, battle.Game, battle.Game)));
        Assert.Equal("Overdamage generation requires exactly one configured card", error.Message);
    }

    [Theory]
    [InlineData("WW_U03")]
    [InlineData("WW_U05")]
    [InlineData("WW_U06")]
    [InlineData("WW_U08")]
    [InlineData("WW_U10")]
    [InlineData("WW_U11")]
    public void TriggerEffectsOutsideTheirTriggerDoNothing(string card)
    {
        var battle = new Battle(fixture, card, "WW_S32");
        var enemy = battle.Enemy();
        battle.StartTurn();
        battle.Play(card);
        var unit = battle.Allies().Single();
        // Dropping to 1 HP leaves room for any heal or armor gain to show in the snapshot.
        unit.SetHealth(1, unit.GetMaxHP());
        // The snapshot joins HP and armor for the unit and the enemy, plus the upgrade count of
        // every deck card, so any change from the effects alters the string.
        string State() => string.Join(";", new[] { unit, enemy }.Select(u => u.GetHP() + "/" + u.GetStatusEffectStacks("armor")))
            + ";" + string.Join(",", battle.Game.GetSaveManager().GetDeckState().Select(c => c.GetCardStateModifiers().GetCardUpgrades().Count));
        var before = State();
        // Takes the effects of every trigger except OnKill and runs them directly with the unit as
        // self target, with no kill, overdamage or overheal behind them.
        var effects = unit.GetSourceCharacterData().triggers.Where(t => t.trigger != CharacterTriggerData.Trigger.OnKill).SelectMany(t => t.effects).Select(data =>
        {
            var state = new CardEffectState();
            state.Setup(data, data.targetTeamType, null);
            return state;
        }).ToList();
        Coroutines.Run(battle.Combat.ApplyEffects(effects, 0, selfTarget: unit));
        Assert.Equal(before, State());
    }
}
