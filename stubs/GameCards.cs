// Stand-in for the game's card state (the game is not rebuilt): cards with their effects, traits,
// triggers and upgrades, costs and text, the game's own card traits, and the card statistics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public sealed class CardState
{
    public static readonly CardState None = new CardState();

    private readonly CardData data;
    private readonly List<CardEffectState> effects = new();
    private readonly List<CardTraitState> traits = new();
    private readonly List<CardTriggerEffectState> triggers = new();
    private readonly CardStateModifiers modifiers, temporaryModifiers;
    private readonly Dictionary<CardUpgradeState, List<CardTraitState>> upgradeTraits = new();
    private int lastPlayedCost;
    private string bodyText = "";
    internal CardPile? removeFromStandByOverride;
    internal CharacterState equippedCharacter;
    internal CardState abilityOf;

    private CardState() { modifiers = new CardStateModifiers(this); temporaryModifiers = new CardStateModifiers(this); data = new CardData(); }

    public CardState(CardData cardData, SaveManager saveManager, bool temporary = false)
    {
        data = cardData;
        modifiers = new CardStateModifiers(this);
        temporaryModifiers = new CardStateModifiers(this);
        foreach (var effectData in data.effects) effects.Add(CardEffectState.Create(effectData, this));
        foreach (var traitData in data.traits) if (CardTraitState.Create(traitData, this) is { } trait) traits.Add(trait);
        foreach (var trigger in data.cardTriggers) triggers.Add(new CardTriggerEffectState(trigger, this));
    }

    internal CardData Data => data;
    public string GetAssetName() => data.name;
    public string GetCardDataID() => data.GetID();
    public CardType GetCardType() => data.cardType;
    public CollectableRarity GetRarity() => data.rarity;
    public string GetLinkedClassID() => data.linkedClass?.GetID() ?? "";
    public string GetOverrideDescriptionKey() => data.overrideDescriptionKey;
    public bool IsUnitAbility() => data.isUnitAbility;
    public bool IsAnyAbility() => data.isUnitAbility;
    public bool IsEquipmentCard() => data.isEquipment;
    public bool CanBeCopied() => !data.cannotBeCopied;
    public bool CanScaleWithMagicPower() => data.cardType == CardType.Spell;
    public List<CardEffectState> GetEffectStates() => effects;
    public List<CardTriggerEffectState> GetTriggers() => triggers;
    public CardStateModifiers GetCardStateModifiers() => modifiers;
    public CardStateModifiers GetTemporaryCardStateModifiers() => temporaryModifiers;
    public int GetLastPlayedCost() => lastPlayedCost;
    internal void SetLastPlayedCost(int cost) => lastPlayedCost = cost;
    public int GetCostWithoutAnyModifications() => data.cost;

    /// <summary>
    /// This stub works out cost from the base cost and the upgrades' cost reductions alone, and
    /// ignores its card statistics, monster manager, relic manager and room arguments; the game's
    /// own cost calculation also takes in cost changes from those sources.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTitle() => data.titleKey.Localize();

    /// <summary>The base cost less every upgrade's cost reduction, never below 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCost(CardStatistics cardStatistics = null, MonsterManager monsterManager = null, RelicManager relicManager = null, RoomState room = null)
        => Math.Max(0, data.cost - AllUpgrades().Sum(u => u.costReduction));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConsumeRemainingEnergyCostType() => data.xCost;

    /// <summary>The team of the unit the card is dropped on: its first effect's target team (no effects: None).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Team.Type GetTargetedTeamType() => effects.FirstOrDefault()?.GetTargetTeamType() ?? Team.Type.None;

    internal IEnumerable<CardUpgradeState> AllUpgrades() => modifiers.GetCardUpgrades().Concat(temporaryModifiers.GetCardUpgrades());

    /// <summary>The card's own traits, its temporary traits and the traits its upgrades grant.</summary>
    public List<CardTraitState> GetTraitStates()
    {
        var all = new List<CardTraitState>(traits);
        all.AddRange(temporaryModifiers.GetTemporaryTraits());
        foreach (var upgrade in AllUpgrades())
        {
            if (!upgradeTraits.TryGetValue(upgrade, out var granted))
            {
                granted = new List<CardTraitState>();
                foreach (var traitData in upgrade.GetTraitDataUpgrades())
                {
                    var type = ShinyShoe.TypeNameCache.GetType(traitData.GetTraitStateName());
                    if (upgrade.avoidClobberingExistingTraits && all.Concat(granted).Any(t => t.GetType() == type)) continue;
                    if (CardTraitState.Create(traitData, this) is { } state) granted.Add(state);
                }
                upgradeTraits[upgrade] = granted;
            }
            all.AddRange(granted);
        }
        return all;
    }

    public bool HasTrait(Type traitType) => traitType != null && GetTraitStates().Any(t => traitType.IsInstanceOfType(t));
    public void RemoveTemporaryTrait(CardTraitState trait) => temporaryModifiers.GetTemporaryTraits().Remove(trait);
    public void RemoveUpgrade(CardUpgradeState upgrade, CardStateModifiers from) { from.RemoveUpgrade(upgrade); upgradeTraits.Remove(upgrade); }
    public bool GetIsDamageCard() => effects.Any(e => e.GetCardEffect() is CardEffectDamage || Conductor.Utilities.DamageEffects.Contains(e.GetCardEffect()?.GetType()));
    public bool HasDualityStatusEffect() => effects.Any(e => e.GetParamStatusEffectStackData().Any(s => s.statusId == "duality"));

    /// <summary>Each Attuned trait doubles magic power.</summary>
    public int GetMagicPowerMultiplierFromTraits() => GetTraitStates().Aggregate(1, (m, t) => m * t.MagicPowerMultiplier);

    internal int MagicPower(CardManager cardManager) => CanScaleWithMagicPower() ? GetTraitStates().Sum(t => t.GetMagicPowerAdditive(cardManager)) * GetMagicPowerMultiplierFromTraits() : 0;

    /// <summary>Upgrades carrying source data rescale their damage and heal by the current multiplier.</summary>
    public void ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(ICoreGameManagers coreGameManagers)
    {
        int multiplier = GetMagicPowerMultiplierFromTraits();
        foreach (var upgrade in AllUpgrades())
        {
            var source = upgrade.GetSourceCardUpgradeData();
            if (source == null) continue;
            upgrade.SetAttackDamage(source.bonusDamage * multiplier);
            upgrade.SetAdditionalHeal(source.bonusHeal * multiplier);
        }
    }

    public void SetRemoveFromStandByPileOverride(CardPile pile) => removeFromStandByOverride = pile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEquippedCharacterState() => equippedCharacter = null;

    /// <summary>Damage the card's damage effects deal before traits and targets adjust it.</summary>
    internal int BonusDamage() => AllUpgrades().Sum(u => u.attackDamage) + modifiers.GetAdditionalDamage().Sum() + temporaryModifiers.GetAdditionalDamage().Sum();
    internal int BonusHeal() => AllUpgrades().Sum(u => u.additionalHeal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateCardBodyText(CharacterState associatedCharacterState, ref string generatedText)
    {
        var parts = new List<string>();
        foreach (var effect in effects)
        {
            var text = (effect.GetCardEffect() as CardEffectBase)?.GetCardText(effect) ?? "";
            if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
        }
        if (IsEquipmentCard())
            foreach (var effect in effects)
                foreach (var status in effect.GetParamCardUpgradeData()?.GetStatusEffectUpgrades() ?? new List<StatusEffectStackData>())
                    parts.Add(CardTextHelper.SetUnupgradedStatusEffectText(this, status, true));
        foreach (var upgrade in AllUpgrades())
            foreach (var status in upgrade.statusEffectUpgrades)
                parts.Add(CardTextHelper.SetStatusEffectsUpgradeText(this, status));
        generatedText = string.Join(" ", parts);
    }

    public void UpdateCardBodyText(CharacterState associatedCharacterState = null)
    {
        string text = "";
        GenerateCardBodyText(associatedCharacterState, ref text);
        bodyText = text;
    }

    public void UpdateDamageText() => UpdateCardBodyText();

    /// <summary>The body text, with each trait's text after it when asked for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetCardText(CardStatistics cardStatistics, SaveManager saveManager, bool includeCurrentTraitEffectText = false)
    {
        UpdateCardBodyText();
        var traitText = GetTraitStates().Select(t => t.GetCardText()).Where(t => !string.IsNullOrWhiteSpace(t));
        return string.Join(" ", new[] { bodyText }.Concat(includeCurrentTraitEffectText ? traitText : Enumerable.Empty<string>()).Where(t => t.Length > 0));
    }

    public override string ToString() => data.name.Length > 0 ? data.name.Substring(data.name.LastIndexOf('-') + 1) : "None";
}

public sealed class CardStateModifiers
{
    private readonly CardState owner;
    private readonly List<CardUpgradeState> upgrades = new();
    private readonly List<CardTraitState> temporaryTraits = new();
    private readonly List<int> additionalDamage = new();

    internal CardStateModifiers(CardState owner) { this.owner = owner; }

    public void AddUpgrade(CardUpgradeState upgrade) => upgrades.Add(upgrade);
    public void RemoveUpgrade(CardUpgradeState upgrade) => upgrades.Remove(upgrade);
    public List<CardUpgradeState> GetCardUpgrades() => upgrades;
    public bool HasUpgrade(string id) => upgrades.Any(u => u.GetSourceCardUpgradeData()?.GetID() == id);
    public List<CardTraitState> GetTemporaryTraits() => temporaryTraits;
    public List<int> GetAdditionalDamage() => additionalDamage;
    public void IncrementAdditionalDamage(int amount) => additionalDamage.Add(amount);
}

public sealed class CardUpgradeState
{
    private CardUpgradeData sourceCardUpgradeData;
    internal int attackDamage, additionalHeal, additionalHP, costReduction, additionalSize;
    internal bool avoidClobberingExistingTraits;
    internal List<CardTraitData> traitDataUpgrades = new();
    internal List<StatusEffectStackData> statusEffectUpgrades = new();
    internal List<CharacterTriggerData> triggerUpgrades = new();

    public void Setup() { }

    public void Setup(CardUpgradeData data, bool isPermanent, bool ignoreMagicPower = false)
    {
        sourceCardUpgradeData = data;
        attackDamage = data.bonusDamage; additionalHeal = data.bonusHeal; additionalHP = data.bonusHP;
        costReduction = data.costReduction; additionalSize = data.bonusSize;
        traitDataUpgrades = data.traitDataUpgrades.ToList();
        statusEffectUpgrades = data.statusEffectUpgrades.Select(s => s.Copy()).ToList();
        triggerUpgrades = data.triggerUpgrades.ToList();
    }

    public CardUpgradeData GetSourceCardUpgradeData() => sourceCardUpgradeData;
    public string GetAssetName() => sourceCardUpgradeData?.name ?? "";
    public string GetUpgradeTitle() => (sourceCardUpgradeData?.titleKey ?? "").Localize();
    public string GetUpgradeDescriptionKey() => sourceCardUpgradeData?.descriptionKey ?? "";
    public List<CardTraitData> GetTraitDataUpgrades() => traitDataUpgrades;
    public int GetAdditionalSize() => additionalSize;
    public void SetAttackDamage(int value) => attackDamage = value;
    public void SetAdditionalHeal(int value) => additionalHeal = value;
    public void SetAdditionalHP(int value) => additionalHP = value;
    public void SetCostReduction(int value) => costReduction = value;
    public void SetAvoidClobberingExistingTraits(bool value) => avoidClobberingExistingTraits = value;

    public void SetStatusCount(string statusId, int count)
    {
        var stack = statusEffectUpgrades.FirstOrDefault(s => s.statusId == statusId);
        if (stack != null) stack.count = count; else statusEffectUpgrades.Add(new StatusEffectStackData { statusId = statusId, count = count });
    }
}

public static class CardUpgradeHelper
{
    /// <summary>Applies an upgrade when every one of its filters accepts the card.</summary>
    public static bool TryApplyUpgradeToCard(CardState card, CardState sourceCard, CardUpgradeData upgradeData, bool isTemporary, bool fromHiddenTrigger, ICoreGameManagers coreGameManagers, out CardUpgradeState upgradeState)
    {
        upgradeState = null;
        if (card == null || upgradeData == null) return false;
        upgradeState = new CardUpgradeState();
        upgradeState.Setup(upgradeData, !isTemporary);
        return TryApplyUpgradeToCard(card, sourceCard, upgradeState, isTemporary, coreGameManagers);
    }

    public static bool TryApplyUpgradeToCard(CardState card, CardState sourceCard, CardUpgradeState upgradeState, bool isTemporary, ICoreGameManagers coreGameManagers)
    {
        var data = upgradeState.GetSourceCardUpgradeData();
        var relics = coreGameManagers?.GetRelicManager();
        if (data != null && !data.GetFilters().All(f => f.FilterCard(card, relics))) return false;
        (isTemporary ? card.GetTemporaryCardStateModifiers() : card.GetCardStateModifiers()).AddUpgrade(upgradeState);
        card.UpdateCardBodyText();
        return true;
    }
}

public sealed class CardTriggerEffectState
{
    private readonly CardTriggerEffectData data;
    private readonly List<CardEffectState> effects;
    internal CardTriggerEffectState(CardTriggerEffectData data, CardState parent)
    { this.data = data; effects = data.cardEffects.Select(e => CardEffectState.Create(e, parent)).ToList(); }
    public CardTriggerType GetTrigger() => data.trigger;
    public List<CardEffectState> GetCardEffectParams() => effects;
}

public class CardTraitState
{
    public sealed class ApplyingDamageParameters
    {
        public int damage;
        public int damagePreventedByLifeLink;
        public CardState damageSourceCard;
        public Damage.Type damageType;
        public CharacterState targetCharacter;
        public CharacterState attacker;
    }

    private CardTraitData traitData;
    private CardState card;

    internal static CardTraitState Create(CardTraitData data, CardState card)
    {
        var type = ShinyShoe.TypeNameCache.GetType(data.GetTraitStateName());
        if (type == null || !typeof(CardTraitState).IsAssignableFrom(type)) return null;
        var state = (CardTraitState)Activator.CreateInstance(type);
        state.Setup(data, card, false);
        return state;
    }

    public void Setup(CardTraitData traitData, CardState card, bool fromUpgrade) { this.traitData = traitData; this.card = card; }
    public CardState GetCard() => card;
    public CardTraitData GetCardTraitData() => traitData;
    public int GetParamInt() => traitData?.paramInt ?? 0;
    public string GetParamDescription() => traitData?.paramDescription ?? "";
    public CardUpgradeData GetCardUpgradeDataParam() => traitData?.paramCardUpgradeData;
    public CardStatistics.StatValueData StatValueData => traitData?.paramStatValue ?? default;
    internal virtual int MagicPowerMultiplier => 1;

    public virtual PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public virtual string GetCardText() => CardTraitData.GetTraitCardTextLocalizationKey(GetType().Name).Localize();
    public virtual string GetCardTooltipTitle() => "";
    public virtual string GetCardTooltipText() => "";
    public virtual string GetCardTooltipId() => GetType().Name;
    public virtual IEnumerator OnCardPlayed(CardState cardState, ICoreGameManagers coreGameManagers) { yield break; }
    public virtual int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers) => damageParams.damage;
    public virtual IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers) { yield break; }
    public virtual int GetMagicPowerAdditive(CardManager cardManager) => 0;

    /// <summary>
    /// Damage past the target's health goes on to the next enemy behind it, as the given type; damage
    /// already carried as that type goes no further.
    /// </summary>
    internal static IEnumerator CarryExcess(ApplyingDamageParameters damageParams, ICoreGameManagers core, Damage.Type carriedAs)
    {
        if (damageParams.damageType == carriedAs) yield break;
        var target = damageParams.targetCharacter;
        int excess = damageParams.damage - target.GetHP();
        if (excess <= 0) yield break;
        var row = target.GetCurrentRoom()?.Characters(target.GetTeamType()).Where(c => c.IsAlive).ToList();
        int index = row?.IndexOf(target) ?? -1;
        if (index < 0 || index + 1 >= row.Count) yield break;
        yield return core.GetCombatManager().ApplyDamageToTarget(excess, row[index + 1],
            new CombatManager.ApplyDamageToTargetParameters { playedCard = damageParams.damageSourceCard, damageType = carriedAs });
    }
}

