// Stand-in for the game's rooms and combat (the game is not rebuilt): floors holding units in order,
// spawning and removal, room modifiers, effect application with target collection, damage, the
// trigger queue and the unit turns of a combat round.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a list of floors, the last one being the pyre, each holding a hero row and a monster row
/// ordered front to back; units are placed, reordered and removed through the hero and monster
/// managers, which also reset each unit's spawn point to its place in the row. Card effects get
/// their targets from TargetHelper, are tested and are then applied, while damage first passes
/// through the traits of the responsible card. Triggers wait in a first-in, first-out queue until
/// it is run. Ending the turn discards the hand, then on each non-pyre floor from index 0 upward
/// the front hero and then the front monster take their turns, and finally the queue is run. While
/// an attack is resolving, units reported through DeferRemoval are collected and removed only after
/// the attacker's attack notice; the previous list is restored afterwards, so each nested attack
/// keeps its own list.
/// </summary>
public sealed class SpawnPoint
{
    internal CharacterState character;
    private readonly Vector3 position;
    internal SpawnPoint(Vector3 position) { this.position = position; }
    public CharacterState GetCharacterState() => character;
    public Vector3 GetPosition() => position;
}

public interface IRoomStateModifier { }

public class RoomStateModifierBase : IRoomStateModifier
{
    private RoomModifierData data;
    internal void Initialize(RoomModifierData roomModifierData) => data = roomModifierData;
    public RoomModifierData GetRoomModifierData() => data;
}

public sealed class CardsModifiedTracker
{
    private readonly List<(CardState Card, CardUpgradeState Upgrade)> modified = new();

    public void AddUpgradeToCard(CardState card, CardUpgradeData upgradeData, CardManager cardManager, RelicManager relicManager)
    {
        var upgrade = new CardUpgradeState();
        upgrade.Setup(upgradeData, false);
        card.GetTemporaryCardStateModifiers().AddUpgrade(upgrade);
        modified.Add((card, upgrade));
    }

    internal void RemoveAll()
    {
        foreach (var (card, upgrade) in modified) card.RemoveUpgrade(upgrade, card.GetTemporaryCardStateModifiers());
        modified.Clear();
    }
}

/// <summary>Upgrades the cards played in its room while they resolve.</summary>
public class RoomStateSpellUpgradeModifier : RoomStateModifierBase
{
    protected readonly CardsModifiedTracker _cardsWeHaveModified = new();
    public CardUpgradeData GetParamCardUpgradeData() => GetRoomModifierData().paramCardUpgradeData;

    protected virtual bool ApplyRoomUpgrade(CardState card, CardManager cardManager, RelicManager relicManager)
    {
        if (card.GetCardType() != CardType.Spell || GetParamCardUpgradeData() == null) return false;
        _cardsWeHaveModified.AddUpgradeToCard(card, GetParamCardUpgradeData(), cardManager, relicManager);
        return true;
    }

    internal bool Apply(CardState card, CardManager cardManager, RelicManager relicManager) => ApplyRoomUpgrade(card, cardManager, relicManager);
    internal void Release() => _cardsWeHaveModified.RemoveAll();
}

public static class RoomStateHealSpellCostModifier
{
    public static readonly List<Type> OtherHealingCardEffects = new();
}

public sealed class RoomState
{
    private const int Capacity = 7;
    private readonly int index;
    private readonly bool pyre;
    private readonly List<CharacterState> heroes = new(), monsters = new();
    private readonly List<RoomStateModifierBase> attachments = new();

    internal RoomState(int index, bool pyre) { this.index = index; this.pyre = pyre; }

    public int GetRoomIndex() => index;
    public bool GetIsPyreRoom() => pyre;
    public bool IsRoomEnabled() => true;
    public bool IsRoomSummonBlocked(RelicManager relicManager) => false;
    public Vector3 GetPosition() => new Vector3(0, index * 100, 0);

    internal List<CharacterState> Characters(Team.Type team) => team == Team.Type.Heroes ? heroes : monsters;
    internal IEnumerable<CharacterState> AllCharacters() => heroes.Concat(monsters).ToArray();

