// Stand-in for the game's units (the game is not rebuilt): health, armor, attack, status stacks by
// id, triggers, upgrades and equipment. Damage lowers armor, then health, and marks death; healing
// raises health up to the maximum.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Conductor.Extensions;

public sealed class CharacterState
{
    public sealed class ApplyDamageParams
    {
        public CharacterState attacker;
        public CardState damageSourceCard;
        public Damage.Type damageType;
    }

    public class FireTriggersData
    {
        public CharacterState overrideTargetCharacter;
        public int paramInt;
        public int paramInt2;
    }

    public sealed class StatusEffectStack
    {
        public StatusEffectState State;
        public int Count;
    }

    internal sealed class StateInformation { internal CharacterState lastAttackerCharacter, lastAttacked; internal int lastDamage; }

    private readonly CharacterData data;
    private readonly Team.Type team;
    private readonly CardState spawnerCard;
    private readonly List<StatusEffectStack> statuses = new();
    private readonly List<CharacterTriggerState> triggers = new();
    private readonly List<CardState> equipment = new();
    private readonly Dictionary<CardState, CardUpgradeState> equipmentUpgrades = new();
    private readonly List<CardUpgradeState> appliedUpgrades = new();
    private readonly CharacterUI characterUI = new();
    private int hp, maxHp, attack;
    private SpawnPoint spawnPoint;
    private CardState abilityCard;
    internal int roomIndex;
    internal string notification = "";

    private StateInformation PrimaryStateInformation { get; } = new();

    internal CharacterState(CharacterData data, Team.Type team, CardState spawnerCard, int roomIndex)
    {
        this.data = data;
        this.team = team;
        this.spawnerCard = spawnerCard;
        this.roomIndex = roomIndex;
        hp = maxHp = data.health;
        attack = data.attackDamage;
        foreach (var trigger in data.triggers) triggers.Add(new CharacterTriggerState(trigger, team));
        if (data.unitAbility != null) abilityCard = new CardState(data.unitAbility, null, true);
    }

    private static ICoreGameManagers Core => AllGameManagers.Instance;

    public bool IsDead => hp <= 0;
    public bool IsDestroyed { get; private set; }
    public bool IsAlive => !IsDead && !IsDestroyed;
    /// <summary>True for a unit removed by a death that left nothing behind.</summary>
    public bool Vanished { get; private set; }
    public bool PreviewMode { get; internal set; }
    public bool TemporaryPreviewsEnabled { get; internal set; }

