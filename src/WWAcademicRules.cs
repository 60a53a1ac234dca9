/*
 * Runs the set's rules from Harmony patches on the game's battle flow: setup resets the runtime,
 * the draw coroutine is preceded by the turn-start work, and the end of the monster turn is
 * followed by the turn-end work. Played spells are wrapped so that a frame is pushed onto
 * AcademicRuntime.Frames while the original effects run, with rule hooks before and after and
 * cleanup actions that always run. Heals are wrapped to measure gained and excess healing around
 * the original coroutine. Catering stands spawn a scaled unit at turn start, champion-path
 * upgrades are added to card text and tooltips, and CollectionSnapshot saves and restores static
 * fields by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Conductor;
using Conductor.Effects;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    // ---------------------------------------------------------------
    // Ice Cream Catering — at turn start each stand serves a unit whose
    // stats scale with the conduit stacks on its floor.
    // ---------------------------------------------------------------
    internal static class CateringRules
    {
        /// <summary>
        /// Both are static and set elsewhere; BeginTurn does nothing while either is null.
        /// </summary>
        internal static CharacterData Stand;
        internal static CharacterData Serving;
        /// <summary>
        /// Stands are recognised by an ordinal suffix match on the source character data name.
        /// </summary>
        internal static bool IsStand(CharacterState unit) =>
            unit.GetSourceCharacterData().name.EndsWith("WW_Token_IceCreamStand", StringComparison.Ordinal);

        internal static bool CanSpawn(ICoreGameManagers core, int floor, SpawnPoint location, int size)
        {
            var room = core.GetRoomManager().GetRoom(floor);
            // A missing room returns false. BeginTurn passes a null location, and the effect
            // passes the drop point.
            return room != null && !room.GetIsPyreRoom() && room.IsRoomEnabled() &&
                   !room.IsRoomSummonBlocked(core.GetRelicManager()) &&
                   !room.WillBeAtCapacity(Team.Type.Monsters, size) &&
                   core.GetMonsterManager().GetCanSpawnMonster(floor, location, size, false, false);
        }

        internal static IEnumerator BeginTurn()
        {
            // Needs the active runtime and the core stored by AcademicRuntime, for example by the
            // catering effect.
            if (!AcademicRuntime.Active || Stand == null || Serving == null) yield break;
            var core = AcademicRuntime.Core;
            // Auras and room enchantments are refreshed before any conduit stack is read below.
            SocialRules.RefreshAuras();
            core.GetRoomManager().UpdateEnchantments();
            foreach (int floor in SocialRules.FloorsBottomUp())
            foreach (CharacterState stand in SocialRules.VisualUnits(floor).Where(IsStand).ToArray())
            {
                CharacterState? created = null;
                // Skips stands that are dead, destroyed or no longer on the floor being processed,
                // and floors that cannot take a serving of its size.
                if (stand.IsDead || stand.IsDestroyed || stand.GetCurrentRoomIndex() != floor ||
                    !CanSpawn(core, floor, null, Serving.GetSize()))
                    continue;
                // Negative stacks count as zero. Example: monsters with 3, -1 and 2 conduit stacks
                // give 5 patrons.
                long patrons = AcademicRuntime.Units(floor, Team.Type.Monsters)
                    .Sum(unit => Math.Max(0, unit.GetStatusEffectStacks("conduit")));
                (int additionalDamage, int targetHealth) = AcademicMath.ServingStats(patrons);
                // The spawned unit arrives only through the callback; it stays null if the spawn
                // produced nothing, and that stand is then skipped.
                yield return core.GetMonsterManager().CreateMonsterState(Serving, null, floor,
                    unit => created = unit, SpawnMode.Room, null,
                    null, false, null, null, null, true, null, true, null);
                if (created == null) continue;
                var upgrade = new CardUpgradeState();
                upgrade.Setup();
                upgrade.SetAttackDamage(additionalDamage);
                // The HP bonus is the difference from the serving's base health. Example: base 5
                // and target 12 add 7; a target below the base gives a negative bonus.
                upgrade.SetAdditionalHP(targetHealth - Serving.GetHealth());
                yield return created.ApplyCardUpgrade(upgrade);
            }
        }
    }

    public sealed class CardEffectAcademicCatering : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// Uses the same spawn check as the turn-start servings, with size 1 when the effect has no
        /// character parameter.
        /// </summary>
        public override bool TestEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core) =>
            CateringRules.CanSpawn(core, parameters.selectedRoom, parameters.dropLocation,
                state.GetParamCharacterData()?.GetSize() ?? 1);
        public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters,
            ICoreGameManagers core, ISystemManagers systems)
        {
            // Stores the core for later hooks such as CateringRules.BeginTurn, which read
            // AcademicRuntime.Core.
            AcademicRuntime.Core = core;
            CharacterData? monster = state.GetParamCharacterData();
            // The spawn check is repeated at apply time because the room may have changed since
            // TestEffect.
            if (monster == null || !CateringRules.CanSpawn(core, parameters.selectedRoom, parameters.dropLocation,
                    monster.GetSize())) yield break;
            // With no drop location the unit is placed anywhere in the room; otherwise it is
            // placed at the chosen spawn point.
            yield return core.GetMonsterManager().CreateMonsterState(monster, null, parameters.selectedRoom,
                _ => { }, parameters.dropLocation == null ? SpawnMode.Room : SpawnMode.Target,
                parameters.dropLocation, null, false, null, null, null, true, null, true, parameters.playedCard);
        }
    }

    // ---------------------------------------------------------------
    // Two champion paths.  The selected upgrade of each path is shown in
    // the card text and as an extra tooltip.
    // ---------------------------------------------------------------
    internal static class ChampionPathText
    {
        private static readonly string[] Prefixes = { "WW_FratBro", "WW_QueenBee" };

        /// <summary>
        /// Only cards whose id ends in WW_C01 or WW_C02 qualify. Upgrades are gathered from the
        /// card's permanent and temporary modifiers and, when given, from the unit. A rank is found
        /// for each prefix, where 0 means none, and the first upgrade whose name ends with prefix
        /// plus rank is chosen. Example: rank 2 on WW_FratBro picks an upgrade named …WW_FratBro2.
        /// </summary>
        internal static IEnumerable<CardUpgradeState> Selected(CardState? card, CharacterState? unit = null)
        {
            if (card == null) return Array.Empty<CardUpgradeState>();
            string id = AcademicRuntime.Id(card);
            if (!id.EndsWith("WW_C01", StringComparison.Ordinal) &&
                !id.EndsWith("WW_C02", StringComparison.Ordinal))
                return Array.Empty<CardUpgradeState>();
            var all = new List<CardUpgradeState>(card.GetCardStateModifiers().GetCardUpgrades());
            all.AddRange(card.GetTemporaryCardStateModifiers().GetCardUpgrades());
            if (unit != null) all.AddRange(unit.GetAppliedCardUpgrades());
            var selected = new List<CardUpgradeState>();
            foreach (var prefix in Prefixes)
            {
                int rank = AcademicMath.ChampionRank(all.Select(u => u.GetAssetName()), prefix);
                if (rank == 0) continue;
                var upgrade = all.FirstOrDefault(u => u.GetAssetName().EndsWith(prefix + rank, StringComparison.Ordinal));
                // Upgrades without source data are dropped because Description builds its
                // localisation context from that data.
                if (upgrade?.GetSourceCardUpgradeData() != null) selected.Add(upgrade);
            }
            return selected;
        }

        internal static string Description(CardUpgradeState upgrade, CardState card) =>
            upgrade.GetUpgradeDescriptionKey().Localize(new CardEffectLocalizationContext(
                upgrade.GetSourceCardUpgradeData(), null, card));
    }

    [HarmonyPatch(typeof(CardState), nameof(CardState.GenerateCardBodyText))]
    internal static class ChampionPathCardTextHook
    {
        static void Postfix(CardState __instance, CharacterState associatedCharacterState, ref string generatedText)
        {
            // Each description goes on its own line; no newline is added in front when the
            // existing text is blank.
            foreach (var upgrade in ChampionPathText.Selected(__instance, associatedCharacterState))
            {
                string text = ChampionPathText.Description(upgrade, __instance);
                if (!string.IsNullOrWhiteSpace(text))
                    generatedText += (string.IsNullOrWhiteSpace(generatedText) ? "" : Environment.NewLine) + text;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterTooltipHelper), nameof(CharacterTooltipHelper.GetAdditionalTooltipContents))]
    internal static class ChampionPathTooltipHook
    {
        static void Postfix(CharacterState characterState, ref IEnumerable<(TooltipContent, bool)> __result)
        {
            // Append is a lazy iterator, so the extra entries are computed only when the caller
            // enumerates the result.
            __result = Append(__result, characterState);
        }

        private static IEnumerable<(TooltipContent, bool)> Append(
            IEnumerable<(TooltipContent Content, bool IgnoreCloseWithClicks)> original, CharacterState? unit)
        {
            var seen = new HashSet<string>();
            foreach (var value in original)
            {
                // Ids already present in the game's list are recorded so a path tooltip with the
                // same id is not added again.
                seen.Add(value.Content.tooltipId);
                yield return value;
            }
            var card = unit?.GetSpawnerCard();
            // Selected returns nothing for a null card, so the card! below is reached only with a
            // card.
            foreach (var upgrade in ChampionPathText.Selected(card, unit))
            {
                string id = "modder.evdaza.path." + upgrade.GetAssetName();
                // Each path tooltip gets a prefixed id and is yielded at most once per
                // enumeration.
                if (!seen.Add(id)) continue;
                yield return (new TooltipContent(upgrade.GetUpgradeTitle(), ChampionPathText.Description(upgrade, card!),
                    TooltipDesigner.TooltipDesignType.ChampionUpgrade, id, false), false);
            }
        }
    }

    // ---------------------------------------------------------------
    // Snapshot of static fields; restoring sets plain fields back and
    // refills readonly containers with their saved contents.
    // ---------------------------------------------------------------
    internal sealed class CollectionSnapshot
    {
        /// <summary>
        /// Each static field of the given types is kept with its value at construction; container
        /// values are copied, and other values keep the same reference.
        /// </summary>
        private readonly List<(FieldInfo Field, object? Value)> fields = new();

        internal CollectionSnapshot(params Type[] owners)
        {
            foreach (var owner in owners)
            foreach (var field in owner.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsLiteral) continue;
                // Constants are skipped; every other static field, public or not, is captured.
                fields.Add((field, Clone(field.GetValue(null))));
            }
        }

        internal void Restore()
        {
            foreach (var (field, value) in fields)
            {
                // Writable fields get a fresh copy on every restore, so the saved copy is never
                // handed out and can be restored repeatedly. Readonly containers are refilled in
                // place; readonly fields of any other kind are left unchanged.
                if (!field.IsInitOnly) field.SetValue(null, Clone(value));
                else if (IsContainer(value)) Fill(field.GetValue(null)!, value!);
            }
        }

        /// <summary>
        /// Only Dictionary, List, HashSet and Stack count as containers; any other type is copied
        /// by reference.
        /// </summary>
        private static bool IsContainer(object? value) => value?.GetType() is { IsGenericType: true } type &&
            new[] { typeof(Dictionary<,>), typeof(List<>), typeof(HashSet<>), typeof(Stack<>) }.Contains(type.GetGenericTypeDefinition());

        private static object? Clone(object? value)
        {
            if (!IsContainer(value)) return value;
            object clone = Activator.CreateInstance(value!.GetType())!;
            Fill(clone, value);
            return clone;
        }

        private static void Fill(object target, object source)
        {
            // Clearing first makes the target end with exactly the saved contents, not a merge.
            target.GetType().GetMethod("Clear")!.Invoke(target, null);
            if (target is System.Collections.IDictionary dictionary)
            {
                // Dictionary values are cloned recursively, so nested containers get copies, while
                // keys are reused as they are.
                foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)source)
                    dictionary.Add(entry.Key, Clone(entry.Value));
                return;
            }
            var values = ((System.Collections.IEnumerable)source).Cast<object>();
            bool stack = target.GetType().GetGenericTypeDefinition() == typeof(Stack<>);
            // A Stack enumerates from the top, so the order is reversed before pushing. Example:
            // pushes 1, 2, 3 enumerate as 3, 2, 1; reversed and pushed again, 3 is back on top.
            if (stack) values = values.Reverse();
            var add = target.GetType().GetMethod(stack ? "Push" : "Add")!;
            foreach (var value in values) add.Invoke(target, new[] { Clone(value) });
        }
    }

    [HarmonyPatch(typeof(CardManager), nameof(CardManager.SetupCards))]
    internal static class BattleStartHook
    {
        /// <summary>
        /// Runtime state is reset each time the card manager sets up cards.
        /// </summary>
        static void Postfix(CardManager __instance) => AcademicRuntime.Reset(__instance);
    }

    [HarmonyPatch(typeof(CardManager), nameof(CardManager.DrawHand))]
    internal static class TurnStartHook
    {
        /// <summary>
        /// The returned coroutine runs the turn-start rules to completion before the original draw
        /// starts.
        /// </summary>
        static void Postfix(ref IEnumerator __result) => __result = Run(__result);
        private static IEnumerator Run(IEnumerator original)
        {
            yield return AcademicRuntime.BeginTurn();
            yield return original;
        }
    }

    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.RunEndMonsterTurn))]
    internal static class TurnEndHook
    {
        /// <summary>
        /// The turn-end rules run only after the original monster-turn coroutine has finished.
        /// </summary>
        static void Postfix(ref IEnumerator __result) => __result = Run(__result);
        private static IEnumerator Run(IEnumerator original)
        {
            yield return original;
            AcademicRuntime.EndTurn();
        }
    }

    [HarmonyPatch]
    internal static class SpellResolutionHook
    {
        /// <summary>
        /// Chooses the ApplyEffects overload whose first parameter is List&lt;CardEffectState&gt;;
        /// Single throws if none or more than one matches.
        /// </summary>
        static MethodBase TargetMethod() => typeof(CombatManager).GetMethods()
            .Single(m => m.Name == nameof(CombatManager.ApplyEffects) &&
                m.GetParameters().FirstOrDefault()?.ParameterType == typeof(List<CardEffectState>));

        static void Postfix(CardState playedCard, int selectedRoom, bool fromPlayedCard,
            CharacterState? selfTarget, SpawnPoint? dropLocation, ref IEnumerator __result)
        {
            // Only spells played from hand are wrapped; unit abilities, other card types and
            // effects not from a played card pass through.
            if (playedCard == null || !fromPlayedCard || playedCard.IsUnitAbility() ||
                playedCard.GetCardType() != CardType.Spell) return;
            // The unit at the drop location takes precedence over the self target.
            __result = Run(__result, playedCard, selectedRoom,
                dropLocation?.GetCharacterState() ?? selfTarget);
        }

        private static IEnumerator Run(IEnumerator original, CardState card, int floor, CharacterState? target)
        {
            // While the runtime is inactive, the original effects run unchanged.
            if (!AcademicRuntime.Active) { yield return original; yield break; }
            // FirstDamage is decided before FirstDamageSpell is set below, so only the first
            // damage spell in a stretch gets it.
            AcademicRuntime.SpellResolution frame = new()
            {
                Card = card,
                Floor = floor,
                FirstDamage = card.GetIsDamageCard() && AcademicRuntime.FirstDamageSpell == null,
                WasFrozen = card.HasTrait(typeof(CardTraitFreeze))
            };
            // A spell aimed at this unit that can hit enemies is redirected to the
            // first enemy on the floor: the unit takes damage for its Dazed stacks,
            // gains one Dazed and the spell's cost is refunded.
            if (target != null && AcademicRuntime.Is(target, "WW_U01") &&
                card.GetEffectStates().Any(e => e.GetTargetTeamType().HasFlag(Team.Type.Heroes)) &&
                AcademicRuntime.Units(floor, Team.Type.Heroes).Count > 0)
            {
                // The Dazed count is read before one stack is added, so the damage uses the
                // earlier count, and no damage is dealt at zero stacks.
                int before = target.GetStatusEffectStacks("dazed");
                frame.Redirected = true;
                if (before > 0)
                    yield return AcademicRuntime.Core!.GetCombatManager().ApplyDamageToTarget(
                        AcademicMath.RedirectionDamage(before), target, default);
                if (!target.IsDestroyed && !target.IsDead)
                    target.AddStatusEffect("dazed", 1, null, true, false);
                AcademicRuntime.Core.GetPlayerManager().AddEnergy(card.GetLastPlayedCost(), false);
                target = AcademicRuntime.Units(floor, Team.Type.Heroes).FirstOrDefault();
            }
            // The outer finally runs the frame's cleanup actions when the iterator completes or is
            // disposed part-way.
            try
            {
                yield return SpellRules.Before(frame, target);
                // Runs after SpellRules.Before, which receives the frame and may mark it Indirect;
                // indirect spells are not recorded as the last common spell.
                if (!frame.Indirect && card.GetRarity() == CollectableRarity.Common)
                    AcademicRuntime.LastPlayedCommonSpell = card;
                if (card.GetIsDamageCard())
                {
                    AcademicRuntime.DamageSpellPlayed = true;
                    AcademicRuntime.FirstDamageSpell ??= card;
                }
                // The frame sits on the stack only while the original effects run; the inner
                // finally pops it even if that coroutine is abandoned.
                AcademicRuntime.Frames.Push(frame);
                try { yield return original; }
                finally { AcademicRuntime.Frames.Pop(); }
                // After-spell rules run once the frame has been popped, but before the cleanup
                // actions.
                yield return AcademicRuntime.AfterSpell(frame);
            }
            finally
            {
                foreach (var cleanup in frame.Cleanup) cleanup();
            }
        }
    }

    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyHeal))]
    internal static class HealHook
    {
        static void Postfix(CharacterState __instance, int amount, CardState responsibleCard,
            bool fromMaxHPChange, ref IEnumerator __result)
        {
            __result = Run(__result, __instance, amount, responsibleCard, fromMaxHPChange);
        }

        private static IEnumerator Run(IEnumerator original, CharacterState unit, int amount,
            CardState? source, bool fromMaxHPChange)
        {
            // HP and the calculated heal are read before the original coroutine runs, because
            // afterwards the HP already includes the heal.
            int before = unit.GetHP();
            int calculated = unit.GetHealToTarget(amount, source, fromMaxHPChange);
            // Max-HP changes and heals of 9999 or more record no excess.
            int excess = fromMaxHPChange || amount >= 9999 ? 0 :
                AcademicMath.ExcessHealing(calculated, before, unit.GetMaxHP());
            yield return original;
            if (!unit.IsDestroyed && unit.IsAlive)
            {
                // The recorded gain is the actual HP change, never negative, and it is recorded
                // only for units still alive and not destroyed after the heal.
                AcademicRuntime.RecordHeal(unit, Math.Max(0, unit.GetHP() - before), excess, source);
                yield return OverhealEvent.Dispatch(unit, excess, source);
            }
        }
    }

}
