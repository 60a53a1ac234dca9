// Stand-in for the game's managers (the game is not rebuilt): the card piles and the card-play path,
// energy, relics, the save and run state, the deck screen and hand selection (which ask the chooser
// the host sets where the game would wait for the player), and the coroutine runner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Where the game would wait for the player to pick a card, it asks this chooser; none picks nothing.</summary>
public static class PlayerInput
{
    public static Func<IReadOnlyList<CardState>, CardState> ChooseCard;
}

/// <summary>Runs the game's coroutines: a yielded IEnumerator runs to its end before the outer one goes on.</summary>
public static class Coroutines
{
    private static readonly Queue<IEnumerator> started = new();

    /// <summary>
    /// Unlike Unity's StartCoroutine, which runs a routine up to its first yield at once, Start
    /// only queues it. Nothing of it runs until RunAll, which then runs every queued routine to its
    /// end in one call, in the order they were started.
    /// </summary>
    public static void Start(IEnumerator routine) => started.Enqueue(routine);

    public static void RunAll() { while (started.Count > 0) Run(started.Dequeue()); }

    public static void Run(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        for (long steps = 0; stack.Count > 0; steps++)
        {
            if (steps > 1_000_000) throw new InvalidOperationException("A coroutine never finished.");
            var top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            // Any other yielded value, such as null or a wait object, is not waited on over frames
            // as Unity would. The loop just steps the same routine again.
            if (top.Current is IEnumerator inner) stack.Push(inner);
        }
    }
}

public static class CoreUtil
{
    private static readonly Random random = new();
    public static T RandomElement<T>(T[] array) => array[random.Next(array.Length)];
    internal static int RandomIndex(int count) => random.Next(count);
}

public sealed class RemoveFromStandByCondition
{
    private readonly Func<CardPile> destination;
    public RemoveFromStandByCondition(Func<CardPile> destination) { this.destination = destination; }
    internal CardPile Destination() => destination();
}

public sealed class CardManager
{
    public sealed class DiscardCardParams
    {
        public CardState discardCard;
        public bool wasPlayed;
        public bool triggeredByCard;
        public CardState triggeredCard;
        public HandUI.DiscardEffect overrideDiscardEffect;
        public Type outSuppressTraitOnDiscard;
    }

    public sealed class AddCardUpgradingInfo
    {
        public bool tempCardUpgrade;
        public CardState upgradingCardSource;
        public bool ignoreTempUpgrades;
        public CardState copyModifiersFromCard;
    }

    private const int HandSize = 10, BaseDraw = 5;
    private readonly AllGameManagers allGameManagers;
    private readonly List<CardState> drawPile = new(), hand = new(), discardPile = new(), exhaustedPile = new();
    private readonly Dictionary<CardState, RemoveFromStandByCondition> pileStandBy = new();
    private readonly List<CardUpgradeState> nextDrawUpgrades = new();
    private readonly Stack<CardState> inPlay = new();
    private readonly List<Action> selectionCompleted = new();
    private int drawCountModifier;
    private bool drawingDisabledThisTurn;
    internal bool handSelectionActive;

    internal CardManager(AllGameManagers all) { allGameManagers = all; }

    public List<CardState> GetHand(bool includeSelected = false) => hand;
    public List<CardState> GetDrawPile() => drawPile;
    public List<CardState> GetDiscardPile() => discardPile;
    public List<CardState> GetExhaustedPile() => exhaustedPile;
    public bool GetBelowHandSize() => hand.Count < HandSize;
    public bool GetDrawingDeckCardsDisabledThisTurn() => drawingDisabledThisTurn;
    public bool IsCardInStandByPile(CardState card) => pileStandBy.ContainsKey(card);
    internal bool IsInPlay(CardState card) => inPlay.Contains(card);
    public void AdjustDrawCountModifier(int amount) => drawCountModifier += amount;
    public void AddTempCardUpgradeToNextDrawnCard(CardUpgradeState upgrade) => nextDrawUpgrades.Add(upgrade);
    public void RefreshCardInHand(CardState card, bool a = false, bool b = false, bool c = false) => card.UpdateCardBodyText();

