/*
 * Checks that the plug-in's hooks change champion titles, card text and tooltips, preview
 * behaviour, carried damage, size notices and load logging. Each test builds a new Battle from the
 * content that the shared "game" collection fixture loads once, then plays cards or applies
 * upgrades and asserts on what the game reports. Tests that turn SaveManager.PreviewMode on also
 * turn it off before asserting, because the plug-in's static state (SpellRules.Pending,
 * AcademicRuntime, PreviewScope) is expected to be restored only then. Static state and patches
 * that one test changes are undone in finally blocks, so later tests in the collection start from
 * a clean slate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdaZa;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>Champion names and paths, pair text, preview, trample, size notice and load diagnostic hooks.</summary>
[Collection("game")]
public sealed class HookTests(GameFixture fixture)
{
    /// <summary>The champion card with the given path upgrades taken, played onto floor 0.</summary>
    private (CardState Card, CharacterState Unit) Champion(string championId, params string[] upgrades)
    {
        // The deck holds only the champion card, so index 0 of the deck state is that card, and
        // upgrading it before StartTurn means the drawn copy already carries the paths.
        var battle = new Battle(fixture, championId);
        var card = battle.Game.GetSaveManager().GetDeckState()[0];
        // The result of each upgrade is discarded, so an upgrade that fails to apply shows up only
        // in the later title or text assertions.
        foreach (var id in upgrades) CardUpgradeHelper.TryApplyUpgradeToCard(card, null, fixture.Content.GetCardUpgrade(id), false, false, battle.Game, out _);
        battle.StartTurn();
        // Single fails if the play made no ally or more than one.
        Assert.True(battle.Play(championId));
        return (card, battle.Allies().Single());
    }

    /// <summary>
    /// Captures everything written to Console while the action runs.
    /// </summary>
    private static string Log(Action action)
    {
        var log = new StringWriter();
        var console = Console.Out;
        // The previous writer is put back in finally, so an action that throws still leaves
        // console output going where it went before.
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// Explosive is taken first and Frat Bro twice, yet the expected name puts "Frat Bro II" first;
    /// both the card title and the placed unit's name must match.
    /// </summary>
    [Fact]
    public void ChampionIsNamedAfterItsTakenPaths()
    {
        var (card, unit) = Champion("WW_C01", "WW_Explosive1", "WW_FratBro1", "WW_FratBro2");
        Assert.Equal("Frat Bro II / Explosive", card.GetTitle());
        Assert.Equal("Frat Bro II / Explosive", unit.GetName());
    }

    /// <summary>
    /// With two first-rank paths both names appear without a numeral; with no path the champion
    /// keeps its own name; a spell keeps its title even when given a path upgrade.
    /// </summary>
    [Theory]
    [InlineData("WW_C02", "WW_TenureOfProtection1,WW_QueenBee1", "Queen Bee / Tenure of Protection")]
    [InlineData("WW_C01", "", "Dean of Complaints")]
    [InlineData("WW_S31", "WW_FratBro1", "Pop Quiz")]
    public void ChampionNameRules(string cardId, string upgrades, string title)
    {
        // The battle has an empty deck and only makes the game instance that the card is created
        // with.
        var battle = new Battle(fixture);
        var card = new CardState(fixture.Content.GetCard(cardId), battle.Game.GetSaveManager());
        foreach (var id in upgrades.Split(',', StringSplitOptions.RemoveEmptyEntries))
            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, fixture.Content.GetCardUpgrade(id), true, false, battle.Game, out _);
        Assert.Equal(title, card.GetTitle());
    }

    [Fact]
    public void ChampionShowsItsPathInTextAndTooltip()
    {
        // One rank of Frat Bro gives 5 conduit for each allied witch, and the card text is just
        // that path's text.
        var (card, unit) = Champion("WW_C01", "WW_FratBro1", "WW_Explosive1");
        Assert.Equal("Gains 5 conduit for each allied witch.", card.GetCardText(null, null));
        // Path() queries the tooltips again on each call, so the later assertion sees the body
        // after the unit's upgrade; exactly one path tooltip must exist.
        TooltipContent Path() => CharacterTooltipHelper.GetAdditionalTooltipContents(unit).Select(t => t.Item1).Single(t => t.tooltipId.StartsWith("modder.evdaza.path."));
        Assert.Equal(("modder.evdaza.path." + Plugin.Guid + "-Upgrade-WW_FratBro1", "Frat Bro", "Gains 5 conduit for each allied witch.", TooltipDesigner.TooltipDesignType.Buff),
            (Path().tooltipId, Path().title, Path().body, Path().designType));
        // The unit's own upgrades count toward the rank.
        var second = new CardUpgradeState();
        second.Setup(fixture.Content.GetCardUpgrade("WW_FratBro2"), true);
        // Rank two doubles the amount from 5 to 10 in the tooltip body.
        Coroutines.Run(unit.ApplyCardUpgrade(second));
        Assert.Equal("Gains 10 conduit for each allied witch.", Path().body);
    }

    [Fact]
    public void PairAssignmentShowsItsMissingKeywordsWhenAMixedPairStands()
    {
        var battle = new Battle(fixture, "WW_S32");
        battle.StartTurn();
        var card = battle.InHand("WW_S32");
        // The card is shown through a CardUI, and Tick refreshes its displayed text from the
        // current board.
        var ui = new GameObject("card", typeof(CardUI)).GetComponent<CardUI>();
        ui.Show(card, battle.Game.GetCardStatistics());
        ui.Tick();
        // With no allies out, no pair stands and only the base text shows.
        Assert.Equal("Deal 6 damage.", ui.DisplayedText);
        battle.Ally("WW_U01_Character");
        battle.Ally("WW_U02_Character");
        ui.Tick();
        // Once the two allies stand, the header names the missing keyword above the base text.
        Assert.Equal("<upgrade>Explosive Attuned</upgrade>" + Environment.NewLine + "Deal 6 damage.", ui.DisplayedText);
    }

    [Fact]
    public void PairAssignmentTextRules()
    {
        var battle = new Battle(fixture, "WW_S32");
        battle.StartTurn();
        var card = battle.InHand("WW_S32");
        battle.Ally("WW_U01_Character");
        battle.Ally("WW_U03_Character");
        // These two allies alone add no header.
        Assert.Equal("Deal 6 damage.", card.GetCardText(null, null));
        battle.Ally("WW_U02_Character");
        battle.Cards.AddTemporaryTraitToCard(card, new CardTraitData { traitStateName = nameof(CardTraitDamageOverflow) });
        // With the third ally and an overflow trait on the card, the header becomes plain
        // "Attuned".
        Assert.Equal("<upgrade>Attuned</upgrade>" + Environment.NewLine + "Deal 6 damage.", card.GetCardText(null, null));
        battle.Cards.GetHand().Remove(card);
        // Taking the card out of the hand removes the header, so it shows only while the card is
        // in hand.
        Assert.Equal("Deal 6 damage.", card.GetCardText(null, null));
    }

    [Fact]
    public void PreviewRestoresThePluginState()
    {
        var battle = new Battle(fixture, "WW_S14");
        battle.StartTurn();
        var card = battle.InHand("WW_S14");
        var save = battle.Game.GetSaveManager();
        save.PreviewMode = true;
        // Running the card's effects in preview queues a "floors" rule in SpellRules.Pending.
        Coroutines.Run(battle.Combat.ApplyEffects(card.GetEffectStates(), 0, card, fromPlayedCard: true));
        Assert.Contains(SpellRules.Pending, rule => rule.Kind == "floors");
        save.PreviewMode = false;
        // Leaving preview must empty the pending rules and leave AcademicRuntime.Turn at 1.
        Assert.Empty(SpellRules.Pending);
        Assert.Equal(1, AcademicRuntime.Turn);
    }

    /// <summary>
    /// Used as a Harmony postfix on the PreviewMode setter, so the setter throws after its own body
    /// has run.
    /// </summary>
    private static void Fail() => throw new InvalidOperationException("setter broke");

    [Fact]
    public void PreviewStateIsRestoredWhenTheSetterThrows()
    {
        var battle = new Battle(fixture);
        var frame = new AcademicRuntime.SpellResolution();
        // A frame is pushed so the test can check that a failed preview entry leaves the frame
        // stack as it found it.
        AcademicRuntime.Frames.Push(frame);
        var harmony = new Harmony("tests.preview-fault");
        harmony.Patch(AccessTools.PropertySetter(typeof(SaveManager), nameof(SaveManager.PreviewMode)), postfix: new HarmonyMethod(typeof(HookTests), nameof(Fail)));
        try
        {
            // Even though the setter throws, PreviewScope must end inactive and the pushed frame
            // must be the only one left.
            Assert.Throws<InvalidOperationException>(() => battle.Game.GetSaveManager().PreviewMode = true);
            Assert.False(PreviewScope.Active);
            Assert.Same(frame, AcademicRuntime.Frames.SingleOrDefault());
        }
        finally { harmony.UnpatchAll("tests.preview-fault"); AcademicRuntime.Frames.Clear(); }
    }

    /// <summary>
    /// Without plug-in state, the preview targets omit the enemy on floor 1; a played WW_S14, the
    /// relic WW_A01 or an ally on floor 2 each widens them to include it.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("floors", true)]
    [InlineData("relic", true)]
    [InlineData("unit", true)]
    public void PreviewTargetsWidenForPluginState(string cause, bool widened)
    {
        var battle = new Battle(fixture, "WW_S14");
        battle.Enemy();
        var upstairs = battle.Enemy(floor: 1);
        battle.StartTurn();
        if (cause == "floors") Assert.True(battle.Play("WW_S14"));
        if (cause == "relic") battle.Game.GetRelicManager().AddRelic(fixture.Content.GetRelic("WW_A01"));
        if (cause == "unit") battle.Ally("WW_U01_Character", 2);
        var targets = new List<CharacterState>();
        TargetHelper.CollectPreviewTargets(battle.Game.GetRoomManager(), targets);
        Assert.Equal(widened, targets.Contains(upstairs));
    }

    [Fact]
    public void EquipmentPreviewKeepsItsOwner()
    {
        var battle = new Battle(fixture, "WW_E02", "WW_S08");
        var ally = battle.Ally("WW_U01_Character");
        battle.StartTurn();
        Assert.True(battle.Play("WW_E02", ally));
        var equipment = ally.GetEquipment().Single();
        var returning = battle.InHand("WW_S08");
        var save = battle.Game.GetSaveManager();
        save.PreviewMode = true;
        // The returning card's effects are previewed as if dropped on the equipped ally; after
        // preview ends, the equipment must still belong to that ally.
        Coroutines.Run(battle.Combat.ApplyEffects(returning.GetEffectStates(), 0, returning, dropLocation: ally.GetSpawnPoint(), fromPlayedCard: true));
        save.PreviewMode = false;
        // The owner is only held privately by the stand-in card.
        Assert.Same(ally, typeof(CardState).GetField("equippedCharacter", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(equipment));
    }

    [Fact]
    public void PluginTrampleSpellCarriesItsExcessOnToTheNextEnemies()
    {
        // The front enemy has 4 HP and the second 3 HP; both must die, and the third loses 3 of
        // its 20.
        var battle = new Battle(fixture, "WW_S27");
        var front = battle.Enemy(4);
        var second = battle.Enemy(3);
        var third = battle.Enemy(20);
        battle.StartTurn();
        Assert.True(battle.Play("WW_S27", front));
        Assert.True(front.IsDead && second.IsDead);
        Assert.Equal(17, third.GetHP());
        // The trait is read from the deck copy, which holds the card's traits after the play.
        var trample = battle.Game.GetSaveManager().GetDeckState()[0].GetTraitStates().OfType<CardTraitTrample>().Single();
        Assert.Equal("Trample: damage past the target carries on to the next enemies.", trample.GetCardTooltipText());
    }

    /// <summary>On a plug-in card that is not one of its spells, each trait ignores the other's carried damage.</summary>
    [Theory]
    [InlineData(nameof(CardTraitTrample), Damage.Type.Overflow, 20)]
    [InlineData(nameof(CardTraitTrample), Damage.Type.Spell, 14)]
    [InlineData(nameof(CardTraitDamageOverflow), Damage.Type.Trample, 20)]
    [InlineData(nameof(CardTraitDamageOverflow), Damage.Type.Spell, 14)]
    public void PluginTrampleAndOverflowDoNotSetEachOtherOff(string trait, Damage.Type type, int behindHp)
    {
        var battle = new Battle(fixture, "WW_C01");
        var card = battle.Game.GetSaveManager().GetDeckState()[0];
        battle.Cards.AddTemporaryTraitToCard(card, new CardTraitData { traitStateName = trait });
        var front = battle.Enemy(4);
        var behind = battle.Enemy(20);
        var state = card.GetTraitStates().Single(t => t.GetType().Name == trait);
        // The trait is called directly with 10 damage on the 4-HP front enemy; a Spell hit carries
        // 10 - 4 = 6 to the enemy behind (20 to 14), while a hit typed as the other trait's carry
        // leaves it at 20.
        Coroutines.Run(state.OnDamageWasApplied(new CardTraitState.ApplyingDamageParameters { damage = 10, targetCharacter = front, damageSourceCard = card, damageType = type }, battle.Game));
        Assert.Equal(behindHp, behind.GetHP());
    }

    [Fact]
    public void SpatialCreditShowsItsNegativeSize()
    {
        var battle = new Battle(fixture, "WW_S23");
        var ally = battle.Ally("WW_U01_Character");
        battle.StartTurn();
        // After WW_S23 is played on the ally, its notice must read "Size -1".
        Assert.True(battle.Play("WW_S23", ally));
        // The notice is only held privately by the stand-in unit.
        Assert.Equal("Size -1", typeof(CharacterState).GetField("notification", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ally));
    }

    [Fact]
    public void UnresolvedSavedClassLogsOneDiagnosticPerMessage()
    {
        // A battle with an empty deck supplies the SaveManager that the class lookups read.
        var save = new Battle(fixture).Game.GetSaveManager();
        var wwClass = fixture.Content.GetClass("WW_Class");
        var log = Log(() =>
        {
            CardPoolHelper.GetCardsToLoadForClass(null, wwClass, save);
            // The repeated call must not log a second line.
            CardPoolHelper.GetCardsToLoadForClass(null, wwClass, save);
            CardPoolHelper.GetCardsToLoadForClass(wwClass, null, save);
            CardPoolHelper.GetCardsToLoadForClass(null, null, save);
        });
        // Splitting on '\n' leaves any '\r' at the line ends, which Contains ignores.
        var lines = log.Split('\n').Where(l => l.Contains("LOAD DIAGNOSTIC")).ToArray();
        // Only two diagnostic lines are expected from the four calls, the second carrying
        // subResolved=False.
        Assert.Equal(2, lines.Length);
        // The version is left unchecked because the expected text ends at "version=".
        Assert.Contains("unresolved main clan; mainId=; subId=; subResolved=True; wwDataReady=True; wwClassId=" + Plugin.Guid + "-Class-WW_Class; version=", lines[0]);
        Assert.Contains("subResolved=False", lines[1]);
    }
}
