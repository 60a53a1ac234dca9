// Stand-in for the game's data types (the game is not rebuilt): the card, effect, trait, upgrade,
// character, trigger, relic, status, class, map node and room modifier data the content framework's
// replacement builds from JSON, and the game-wide registry of that data. Written from the plug-in's
// callers; the public fields are what the content builder fills.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Declares plain data holders whose public fields the content build fills and whose getters mostly
/// return those fields as they are, plus a few small lookups. CardUpgradeMaskData.FilterCard passes
/// a card when its type is in cardTypes (or that list is empty), every required trait is present
/// and no excluded trait is; each trait is matched by the runtime class name of the card's trait
/// states, and the relic manager argument is not read. AllGameData keeps cards, upgrades and
/// statuses in static collections, so every instance shares one registry; FindCardData gives null
/// for a null or unknown id, and GetAllCardUpgradeData returns a new list each call.
/// TypeNameCache.GetType gives null for a null or empty name, and otherwise searches every
/// non-dynamic loaded assembly under a lock for the first class whose simple or full name matches,
/// skipping classes that fail to load. Only hits are cached, so an unknown name is searched again
/// on every call.
/// </summary>
public enum CardType { Spell, Monster, Any }
public enum CollectableRarity { Common, Uncommon, Rare, Champion }
public enum CardTriggerType { None, OnCast, OnPlay }
public enum CardPile { Hand, DeckPileRandom, TemporaryCardDontUse }
public enum SpawnMode { Summon, SummonRestricted }
public enum ScreenName { Deck }
public enum Language { English }

public enum TargetMode
{
    Room, FrontInRoom, BackInRoom, DropTargetCharacter, Self, Slot_1, OtherUnit, TargetAlly, UnitAnywhere, RoomSelect,
    AllEnemiesInRoomWithUnit, AllUnitsInRoomWithUnit, CursedHolder, RoomWithUnit, Channeler, RestorationRewardCard,
    RestorationRewardRoom, Hand, ExhaustedPile, Train
}

public static class Team
{
    [Flags] public enum Type { None = 0, Heroes = 1, Monsters = 2 }
}

public static class Damage
{
    /// <summary>Default is a unit's direct hit; 6 and 10 are trample and overflow carry-on damage.</summary>
    public enum Type { Default = 0, Attack = 1, Spell = 2, Loss = 3, Trample = 6, Overflow = 10 }
}

public sealed class PropDescriptions
{
    public static readonly PropDescriptions DisplayNone = new();
}

public sealed class SubtypeData : UnityEngine.Object { }

public sealed class ClassData : UnityEngine.Object
{
    public string id = "";
    public string GetID() => id;
}

public sealed class StatusEffectData
{
    public enum DisplayCategory { Positive, Negative, Neutral }
    public string statusId = "";
    public DisplayCategory displayCategory;
    /// <summary>Class name of the StatusEffectState made for each unit that gains this status.</summary>
    public string stateClassName = "";
    public string GetStatusId() => statusId;
    public DisplayCategory GetDisplayCategory() => displayCategory;
}

public sealed class StatusEffectStackData
{
    public string statusId = "";
    public int count;
    public StatusEffectStackData Copy() => new StatusEffectStackData { statusId = statusId, count = count };
}

public sealed class AdditionalTooltipData
{
    public string descriptionKey = "";
    public bool isStatusTooltip;
    public bool isTriggerTooltip;
}

public sealed class CardUpgradeMaskData : UnityEngine.Object
{
    public List<CardType> cardTypes = new();
    public List<string> requiredTraits = new();
    public List<string> excludedTraits = new();

    /// <summary>A card passes when its type is listed (or none are) and its traits fit both lists.</summary>
    public bool FilterCard(CardState card, RelicManager relicManager)
    {
        if (cardTypes.Count > 0 && !cardTypes.Contains(card.GetCardType())) return false;
        var traits = card.GetTraitStates().Select(t => t.GetType().Name).ToList();
        return requiredTraits.All(traits.Contains) && !excludedTraits.Any(traits.Contains);
    }
}

public sealed class CardPool : UnityEngine.Object
{
    public List<CardData> cards = new();
    public int GetNumCards() => cards.Count;
    public CardData GetCardAtIndex(int index) => cards[index];
}

public sealed class CardEffectData
{
    public string effectStateName = "";
    public TargetMode targetMode = TargetMode.DropTargetCharacter;
    public Team.Type targetTeamType = Team.Type.Heroes;
    public bool randomTarget;
    public int paramInt;
    public string paramStr = "";
    public List<StatusEffectStackData> paramStatusEffects = new();
    public CardUpgradeData paramCardUpgradeData;
    public CardUpgradeMaskData paramCardFilter;
    public CardPool paramCardPool;
    public CharacterData paramCharacterData;
    public bool hideTooltip;
    public bool suppressStatusEffectTooltips;
    public List<AdditionalTooltipData> additionalTooltips = new();

    public Type GetEffectStateType() => ShinyShoe.TypeNameCache.GetType(effectStateName);
    public bool GetHideTooltip() => hideTooltip;
    public bool GetStatusEffectTooltipsSuppressed() => suppressStatusEffectTooltips;
    public CardUpgradeMaskData GetParamCardFilter() => paramCardFilter;
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;
    public List<StatusEffectStackData> GetParamStatusEffects() => paramStatusEffects;
}