    private void Take(CardState card)
    {
        drawPile.Remove(card); hand.Remove(card); discardPile.Remove(card); exhaustedPile.Remove(card); pileStandBy.Remove(card);
    }

    /// <summary>A card bound for the hand goes to the discard pile when the hand is full.</summary>
    private void Put(CardState card, CardPile pile)
    {
        Take(card);
        if (pile == CardPile.DeckPileRandom) drawPile.Insert(CoreUtil.RandomIndex(drawPile.Count + 1), card);
        else if (GetBelowHandSize()) hand.Add(card);
        else discardPile.Add(card);
    }

    /// <summary>Starts a battle: the deck becomes the draw pile, in order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCards()
    {
        drawPile.Clear(); hand.Clear(); discardPile.Clear(); exhaustedPile.Clear(); pileStandBy.Clear();
        // The draw pile keeps the deck's order as the save manager holds it, where the game
        // shuffles the deck when a battle starts. Draws here therefore follow the deck's order.
        drawPile.AddRange(allGameManagers.GetSaveManager().GetDeckState());
        allGameManagers.GetCardStatistics().Reset();
    }

    /// <summary>Starts the player's turn: energy is refilled and the hand drawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DrawHand()
    {
        allGameManagers.GetCombatManager().playerActionPhase = true;
        allGameManagers.GetPlayerManager().Refill();
        allGameManagers.GetCardStatistics().Turn++;
        DrawCards(BaseDraw + drawCountModifier);
        drawCountModifier = 0;
        yield break;
    }

    /// <summary>Draws from the top of the draw pile, shuffling the discard pile in when it runs out.</summary>
    public void DrawCards(int numCards, CardState drawSource = null, CardType cardType = CardType.Any)
    {
        for (int i = 0; i < numCards && GetBelowHandSize(); i++)
        {
            // The discard pile goes under as it lies. It is not shuffled, as the game does when
            // the draw pile runs out, so the cards come back in the order they were discarded.
            if (drawPile.Count == 0 && cardType == CardType.Any) { drawPile.AddRange(discardPile); discardPile.Clear(); }
            var card = drawPile.FirstOrDefault(c => cardType == CardType.Any || c.GetCardType() == cardType);
            if (card == null) return;
            Put(card, CardPile.Hand);
            foreach (var upgrade in nextDrawUpgrades) CardUpgradeHelper.TryApplyUpgradeToCard(card, null, upgrade, true, allGameManagers);
            nextDrawUpgrades.Clear();
        }
    }

    public void DrawSpecificCard(CardState card, bool showAnimation, HandUI.DrawSource drawSource) => Put(card, CardPile.Hand);

    internal IEnumerator DiscardHandAtEndOfTurn()
    {
        foreach (var card in hand.ToArray())
        {
            if (card.HasTrait(typeof(CardTraitFreeze))) continue;
            Take(card);
            (card.HasTrait(typeof(CardTraitEphemeral)) ? exhaustedPile : discardPile).Add(card);
        }
        yield break;
    }