    public CharacterData GetSourceCharacterData() => data;
    public Team.Type GetTeamType() => team;
    public CardState GetSpawnerCard() => spawnerCard;
    public int GetHP() => hp;
    public int GetMaxHP() => maxHp;
    public void SetHealth(int health, int maxHealth) { maxHp = maxHealth; hp = Math.Min(health, maxHealth); }
    public int GetCurrentRoomIndex() => roomIndex;
    public RoomState GetCurrentRoom(bool includePyre = false) => Core?.GetRoomManager().GetRoom(roomIndex);
    public SpawnPoint GetSpawnPoint(bool includeOutOfBounds = false) => spawnPoint;
    public CharacterUI GetCharacterUI() => IsDestroyed ? null : characterUI;
    public bool GetHasSubtype(SubtypeData subtype) => subtype != null && data.subtypes.Contains(subtype);
    public bool IsOuterTrainBoss() => data.isOuterTrainBoss;
    public bool IsPyreHeart() => data.isPyreHeart;
    public List<CardState> GetEquipment() => equipment;
    public List<CardUpgradeState> GetAppliedCardUpgrades() => appliedUpgrades;
    public bool HasUnitAbility() => abilityCard != null;
    public CardState GetUnitAbilityCardState() => abilityCard;
    public int GetAttackDamageWithoutStatusEffectBuffs() => attack;
    public void SetAttackDamage(int value) => attack = value;
    public int GetHealToTarget(int amount, CardState healingCard, bool fromMaxHPChange) => Math.Max(0, amount);
    internal int Size => data.size + appliedUpgrades.Sum(u => u.additionalSize);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => data.titleKey.Localize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAttackDamage() => Math.Max(0, attack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetUnitAbilityCooldown() => data.abilityCooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpawnPoint(SpawnPoint point) { spawnPoint = point; point.character = this; }

    public int GetStatusEffectStacks(string statusId) => statuses.FirstOrDefault(s => s.State.GetStatusId() == statusId)?.Count ?? 0;
    public bool HasStatusEffect(string statusId) => GetStatusEffectStacks(statusId) > 0;
    public void GetStatusEffects(ref List<StatusEffectStack> list) => list.AddRange(statuses.Select(s => new StatusEffectStack { State = s.State, Count = s.Count }));

    public void AddStatusEffect(string statusId, int numStacks, CharacterState addedBy = null, bool applyingOrRemovingPreExistingStatus = false, bool silent = false)
    {
        if (numStacks <= 0 || IsDestroyed) return;
        var stack = statuses.FirstOrDefault(s => s.State.GetStatusId() == statusId);
        if (stack == null) statuses.Add(stack = new StatusEffectStack { State = StatusEffectState.Create(statusId) });
        stack.Count = (int)Math.Min(int.MaxValue, (long)stack.Count + numStacks);
    }

    public void RemoveStatusEffect(string statusId, int numStacks, bool allowModification = false)
    {
        var stack = statuses.FirstOrDefault(s => s.State.GetStatusId() == statusId);
        if (stack == null || numStacks <= 0) return;
        stack.Count -= Math.Min(stack.Count, numStacks);
        if (stack.Count == 0) statuses.Remove(stack);
    }

    public bool HasEffectTrigger(CharacterTriggerData.Trigger trigger) => triggers.Any(t => t.GetTrigger() == trigger);

    /// <summary>Armor takes the hit first; the source card's traits see it, then health drops and death is checked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ApplyDamage(int damage, ApplyDamageParams damageParams)
    {
        if (!IsAlive) yield break;
        int original = damage;
        int absorbed = Math.Min(GetStatusEffectStacks("armor"), Math.Max(0, damage));
        RemoveStatusEffect("armor", absorbed);
        damage = Math.Max(0, damage - absorbed);
        var card = damageParams.damageSourceCard;
        if (card != null)
            foreach (var trait in card.GetTraitStates().ToArray())
                yield return trait.OnDamageWasApplied(new CardTraitState.ApplyingDamageParameters
                    { damage = damage, targetCharacter = this, damageSourceCard = card, damageType = damageParams.damageType, attacker = damageParams.attacker }, Core);
        if (!IsAlive) yield break;
        DoNotifyDamageWasApplied(this, card, damage);
        hp = Math.Max(0, hp - damage);
        yield return CheckForDeath(false, damageParams.attacker);
        CharacterTriggerExtensions.OnCharacterHit(Core.GetCombatManager(), GetCurrentRoom(), this, damageParams, original);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoNotifyDamageWasApplied(CharacterState attacked, CardState damageSourceCard, int damage)
        => attacked.PrimaryStateInformation.lastDamage = damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CheckForDeath(bool forSacrifice, CharacterState attacker)
    {
        if (!IsDead || IsDestroyed) yield break;
        PrimaryStateInformation.lastAttackerCharacter = attacker;
        yield return CheckDeathCardTriggers();
        if (!Core.GetCombatManager().DeferRemoval(this)) yield return RemoveDead();
    }

    internal IEnumerator RemoveDead()
    {
        if (team == Team.Type.Monsters) yield return Core.GetMonsterManager().RemoveCharacter(this, true);
        else yield return Core.GetHeroManager().RemoveCharacter(this, true);
    }

    /// <summary>The killer's OnKill triggers are queued.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CheckDeathCardTriggers()
    {
        var killer = PrimaryStateInformation.lastAttackerCharacter;
        if (killer != null && killer.IsAlive)
            Core.GetCombatManager().QueueTrigger(killer, CharacterTriggerData.Trigger.OnKill, this, true, true, null, 1, null);
        yield break;
    }

    internal void Remove(bool vanish) { IsDestroyed = true; Vanished = vanish; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ApplyHeal(int amount, bool useInvulnerability = false, CardState responsibleCard = null, bool fromMaxHPChange = false)
    {
        if (IsAlive) hp = (int)Math.Min(maxHp, (long)hp + Math.Max(0, amount));
        yield break;
    }

    /// <summary>Each of this unit's triggers of that kind runs its effects, with this unit as self.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator FireTriggers(CharacterTriggerData.Trigger trigger, FireTriggersData fireTriggersData = null)
    {
        foreach (var state in triggers.Where(t => t.GetTrigger() == trigger).ToArray())
        {
            if (IsDestroyed) yield break;
            yield return Core.GetCombatManager().ApplyEffects(state.GetEffects(true), roomIndex, null, selfTarget: this,
                triggerState: state, fireTriggersData: fireTriggersData, overrideTargetCharacter: fireTriggersData?.overrideTargetCharacter);
        }
    }

    /// <summary>Called after each of this unit's attacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Attacking(CharacterState attackedCharacter, int damage, int damageSustained, Damage.Type damageType, CardState damageSourceCard)
    {
        PrimaryStateInformation.lastAttacked = attackedCharacter;
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ApplyCardUpgrade(CardUpgradeState cardUpgradeState, bool fromStatusEffect = false, string upgradeSource = "", bool isPermanent = false,
        bool silent = false, CardState sourceCard = null, CharacterState sourceCharacter = null, RoomState room = null, bool skipTriggers = false)
    {
        attack += cardUpgradeState.attackDamage;
        maxHp += cardUpgradeState.additionalHP;
        hp = Math.Max(0, hp + cardUpgradeState.additionalHP);
        foreach (var status in cardUpgradeState.statusEffectUpgrades) AddStatusEffect(status.statusId, status.count);
        foreach (var trigger in cardUpgradeState.triggerUpgrades) triggers.Add(new CharacterTriggerState(trigger, team, cardUpgradeState));
        appliedUpgrades.Add(cardUpgradeState);
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator RemoveCardUpgrade(CardUpgradeState cardUpgradeState)
    {
        if (!appliedUpgrades.Remove(cardUpgradeState)) yield break;
        attack -= cardUpgradeState.attackDamage;
        maxHp -= cardUpgradeState.additionalHP;
        hp = Math.Min(hp, maxHp);
        foreach (var status in cardUpgradeState.statusEffectUpgrades) RemoveStatusEffect(status.statusId, status.count);
        triggers.RemoveAll(t => t.Upgrade == cardUpgradeState);
    }

    internal IEnumerator AddEquipment(CardState card, CardUpgradeData upgradeData, ICoreGameManagers core)
    {
        equipment.Add(card);
        card.equippedCharacter = this;
        core.GetCardManager().MoveToStandByPile(card);
        if (card.Data.equipmentAbility != null) abilityCard = new CardState(card.Data.equipmentAbility, core.GetSaveManager(), true) { abilityOf = card };
        if (upgradeData == null) yield break;
        var upgrade = new CardUpgradeState();
        upgrade.Setup(upgradeData, true);
        equipmentUpgrades[card] = upgrade;
        yield return ApplyCardUpgrade(upgrade);
    }

    /// <summary>The card leaves the unit, its upgrade and ability with it, and goes to its stand-by destination.</summary>
    public IEnumerator RemoveEquipment(ICoreGameManagers coreGameManagers, CardState equipmentCard)
    {
        if (!equipment.Remove(equipmentCard)) yield break;
        if (equipmentUpgrades.Remove(equipmentCard, out var upgrade)) yield return RemoveCardUpgrade(upgrade);
        if (abilityCard?.abilityOf == equipmentCard) abilityCard = data.unitAbility != null ? new CardState(data.unitAbility, null, true) : null;
        equipmentCard.RemoveEquippedCharacterState();
        coreGameManagers.GetCardManager().LeaveStandBy(equipmentCard, equipmentCard.removeFromStandByOverride);
    }

    public override string ToString() => data.name.Substring(data.name.LastIndexOf('-') + 1);
}

public sealed class CharacterTriggerState
{
    private CharacterTriggerData data;
    private Team.Type team;
    internal CardUpgradeState Upgrade;

    public CharacterTriggerState() { }
    internal CharacterTriggerState(CharacterTriggerData data, Team.Type team, CardUpgradeState upgrade = null) { Setup(data, team, null); Upgrade = upgrade; }

    public void Setup(CharacterTriggerData characterTriggerData, Team.Type team, SaveManager saveManager) { data = characterTriggerData; this.team = team; }
    public CharacterTriggerData.Trigger GetTrigger() => data.GetTrigger();

    public List<CardEffectState> GetEffects(bool setup = true) => data.GetEffects().Select(e =>
    {
        var state = new CardEffectState();
        state.Setup(e, e.targetTeamType, null);
        return state;
    }).ToList();
}

public class StatusEffectState
{
    private StatusEffectData data;

    internal static StatusEffectState Create(string statusId)
    {
        var data = StatusEffectManager.Instance.GetStatusEffectDataById(statusId)
            ?? new StatusEffectData { statusId = statusId, displayCategory = StatusEffectData.DisplayCategory.Neutral };
        var type = ShinyShoe.TypeNameCache.GetType(data.stateClassName);
        var state = type != null && typeof(StatusEffectState).IsAssignableFrom(type) ? (StatusEffectState)Activator.CreateInstance(type) : new StatusEffectState();
        state.data = data;
        return state;
    }

    public string GetStatusId() => data.GetStatusId();
    public StatusEffectData GetSourceStatusEffectData() => data;
    public StatusEffectData.DisplayCategory GetDisplayCategory() => data.GetDisplayCategory();
}

/// <summary>The game's status effects, with those the content adds.</summary>
public sealed class StatusEffectManager
{
    public static StatusEffectManager Instance { get; } = new();

    private static readonly (string Id, StatusEffectData.DisplayCategory Category)[] Native =
    {
        ("armor", StatusEffectData.DisplayCategory.Positive), ("damage shield", StatusEffectData.DisplayCategory.Positive),
        ("conduit", StatusEffectData.DisplayCategory.Positive), ("mageblade", StatusEffectData.DisplayCategory.Positive),
        ("untouchable", StatusEffectData.DisplayCategory.Positive), ("multistrike", StatusEffectData.DisplayCategory.Positive),
        ("dazed", StatusEffectData.DisplayCategory.Negative), ("spell weakness", StatusEffectData.DisplayCategory.Negative),
        ("immobile", StatusEffectData.DisplayCategory.Negative), ("cooldown", StatusEffectData.DisplayCategory.Negative),
    };

    public StatusEffectData GetStatusEffectDataById(string statusId)
    {
        if (statusId == null) return null;
        if (AllGameData.Statuses.TryGetValue(statusId, out var data)) return data;
        var native = Native.FirstOrDefault(n => n.Id == statusId);
        return native.Id == null ? null : AllGameData.Statuses[statusId] = new StatusEffectData { statusId = native.Id, displayCategory = native.Category };
    }

    public TooltipDesigner.TooltipDesignType GetTooltipDesignType(CardTraitState trait) => TooltipDesigner.TooltipDesignType.Default;
}

public static class StatusEffectDualityState
{
    /// <summary>Duality doubles the positive statuses a card applies.</summary>
    public static bool IsStatusEffectedByDuality(string statusId)
        => StatusEffectManager.Instance.GetStatusEffectDataById(statusId)?.GetDisplayCategory() == StatusEffectData.DisplayCategory.Positive;
}

/// <summary>
/// This stub's unit display object has no members and does nothing, unlike the game's, which is a
/// Unity component that draws the unit on screen.
/// </summary>
public sealed class CharacterUI { }
