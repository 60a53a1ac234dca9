// Stand-in for the TrainworksReloaded content framework (not served by any registry): Railhead records
// each plug-in's JSON files, ContentBuild reads them through Microsoft.Extensions.Configuration.Json,
// builds the game's data objects (class names resolved by reflection, asset names
// "<guid>-<Kind>-<id>"), runs the Railend post actions and fires the Roundhouse ready callbacks.
//
// JSON format (all files merged; every section is an object keyed by id, so files can add to it):
//   cards:          { id: { title, description, type (Spell|Monster), cost, x_cost, rarity, class, unit_ability,
//                     equipment, cannot_copy, spawn_character, equipment_ability, effects[], traits[],
//                     triggers[{trigger, effects[]}], character_triggers[], room_modifiers[] } }
//   effect:         { name (class), target_mode, target_team (Heroes|Monsters|"Heroes, Monsters"), random_target,
//                     param_int, param_str, param_status_effects[{status, count}], param_upgrade, param_card_filter,
//                     param_card_pool, param_character_data, hide_tooltip, suppress_status_tooltips,
//                     additional_tooltips[{description, status, trigger}] }
//   trait:          { name (class), param_int, param_str, param_description, param_upgrade,
//                     param_stat{tracked_value, duration, card_type}, tooltip_suppressed }
//   character trigger: { trigger (OnKill or a trigger_types id), effects[] }
//   room modifier:  { name (class), param_upgrade, param_effects[] }
//   upgrades:       { id: { title, description, bonus_damage, bonus_heal, bonus_hp, cost_reduction, bonus_size,
//                     traits[], status_effects[], triggers[], filters[mask ids] } }
//   masks:          { id: { card_types[], required_traits[], excluded_traits[] } }
//   characters:     { id: { title, attack, health, size, subtypes[], triggers[], ability, cooldown } }
//   subtypes, classes, sprites, trigger_types: { id: {} }
//   status_effects: { id: { category (Positive|Negative|Neutral), class } }
//   relics:         { id: { effects[{name (class), param_int}] } }
//   card_pools:     { id: { cards[card ids] } }
//   map_nodes:      { id: { icon_children["path/of/child", ...] } }   (reward nodes)
//   localization:   { key: text }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using SimpleInjector;
using UnityEngine;

// Namespaces the plug-in imports and uses nothing from: each holds one empty class, so it exists.
namespace TrainworksReloaded.Base { internal static class Namespace { } }
namespace TrainworksReloaded.Base.Extension { internal static class Namespace { } }
namespace TrainworksReloaded.Base.Extensions { internal static class Namespace { } }
namespace TrainworksReloaded.Base.Localization { internal static class Namespace { } }
namespace TrainworksReloaded.Core.Extension { internal static class Namespace { } }
namespace TrainworksReloaded.Core.Interfaces { internal static class Namespace { } }
namespace TrainworksReloaded.Core.Interfaces.Data { internal static class Namespace { } }
namespace DavidArsenault.TrainworksReloaded.Core { internal static class Namespace { } }
namespace DavidArsenault.TrainworksReloaded.Core.Extensions { internal static class Namespace { } }
namespace DavidArsenault.TrainworksReloaded.Base.Effects { internal static class Namespace { } }
namespace DavidArsenault.TrainworksReloaded.Base.Upgrades { internal static class Namespace { } }

namespace TrainworksReloaded.Core.Extensions
{
    public static class ConfigurationBuilderExtensions
    {
        /// <summary>Adds each file, in order; later files merge over earlier ones.</summary>
        public static IConfigurationBuilder AddMergedJsonFile(this IConfigurationBuilder builder, List<string> files)
        {
            foreach (var file in files) builder.AddJsonFile(file, optional: false, reloadOnChange: false);
            return builder;
        }
    }
}