    /// <summary>
    /// Accepts a card the player can play now: in hand (or a unit's ability), playable, affordable, and
    /// with every effect able to apply. The play itself then runs as a coroutine.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayAnyCard(CardState cardState, int selectedRoom = -1, SpawnPoint dropLocation = null)
    {
        var rooms = allGameManagers.GetRoomManager();
        if (selectedRoom < 0) selectedRoom = rooms.GetSelectedRoom();
        bool ability = cardState.IsUnitAbility();
        var owner = ability ? AllUnits().FirstOrDefault(u => u.GetUnitAbilityCardState() == cardState) : null;
        if (ability ? owner == null : !hand.Contains(cardState)) return false;
        if (cardState.HasTrait(typeof(CardTraitUnplayable))) return false;
        var player = allGameManagers.GetPlayerManager();
        int cost = ability ? 0 : cardState.IsConsumeRemainingEnergyCostType() ? player.GetEnergy()
            : cardState.GetCost(allGameManagers.GetCardStatistics(), allGameManagers.GetMonsterManager(), allGameManagers.GetRelicManager(), rooms.GetRoom(selectedRoom));
        if (cost > player.GetEnergy()) return false;
        foreach (var state in cardState.GetEffectStates())
        {
            var parameters = new CardEffectParams { playedCard = cardState, selectedRoom = selectedRoom, dropLocation = dropLocation, characterThatActivatedAbility = owner };
            TargetHelper.CollectTargets(state, parameters, allGameManagers);
            if (!((CardEffectBase)state.GetCardEffect()).TestEffect(state, parameters, allGameManagers)) return false;
        }
        Coroutines.Start(PlayCard(cardState, selectedRoom, dropLocation, cost, owner));
        return true;
    }

    private IEnumerable<CharacterState> AllUnits()
    {
        var all = new List<CharacterState>();
        allGameManagers.GetMonsterManager().AddCharactersToList(all);
        return all;
    }

    private IEnumerator PlayCard(CardState card, int room, SpawnPoint dropLocation, int cost, CharacterState owner)
    {
        var combat = allGameManagers.GetCombatManager();
        var roomState = allGameManagers.GetRoomManager().GetRoom(room);
        if (owner == null) { allGameManagers.GetPlayerManager().AddEnergy(-cost); Take(card); }
        card.SetLastPlayedCost(cost);
        var upgraders = roomState?.GetRoomStateModifiersFromTrainRoomAttachments<RoomStateSpellUpgradeModifier>(Team.Type.Monsters) ?? new();
        inPlay.Push(card);
        try
        {
            foreach (var upgrader in upgraders) upgrader.Apply(card, this, allGameManagers.GetRelicManager());
            if (card.Data.spawnCharacterData != null)
                yield return allGameManagers.GetMonsterManager().CreateMonsterState(card.Data.spawnCharacterData, card, room, null, SpawnMode.Summon, dropLocation);
            foreach (var modifier in card.Data.roomModifiers) roomState?.Attach(modifier);
            yield return combat.ApplyEffects(card.GetEffectStates(), room, card, false, dropLocation, null, owner, fromPlayedCard: true);
            foreach (var trait in card.GetTraitStates().ToArray()) yield return trait.OnCardPlayed(card, allGameManagers);
            allGameManagers.GetCardStatistics().Record(CardStatistics.TrackedValueType.PlayedCards, card.GetCardType());
            yield return combat.RunTriggerQueue();
        }
        finally
        {
            inPlay.Pop();
            foreach (var upgrader in upgraders) upgrader.Release();
        }
        if (owner == null && !IsCardInStandByPile(card) && !hand.Contains(card) && !drawPile.Contains(card) && !discardPile.Contains(card) && !exhaustedPile.Contains(card))
            yield return DiscardCard(new DiscardCardParams { discardCard = card, wasPlayed = true });
        yield return allGameManagers.GetRelicManager().ApplyCardPlayedRelicEffects(card);
    }

    /// <summary>A played card with Exhaust goes to the exhausted pile unless that trait is suppressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DiscardCard(DiscardCardParams discardCardParams)
    {
        var card = discardCardParams.discardCard;
        Take(card);
        bool exhaust = discardCardParams.wasPlayed && card.HasTrait(typeof(CardTraitExhaustState)) && discardCardParams.outSuppressTraitOnDiscard != typeof(CardTraitExhaustState);
        (exhaust ? exhaustedPile : discardPile).Add(card);
        if (exhaust) allGameManagers.GetCardStatistics().Record(CardStatistics.TrackedValueType.ExhaustedCards, card.GetCardType());
        yield break;
    }