public sealed class CardTraitData
{
    public string traitStateName = "";
    public int paramInt;
    public string paramStr = "";
    public string paramDescription = "";
    public CardUpgradeData paramCardUpgradeData;
    public CardStatistics.StatValueData paramStatValue;
    public bool tooltipSuppressed;

    public void Setup(string traitStateName) => this.traitStateName = traitStateName;
    public string GetTraitStateName() => traitStateName;
    public bool GetTooltipSuppressed() => tooltipSuppressed;
    public static string GetTraitCardTextLocalizationKey(string traitStateName) => traitStateName + "_CardText";
    public static string GetTraitTooltipTextLocalizationKey(string traitStateName) => traitStateName + "_TooltipText";
}

public sealed class CardTriggerEffectData
{
    public CardTriggerType trigger;
    public List<CardEffectData> cardEffects = new();
    public CardTriggerType GetTrigger() => trigger;
    public List<CardEffectData> GetCardEffects() => cardEffects;
}

public sealed class CharacterTriggerData
{
    /// <summary>Custom triggers take values past the game's own, handed out by the content framework.</summary>
    public enum Trigger { OnKill = 0 }
    public Trigger trigger;
    public List<CardEffectData> effects = new();
    public Trigger GetTrigger() => trigger;
    public List<CardEffectData> GetEffects() => effects;
}

public sealed class CardUpgradeData : ScriptableObject
{
    public string titleKey = "";
    public string descriptionKey = "";
    public int bonusDamage;
    public int bonusHeal;
    public int bonusHP;
    public int costReduction;
    public int bonusSize;
    public List<CardTraitData> traitDataUpgrades = new();
    public List<StatusEffectStackData> statusEffectUpgrades = new();
    public List<CharacterTriggerData> triggerUpgrades = new();
    public List<CardUpgradeMaskData> filters = new();

    public string GetID() => name;
    public List<CardTraitData> GetTraitDataUpgrades() => traitDataUpgrades;
    public List<StatusEffectStackData> GetStatusEffectUpgrades() => statusEffectUpgrades;
    public List<CharacterTriggerData> GetCharacterTriggerUpgrades() => triggerUpgrades;
    public List<CardUpgradeMaskData> GetFilters() => filters;
}

public sealed class CharacterData : UnityEngine.Object
{
    public string titleKey = "";
    public int attackDamage;
    public int health = 1;
    public int size = 1;
    public int abilityCooldown;
    public bool isPyreHeart;
    public bool isOuterTrainBoss;
    public CardData unitAbility;
    public List<SubtypeData> subtypes = new();
    public List<CharacterTriggerData> triggers = new();

    public int GetHealth() => health;
    public int GetSize() => size;
    public List<CharacterTriggerData> GetTriggers() => triggers;
}

public sealed class RoomModifierData
{
    public string roomStateModifierClassName = "";
    public CardUpgradeData paramCardUpgradeData;
    public List<CardEffectData> paramCardEffects = new();
    public List<CardEffectData> GetParamCardEffectData() => paramCardEffects;
}

public sealed class CardData : UnityEngine.Object
{
    public string titleKey = "";
    public string overrideDescriptionKey = "";
    public CardType cardType = CardType.Spell;
    public int cost;
    public bool xCost;
    public bool isUnitAbility;
    public bool isEquipment;
    public bool cannotBeCopied;
    public CollectableRarity rarity;
    public ClassData linkedClass;
    public CharacterData spawnCharacterData;
    /// <summary>The ability a unit gains while this card is its equipment.</summary>
    public CardData equipmentAbility;
    public List<CardEffectData> effects = new();
    public List<CardTraitData> traits = new();
    public List<CardTriggerEffectData> cardTriggers = new();
    public List<CharacterTriggerData> effectTriggers = new();
    public List<RoomModifierData> roomModifiers = new();

    public string GetID() => name;
    public List<CardEffectData> GetEffects() => effects;
    public List<CardTriggerEffectData> GetCardTriggers() => cardTriggers;
    public List<CharacterTriggerData> GetEffectTriggers() => effectTriggers;
    public CharacterData GetSpawnCharacterData() => spawnCharacterData;
}

public sealed class RelicEffectData
{
    public string relicEffectClassName = "";
    public int paramInt;
    public int GetParamInt() => paramInt;
}

public sealed class RelicData : UnityEngine.Object
{
    public List<RelicEffectData> effects = new();
}

public class MapNodeData : UnityEngine.Object { }

public sealed class RewardNodeData : MapNodeData
{
    public GameObject mapIconPrefab;
    public GameObject GetMapIconPrefab() => mapIconPrefab;
}

public sealed class ScenarioData { }

/// <summary>All data the game knows, filled by the content build.</summary>
public sealed class AllGameData
{
    internal static readonly Dictionary<string, CardData> Cards = new();
    internal static readonly List<CardUpgradeData> Upgrades = new();
    internal static readonly Dictionary<string, StatusEffectData> Statuses = new();

    public CardData FindCardData(string id) => id != null && Cards.TryGetValue(id, out var card) ? card : null;
    public List<CardUpgradeData> GetAllCardUpgradeData() => Upgrades.ToList();
}

namespace ShinyShoe
{
    public static class TypeNameCache
    {
        private static readonly Dictionary<string, Type> cache = new();

        /// <summary>Finds a loaded class by its simple or full name.</summary>
        public static Type GetType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (cache)
            {
                if (cache.TryGetValue(name, out var known)) return known;
                var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                    .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                    .FirstOrDefault(t => t.Name == name || t.FullName == name);
                if (found != null) cache[name] = found;
                return found;
            }
        }
    }
}
