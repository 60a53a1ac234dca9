using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvdaZa;
using TrainworksReloaded.Core;
using Xunit;

namespace EvdaZa.Tests;

/// <summary>The plug-in loaded as the example loads it: Awake on the shipped content, the content build, the ready callback.</summary>
public sealed class GameFixture
{
    public static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
    public ReadyContext Content { get; private set; } = null!;

    public GameFixture() => Load(Folder);

    public void Load(string folder)
    {
        var plugin = new Plugin();
        plugin.Info.Location = Path.Combine(folder, "EvdaZa.dll");
        plugin.Awake();
        Content = ContentBuild.Run(Plugin.Guid, folder);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>One battle in the stand-in game, made from the shipped content.</summary>
public sealed class Battle
{
    public readonly AllGameManagers Game = AllGameManagers.Instance = new AllGameManagers();
    private readonly ReadyContext content;

    public Battle(GameFixture fixture, params string[] deck)
    {
        content = fixture.Content;
        PlayerInput.ChooseCard = cards => cards[0];
        foreach (var id in deck) Game.GetSaveManager().AddCardToDeck(content.GetCard(id));
        Cards.SetupCards();
    }

    public CardManager Cards => Game.GetCardManager();
    public CombatManager Combat => Game.GetCombatManager();

    public CharacterState Ally(string characterId, int floor = 0)
    {
        CharacterState made = null!;
        Coroutines.Run(Game.GetMonsterManager().CreateMonsterState(content.GetCharacter(characterId), null, floor, unit => made = unit));
        return made;
    }

    /// <summary>A unit of the content placed on the enemy (Heroes) side.</summary>
    public CharacterState Hero(string characterId, int floor = 0) => Game.GetHeroManager().AddHero(content.GetCharacter(characterId), floor);

    public CharacterState Enemy(int health = 20, int attack = 0, int floor = 0)
        => Game.GetHeroManager().AddHero(new CharacterData { name = "Enemy", health = health, attackDamage = attack }, floor);

    /// <summary>The living allies on every floor, front first.</summary>
    public List<CharacterState> Allies()
    {
        var allies = new List<CharacterState>();
        Game.GetMonsterManager().AddCharactersToList(allies);
        return allies;
    }

    public void StartTurn() => Coroutines.Run(Cards.DrawHand());
    public void EndTurn() => Coroutines.Run(Combat.EndTurn());

    public CardState InHand(string cardId) => Cards.GetHand().First(c => c.GetCardDataID().EndsWith("-" + cardId));

    /// <summary>Plays the hand card onto the unit (or the floor), as the player would, and runs the play.</summary>
    public bool Play(string cardId, CharacterState? target = null, int floor = 0)
    {
        bool played = Cards.PlayAnyCard(InHand(cardId), target?.GetCurrentRoomIndex() ?? floor, target?.GetSpawnPoint(false));
        Coroutines.RunAll();
        return played;
    }
}