    public IEnumerator ConsumeCardWithoutPlaying(DiscardCardParams discardCardParams)
    {
        Take(discardCardParams.discardCard);
        exhaustedPile.Add(discardCardParams.discardCard);
        allGameManagers.GetCardStatistics().Record(CardStatistics.TrackedValueType.ExhaustedCards, discardCardParams.discardCard.GetCardType());
        yield break;
    }

    public void RestoreExhaustedOrEatenCard(CardState card) { if (exhaustedPile.Remove(card)) discardPile.Add(card); }
    public void MoveToStandByPile(CardState card) { Take(card); pileStandBy[card] = null; }
    public void ChangeStandbyCondition(CardState card, RemoveFromStandByCondition condition) { if (pileStandBy.ContainsKey(card)) pileStandBy[card] = condition; }

    /// <summary>A card on stand-by with a condition leaves for the pile the condition names.</summary>
    private IEnumerator CheckStandByConditions(CharacterState character, CardState card)
    {
        if (pileStandBy.TryGetValue(card, out var condition) && condition != null) Put(card, condition.Destination());
        yield break;
    }

    /// <summary>A card leaving stand-by goes to the given pile, or else to the discard pile.</summary>
    internal void LeaveStandBy(CardState card, CardPile? pile)
    {
        if (!pileStandBy.Remove(card)) return;
        if (pile is { } destination) Put(card, destination); else discardPile.Add(card);
    }

    public void AddTemporaryTraitToCard(CardState card, CardTraitData traitData, bool a = false, bool b = false, bool c = false)
    {
        if (CardTraitState.Create(traitData, card) is { } trait) card.GetTemporaryCardStateModifiers().GetTemporaryTraits().Add(trait);
        card.UpdateCardBodyText();
    }

    /// <summary>A new card; one added to the deck stays for the rest of the run.</summary>
    public CardState AddNewCard(CardData cardData, CardPile pileType, bool isTemporary = false, bool addToDeck = false, CardUpgradeState upgrade = null, bool animate = true)
    {
        var card = new CardState(cardData, allGameManagers.GetSaveManager(), isTemporary);
        if (upgrade != null) card.GetCardStateModifiers().AddUpgrade(upgrade);
        if (addToDeck) allGameManagers.GetSaveManager().GetDeckState().Add(card);
        Put(card, pileType);
        return card;
    }

    /// <summary>A new card copying the source's upgrades (its temporary ones too, unless ignored).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CardState AddNewCardCopy(CardData cardData, CardState sourceCardState, CardPile pileType, bool isTemporary, AddCardUpgradingInfo upgradingInfo = null, bool animate = true)
    {
        if (cardData == null) return null;
        var copy = new CardState(cardData, allGameManagers.GetSaveManager(), true);
        if (upgradingInfo?.copyModifiersFromCard is { } from)
        {
            var target = upgradingInfo.tempCardUpgrade ? copy.GetTemporaryCardStateModifiers() : copy.GetCardStateModifiers();
            foreach (var upgrade in from.GetCardStateModifiers().GetCardUpgrades()) target.AddUpgrade(upgrade);
            if (!upgradingInfo.ignoreTempUpgrades) foreach (var upgrade in from.GetTemporaryCardStateModifiers().GetCardUpgrades()) target.AddUpgrade(upgrade);
        }
        Put(copy, pileType);
        return copy;
    }

    /// <summary>Offers the hand cards the filter lets through to the chooser and hands on the pick.</summary>
    public IEnumerator SelectCardFromHand(HandSelectionUI.Params parameters)
    {
        handSelectionActive = true;
        try
        {
            var options = hand.Where(c => !parameters.filterCallback(c)).ToList();
            var chosen = options.Count == 0 ? null : PlayerInput.ChooseCard?.Invoke(options);
            if (chosen != null && options.Contains(chosen)) yield return parameters.cardChosenCallback(chosen, this);
        }
        finally { handSelectionActive = false; }
        foreach (var completed in selectionCompleted.ToArray()) completed();
        selectionCompleted.Clear();
    }

