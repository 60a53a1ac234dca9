/*
 * Tests tooltips for units, plugin effects and reserved cards, the log line for a failing tooltip,
 * and the card picker used by WW_U06's archive. Most tests build a Battle, play cards and read
 * TooltipContent ids, titles and bodies from the game's tooltip helpers or from a new
 * CardTooltipContainer. Archive plays WW_U06 and WW_S31, swaps PlayerInput.ChooseCard for a hook
 * that records the cards offered and picks the first, then runs the ability, so later checks find
 * the spell held under the unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvdaZa;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>H-Tooltip: unit, effect and reserved-card tooltips, the tooltip failure log, the pile picker.</summary>
[Collection("game")]
public sealed class TooltipTests(GameFixture fixture)
{
    /// <summary>
    /// GetAdditionalTooltipContents yields tuples, and only their TooltipContent part is kept.
    /// </summary>
    private static List<TooltipContent> UnitTooltips(CharacterState unit)
        => CharacterTooltipHelper.GetAdditionalTooltipContents(unit).Select(t => t.Item1).ToList();

    [Fact]
    public void UnitTooltipShowsItsCardsDescription()
    {
        var battle = new Battle(fixture, "WW_U02");
        battle.StartTurn();
        Assert.True(battle.Play("WW_U02"));
        // The tooltip id joins a fixed prefix, the plugin guid and the card's asset name.
        var tip = Assert.Single(UnitTooltips(battle.Allies().Single()), t => t.tooltipId == "modder.evdaza.effect." + Plugin.Guid + "-Card-WW_U02");
        Assert.Equal(("First Aid Officer", "Heals allies from the damage a spell deals."), (tip.title, tip.body));
    }

    /// <summary>WW_U06's ability archives WW_S31 from the discard pile; the player picks the first card offered.</summary>
    private static (CardState Spell, CharacterState Unit, IReadOnlyList<CardState> Offered) Archive(Battle battle)
    {
        var enemy = battle.Enemy(30);
        battle.StartTurn();
        battle.Play("WW_U06");
        battle.Play("WW_S31", enemy);
        var unit = battle.Allies().Single();
        IReadOnlyList<CardState> offered = null!;
        // The hook records the list the game offers and returns its first card; offered stays null
        // if no choice is asked for.
        PlayerInput.ChooseCard = cards => (offered = cards)[0];
        Assert.True(battle.Cards.PlayAnyCard(unit.GetUnitAbilityCardState(), 0));
        Coroutines.RunAll();
        // The deck order is WW_U06 then WW_S31, so index 1 of the deck state is the archived
        // spell.
        return (battle.Game.GetSaveManager().GetDeckState()[1], unit, offered);
    }

    [Fact]
    public void ArchivePicksFromItsCandidatesAndListsTheSpellUnderTheUnit()
    {
        var battle = new Battle(fixture, "WW_U06", "WW_S31");
        var (spell, unit, offered) = Archive(battle);
        // The screen is opened over the exhausted pile; the candidate from the discard pile is offered.
        Assert.Equal(new[] { spell }, offered);
        // The archived spell sits in the stand-by pile, and the unit's tooltip lists it by its
        // display name.
        Assert.True(battle.Cards.IsCardInStandByPile(spell));
        var tip = Assert.Single(UnitTooltips(unit), t => t.tooltipId == "modder.evdaza.reserved");
        Assert.Equal(("Reserved spells", "Pop Quiz"), (tip.title, tip.body));
    }

    [Fact]
    public void ReservedSpellIsListedInTheRemovedCardsViewWithItsMarker()
    {
        var battle = new Battle(fixture, "WW_U06", "WW_S31");
        var spell = Archive(battle).Spell;
        var screen = new DeckScreen(battle.Game);
        screen.Setup(new DeckScreen.Params { mode = DeckScreen.Mode.REMOVED_CARDS });
        Assert.Equal(new[] { spell }, screen.GetShownCards());

        // The icon container is parented under the card before Show; DisplayUpgrades is given an
        // empty list and null, yet it still shows the reserved marker.
        var card = new GameObject("card", typeof(CardUI)).GetComponent<CardUI>();
        var icons = new GameObject("icons", typeof(CardUpgradeDisplayContainer));
        icons.transform.SetParent(card.transform, false);
        card.Show(spell, battle.Game.GetCardStatistics());
        var display = icons.GetComponent<CardUpgradeDisplayContainer>();
        display.DisplayUpgrades(new(), null);
        Assert.Equal(Plugin.Guid + "-Upgrade-WW_ReservedMarker", Assert.Single(display.Displayed).GetAssetName());

        var tooltips = new CardTooltipContainer();
        tooltips.UpdateTooltipsUI(spell, battle.Game.GetSaveManager());
        Assert.Contains(tooltips.Tooltips, t => t.title == "Reserved" && t.body == "Held back for later.");
    }

    [Fact]
    public void PluginEffectsGainStatusUpgradeAndTraitTooltipsOnce()
    {
        var battle = new Battle(fixture, "WW_S07");
        battle.StartTurn();
        var tooltips = new CardTooltipContainer();
        tooltips.UpdateTooltipsUI(battle.InHand("WW_S07"), battle.Game.GetSaveManager());
        var expected = new[] { "conduit", Plugin.Guid + "-Upgrade-WW_S07_Explosive", nameof(CardTraitDamageOverflow) };
        // Order and count both matter: the status, then the upgrade, then the trait, each exactly
        // once.
        Assert.Equal(expected, tooltips.Tooltips.Select(t => t.tooltipId));
        Assert.Equal(("Explosive", "Excess damage overflows to the next enemy."), (tooltips.Tooltips[2].title, tooltips.Tooltips[2].body));
        // The data overload gives the same.
        var data = fixture.Content.GetCard("WW_S07").GetEffects()[0];
        Assert.Equal(expected, CardTooltipHelper.GetCardEffectTooltipContents(data, battle.Game.GetSaveManager()).Select(t => t.tooltipId));
        // A trait with no text of its own (WW_T01's one-play marker) shows no raw localization key.
        var tome = fixture.Content.GetCard("WW_T01").GetEffects()[0];
        // Keys that were never localized would end in _CardText or _TooltipText; neither may
        // appear as a title or body.
        Assert.DoesNotContain(CardTooltipHelper.GetCardEffectTooltipContents(tome, battle.Game.GetSaveManager()),
            t => new[] { t.title, t.body }.Any(text => text.EndsWith("_CardText") || text.EndsWith("_TooltipText")));
    }

    /// <summary>
    /// Patched in as a Harmony prefix, so every AddTooltipsForCardState call throws before its body
    /// runs.
    /// </summary>
    private static void Fail() => throw new InvalidOperationException("tooltip broke");

    [Fact]
    public void AFailingTooltipOfAClassCardIsLogged()
    {
        var battle = new Battle(fixture, "WW_S31");
        var save = battle.Game.GetSaveManager();
        var harmony = new Harmony("tests.tooltip-fault");
        harmony.Patch(AccessTools.Method(typeof(CardTooltipContainer), nameof(CardTooltipContainer.AddTooltipsForCardState)), prefix: new HarmonyMethod(typeof(TooltipTests), nameof(Fail)));
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            // Both calls pass the exception on: the first uses the WW_S31 deck card, the second a
            // card whose name lacks the plugin guid.
            Assert.Throws<InvalidOperationException>(() => new CardTooltipContainer().UpdateTooltipsUI(save.GetDeckState()[0], save));
            Assert.Throws<InvalidOperationException>(() => new CardTooltipContainer().UpdateTooltipsUI(new CardState(new CardData { name = "other-Card-X" }, save), save));
        }
        finally { Console.SetOut(console); harmony.UnpatchAll("tests.tooltip-fault"); }
        // Exactly one "tooltip failed" line is written, naming the class card, so the other card's
        // failure is not logged.
        var line = Assert.Single(log.ToString().Split('\n'), l => l.Contains("tooltip failed"));
        Assert.EndsWith("W&W tooltip failed: card=" + Plugin.Guid + "-Card-WW_S31; exception=InvalidOperationException", line.TrimEnd());
    }
}