    public void AddCharactersToList(List<CharacterState> list, Team.Type team, bool includeDead = false, bool includeDestroyed = false)
    {
        foreach (var type in new[] { Team.Type.Heroes, Team.Type.Monsters })
            if (team.HasFlag(type))
                list.AddRange(Characters(type).Where(c => (includeDead || !c.IsDead) && (includeDestroyed || !c.IsDestroyed)));
    }

    public bool WillBeAtCapacity(Team.Type team, int size) => Characters(team).Sum(c => c.Size) + size > Capacity;

    public void RearrangeCharacter(Team.Type team, int fromIndex, int toIndex)
    {
        var list = Characters(team);
        if (fromIndex < 0 || fromIndex >= list.Count) return;
        var unit = list[fromIndex];
        list.RemoveAt(fromIndex);
        list.Insert(Math.Clamp(toIndex, 0, list.Count), unit);
    }

    /// <summary>Each unit's spawn point is set to its place in the row.</summary>
    public void UpdateSpawnPointPositions(Team.Type team, int ignoreIndex = -1, bool instant = false)
    {
        var list = Characters(team);
        for (int i = 0; i < list.Count; i++) list[i].SetSpawnPoint(new SpawnPoint(new Vector3(i, index * 100, 0)));
    }

    public List<T> GetRoomStateModifiersFromTrainRoomAttachments<T>(Team.Type team) => attachments.OfType<T>().ToList();

    internal void Add(CharacterState unit, int at)
    {
        var list = Characters(unit.GetTeamType());
        list.Insert(at < 0 || at > list.Count ? list.Count : at, unit);
        UpdateSpawnPointPositions(unit.GetTeamType());
    }

    internal void Remove(CharacterState unit) => Characters(unit.GetTeamType()).Remove(unit);

    internal void Attach(RoomModifierData data)
    {
        var type = ShinyShoe.TypeNameCache.GetType(data.roomStateModifierClassName);
        var modifier = (RoomStateModifierBase)Activator.CreateInstance(type);
        modifier.Initialize(data);
        attachments.Add(modifier);
    }
}

public sealed class RoomUI
{
    private readonly RoomManager rooms;
    internal RoomUI(RoomManager rooms) { this.rooms = rooms; }
    public IEnumerator SetSelectedRoom(int roomIndex, bool instant) { rooms.selectedRoom = roomIndex; yield break; }
}

public sealed class RoomManager
{
    private readonly List<RoomState> rooms = new();
    private readonly RoomUI roomUI;
    internal int selectedRoom;

    /// <summary>The last room holds the pyre.</summary>
    internal RoomManager(int roomCount)
    {
        for (int i = 0; i < roomCount; i++) rooms.Add(new RoomState(i, i == roomCount - 1));
        roomUI = new RoomUI(this);
    }

    public int GetNumRooms() => rooms.Count;
    public RoomState GetRoom(int roomIndex) => roomIndex >= 0 && roomIndex < rooms.Count ? rooms[roomIndex] : null;
    public RoomUI GetRoomUI() => roomUI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSelectedRoom() => selectedRoom;

    public IEnumerator HandleRoomUnitOrderPossiblyChanged()
    {
        foreach (var room in rooms) { room.UpdateSpawnPointPositions(Team.Type.Monsters); room.UpdateSpawnPointPositions(Team.Type.Heroes); }
        yield break;
    }

    /// <summary>The units of one team on every floor, floor by floor.</summary>
    internal void AddCharactersToList(List<CharacterState> list, Team.Type team)
    {
        foreach (var room in rooms) room.AddCharactersToList(list, team);
    }

    /// <summary>Room-wide unit buffs are recomputed; the stand-in has none.</summary>
    public void UpdateEnchantments() { }
}

public sealed class MonsterManager
{
    private readonly AllGameManagers all;
    internal MonsterManager(AllGameManagers all) { this.all = all; }

    public void AddCharactersToList(List<CharacterState> list)
        => all.GetRoomManager().AddCharactersToList(list, Team.Type.Monsters);

    public bool GetCanSpawnMonster(int roomIndex, SpawnPoint spawnPoint, int size, bool ignoreCapacity, bool isPreview)
    {
        var room = all.GetRoomManager().GetRoom(roomIndex);
        return room != null && !room.GetIsPyreRoom() && (ignoreCapacity || !room.WillBeAtCapacity(Team.Type.Monsters, size));
    }