    /// <summary>Runs once the hand selection is closed: at once when none is open.</summary>
    public void AddSelectCardFromHandOnCompletedCallback(Action callback)
    {
        if (handSelectionActive) selectionCompleted.Add(callback); else callback();
    }
}

public sealed class HandUI
{
    public enum DiscardEffect { Default, Consume }
    public enum DrawSource { Default, AutomaticAtStartOfTurn }
    private readonly CardManager cards;
    internal HandUI(CardManager cards) { this.cards = cards; }
    public bool IsHandSelectionActive() => cards.handSelectionActive;
}

public sealed class HandSelectionUI
{
    public sealed class Params
    {
        public string descriptionKey;
        public Func<CardState, bool> filterCallback;
        public Func<CardState, CardManager, IEnumerator> cardChosenCallback;
        public bool disableIneligibleCards;
        public CardUI.CardUIState selectionHandState;
    }
}

public sealed class PlayerManager
{
    private const int MaxEnergy = 3;
    private int energy;
    public int GetEnergy() => energy;
    public void AddEnergy(int amount, bool showNotification = false) => energy = Math.Max(0, energy + amount);
    internal void Refill() => energy = MaxEnergy;
}

public sealed class RelicEffectParams { }

public interface ITurnPhaseEndOfBattleRelicEffect
{
    void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}

public abstract class RelicEffectBase
{
    protected RelicEffectData _srcRelicEffectData;
    public RelicData SourceRelicData { get; private set; }
    internal int TriggerCount;

    internal void Initialize(RelicData relic, RelicEffectData effect) { SourceRelicData = relic; _srcRelicEffectData = effect; }
    public virtual PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public virtual void AppendConditionCountDisplay(StringBuilder builder, CardStatistics cardStatistics) { }
    public bool AreConditionsTrue(CardStatistics cardStatistics) => true;
    public void OnTrigger(CardStatistics cardStatistics) => TriggerCount++;
    public void NotifyRelicTriggeredScreenCenter(RelicManager relicManager, float delay = 0f) => relicManager.TriggeredRelics.Add(SourceRelicData);
}

public sealed class RelicManager
{
    private readonly List<RelicEffectBase> effects = new();
    /// <summary>The relics that showed their triggered notice, in order.</summary>
    public List<RelicData> TriggeredRelics { get; } = new();

    /// <summary>Adds a relic, making each of its effects from its class name.</summary>
    public void AddRelic(RelicData relic)
    {
        foreach (var data in relic.effects)
        {
            var effect = (RelicEffectBase)Activator.CreateInstance(ShinyShoe.TypeNameCache.GetType(data.relicEffectClassName));
            effect.Initialize(relic, data);
            effects.Add(effect);
        }
    }

    public List<T> GetRelicEffects<T>(List<T> list) { list.AddRange(effects.OfType<T>()); return list; }

    /// <summary>The relic pass after a card is played; the stand-in's own relics add nothing to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ApplyCardPlayedRelicEffects(CardState cardState) { yield break; }

    public IEnumerator CharacterFloorRearranged(CharacterState character, CardState card) { yield break; }

    /// <summary>Ends a battle for the relics that act then.</summary>
    public void ApplyEndOfBattleEffects(ScenarioData scenario, ICoreGameManagers core)
    {
        foreach (var effect in effects.OfType<ITurnPhaseEndOfBattleRelicEffect>()) effect.ApplyEffectEndOfBattle(scenario, new RelicEffectParams(), core);
    }
}

public sealed class RunState
{
    public int loopIndex;
    public int currentDistance;
    public int GetLoopIndex() => loopIndex;
    public int GetCurrentDistance() => currentDistance;
}