namespace TrainworksReloaded.Core
{
    public sealed class RailheadBuilder
    {
        internal readonly List<(string Guid, Action<IConfigurationBuilder> Configure)> Configurations = new();
        public void Configure(string guid, Action<IConfigurationBuilder> configure) => Configurations.Add((guid, configure));
    }

    public static class Railhead
    {
        private static readonly RailheadBuilder builder = new();
        public static RailheadBuilder GetBuilder() => builder;
    }

    public static class Railend
    {
        internal static readonly List<Action<Container>> PostActions = new();
        public static void ConfigurePostAction(Action<Container> action) => PostActions.Add(action);
    }

    public static class Roundhouse
    {
        internal static readonly List<(string Guid, Action<ReadyContext> Callback)> Callbacks = new();
        public static void WhenReady(string guid, Action<ReadyContext> callback) => Callbacks.Add((guid, callback));
    }

    /// <summary>The built content of one plug-in, found by id.</summary>
    public sealed class ReadyContext
    {
        internal readonly Dictionary<string, CardData> Cards = new();
        internal readonly Dictionary<string, CardUpgradeData> Upgrades = new();
        internal readonly Dictionary<string, CardUpgradeMaskData> Masks = new();
        internal readonly Dictionary<string, CharacterData> Characters = new();
        internal readonly Dictionary<string, CharacterTriggerData.Trigger> Triggers = new();
        internal readonly Dictionary<string, ClassData> Classes = new();
        internal readonly Dictionary<string, MapNodeData> MapNodes = new();
        internal readonly Dictionary<string, RelicData> Relics = new();
        internal readonly Dictionary<string, Sprite> Sprites = new();
        internal readonly Dictionary<string, StatusEffectData> Statuses = new();
        internal readonly Dictionary<string, SubtypeData> Subtypes = new();
        internal readonly Dictionary<string, CardPool> Pools = new();

        private static T Find<T>(Dictionary<string, T> map, string id) where T : class => id != null && map.TryGetValue(id, out var value) ? value : null;
        public CardData GetCard(string id) => Find(Cards, id);
        public CardUpgradeData GetCardUpgrade(string id) => Find(Upgrades, id);
        public CardUpgradeMaskData GetCardUpgradeMask(string id) => Find(Masks, id);
        public CharacterData GetCharacter(string id) => Find(Characters, id);
        public ClassData GetClass(string id) => Find(Classes, id);
        public MapNodeData GetMapNode(string id) => Find(MapNodes, id);
        public RelicData GetRelic(string id) => Find(Relics, id);
        public Sprite GetSprite(string id) => Find(Sprites, id);
        public StatusEffectData GetStatusEffect(string id) => Find(Statuses, id);
        public SubtypeData GetSubtype(string id) => Find(Subtypes, id);
        public CharacterTriggerData.Trigger GetCharacterTriggerEnum(string id)
            => Triggers.TryGetValue(id, out var trigger) ? trigger : throw new KeyNotFoundException("Unknown trigger type " + id);
    }

    /// <summary>The framework's load: builds a plug-in's configured content, then runs the post actions and its ready callbacks.</summary>
    public static class ContentBuild
    {
        private static int nextTrigger = 100;

        public static ReadyContext Run(string guid, string pluginFolder)
        {
            AllGameData.Cards.Clear(); AllGameData.Upgrades.Clear(); AllGameData.Statuses.Clear(); LocalizationExtensions.Table.Clear();
            var configuration = new ConfigurationBuilder().SetBasePath(pluginFolder);
            foreach (var (owner, configure) in Take(Railhead.GetBuilder().Configurations, c => c.Guid == guid)) configure(configuration);
            var context = Build(guid, configuration.Build());
            var container = new Container();
            foreach (var action in Take(Railend.PostActions, _ => true)) action(container);
            foreach (var (owner, callback) in Take(Roundhouse.Callbacks, c => c.Guid == guid)) callback(context);
            return context;
        }

