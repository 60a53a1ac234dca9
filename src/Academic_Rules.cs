/*
 * Holds per-battle state for a set of spell, unit and relic rules and supplies the shared helpers
 * they use: unit lookup by floor, card cost and power changes, hand selection, tooltips and an
 * "arcane slay" trigger that carries its causing card. Reset fills Core from the card manager and
 * clears the static state. BeginTurn and EndTurn then bracket each turn, running queued actions
 * and undoing effects that last one turn. While a spell resolves, a SpellResolution frame sits on
 * Frames, and RecordDamage and RecordHeal add per-floor totals to it. AfterSpell turns those
 * totals into follow-up effects. The Harmony patches add tooltips and pass the slaying card
 * through the game's trigger queue to effects that read it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Conductor;
using UnityEngine;

namespace EvdaZa
{
    /// <summary>
    /// Static state shared by every rule class. It is only valid after Reset has set Core, and most
    /// members dereference Core without a null check.
    /// </summary>
    internal static class AcademicRuntime
    {
        internal static ICoreGameManagers Core = null;
        internal static int Turn;
        /// <summary>
        /// True while the save manager is in preview mode, when the game is simulating a play
        /// rather than resolving it.
        /// </summary>
        internal static bool Simulating => Core != null && Core.GetSaveManager().PreviewMode;
        /// <summary>
        /// Recording runs outside preview, or during preview only when PreviewScope.Active allows
        /// it; with no Core nothing is active.
        /// </summary>
        internal static bool Active => Core != null && (!Simulating || PreviewScope.Active);
        internal static CharacterTriggerData.Trigger ArcaneSlay;
        /// <summary>
        /// Raised while AfterSpell performs its own healing, so RecordDamage and RecordHeal ignore
        /// what that healing causes instead of feeding it back into the frame.
        /// </summary>
        internal static int ConversionDepth;
        internal static int HostileHealingDepth;
        internal static int EquipmentPreviewDepth;
        /// <summary>
        /// Cleared at the start and end of every turn, so entries last at most one turn.
        /// </summary>
        internal static readonly Dictionary<CharacterState, int> HealingModes = new Dictionary<CharacterState, int>();
        internal static CardState LastPlayedCommonSpell;
        /// <summary>
        /// Per-attacker remainder fed back into AcademicMath.Tuition on the attacker's next damage
        /// event, so damage below one credit carries over between hits.
        /// </summary>
        internal static readonly Dictionary<CharacterState, int> DamageCredits = new Dictionary<CharacterState, int>();
        /// <summary>
        /// Undo callbacks for effects that last only this turn, handed to TurnCleanup.Run by
        /// EndTurn.
        /// </summary>
        internal static readonly List<Action> EndTurnActions = new List<Action>();
        /// <summary>
        /// Coroutine factories run once at the next real BeginTurn; anything queued while they run
        /// waits for the turn after.
        /// </summary>
        internal static readonly List<Func<IEnumerator>> NextTurnActions = new List<Func<IEnumerator>>();
        /// <summary>
        /// Spells currently resolving, innermost on top; only the top frame receives damage, heal
        /// and kill totals.
        /// </summary>
        internal static readonly Stack<SpellResolution> Frames = new Stack<SpellResolution>();
        internal static readonly HashSet<CharacterState> ZeroAttack = new HashSet<CharacterState>();
        internal static readonly Dictionary<CharacterState, List<CardState>> BoundForAttack = new Dictionary<CharacterState, List<CardState>>();
        /// <summary>
        /// Card to overriding cost. ModifyCard lowers these entries, and SetFixedCost writes them
        /// with an optional end-of-turn restore.
        /// </summary>
        internal static readonly Dictionary<CardState, int> FixedCosts = new Dictionary<CardState, int>();
        internal static bool DamageSpellPlayed;
        internal static CardState FirstDamageSpell;
        /// <summary>
        /// One spell's resolution. Damage, Healing and Kills are keyed by floor (room index) and
        /// accumulate across every target the spell hits.
        /// </summary>
        internal sealed class SpellResolution
        {
            internal CardState Card;
            internal int Floor;
            internal readonly HashSet<string> Rules = new HashSet<string>();
            internal readonly List<Action> Cleanup = new List<Action>();
            internal readonly Dictionary<int, int> Damage = new Dictionary<int, int>();
            internal readonly Dictionary<int, int> Healing = new Dictionary<int, int>();
            internal readonly Dictionary<int, int> Kills = new Dictionary<int, int>();
            internal bool FirstDamage;
            internal bool WasFrozen;
            internal bool Redirected;
            internal bool Indirect;
            internal CharacterState Target;
            internal CharacterState EnemyBehind;
        }
        /// <summary>
        /// Null-safe: a null card yields an empty id rather than throwing.
        /// </summary>
        internal static string Id(CardState card) => card?.GetAssetName() ?? "";
        /// <summary>
        /// Matches by suffix, so "WW_U18" matches any character data named "..WW_U18_Character";
        /// the comparison is ordinal and case-sensitive.
        /// </summary>
        internal static bool Is(CharacterState unit, string id) => unit.GetSourceCharacterData().name.EndsWith(id + "_Character", StringComparison.Ordinal);
        /// <summary>
        /// Returns the living, undestroyed units of one team on a floor, or an empty list when the
        /// room does not exist.
        /// </summary>
        internal static List<CharacterState> Units(int floor, Team.Type team = Team.Type.Monsters)
        {
            var result = new List<CharacterState>();
            var room = Core.GetRoomManager().GetRoom(floor);
            if (room != null) room.AddCharactersToList(result, team, false, true);
            return result.Where(c => !c.IsDead && !c.IsDestroyed).ToList();
        }
        internal static IEnumerable<CharacterState> AllAllies()
        {
            var list = new List<CharacterState>();
            Core.GetMonsterManager().AddCharactersToList(list);
            return list.Where(u => !u.IsDead && !u.IsDestroyed);
        }
        /// <summary>
        /// Reads the card manager's private allGameManagers field by reflection to obtain Core,
        /// then clears every per-battle collection and counter so nothing from a previous battle
        /// leaks in.
        /// </summary>
        internal static void Reset(CardManager manager)
        {
            Core = ((AllGameManagers)AccessTools.Field(typeof(CardManager), "allGameManagers").GetValue(manager)).GetCoreManagers();
            SocialRules.AuraBonuses.Clear(); ZeroAttack.Clear(); FixedCosts.Clear(); BoundForAttack.Clear();
            Turn = 0; ConversionDepth = 0; HostileHealingDepth = 0; EquipmentPreviewDepth = 0;
            Frames.Clear(); LastPlayedCommonSpell = null; HealingModes.Clear();
            SpellRules.Reset(); MineMineMine.Claimed.Clear(); DamageCredits.Clear(); EndTurnActions.Clear(); NextTurnActions.Clear();
            DamageSpellPlayed = false; FirstDamageSpell = null;
            CardEffectAcademicPurgePermit.BeginBattle(Core);
        }
        /// <summary>
        /// Skipped entirely in preview mode, even inside a PreviewScope, so Turn counts only real
        /// turns.
        /// </summary>
        internal static IEnumerator BeginTurn()
        {
            if (Core == null || Core.GetSaveManager().PreviewMode) yield break;
            Turn++;
            DamageSpellPlayed = false;
            FirstDamageSpell = null;
            HealingModes.Clear();
            // The list is copied and cleared before any action runs, so an action that queues
            // another one schedules it for the following turn instead of extending this loop.
            var deferred = NextTurnActions.ToArray();
            NextTurnActions.Clear();
            foreach (var action in deferred) yield return action();
            yield return SpellRules.BeginTurn();
            yield return SocialRules.BeginTurn();
            SocialRules.RefreshAuras();
            yield return CateringRules.BeginTurn();
        }
        internal static void EndTurn()
        {
            if (!Active) return;
            // When no damage spell was played this turn and relic WW_A04 is held, the draw count
            // modifier goes up by one.
            if (!DamageSpellPlayed && SpellRules.HasRelic("WW_A04")) Core.GetCardManager().AdjustDrawCountModifier(1, null);
            TurnCleanup.Run(EndTurnActions);
            HealingModes.Clear();
            // Pending rules of kind "power" end with the turn; other kinds stay queued.
            SpellRules.Pending.RemoveAll(r => r.Kind == "power");
        }
        /// <summary>
        /// Called for each damage event. The tuition step applies to any target; frame accounting
        /// needs the damage to come from the card on top of Frames and the target to be on the
        /// Heroes team.
        /// </summary>
        internal static void RecordDamage(CharacterState target, int lost, bool died, CardState card, CharacterState attacker, int floor)
        {
            if (!Active || ConversionDepth != 0) return;
            // Damage dealt by a WW_U18 unit is turned into credits through Tuition, with the
            // leftover stored back in DamageCredits. Each credit lowers the cost of every frozen
            // card in hand by one, and the discount is not undone at end of turn (thisTurn is
            // false).
            if (!Simulating && lost > 0 && attacker != null && Is(attacker, "WW_U18"))
            { var (credits, rolled) = AcademicMath.Tuition(DamageCredits.TryGetValue(attacker, out int old) ? old : 0, lost); DamageCredits[attacker] = rolled; if (credits > 0) foreach (var frozen in Core.GetCardManager().GetHand().Where(c => c.HasTrait(typeof(CardTraitFreeze))).ToArray()) ModifyCard(frozen, 0, credits, false); }
            if (Frames.Count == 0 || card == null || Frames.Peek().Card != card) return;
            var frame = Frames.Peek();
            if (target.GetTeamType() != Team.Type.Heroes) return;
            // Adds to the running total for that floor, so hits of 3 and 4 on floor 1 leave
            // Damage[1] = 7.
            frame.Damage[floor] = frame.Damage.TryGetValue(floor, out int total) ? total + lost : lost;
            // Kills count deaths, not damage; they become ArcaneSlay dispatches in AfterSpell.
            if (died) frame.Kills[floor] = frame.Kills.TryGetValue(floor, out int kills) ? kills + 1 : 1;
        }
        /// <summary>
        /// Counts only healing from the resolving card onto Monsters-team units. The floor comes
        /// from the target's current room, and the excess amount is not recorded.
        /// </summary>
        internal static void RecordHeal(CharacterState target, int restored, int excess, CardState source)
        {
            if (!Active) return;
            if (ConversionDepth != 0) return;
            if (Frames.Count == 0 || source == null || Frames.Peek().Card != source || target.GetTeamType() != Team.Type.Monsters) return;
            int floor = target.GetCurrentRoomIndex();
            var frame = Frames.Peek();
            frame.Healing[floor] = frame.Healing.TryGetValue(floor, out int total) ? total + restored : restored;
        }
        /// <summary>
        /// Runs once a spell has finished resolving, after SpellRules.After has handled the frame.
        /// </summary>
        internal static IEnumerator AfterSpell(SpellResolution frame)
        {
            yield return SpellRules.After(frame);
            if (frame.FirstDamage)
            {
                int amount = frame.Damage.Values.Sum();
                foreach (var unit in AllAllies().Where(u => Is(u, "WW_U17"))) { unit.SetAttackDamage(unit.GetAttackDamageWithoutStatusEffectBuffs() + amount); EndTurnActions.Add(() => { if (!unit.IsDestroyed) unit.SetAttackDamage(Math.Max(0, unit.GetAttackDamageWithoutStatusEffectBuffs() - amount)); }); }
            }
            // One ArcaneSlay dispatch per floor that had kills, passing the kill count for that
            // floor.
            foreach (var kill in frame.Kills)
                if (kill.Value > 0)
                    yield return ArcaneSlayEvent.Dispatch(frame.Card, kill.Key, kill.Value);
            // The increment sits before the try, so the finally always restores it even if the
            // coroutine is abandoned part way.
            ConversionDepth++;
            try
            {
                // Spells marked Indirect skip this step. For every other spell, each floor whose
                // damage passes the once-per-turn "U02Damage" check heals that floor once for
                // every WW_U02 standing there, so two WW_U02 units heal twice.
                if (!frame.Indirect)
                foreach (var damage in frame.Damage)
                    if (AcademicMath.FirstQualifyingSpell(SpellRules.OnceTurn, "U02Damage", damage.Key, damage.Value))
                        foreach (var healer in Units(damage.Key).Where(u => Is(u, "WW_U02")).ToArray())
                            yield return HealShared(damage.Key, damage.Value, frame.Card);
            }
            finally { ConversionDepth--; }
        }
        /// <summary>
        /// Splits amount across the floor's living Monsters-team units with
        /// AcademicMath.SharedHealing and heals each by the result. Nothing happens when the share
        /// is zero or negative, for example when the floor has no units.
        /// </summary>
        internal static IEnumerator HealShared(int floor, int amount, CardState source)
        {
            var targets = Units(floor).ToArray(); int healing = AcademicMath.SharedHealing(amount, targets.Length);
            if (healing <= 0) yield break;
            // Units are checked again before each heal because earlier heals can trigger effects
            // that kill or remove others.
            foreach (var unit in targets) if (!unit.IsDestroyed && unit.IsAlive) yield return unit.ApplyHeal(healing, true, source);
        }
        /// <summary>
        /// Adds power and a cost reduction to a card as a temporary upgrade. When thisTurn is set,
        /// an end-of-turn action removes the upgrade again.
        /// </summary>
        internal static CardUpgradeState ModifyCard(CardState card, int power, int discount, bool thisTurn)
        {
            // A fixed cost is lowered as well, clamped at zero. cut is the amount actually
            // removed: a fixed cost of 2 with a discount of 3 becomes 0 with cut 2, and the
            // end-of-turn undo adds back only those 2.
            int cut = 0; if (FixedCosts.TryGetValue(card, out int fixedCost) && discount != 0) { FixedCosts[card] = Math.Max(0, fixedCost - discount); cut = fixedCost - FixedCosts[card]; }
            var upgrade = PowerUpgrade(power, card.GetMagicPowerMultiplierFromTraits());
            upgrade.SetCostReduction(discount);
            var mods = card.GetTemporaryCardStateModifiers();
            mods.AddUpgrade(upgrade, null);
            card.UpdateCardBodyText();
            if (thisTurn) EndTurnActions.Add(() => { mods.RemoveUpgrade(upgrade); if (FixedCosts.TryGetValue(card, out int current)) FixedCosts[card] = Math.Max(0, current + cut); card.UpdateCardBodyText(); });
            return upgrade;
        }
        /// <summary>
        /// Builds a bare upgrade. When power is nonzero, a source CardUpgradeData is created with
        /// bonusDamage and bonusHeal equal to power.
        /// </summary>
        internal static CardUpgradeState PowerUpgrade(int power, int multiplier = 1)
        {
            var result = new CardUpgradeState(); result.Setup();
            if (power != 0)
            {
                var data = ScriptableObject.CreateInstance<CardUpgradeData>();
                AccessTools.Field(typeof(CardUpgradeData), "bonusDamage").SetValue(data, power);
                AccessTools.Field(typeof(CardUpgradeData), "bonusHeal").SetValue(data, power);
                AccessTools.Field(typeof(CardUpgradeState), "sourceCardUpgradeData").SetValue(result, data);
            }
            // The applied values are scaled by the card's magic-power multiplier while the source
            // data keeps the raw power: power 2 with multiplier 3 applies 6 damage and 6 heal.
            result.SetAttackDamage(power * multiplier); result.SetAdditionalHeal(power * multiplier);
            return result;
        }
        internal static void SetFixedCost(CardState card, int cost, bool thisTurn)
        {
            // Records whether a fixed cost already existed so the end-of-turn undo restores the
            // old value or removes the entry, rather than leaving the temporary cost in place.
            bool previous = FixedCosts.TryGetValue(card, out int old);
            FixedCosts[card] = cost;
            if (thisTurn) EndTurnActions.Add(() => { if (previous) FixedCosts[card] = old; else FixedCosts.Remove(card); card.UpdateCardBodyText(); });
            card.UpdateCardBodyText();
        }
        /// <summary>
        /// Adds a temporary trait built from its type name, such as "CardTraitFreeze".
        /// </summary>
        internal static void Trait(CardState card, string type)
        {
            var trait = new CardTraitData(); trait.Setup(type);
            Core.GetCardManager().AddTemporaryTraitToCard(card, trait);
        }
        /// <summary>
        /// Wraps a plain callback in a coroutine so both overloads share one selection path.
        /// </summary>
        internal static IEnumerator ChooseHand(CardState source, Func<CardState, bool> eligible, Action<CardState> picked) { return ChooseHand(source, eligible, c => Complete(c, picked)); }
        internal static IEnumerator ChooseHand(CardState source, Func<CardState, bool> eligible, Func<CardState, IEnumerator> apply)
        {
            var manager = Core.GetCardManager();
            // The prompt is skipped when no card other than the source qualifies, so the player is
            // never asked to pick from nothing.
            if (!manager.GetHand().Any(c => c != source && eligible(c))) yield break;
            yield return manager.SelectCardFromHand(new HandSelectionUI.Params
            {
                descriptionKey = "ixmelix.evdaza.ChooseCard",
                filterCallback = c => c == source || !eligible(c),
                cardChosenCallback = (c, manager) => ApplyChoice(c, source, eligible, apply, manager),
                disableIneligibleCards = true
            });
        }
        /// <summary>
        /// Checks the pick again at the moment of choosing: the source, a card no longer in hand,
        /// or one that stopped qualifying is ignored.
        /// </summary>
        private static IEnumerator ApplyChoice(CardState card, CardState source, Func<CardState, bool> eligible, Func<CardState, IEnumerator> apply, CardManager manager)
        {
            if (card == source || !manager.GetHand().Contains(card) || !eligible(card)) yield break;
            yield return apply(card);
        }
        private static IEnumerator Complete(CardState card, Action<CardState> picked) { picked(card); yield break; }
    }

    internal static class AcademicTooltips
    {
        /// <summary>
        /// Ids WW_S01 to WW_S32 plus the listed ones; asset names are matched by suffix against
        /// this set.
        /// </summary>
        private static readonly HashSet<string> Cards = new HashSet<string>(Enumerable.Range(1, 32).Select(i => "WW_S" + i.ToString("00")).Concat(new[] { "WW_C01", "WW_C02", "WW_E01", "WW_E02", "WW_R01", "WW_R02", "WW_U01", "WW_U02", "WW_U03", "WW_U04", "WW_U05", "WW_U06", "WW_U08", "WW_U10", "WW_U11", "WW_U13", "WW_U16", "WW_U17", "WW_U18" }));
        /// <summary>
        /// Builds a tooltip from the card's override description key. It fails when the card is
        /// null, not in the set, or the key is missing, untranslated or localizes to blank text.
        /// </summary>
        internal static bool TryCreate(CardState card, CharacterState unit, out TooltipContent content)
        {
            content = new TooltipContent();
            if (card == null) return false;
            string asset = AcademicRuntime.Id(card);
            if (!Cards.Any(id => asset.EndsWith(id, StringComparison.Ordinal))) return false;
            string key = card.GetOverrideDescriptionKey();
            if (string.IsNullOrWhiteSpace(key) || !key.HasTranslation()) return false;
            string body = key.Localize(new CardEffectLocalizationContext(card, unit, null, null, null));
            if (string.IsNullOrWhiteSpace(body)) return false;
            content = new TooltipContent(card.GetTitle(), body, TooltipDesigner.TooltipDesignType.Text, "ixmelix.evdaza.effect." + asset);
            return true;
        }
        /// <summary>
        /// Passes the original tooltips through first, then adds the unit's spawner-card tooltip
        /// and its reserved-spell list. Each is added only if no tooltip with the same id has
        /// appeared yet.
        /// </summary>
        internal static IEnumerable<(TooltipContent tooltip, bool flag)> Append(IEnumerable<(TooltipContent tooltip, bool flag)> original, CharacterState unit)
        {
            var seen = new HashSet<string>();
            foreach (var item in original) { seen.Add(item.tooltip.tooltipId); yield return item; }
            if (TryCreate(unit.GetSpawnerCard(), unit, out var card) && seen.Add(card.tooltipId)) yield return (card, false);
            if (Reserved(unit, out var reserved) && seen.Add(reserved.tooltipId)) yield return (reserved, false);
        }
        /// <summary>
        /// Lists the titles of the cards SpellRules.Archived holds for the unit, one per line;
        /// fails when there are none.
        /// </summary>
        internal static bool Reserved(CharacterState unit, out TooltipContent content)
        {
            content = new TooltipContent(); var titles = new List<string>();
            if (SpellRules.Archived.TryGetValue(unit, out var cards)) foreach (var card in cards.ToArray()) titles.Add(card.GetTitle());
            if (titles.Count == 0) return false;
            string body = string.Join("<br>", titles);
            content = new TooltipContent("ixmelix.evdaza.ReservedSpellsTitle".Localize(null), body, TooltipDesigner.TooltipDesignType.Text, "ixmelix.evdaza.reserved");
            return true;
        }
    }

    [HarmonyPatch(typeof(CardTooltipContainer), nameof(CardTooltipContainer.AddTooltipsForCardState))]
    internal static class AcademicCardTooltipHook
    {
        /// <summary>
        /// Adds the card's tooltip after the game's own; a null tooltip instance is skipped.
        /// </summary>
        private static void Postfix(CardTooltipContainer __instance, CardState cardState)
        {
            if (AcademicTooltips.TryCreate(cardState, null, out var content)) __instance.InstantiateTooltip(content.tooltipId, content.designType)?.Set(content.title, content.body);
        }
    }

    [HarmonyPatch(typeof(CharacterTooltipHelper), nameof(CharacterTooltipHelper.GetAdditionalTooltipContents))]
    internal static class AcademicCharacterTooltipHook
    {
        /// <summary>
        /// The game's result is wrapped rather than enumerated here, so the extra tooltips are
        /// built only when the caller iterates.
        /// </summary>
        private static void Postfix(CharacterState characterState, ref IEnumerable<(TooltipContent, bool)> __result) { __result = AcademicTooltips.Append(__result, characterState); }
    }

    public sealed class CardEffectAcademicTome : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        /// <summary>
        /// A card qualifies only if the effect has an upgrade parameter and it passes every one of
        /// that upgrade's filters.
        /// </summary>
        private static bool Eligible(CardState card, CardEffectState effect, ICoreGameManagers managers)
        {
            var upgrade = effect.GetParamCardUpgradeData();
            return upgrade != null && upgrade.GetFilters().All(filter => filter.FilterCard(card, managers.GetRelicManager()));
        }
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => m.GetCardManager().GetHand().Any(c => c != p.playedCard && Eligible(c, s, m));
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            // Does nothing during preview. Core is also refreshed from the managers the effect
            // received.
            if (m.GetSaveManager().PreviewMode) yield break; AcademicRuntime.Core = m;
            yield return AcademicRuntime.ChooseHand(p.playedCard, c => Eligible(c, s, m), selected => CardEffectAddTempCardUpgradeToCardsInHand.TryApplyUpgradeToCard(selected, false, s, p, m));
        }
    }
    public sealed class CardEffectAcademicReturnFrozen : AcademicEffectBase
    {
        public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => p.playedCard != null;
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        { if (m.GetSaveManager().PreviewMode || p.playedCard == null) yield break; SpellRules.AddRule(p.playedCard, "return_frozen"); yield break; }
        /// <summary>
        /// Freezes the card and makes it unplayable until the next real turn begins.
        /// </summary>
        internal static void ProtectUntilNextTurn(CardState card, CardManager manager)
        {
            if (!card.HasTrait(typeof(CardTraitFreeze))) AcademicRuntime.Trait(card, "CardTraitFreeze");
            // A card that is already unplayable is left alone, with no unlock scheduled, so this
            // never removes an unplayable trait it did not add.
            if (card.HasTrait(typeof(CardTraitUnplayable))) return;
            AcademicRuntime.Trait(card, "CardTraitUnplayable");
            // The last unplayable temporary trait is the one just added; keeping a reference lets
            // Unlock remove exactly that trait.
            var added = card.GetTemporaryCardStateModifiers().GetTemporaryTraits().Last(t => t is CardTraitUnplayable);
            AcademicRuntime.NextTurnActions.Add(() => Unlock(card, added, manager));
        }
        private static IEnumerator Unlock(CardState card, CardTraitState added, CardManager manager)
        {
            card.RemoveTemporaryTrait(added); card.UpdateCardBodyText();
            if (manager.GetHand().Contains(card)) manager.RefreshCardInHand(card);
            yield break;
        }
    }
    /// <summary>
    /// Carries the card that caused an ArcaneSlay trigger through the game's trigger queue to the
    /// effects it fires. One stack covers queueing and the other execution, and both allow nested
    /// dispatches.
    /// </summary>
    internal static class ArcaneSlayEvent
    {
        internal sealed class Data : CharacterState.FireTriggersData { internal CardState Source; }
        private sealed class Context { internal CharacterState Unit; internal CardState Source; }
        private static readonly Stack<CardState> enqueuing = new Stack<CardState>();
        private static readonly Stack<Context> executing = new Stack<Context>();
        internal static CardState EnqueuingSource => enqueuing.Count == 0 ? null : enqueuing.Peek();
        /// <summary>
        /// The source stays on the enqueuing stack while the room's ArcaneSlay triggers are queued,
        /// so the QueueTrigger prefix can attach it. kills is passed through as the trigger's
        /// count.
        /// </summary>
        internal static IEnumerator Dispatch(CardState source, int floor, int kills)
        {
            enqueuing.Push(source);
            try { yield return AcademicRuntime.Core.GetCombatManager().ApplyCharacterEffectsForRoom(AcademicRuntime.ArcaneSlay, floor, true, kills); }
            finally { enqueuing.Pop(); }
        }
        /// <summary>
        /// Keeps the unit and source on the executing stack for the whole fired coroutine, so
        /// effects running inside it can look them up.
        /// </summary>
        internal static IEnumerator Run(IEnumerator original, CharacterState unit, Data data)
        {
            executing.Push(new Context { Unit = unit, Source = data.Source });
            try { yield return original; }
            finally { executing.Pop(); }
        }
        /// <summary>
        /// Returns the slaying card only when the innermost executing trigger belongs to this
        /// effect's own unit and is an ArcaneSlay trigger; otherwise it returns null.
        /// </summary>
        internal static CardState Source(CardEffectParams p)
        {
            return executing.Count > 0 && executing.Peek().Unit == p.selfTarget && p.sourceCharacterTriggerState?.GetTrigger() == AcademicRuntime.ArcaneSlay
                ? executing.Peek().Source : null;
        }
    }
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.QueueTrigger), new Type[] { typeof(CharacterState), typeof(CharacterTriggerData.Trigger), typeof(CharacterState), typeof(bool), typeof(bool), typeof(CharacterState.FireTriggersData), typeof(int), typeof(CharacterTriggerState) })]
    internal static class ArcaneSlayQueueHook
    {
        // Attaches the source only when the caller supplied no trigger data, leaving existing data
        // untouched.
        private static void Prefix(CharacterTriggerData.Trigger trigger, ref CharacterState.FireTriggersData fireTriggersData)
        { if (trigger == AcademicRuntime.ArcaneSlay && fireTriggersData == null && ArcaneSlayEvent.EnqueuingSource is CardState source) fireTriggersData = new ArcaneSlayEvent.Data { Source = source }; }
    }
    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.FireTriggers))]
    internal static class ArcaneSlayTriggerHook
    {
        /// <summary>
        /// Only ArcaneSlay triggers carrying the event's own data are wrapped, so other triggers
        /// keep their original coroutine.
        /// </summary>
        private static void Postfix(CharacterState __instance, CharacterTriggerData.Trigger trigger, CharacterState.FireTriggersData fireTriggersData, ref IEnumerator __result)
        { if (trigger == AcademicRuntime.ArcaneSlay && fireTriggersData is ArcaneSlayEvent.Data data) __result = ArcaneSlayEvent.Run(__result, __instance, data); }
    }
    public sealed class CardEffectAcademicUpgradeSlayingSpell : AcademicEffectBase
    {
        public override bool CanPlayAfterBossDead => true; public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) => true;
        /// <summary>
        /// Upgrades the spell that caused the kill. Nothing happens in preview, when no slaying
        /// card is known, or when that card is not a spell or is an ability.
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
        {
            if (m.GetSaveManager().PreviewMode || AcademicRuntime.Simulating) yield break;
            if (!(ArcaneSlayEvent.Source(p) is CardState card) || card.GetCardType() != CardType.Spell || card.IsAnyAbility()) yield break;
            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, s.GetParamCardUpgradeData(), false, p.isFromHiddenTrigger, m, out _);
            // The body text and hand display are refreshed so the upgrade shows at once.
            card.UpdateCardBodyText(); m.GetCardManager().RefreshCardInHand(card);
        }
    }
}