public sealed class SaveData
{
    public enum GameSequence { Map, Battle }
    public string mainClassId = "", subClassId = "";
    public string GetMainClassID() => mainClassId;
    public string GetSubClassID() => subClassId;
}

public static class MetagameSaveData
{
    public enum TrackedValue { UnitPositionsChangedInBattle, UnitsAffectedByEffectsThatChangeUnitPositions }
}

public sealed class SaveManager
{
    private bool previewMode;
    private readonly List<CardState> deck = new();
    private readonly Dictionary<MetagameSaveData.TrackedValue, int> trackedValues = new();
    private readonly RunState runState = new();
    private readonly string runId = Guid.NewGuid().ToString("N");
    internal SaveData.GameSequence gameSequence = SaveData.GameSequence.Battle;
    internal int gold, dragonsHoard;

    public static bool IsInUndoModeStatic { get; set; }
    public bool PreviewMode { get => previewMode; [MethodImpl(MethodImplOptions.NoInlining)] set => previewMode = value; }
    private SaveData ActiveSaveData { get; } = new();
    public CharacterData ActivePyreCharacter { get; set; }

    public SaveData.GameSequence GetGameSequence() => gameSequence;
    public List<CardState> GetDeckState() => deck;
    public string GetRunId() => runId;
    public RunState GetRunState() => runState;
    /// <summary>The ring shown to the player, counted from 1.</summary>
    public int GetDisplayDistance() => runState.currentDistance + 1;
    public CharacterData GetActiveSavePyreCharacterData() => ActivePyreCharacter;
    public void IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue value) => trackedValues[value] = GetTrackedValue(value) + 1;
    public int GetTrackedValue(MetagameSaveData.TrackedValue value) => trackedValues.TryGetValue(value, out var count) ? count : 0;
    /// <summary>Unlocks would be granted here; the stand-in has none to grant.</summary>
    public void CheckForNewUnlocks() { }

    /// <summary>Adds a card of this data to the run's deck.</summary>
    public CardState AddCardToDeck(CardData data)
    {
        var card = new CardState(data, this);
        deck.Add(card);
        return card;
    }
}

public interface ISystemManagers
{
    ScreenManager GetScreenManager();
}

public interface ICoreGameManagers
{
    AllGameData GetAllGameData();
    CardManager GetCardManager();
    CardStatistics GetCardStatistics();
    CombatManager GetCombatManager();
    HandUI GetHandUI();
    HeroManager GetHeroManager();
    MonsterManager GetMonsterManager();
    PlayerManager GetPlayerManager();
    RelicManager GetRelicManager();
    RoomManager GetRoomManager();
    SaveManager GetSaveManager();
}

/// <summary>One battle's managers. The host makes one and sets it as Instance.</summary>
public sealed class AllGameManagers : ICoreGameManagers, ISystemManagers
{
    public static AllGameManagers Instance { get; set; }

    private readonly AllGameData allGameData = new();
    private readonly CardManager cardManager;
    private readonly CardStatistics cardStatistics = new();
    private readonly CombatManager combatManager;
    private readonly HandUI handUI;
    private readonly HeroManager heroManager;
    private readonly MonsterManager monsterManager;
    private readonly PlayerManager playerManager = new();
    private readonly RelicManager relicManager = new();
    private readonly RoomManager roomManager;
    private readonly SaveManager saveManager = new();
    private readonly ScreenManager screenManager;

    public AllGameManagers(int roomCount = 4)
    {
        cardManager = new CardManager(this);
        combatManager = new CombatManager(this);
        handUI = new HandUI(cardManager);
        heroManager = new HeroManager(this);
        monsterManager = new MonsterManager(this);
        roomManager = new RoomManager(roomCount);
        screenManager = new ScreenManager(this);
    }