    /// <summary>
    /// Places a new unit on the floor: at the back, or, for a restricted summon at a spawn point, where
    /// the unit at that point stands. Nothing is made when the floor has no room for it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CreateMonsterState(CharacterData characterData, CardState spawnerCard, int roomIndex, Action<CharacterState> onCreated = null,
        SpawnMode spawnMode = SpawnMode.Summon, SpawnPoint spawnPoint = null, List<CardUpgradeState> startingUpgrades = null, bool fromDeck = false,
        CharacterState summoner = null, List<StatusEffectStackData> startingStatuses = null, CardState equipment = null, bool showNotification = false,
        RelicState relicSource = null, bool isHidden = false, CardState sourceCard = null)
    {
        var room = all.GetRoomManager().GetRoom(roomIndex);
        if (characterData == null || !GetCanSpawnMonster(roomIndex, spawnPoint, characterData.size, false, false)) yield break;
        var unit = new CharacterState(characterData, Team.Type.Monsters, spawnerCard, roomIndex);
        var row = room.Characters(Team.Type.Monsters);
        int at = spawnMode == SpawnMode.SummonRestricted && spawnPoint?.GetCharacterState() is { } there ? row.IndexOf(there) : -1;
        room.Add(unit, at);
        foreach (var upgrade in startingUpgrades ?? new()) yield return unit.ApplyCardUpgrade(upgrade);
        foreach (var status in startingStatuses ?? new()) unit.AddStatusEffect(status.statusId, status.count);
        onCreated?.Invoke(unit);
    }

    /// <summary>A unit that vanishes leaves without a trace; any other is recorded among the dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator RemoveCharacter(CharacterState removeCharacter, bool death, bool vanishUnit = false)
    {
        all.GetRoomManager().GetRoom(removeCharacter.GetCurrentRoomIndex())?.Remove(removeCharacter);
        foreach (var card in removeCharacter.GetEquipment().ToArray()) yield return removeCharacter.RemoveEquipment(all, card);
        removeCharacter.Remove(vanishUnit);
    }
}

public sealed class HeroManager
{
    private readonly AllGameManagers all;
    internal HeroManager(AllGameManagers all) { this.all = all; }

    public void AddCharactersToList(List<CharacterState> list)
        => all.GetRoomManager().AddCharactersToList(list, Team.Type.Heroes);

    /// <summary>Places an enemy at the back of a floor.</summary>
    public CharacterState AddHero(CharacterData characterData, int roomIndex)
    {
        var unit = new CharacterState(characterData, Team.Type.Heroes, null, roomIndex);
        all.GetRoomManager().GetRoom(roomIndex).Add(unit, -1);
        return unit;
    }

    /// <summary>A shifted unit's shift triggers would fire here; the stand-in's enemies have none.</summary>
    public IEnumerator ShiftCharacterTrigger(CharacterState character) { yield break; }

    internal IEnumerator RemoveCharacter(CharacterState character, bool death)
    {
        all.GetRoomManager().GetRoom(character.GetCurrentRoomIndex())?.Remove(character);
        character.Remove(false);
        yield break;
    }
}

public sealed class RelicState { }

public sealed class CombatManager
{
    public sealed class ApplyDamageToTargetParameters
    {
        public CardState playedCard;
        public Damage.Type damageType;
        internal CharacterState attacker;
    }

    private readonly AllGameManagers allGameManagers;
    private readonly Queue<(CharacterState Character, CharacterTriggerData.Trigger Trigger, CharacterState.FireTriggersData Data, int Count)> triggerQueue = new();
    internal bool playerActionPhase;

    internal CombatManager(AllGameManagers all) { allGameManagers = all; }

    public bool IsRunningCardPlayPreview { get; set; }
    public bool IsPlayerActionPhase() => playerActionPhase;

