using System.Collections.Generic;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>The lightning rod's redirect hooks (JOBS.md §11 WW_U01, H-Redirect) for a card whose first effect buffs an ally.</summary>
[Collection("game")]
public sealed class RedirectTests(GameFixture fixture)
{
    // TEAM: the hooks look for lightning rods among the Heroes. WW_GroundingShield: 4 armor to the ally dropped on,
    // then 3 damage to the enemies in its room (eligible for the lightning rod).
    private (Battle, CardState, CharacterState rod) Setup(int allyFloor, out CharacterState ally)
    {
        var battle = new Battle(fixture, "WW_GroundingShield");
        ally = battle.Ally("WW_U06_Character", allyFloor);
        var rod = battle.Hero("WW_U01_Character");
        battle.StartTurn();
        return (battle, battle.InHand("WW_GroundingShield"), rod);
    }

    [Fact]
    public void TheAllyCardListsAndAcceptsTheLightningRodHero()
    {
        var (battle, card, rod) = Setup(0, out var ally);
        var listed = new List<CharacterState>();
        battle.Combat.GetTargetCharacters(listed, card, rod.GetCurrentRoom(false)); // RedirectUiHook
        Assert.Equal(new[] { ally, rod }, listed);
        // RedirectTeamValidationHook + RedirectCardTeamHook: the card targets Heroes only while the rod is validated
        Assert.True(new CharacterTargetValidator(card).IsValidTarget(rod.GetCurrentRoom(false), new SpawnPointUI(rod.GetSpawnPoint(false))));
        Assert.Equal(Team.Type.Monsters, card.GetTargetedTeamType());
    }

    [Fact]
    public void DroppedOnAnAllyTheBuffAlsoReachesTheLightningRodHero()
    {
        var (battle, _, rod) = Setup(0, out var ally);
        int health = rod.GetHP();
        battle.Play("WW_GroundingShield", ally); // EligibleRedirectHook: the rod gains the armor too, then takes the 3 damage
        Assert.Equal((4, 1, health), (ally.GetStatusEffectStacks("armor"), rod.GetStatusEffectStacks("armor"), rod.GetHP()));
    }

    [Fact]
    public void WithoutALivingAllyInTheRoomNothingWidens()
    {
        var (battle, card, rod) = Setup(1, out _); // the ally stands on another floor
        var room = rod.GetCurrentRoom(false);
        var listed = new List<CharacterState>();
        battle.Combat.GetTargetCharacters(listed, card, room);
        Assert.Empty(listed);
        Assert.False(new CharacterTargetValidator(card).IsValidTarget(room, new SpawnPointUI(rod.GetSpawnPoint(false))));
        int health = rod.GetHP();
        battle.Play("WW_GroundingShield"); // no ally to buff: the rod just takes the damage
        Assert.Equal((0, health - 3), (rod.GetStatusEffectStacks("armor"), rod.GetHP()));
    }
}
