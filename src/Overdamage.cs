/*
 * Damage from spells with the overdamage trait runs inside a SpellOverdamage scope, so the trait
 * can report each applied hit and the scope is resolved once damage ends. A separate heal effect
 * turns an event's amount into healing for the monster team. SpellReplay runs a card's play
 * effects on a given floor against a given target. It keeps a stack of active casts and a stack of
 * floor overrides, and Harmony patches read the tops of these stacks to redirect room selection,
 * target collection and damage attribution. PreserveView records the viewed floor before effects
 * run and switches back to it afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa
{
    public sealed class CardEffectOverdamageDamage : CardEffectDamage
    {
        public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters,
            ICoreGameManagers core, ISystemManagers systems)
        { if (parameters.playedCard is not { } card || !card.GetTraitStates().OfType<CardTraitOverdamage>().Any())
                yield return base.ApplyEffect(state, parameters, core, systems);
            else
            {
                SpellOverdamage.Scope scope = SpellOverdamage.Begin(card);
                // The scope is ended in a finally block, so it also closes if the base coroutine
                // throws or is disposed early. Resolve then runs after the scope has closed.
                try { yield return base.ApplyEffect(state, parameters, core, systems); }
                finally { SpellOverdamage.End(scope); }
                yield return SpellOverdamage.Resolve(scope, core);
            }
        }
    }
    public sealed class CardTraitOverdamage : CardTraitState
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        public override IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
        {
            // Each applied hit is passed to SpellOverdamage along with this trait instance.
            SpellOverdamage.Observe(this, damageParams);
            yield break;
        }
        public override string GetCardText() => GetParamDescription().Localize();
        public override string GetCardTooltipTitle() => "author.evdaza.SpellOverdamageTitle".Localize();
        public override string GetCardTooltipText() => "author.evdaza.SpellOverdamageTooltip".Localize();
        public override string GetCardTooltipId() => "author.evdaza.SpellOverdamage";
    }
    public sealed class CardEffectOverdamageHeal : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core)
            => true;

        public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters,
            ICoreGameManagers core, ISystemManagers systems)
        { int amount = OverdamageEvent.Amount(parameters);
            // An amount of zero or less means there is no excess, so nothing is healed.
            if (amount <= 0) yield break;
            CardEffectState heal = new();
            // The heal copies the source effect data but targets the Monsters team.
            heal.Setup(state.GetSourceCardEffectData(), Team.Type.Monsters, core.GetSaveManager());
            // The excess is scaled by this effect's int parameter before it becomes the heal
            // amount.
            heal.SetParamInt(AcademicMath.ScaleOverdamage(amount, state.GetParamInt()));
            // ConversionDepth is raised around the heal and lowered in a finally block, so
            // increments and decrements always balance, even on failure.
            AcademicRuntime.ConversionDepth++;
            try { yield return new CardEffectHeal().ApplyEffect(heal, parameters, core, systems); }
            finally { AcademicRuntime.ConversionDepth--; }
        }
    }
    internal static class SpellReplay
    {
        /// <summary>
        /// These are stacks so nested casts work, and the innermost cast or floor always wins.
        /// </summary>
        internal static readonly Stack<Context> Casts = new();
        private static readonly Stack<(RoomManager Rooms, int Floor)> TargetFloors = new();
        internal sealed class Context { internal CardState Card; internal int Floor; internal ICoreGameManagers Core; }

        internal static void BeginTargeting(ICoreGameManagers core, int floor)
            => TargetFloors.Push((core.GetRoomManager(), floor));

        internal static void EndTargeting() => TargetFloors.Pop();
        /// <summary>
        /// The override applies only to the RoomManager that was pushed. For example, with (rooms,
        /// 2) on top, rooms.GetSelectedRoom() returns 2 even while the player views floor 0.
        /// </summary>
        internal static int SelectedRoom(RoomManager rooms, int original)
            => TargetFloors.Count > 0 && ReferenceEquals(TargetFloors.Peek().Rooms, rooms)
                ? TargetFloors.Peek().Floor : original;
        /// <summary>
        /// The original result is replaced only when the source is the current cast's card and that
        /// card is a non-ability spell.
        /// </summary>
        internal static CardState Responsible(CardState source, CardState original)
            => Casts.Count > 0 && ReferenceEquals(source, Casts.Peek().Card) && source != null
                && source.GetCardType() == CardType.Spell
                && !source.IsAnyAbility() ? source : original;
        internal static IEnumerator Cast(CardState card, int floor, CharacterState target, CharacterState owner = null)
        {
            ICoreGameManagers core = AcademicRuntime.Core;
            // The card's effects are applied as an OnPlay trigger on the given floor, with the
            // given target and owner.
            yield return WithSource(card, core, floor, core.GetCombatManager().ApplyEffects(card.GetEffectStates(),
                floor, card, targetOnRight: false, null, owner, null, true, null, null, null, false,
                null, null, 1, target, false, CardTriggerType.OnPlay));
        }
        internal static IEnumerator WithSource(CardState card, ICoreGameManagers core, int floor, IEnumerator effects)
        { Casts.Push(new Context { Card = card, Floor = floor, Core = core });
            try { yield return effects; }
            finally { Casts.Pop(); }
        }
        internal static CharacterState FrontEnemy(ICoreGameManagers core, int floor,
            List<CharacterState> skip = null)
        { TargetHelper.CollectTargetsData data = new();
            data.Reset(TargetMode.Room);
            data.targetTeamType = Team.Type.Heroes;
            data.roomIndex = floor;
            data.inCombat = true;
            data.ignorePyre = true;
            data.isCardEffectDamage = true;
            data.skipCharacters = skip;
            List<CharacterState> units = new();
            // The floor override is active during collection, so any GetSelectedRoom calls inside
            // targeting see the requested floor.
            BeginTargeting(core, floor);
            try { TargetHelper.CollectTargets(data, core, ref units); }
            finally { EndTargeting(); }
            // Returns the first living, undestroyed hero in collection order, or null if there is
            // none.
            return units.FirstOrDefault(unit => !unit.IsDestroyed && unit.IsAlive);
        }
        internal static IEnumerator PreserveView(IEnumerator effects)
        { ICoreGameManagers core = AcademicRuntime.Core;
            RoomManager rooms = core.GetRoomManager();
            // The viewed floor is captured before the effects might change the selection.
            int selected = rooms.GetSelectedRoom();
            yield return effects;
            RoomState room = rooms.GetRoom(selected);
            // No restore happens in preview mode, outside the player action phase, when the room
            // is missing or disabled, or when the selection is already unchanged.
            if (core.GetSaveManager().PreviewMode || !core.GetCombatManager().IsPlayerActionPhase()
                || room == null || !room.IsRoomEnabled() || rooms.GetSelectedRoom() == selected)
                yield break;
            yield return rooms.GetRoomUI().SetSelectedRoom(selected, false);
        }
    }
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.GetResponsibleCard))]
    internal static class ReplayResponsibleCardHook
    { private static void Postfix(CardState damageSourceCard, ref CardState __result)
            => __result = SpellReplay.Responsible(damageSourceCard, __result);
    }
    [HarmonyPatch(typeof(RoomManager), nameof(RoomManager.GetSelectedRoom))]
    internal static class ReplayTargetFloorHook
    { private static void Postfix(RoomManager __instance, ref int __result)
            => __result = SpellReplay.SelectedRoom(__instance, __result);
    }
    /// <summary>
    /// Targeting for the current replayed card is redirected to the cast's floor.
    /// </summary>
    [HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CollectTargets), typeof(CardEffectState),
        typeof(CardEffectParams), typeof(ICoreGameManagers), typeof(bool))]
    internal static class ReplayTargetCollectionScope
    { private static void Prefix(CardEffectParams cardEffectParams, out bool __state)
        { __state = false;
            // Collections for other cards are left alone, and __state stays false.
            if (SpellReplay.Casts.Count == 0 || !ReferenceEquals(cardEffectParams.playedCard, SpellReplay.Casts.Peek().Card))
                return;
            var context = SpellReplay.Casts.Peek();
            SpellReplay.BeginTargeting(context.Core, context.Floor);
            __state = true;
        }
        /// <summary>
        /// The finalizer runs even if CollectTargets throws, and it pops only when the prefix
        /// pushed.
        /// </summary>
        private static void Finalizer(bool __state) { if (__state) SpellReplay.EndTargeting(); }
    }
}