    /// <summary>
    /// Applies each effect in turn: its targets are collected, its test must pass, then it runs.
    /// Cards played in a room target the selected room; triggers target their own room.
    /// </summary>
    public IEnumerator ApplyEffects(List<CardEffectState> cardEffectStates, int selectedRoom, CardState playedCard = null, bool targetOnRight = false,
        SpawnPoint dropLocation = null, CharacterState selfTarget = null, CharacterState characterThatActivatedAbility = null, bool isFromHiddenTrigger = false,
        CharacterTriggerState triggerState = null, CharacterState.FireTriggersData fireTriggersData = null, List<CharacterState> skipCharacters = null,
        bool fromPlayedCard = false, CharacterState dyingCharacter = null, CardState triggeringCard = null, int repeatCount = 1,
        CharacterState overrideTargetCharacter = null, bool ignoreTestEffect = false, CardTriggerType sourceTrigger = CardTriggerType.None)
    {
        for (int n = 0; n < repeatCount; n++)
            foreach (var state in cardEffectStates.ToArray())
            {
                var effect = (CardEffectBase)state.GetCardEffect();
                if (allGameManagers.GetSaveManager().PreviewMode && !effect.CanApplyInPreviewMode) continue;
                var parameters = new CardEffectParams
                {
                    playedCard = playedCard, selectedRoom = selectedRoom, selfTarget = selfTarget, characterThatActivatedAbility = characterThatActivatedAbility,
                    dropLocation = dropLocation, isFromHiddenTrigger = isFromHiddenTrigger, sourceCharacterTriggerState = triggerState,
                    overrideTargetCharacter = overrideTargetCharacter ?? fireTriggersData?.overrideTargetCharacter, skipCharacters = skipCharacters
                };
                TargetHelper.CollectTargets(state, parameters, allGameManagers);
                if (!ignoreTestEffect && !effect.TestEffect(state, parameters, allGameManagers)) continue;
                yield return effect.ApplyEffect(state, parameters, allGameManagers, allGameManagers);
            }
    }

    /// <summary>The card in play is responsible for its damage; a card no longer in play is not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CardState GetResponsibleCard(CardState damageSourceCard)
        => damageSourceCard != null && allGameManagers.GetCardManager().IsInPlay(damageSourceCard) ? damageSourceCard : null;

