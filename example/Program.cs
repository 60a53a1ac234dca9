// The start: does the host's part and no more. Like BepInEx it creates the plug-in and calls Awake; like
// the content framework it builds the plug-in's JSON and fires its ready callback; like the game it sets
// up one battle, plays the card named on the command line onto stand-in units and ends the turn.
using EvdaZa;
using TrainworksReloaded.Core;

// The first command-line argument picks the card to play; with no argument the default id is used.
string cardId = args.FirstOrDefault() ?? "WW_S01";

var plugin = new Plugin();
// Location is set before ContentBuild.Run, which builds the content from the directory that holds
// this path.
plugin.Info.Location = typeof(Plugin).Assembly.Location;
plugin.Awake();
var content = ContentBuild.Run(Plugin.Guid, Path.GetDirectoryName(plugin.Info.Location)!);
// A card id the built content does not know stops the run with an ArgumentException.
var cardData = content.GetCard(cardId) ?? throw new ArgumentException("No card " + cardId);

// Whenever the game asks the player to pick among cards, the first card offered is taken.
PlayerInput.ChooseCard = cards => cards.First();
var game = AllGameManagers.Instance = new AllGameManagers();
// The card under test goes into the deck first, followed by four fixed cards, and SetupCards runs
// only after all five are in.
game.GetSaveManager().AddCardToDeck(cardData);
foreach (var id in new[] { "WW_S31", "WW_S30", "WW_S27", "WW_S32" }) game.GetSaveManager().AddCardToDeck(content.GetCard(id));
game.GetCardManager().SetupCards();
// Two friendly units are created in room 0, with no spawner card, and each creation coroutine is
// handed to Coroutines.Run.
foreach (var id in new[] { "WW_U17_Character", "WW_U04_Character" })
    Coroutines.Run(game.GetMonsterManager().CreateMonsterState(content.GetCharacter(id), null, 0));
var enemy = new CharacterData { name = "Enemy", titleKey = "Enemy", attackDamage = 3, health = 20 };
// The same CharacterData is added twice, which puts two enemies with 3 attack and 20 health each
// into room 0.
game.GetHeroManager().AddHero(enemy, 0);
game.GetHeroManager().AddHero(enemy, 0);
Coroutines.Run(game.GetCardManager().DrawHand());
Print("Before the card");

var card = game.GetCardManager().GetHand().First(c => c.GetCardDataID() == cardData.GetID());
// A card whose target team includes Heroes is aimed at the enemies. Any other card is aimed at the
// player's own units, including a card with no effects, whose team is None.
var team = card.GetTargetedTeamType().HasFlag(Team.Type.Heroes) ? Team.Type.Heroes : Team.Type.Monsters;
var targets = new List<CharacterState>();
game.GetRoomManager().GetRoom(0).AddCharactersToList(targets, team);
// The first unit of the chosen team is the target. With no unit, PlayAnyCard gets a null spawn
// point.
Console.WriteLine($"Playing {card.GetTitle()} ({cardId}) onto {targets.FirstOrDefault()?.GetName() ?? "no unit"}: "
    + (game.GetCardManager().PlayAnyCard(card, 0, targets.FirstOrDefault()?.GetSpawnPoint(false)) ? "played" : "refused"));
Coroutines.RunAll();
Print("After the card");
Coroutines.Run(game.GetCombatManager().EndTurn());
Print("After the turn");

// Prints the energy, then every unit of both teams in room 0 as attack/HP/max HP with its status
// stacks, then the card titles in each pile.
void Print(string heading)
{
    Console.WriteLine($"== {heading} (energy {game.GetPlayerManager().GetEnergy()})");
    var units = new List<CharacterState>();
    game.GetRoomManager().GetRoom(0).AddCharactersToList(units, Team.Type.Heroes | Team.Type.Monsters);
    foreach (var unit in units)
    {
        var statuses = new List<CharacterState.StatusEffectStack>();
        // GetStatusEffects appends copies to the list it is given, so each unit gets a fresh list.
        unit.GetStatusEffects(ref statuses);
        Console.WriteLine($"  {unit.GetTeamType(),-8} {unit.GetName(),-24} {unit.GetAttackDamage()}/{unit.GetHP()}/{unit.GetMaxHP()} "
            + string.Join(", ", statuses.Select(s => $"{s.State.GetStatusId()} {s.Count}")));
    }
    var cards = game.GetCardManager();
    foreach (var (pile, list) in new[] { ("hand", cards.GetHand()), ("draw", cards.GetDrawPile()), ("discard", cards.GetDiscardPile()), ("exhausted", cards.GetExhaustedPile()) })
        Console.WriteLine($"  {pile,-9} {string.Join(", ", list.Select(c => c.GetTitle()))}");
}
