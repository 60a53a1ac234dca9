// Stand-in for the Conductor mechanics framework (not served by any registry): it records effects
// marked as damage or heal effects, keeps registered save data and really saves and loads through it,
// and calls the registered character-hit callbacks from the stand-in game's damage path.
using System;
using System.Collections.Generic;
using System.Linq;
using Conductor.Extensions;
using Conductor.Interfaces;

namespace Conductor
{
    public static class Utilities
    {
        internal static readonly HashSet<Type> DamageEffects = new();
        public static void MarkEffectAsADamageEffect(Type effect) => DamageEffects.Add(effect);
        /// <summary>Heal effects join the game's list of other healing effects.</summary>
        public static void MarkEffectAsHealEffect(Type effect)
        {
            if (!RoomStateHealSpellCostModifier.OtherHealingCardEffects.Contains(effect))
                RoomStateHealSpellCostModifier.OtherHealingCardEffects.Add(effect);
        }
    }
}

namespace Conductor.Interfaces
{
    public interface ISaveData
    {
        string Key { get; }
        bool ShouldSerialize();
        void Reset();
        string Serialize();
        void Deserialize(string payload);
    }
}

// Namespaces the plug-in imports and uses nothing from: each holds one empty class, so it exists.
namespace Conductor.Data { internal static class Namespace { } }
namespace Conductor.RoomModifiers { internal static class Namespace { } }

namespace Conductor.Data.Registers
{
    public static class SaveDataRegistry
    {
        private static readonly List<(string Guid, ISaveData Data)> registered = new();

        /// <summary>A later registration under the same guid and key replaces the earlier one.</summary>
        public static void Register(string guid, ISaveData data)
        {
            registered.RemoveAll(r => r.Guid == guid && r.Data.Key == data.Key);
            registered.Add((guid, data));
        }

        /// <summary>Writes every registered object that wants saving, keyed by "guid/key".</summary>
        public static Dictionary<string, string> Save() => registered.Where(r => r.Data.ShouldSerialize())
            .ToDictionary(r => r.Guid + "/" + r.Data.Key, r => r.Data.Serialize());

        /// <summary>Resets every registered object, then hands each its saved payload, if any.</summary>
        public static void Load(IReadOnlyDictionary<string, string> saved)
        {
            foreach (var (guid, data) in registered)
            {
                data.Reset();
                if (saved.TryGetValue(guid + "/" + data.Key, out var payload)) data.Deserialize(payload);
            }
        }
    }
}

namespace Conductor.Extensions
{
    public struct QueueTriggerParams
    {
        public CharacterState.FireTriggersData fireTriggersData;
    }

    public sealed class TriggerOnCharacterHitParams
    {
        public CharacterState Character;
        public CharacterState DamagedCharacter;
        public CharacterState.ApplyDamageParams DamageParams;
        public int OriginalDamage;
    }

    public delegate bool TriggerOnCharacterHitDelegate(TriggerOnCharacterHitParams hit, out QueueTriggerParams? queued);

    public static class CharacterTriggerExtensions
    {
        internal static readonly Dictionary<CharacterTriggerData.Trigger, TriggerOnCharacterHitDelegate> HitTriggers = new();

        /// <summary>Sets the one callback that decides when the trigger fires on a hit.</summary>
        public static void SetToTriggerOnCharacterHit(this CharacterTriggerData.Trigger trigger, TriggerOnCharacterHitDelegate callback)
            => HitTriggers[trigger] = callback;

        /// <summary>
        /// Called by the game after a character is hit: every character in the damaged one's room is
        /// offered to each registered callback, and a callback that accepts queues its trigger.
        /// </summary>
        internal static void OnCharacterHit(CombatManager combat, RoomState room, CharacterState damaged, CharacterState.ApplyDamageParams damageParams, int originalDamage)
        {
            if (room == null) return;
            foreach (var (trigger, callback) in HitTriggers.ToArray())
                foreach (var holder in room.AllCharacters())
                {
                    var hit = new TriggerOnCharacterHitParams { Character = holder, DamagedCharacter = damaged, DamageParams = damageParams, OriginalDamage = originalDamage };
                    if (callback(hit, out var queued))
                        combat.QueueTrigger(holder, trigger, null, true, true, queued?.fireTriggersData, 1, null);
                }
        }
    }
}