    /// <summary>The responsible card's traits adjust the damage before the target takes it.</summary>
    public IEnumerator ApplyDamageToTarget(int damage, CharacterState target, ApplyDamageToTargetParameters parameters = null)
    {
        parameters ??= new ApplyDamageToTargetParameters();
        var source = GetResponsibleCard(parameters.playedCard);
        if (source != null)
            foreach (var trait in source.GetTraitStates().ToArray())
                damage = trait.OnApplyingDamage(new CardTraitState.ApplyingDamageParameters
                    { damage = damage, targetCharacter = target, damageSourceCard = source, damageType = parameters.damageType, attacker = parameters.attacker }, allGameManagers);
        yield return target.ApplyDamage(damage, new CharacterState.ApplyDamageParams { attacker = parameters.attacker, damageSourceCard = source, damageType = parameters.damageType });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueTrigger(CharacterState character, CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter = null, bool canAttackOrHeal = true,
        bool canFireTriggers = true, CharacterState.FireTriggersData fireTriggersData = null, int triggerCount = 1, CharacterTriggerState exclusiveTrigger = null)
    {
        if (character != null && character.HasEffectTrigger(trigger)) triggerQueue.Enqueue((character, trigger, fireTriggersData, triggerCount));
    }

    public IEnumerator QueueAndRunTrigger(CharacterState character, CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter = null, bool canAttackOrHeal = true,
        bool canFireTriggers = true, CharacterState.FireTriggersData fireTriggersData = null, int triggerCount = 1)
    {
        QueueTrigger(character, trigger, dyingCharacter, canAttackOrHeal, canFireTriggers, fireTriggersData, triggerCount, null);
        yield return RunTriggerQueue();
    }

    public IEnumerator RunTriggerQueue()
    {
        while (triggerQueue.Count > 0)
        {
            var (character, trigger, data, count) = triggerQueue.Dequeue();
            for (int i = 0; i < count && !character.IsDestroyed; i++) yield return character.FireTriggers(trigger, data);
        }
    }

    /// <summary>Queues the trigger for every unit on the floor that holds it, then runs the queue.</summary>
    public IEnumerator ApplyCharacterEffectsForRoom(CharacterTriggerData.Trigger trigger, int roomIndex, bool canFireTriggers, int triggerCount)
    {
        foreach (var unit in allGameManagers.GetRoomManager().GetRoom(roomIndex)?.AllCharacters() ?? Enumerable.Empty<CharacterState>())
            QueueTrigger(unit, trigger, null, true, canFireTriggers, null, triggerCount, null);
        yield return RunTriggerQueue();
    }

    /// <summary>The units of the room that the card could target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTargetCharacters(List<CharacterState> outCharacters, CardState cardState, RoomState room)
        => room?.AddCharactersToList(outCharacters, cardState.GetTargetedTeamType());

    /// <summary>A unit's sentry triggers would fire here; the stand-in's units have none.</summary>
    public IEnumerator SentryCharacterTrigger(CharacterState character, int roomIndex) { yield break; }

    /// <summary>
    /// One attack on the front enemy of the attacker's room, then the attacker's attack notice; units
    /// the attack killed are removed after that notice.
    /// </summary>
    internal IEnumerator Attack(CharacterState attacker)
    {
        var enemy = attacker.GetCurrentRoom()?.Characters(attacker.GetTeamType() == Team.Type.Heroes ? Team.Type.Monsters : Team.Type.Heroes).FirstOrDefault(c => c.IsAlive);
        if (enemy == null || !attacker.IsAlive) yield break;
        int damage = attacker.GetAttackDamage();
        int before = enemy.GetHP() + enemy.GetStatusEffectStacks("armor");
        var outer = dying;
        var killed = dying = new List<CharacterState>();
        try
        {
            yield return enemy.ApplyDamage(damage, new CharacterState.ApplyDamageParams { attacker = attacker, damageType = Damage.Type.Default });
            int sustained = before - (enemy.IsDestroyed ? 0 : enemy.GetHP() + enemy.GetStatusEffectStacks("armor"));
            yield return attacker.Attacking(enemy, damage, sustained, Damage.Type.Attack, null);
        }
        finally { dying = outer; }
        foreach (var dead in killed) if (!dead.IsDestroyed) yield return dead.RemoveDead();
    }

    private List<CharacterState> dying;

    /// <summary>While an attack resolves, the units it kills wait for their removal until it ends.</summary>
    internal bool DeferRemoval(CharacterState dead)
    {
        dying?.Add(dead);
        return dying != null;
    }

    /// <summary>A unit makes one attack, plus one per multistrike stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator RunUnitTurn(CharacterState attackerState, Action<int> perAttackVfxCallback = null)
    {
        for (int i = 0; i <= attackerState.GetStatusEffectStacks("multistrike") && attackerState.IsAlive; i++)
        {
            perAttackVfxCallback?.Invoke(i);
            yield return Attack(attackerState);
        }
        yield return RunTriggerQueue();
    }

    /// <summary>The front enemy attacks, then the front ally answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DoUnitCombat(RoomState room)
    {
        foreach (var team in new[] { Team.Type.Heroes, Team.Type.Monsters })
            if (room.Characters(team).FirstOrDefault(c => c.IsAlive) is { } front) yield return RunUnitTurn(front);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator RunEndMonsterTurn()
    {
        playerActionPhase = false;
        yield return RunTriggerQueue();
    }

    /// <summary>The player ends the turn: the hand is discarded, each floor fights bottom-up, the monster turn ends.</summary>
    public IEnumerator EndTurn()
    {
        playerActionPhase = false;
        yield return allGameManagers.GetCardManager().DiscardHandAtEndOfTurn();
        var rooms = allGameManagers.GetRoomManager();
        for (int i = 0; i < rooms.GetNumRooms(); i++)
            if (!rooms.GetRoom(i).GetIsPyreRoom()) yield return DoUnitCombat(rooms.GetRoom(i));
        yield return RunEndMonsterTurn();
    }
}

public sealed class CharacterTargetValidator
{
    private readonly CardState activeCard;
    public CharacterTargetValidator(CardState activeCard) { this.activeCard = activeCard; }
    public CardState GetActiveCard() => activeCard;

    /// <summary>The unit at the spawn point is a valid target when it is on a team the card targets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidTarget(RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI)
    {
        var unit = selectedSpawnPointUI?.GetParentSpawnPoint()?.GetCharacterState();
        return unit != null && unit.IsAlive && activeCard.GetTargetedTeamType().HasFlag(unit.GetTeamType());
    }
}

public sealed class SpawnPointUI
{
    private readonly SpawnPoint spawnPoint;
    public SpawnPointUI(SpawnPoint spawnPoint) { this.spawnPoint = spawnPoint; }
    public SpawnPoint GetParentSpawnPoint() => spawnPoint;
}

public static class TargetHelper
{
    public struct CollectTargetsData
    {
        public TargetMode targetMode;
        public Team.Type targetTeamType;
        public int roomIndex;
        public bool inCombat;
        public bool ignorePyre;
        public bool isCardEffectDamage;
        public bool? firstEffectInPlayedCard;
        public List<CharacterState> skipCharacters;
        internal CharacterState selfTarget, dropTarget;

        public void Reset(TargetMode mode) { this = default; targetMode = mode; }
    }

    /// <summary>Collects an effect's targets into the params, then lets an override target replace them.</summary>
    public static void CollectTargets(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool isTesting = false)
    {
        var data = new CollectTargetsData();
        data.Reset(effectState.GetTargetMode());
        data.targetTeamType = effectState.GetTargetTeamType();
        bool played = cardEffectParams.playedCard != null && cardEffectParams.sourceCharacterTriggerState == null;
        data.roomIndex = played ? coreGameManagers.GetRoomManager().GetSelectedRoom() : cardEffectParams.selectedRoom;
        data.inCombat = true;
        data.isCardEffectDamage = effectState.GetCardEffect() is CardEffectDamage;
        data.firstEffectInPlayedCard = cardEffectParams.playedCard?.GetEffectStates().FirstOrDefault() == effectState;
        data.skipCharacters = cardEffectParams.skipCharacters;
        data.selfTarget = cardEffectParams.selfTarget;
        data.dropTarget = cardEffectParams.dropLocation?.GetCharacterState();
        var targets = new List<CharacterState>();
        CollectTargets(data, coreGameManagers, ref targets);
        var overrideTarget = cardEffectParams.overrideTargetCharacter;
        CheckTargetsOverride(effectState, targets, cardEffectParams.dropLocation, ref overrideTarget);
        foreach (var target in targets) if (!cardEffectParams.targets.Contains(target)) cardEffectParams.targets.Add(target);
    }

    public static void CollectTargets(CollectTargetsData data, ICoreGameManagers coreGameManagers, ref List<CharacterState> targets)
    {
        var room = coreGameManagers.GetRoomManager().GetRoom(data.roomIndex);
        if (data.targetMode == TargetMode.Self) { if (data.selfTarget is { IsAlive: true } self) targets.Add(self); return; }
        if (room == null || data.ignorePyre && room.GetIsPyreRoom()) return;
        var pool = new List<CharacterState>();
        room.AddCharactersToList(pool, data.targetTeamType);
        var skip = data.skipCharacters;
        pool = pool.Where(c => c.IsAlive && (skip == null || !skip.Contains(c))).ToList();
        var fronts = pool.GroupBy(c => c.GetTeamType());
        switch (data.targetMode)
        {
            case TargetMode.AllEnemiesInRoomWithUnit: // the pool already holds only the target team
            case TargetMode.Room: targets.AddRange(pool); break;
            case TargetMode.FrontInRoom: case TargetMode.Slot_1: targets.AddRange(fronts.Select(g => g.First())); break;
            case TargetMode.BackInRoom: targets.AddRange(fronts.Select(g => g.Last())); break;
            case TargetMode.DropTargetCharacter: case TargetMode.TargetAlly: case TargetMode.OtherUnit: case TargetMode.UnitAnywhere:
                if (data.dropTarget != null && pool.Contains(data.dropTarget)) targets.Add(data.dropTarget); break;
        }
    }

    /// <summary>A living override target becomes the only target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckTargetsOverride(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation, ref CharacterState overrideTargetCharacter)
    {
        if (overrideTargetCharacter is not { IsAlive: true } target) return;
        targets.Clear();
        targets.Add(target);
    }

    /// <summary>The living units of the selected room are shown as a card's preview targets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CollectPreviewTargets(RoomManager roomManager, List<CharacterState> previewTargets)
        => roomManager.GetRoom(roomManager.GetSelectedRoom())?.AddCharactersToList(previewTargets, Team.Type.Heroes | Team.Type.Monsters);
}