        /// <summary>Each registration is used by one load only.</summary>
        private static List<T> Take<T>(List<T> registered, Predicate<T> match)
        {
            var taken = registered.FindAll(match);
            registered.RemoveAll(match);
            return taken;
        }

        private static Type Class(string name, Type baseType)
        {
            var type = ShinyShoe.TypeNameCache.GetType(name);
            if (type == null || !baseType.IsAssignableFrom(type)) throw new InvalidOperationException($"Content names unknown {baseType.Name} class '{name}'");
            return type;
        }

        private static IEnumerable<IConfigurationSection> Entries(IConfiguration root, string section) => root.GetSection(section).GetChildren();
        private static int Int(IConfigurationSection s, string key) => int.TryParse(s[key], out var value) ? value : 0;
        private static bool Bool(IConfigurationSection s, string key) => bool.TryParse(s[key], out var value) && value;
        private static string Str(IConfigurationSection s, string key) => s[key] ?? "";
        private static List<string> List(IConfigurationSection s, string key) => s.GetSection(key).GetChildren().Select(c => c.Value).ToList();
        private static T Enum<T>(IConfigurationSection s, string key, T fallback) where T : struct => s[key] is { } text ? System.Enum.Parse<T>(text) : fallback;

        private static ReadyContext Build(string guid, IConfiguration root)
        {
            var ctx = new ReadyContext();
            string Asset(string kind, string id) => guid + "-" + kind + "-" + id;
            T Ref<T>(Dictionary<string, T> map, string id, string kind) where T : class
                => string.IsNullOrEmpty(id) ? null : map.TryGetValue(id, out var found) ? found : throw new InvalidOperationException($"Content refers to unknown {kind} '{id}'");

            foreach (var s in Entries(root, "localization")) LocalizationExtensions.Table[s.Key] = s.Value;
            foreach (var s in Entries(root, "subtypes")) ctx.Subtypes[s.Key] = new SubtypeData { name = Asset("Subtype", s.Key) };
            foreach (var s in Entries(root, "classes")) ctx.Classes[s.Key] = new ClassData { name = Asset("Class", s.Key), id = Asset("Class", s.Key) };
            foreach (var s in Entries(root, "sprites")) ctx.Sprites[s.Key] = new Sprite { name = Asset("Sprite", s.Key) };
            foreach (var s in Entries(root, "trigger_types")) ctx.Triggers[s.Key] = (CharacterTriggerData.Trigger)nextTrigger++;
            foreach (var name in System.Enum.GetNames<CharacterTriggerData.Trigger>()) ctx.Triggers[name] = System.Enum.Parse<CharacterTriggerData.Trigger>(name);
            foreach (var s in Entries(root, "status_effects"))
            {
                if (s["class"] is { } stateClass) Class(stateClass, typeof(StatusEffectState));
                var status = new StatusEffectData { statusId = s.Key, displayCategory = Enum(s, "category", StatusEffectData.DisplayCategory.Neutral), stateClassName = Str(s, "class") };
                ctx.Statuses[s.Key] = AllGameData.Statuses[s.Key] = status;
            }
            foreach (var s in Entries(root, "masks"))
                ctx.Masks[s.Key] = new CardUpgradeMaskData { name = Asset("Mask", s.Key), cardTypes = List(s, "card_types").Select(t => System.Enum.Parse<CardType>(t)).ToList(),
                    requiredTraits = List(s, "required_traits"), excludedTraits = List(s, "excluded_traits") };
            foreach (var s in Entries(root, "cards")) ctx.Cards[s.Key] = new CardData { name = Asset("Card", s.Key) };
            foreach (var s in Entries(root, "upgrades")) ctx.Upgrades[s.Key] = ScriptableObject.CreateInstance<CardUpgradeData>();
            foreach (var s in Entries(root, "characters")) ctx.Characters[s.Key] = new CharacterData { name = Asset("Character", s.Key) };
            foreach (var s in Entries(root, "card_pools")) ctx.Pools[s.Key] = new CardPool { name = Asset("CardPool", s.Key) };

            List<StatusEffectStackData> Stacks(IConfigurationSection s, string key) => s.GetSection(key).GetChildren()
                .Select(c => new StatusEffectStackData { statusId = Str(c, "status"), count = Int(c, "count") }).ToList();

            CardEffectData Effect(IConfigurationSection s)
            {
                Class(Str(s, "name"), typeof(CardEffectBase));
                return new CardEffectData
                {
                    effectStateName = Str(s, "name"), targetMode = Enum(s, "target_mode", TargetMode.DropTargetCharacter),
                    targetTeamType = Enum(s, "target_team", Team.Type.Heroes), randomTarget = Bool(s, "random_target"),
                    paramInt = Int(s, "param_int"), paramStr = Str(s, "param_str"), paramStatusEffects = Stacks(s, "param_status_effects"),
                    paramCardUpgradeData = Ref(ctx.Upgrades, s["param_upgrade"], "upgrade"), paramCardFilter = Ref(ctx.Masks, s["param_card_filter"], "mask"),
                    paramCardPool = Ref(ctx.Pools, s["param_card_pool"], "card pool"), paramCharacterData = Ref(ctx.Characters, s["param_character_data"], "character"),
                    hideTooltip = Bool(s, "hide_tooltip"), suppressStatusEffectTooltips = Bool(s, "suppress_status_tooltips"),
                    additionalTooltips = s.GetSection("additional_tooltips").GetChildren().Select(t => new AdditionalTooltipData
                        { descriptionKey = Str(t, "description"), isStatusTooltip = Bool(t, "status"), isTriggerTooltip = Bool(t, "trigger") }).ToList(),
                };
            }
            List<CardEffectData> Effects(IConfigurationSection s, string key) => s.GetSection(key).GetChildren().Select(Effect).ToList();

            CardTraitData Trait(IConfigurationSection s)
            {
                Class(Str(s, "name"), typeof(CardTraitState));
                var stat = s.GetSection("param_stat");
                return new CardTraitData
                {
                    traitStateName = Str(s, "name"), paramInt = Int(s, "param_int"), paramStr = Str(s, "param_str"), paramDescription = Str(s, "param_description"),
                    paramCardUpgradeData = Ref(ctx.Upgrades, s["param_upgrade"], "upgrade"), tooltipSuppressed = Bool(s, "tooltip_suppressed"),
                    paramStatValue = new CardStatistics.StatValueData { trackedValue = Enum(stat, "tracked_value", CardStatistics.TrackedValueType.PlayedCards),
                        entryDuration = Enum(stat, "duration", CardStatistics.EntryDuration.ThisBattle), cardTypeTarget = Enum(stat, "card_type", CardType.Any) },
                };
            }
            List<CardTraitData> Traits(IConfigurationSection s) => s.GetSection("traits").GetChildren().Select(Trait).ToList();

            List<CharacterTriggerData> CharacterTriggers(IConfigurationSection s, string key) => s.GetSection(key).GetChildren()
                .Select(t => new CharacterTriggerData { trigger = ctx.GetCharacterTriggerEnum(Str(t, "trigger")), effects = Effects(t, "effects") }).ToList();

            foreach (var s in Entries(root, "upgrades"))
            {
                var u = ctx.Upgrades[s.Key];
                u.name = Asset("Upgrade", s.Key); u.titleKey = Str(s, "title"); u.descriptionKey = Str(s, "description");
                u.bonusDamage = Int(s, "bonus_damage"); u.bonusHeal = Int(s, "bonus_heal"); u.bonusHP = Int(s, "bonus_hp");
                u.costReduction = Int(s, "cost_reduction"); u.bonusSize = Int(s, "bonus_size");
                u.traitDataUpgrades = Traits(s); u.statusEffectUpgrades = Stacks(s, "status_effects"); u.triggerUpgrades = CharacterTriggers(s, "triggers");
                u.filters = List(s, "filters").Select(id => Ref(ctx.Masks, id, "mask")).ToList();
                AllGameData.Upgrades.Add(u);
            }
            foreach (var s in Entries(root, "characters"))
            {
                var c = ctx.Characters[s.Key];
                c.titleKey = Str(s, "title"); c.attackDamage = Int(s, "attack"); c.health = Int(s, "health"); c.size = Math.Max(1, Int(s, "size"));
                c.abilityCooldown = Int(s, "cooldown"); c.unitAbility = Ref(ctx.Cards, s["ability"], "card");
                c.subtypes = List(s, "subtypes").Select(id => Ref(ctx.Subtypes, id, "subtype")).ToList();
                c.triggers = CharacterTriggers(s, "triggers");
            }
            foreach (var s in Entries(root, "card_pools")) ctx.Pools[s.Key].cards = List(s, "cards").Select(id => Ref(ctx.Cards, id, "card")).ToList();
            foreach (var s in Entries(root, "cards"))
            {
                var c = ctx.Cards[s.Key];
                c.titleKey = Str(s, "title"); c.overrideDescriptionKey = Str(s, "description");
                c.cardType = Enum(s, "type", CardType.Spell); c.cost = Int(s, "cost"); c.xCost = Bool(s, "x_cost");
                c.rarity = Enum(s, "rarity", CollectableRarity.Common); c.linkedClass = Ref(ctx.Classes, s["class"], "class");
                c.isUnitAbility = Bool(s, "unit_ability"); c.isEquipment = Bool(s, "equipment"); c.cannotBeCopied = Bool(s, "cannot_copy");
                c.spawnCharacterData = Ref(ctx.Characters, s["spawn_character"], "character"); c.equipmentAbility = Ref(ctx.Cards, s["equipment_ability"], "card");
                c.effects = Effects(s, "effects"); c.traits = Traits(s);
                c.cardTriggers = s.GetSection("triggers").GetChildren().Select(t => new CardTriggerEffectData { trigger = Enum(t, "trigger", CardTriggerType.OnCast), cardEffects = Effects(t, "effects") }).ToList();
                c.effectTriggers = CharacterTriggers(s, "character_triggers");
                c.roomModifiers = s.GetSection("room_modifiers").GetChildren().Select(m =>
                {
                    Class(Str(m, "name"), typeof(RoomStateModifierBase));
                    return new RoomModifierData { roomStateModifierClassName = Str(m, "name"), paramCardUpgradeData = Ref(ctx.Upgrades, m["param_upgrade"], "upgrade"), paramCardEffects = Effects(m, "param_effects") };
                }).ToList();
                AllGameData.Cards[c.GetID()] = c;
            }
            foreach (var s in Entries(root, "relics"))
                ctx.Relics[s.Key] = new RelicData { name = Asset("Relic", s.Key), effects = s.GetSection("effects").GetChildren().Select(e =>
                {
                    Class(Str(e, "name"), typeof(RelicEffectBase));
                    return new RelicEffectData { relicEffectClassName = Str(e, "name"), paramInt = Int(e, "param_int") };
                }).ToList() };
            foreach (var s in Entries(root, "map_nodes"))
            {
                var icon = new GameObject(Asset("MapNode", s.Key) + " icon");
                foreach (var path in List(s, "icon_children"))
                {
                    var parent = icon.transform;
                    foreach (var part in path.Split('/'))
                    {
                        var child = parent.Find(part);
                        if (child == null) { child = new GameObject(part, typeof(RectTransform)).transform; child.SetParent(parent, false); }
                        parent = child;
                    }
                }
                ctx.MapNodes[s.Key] = new RewardNodeData { name = Asset("MapNode", s.Key), mapIconPrefab = icon };
            }
            return ctx;
        }
    }
}