/// <summary>Played cards with it go to the exhausted pile instead of the discard pile.</summary>
public sealed class CardTraitExhaustState : CardTraitState { }
/// <summary>Frozen cards stay in hand at the end of the turn.</summary>
public sealed class CardTraitFreeze : CardTraitState { }
public sealed class CardTraitUnplayable : CardTraitState { }
/// <summary>Ephemeral cards still in hand at the end of the turn are exhausted.</summary>
public sealed class CardTraitEphemeral : CardTraitState { }
public sealed class CardTraitPersistent : CardTraitState { }
public sealed class CardTraitInfusion : CardTraitState { }

/// <summary>Attuned: doubles the card's magic power.</summary>
public sealed class CardTraitStrongerMagicPower : CardTraitState
{
    internal override int MagicPowerMultiplier => 2;
}

/// <summary>Trample: damage past the target's health carries on to the next enemy, as trample damage.</summary>
public sealed class CardTraitTrample : CardTraitState
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetCardTooltipText() => CardTraitData.GetTraitTooltipTextLocalizationKey(nameof(CardTraitTrample)).Localize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
        => CarryExcess(damageParams, coreGameManagers, Damage.Type.Trample);
}

/// <summary>Explosive: damage past the target's health overflows to the next enemy, as overflow damage.</summary>
public sealed class CardTraitDamageOverflow : CardTraitState
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
        => CarryExcess(damageParams, coreGameManagers, Damage.Type.Overflow);
}

public sealed class CardStatistics
{
    public enum TrackedValueType { PlayedCards, ExhaustedCards }
    public enum EntryDuration { ThisTurn, ThisBattle }

    public struct StatValueData
    {
        public TrackedValueType trackedValue;
        public EntryDuration entryDuration;
        public CardType cardTypeTarget;
        public bool forPreviewText;
    }

    private readonly List<(TrackedValueType Value, CardType Type, int Turn)> entries = new();
    internal int Turn;

    internal void Record(TrackedValueType value, CardType type) => entries.Add((value, type, Turn));
    internal void Reset() { entries.Clear(); Turn = 0; }

    public int GetStatValue(StatValueData data) => entries.Count(e => e.Value == data.trackedValue
        && (data.cardTypeTarget == CardType.Any || e.Type == data.cardTypeTarget)
        && (data.entryDuration == EntryDuration.ThisBattle || e.Turn == Turn));
}