    public bool AreMainSceneOnlyManagersInitialized() => true;
    public ICoreGameManagers GetCoreManagers() => this;
    public AllGameData GetAllGameData() => allGameData;
    public CardManager GetCardManager() => cardManager;
    public CardStatistics GetCardStatistics() => cardStatistics;
    public CombatManager GetCombatManager() => combatManager;
    public HandUI GetHandUI() => handUI;
    public HeroManager GetHeroManager() => heroManager;
    public MonsterManager GetMonsterManager() => monsterManager;
    public PlayerManager GetPlayerManager() => playerManager;
    public RelicManager GetRelicManager() => relicManager;
    public RoomManager GetRoomManager() => roomManager;
    public SaveManager GetSaveManager() => saveManager;
    public ScreenManager GetScreenManager() => screenManager;
}

public sealed class ScreenManager
{
    private readonly AllGameManagers all;
    internal ScreenManager(AllGameManagers all) { this.all = all; }

    /// <summary>Opening the deck screen hands it to the caller, then shows it to the player.</summary>
    public void SetScreenActive(ScreenName screen, bool active, Action<object> onScreenActive = null)
    {
        if (!active || screen != ScreenName.Deck) return;
        var deck = new DeckScreen(all);
        onScreenActive?.Invoke(deck);
        deck.Present();
    }
}

public sealed class DeckScreen
{
    public enum Mode { CustomCards, REMOVED_CARDS }

    public sealed class Params
    {
        public Mode mode;
        public TargetMode targetMode;
        public CardType cardTypeFilter = CardType.Any;
        public bool showCancel;
        public bool excludeFilteredOutCards;
        public Func<CardState, bool> filterFunc;
        public string instructionsKey;
        public bool includeTemporaryCardsInBattle;
    }

    private readonly AllGameManagers all;
    private Mode mode;
    private Params parameters = new();
    private readonly List<Action> cancelled = new();
    private readonly List<Action<CardState>> chosen = new();

    public DeckScreen(AllGameManagers all) { this.all = all; }

    public void Setup(Params screenParams) { parameters = screenParams; mode = screenParams.mode; }
    public void AddDeckScreenCancelCallback(Action callback) => cancelled.Add(callback);
    public void AddDeckScreenCardStateChosenDelegate(Action<CardState> callback) => chosen.Add(callback);

    /// <summary>The cards of the pile the screen was opened on, of the filtered type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<CardState> CollectCardsForSelection()
    {
        var cards = all.GetCardManager();
        IEnumerable<CardState> pile = parameters.targetMode switch
        {
            TargetMode.Hand => cards.GetHand(),
            TargetMode.ExhaustedPile => cards.GetExhaustedPile(),
            _ => cards.GetDrawPile().Concat(cards.GetDiscardPile()),
        };
        return pile.Where(c => parameters.cardTypeFilter == CardType.Any || c.GetCardType() == parameters.cardTypeFilter).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<CardState> CollectCardsForMode() => mode == Mode.REMOVED_CARDS ? all.GetCardManager().GetExhaustedPile().ToList() : CollectCardsForSelection();

    /// <summary>The cards the screen shows.</summary>
    public List<CardState> GetShownCards() => CollectCardsForMode()
        .Where(c => !parameters.excludeFilteredOutCards || parameters.filterFunc == null || !parameters.filterFunc(c)).ToList();

    internal void Present()
    {
        var options = GetShownCards();
        var card = options.Count == 0 ? null : PlayerInput.ChooseCard?.Invoke(options);
        if (card != null && options.Contains(card)) foreach (var callback in chosen.ToArray()) callback(card);
        else foreach (var callback in cancelled.ToArray()) callback();
    }
}

public static class CardPoolHelper
{
    /// <summary>The cards of the run's main and sub class.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<CardData> GetCardsToLoadForClass(ClassData mainClass, ClassData subClass, SaveManager saveManager)
        => AllGameData.Cards.Values.Where(c => c.linkedClass != null && (c.linkedClass == mainClass || c.linkedClass == subClass)).ToList();
}
