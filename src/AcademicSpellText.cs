/*
 * Holds battle-wide state for the faction's mechanics, plus the extra unit tooltips. Reset must
 * run at battle start to capture Core and clear every cache; BeginTurn and EndTurn bracket each
 * player turn. While a spell resolves, its SpellResolution frame sits on top of Frames and
 * RecordDamage and RecordHeal add per-floor totals to it. AfterSpell then runs spell rules and
 * unit passives on those totals. ConversionDepth marks follow-up effects whose damage and healing
 * must not be recorded again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TrainworksReloaded.Base.Extension;
using TrainworksReloaded.Core.Interfaces;

namespace EvdaZa {
    internal static class AcademicRuntime {
        internal static int Turn;
        internal static int ConversionDepth;
        internal static int HostileHealingDepth;
        internal static int EquipmentPreviewDepth;
        internal static CardState LastPlayedCommonSpell;
        internal static bool DamageSpellPlayed;
        internal static CardState FirstDamageSpell;
        internal static ICoreGameManagers Core = null;
        /// <summary>
        /// True only during a battle whose save manager is in preview mode.
        /// </summary>
        internal static bool Simulating { get { ICoreGameManagers core; return BattlePresentationContext.TryGet(out core) && core.GetSaveManager().PreviewMode; } }
        /// <summary>
        /// Needs loaded data, Core captured by Reset and a live battle; a preview counts only
        /// inside a PreviewScope.
        /// </summary>
        internal static bool Active { get { ICoreGameManagers core; return RunLoadDiagnostic.DataReady && Core != null && BattlePresentationContext.TryGet(out core) && (!core.GetSaveManager().PreviewMode || PreviewScope.Active); } }
        internal static string Id(CardState card) { return card?.GetAssetName() ?? ""; }
        /// <summary>
        /// Suffix match with ordinal comparison: id "X" matches character data named
        /// "A_X_Character".
        /// </summary>
        internal static bool Is(CharacterState unit, string id) { return unit.GetSourceCharacterData().name.EndsWith(id + "_Character", StringComparison.Ordinal); }
        /// <summary>
        /// Living, undestroyed units of one team on a floor; a missing room gives an empty list.
        /// </summary>
        internal static List<CharacterState> Units(int floor, Team.Type team = Team.Type.Heroes) {
            var all = new List<CharacterState>();
            var room = Core.GetRoomManager().GetRoom(floor);
            if (room != null) room.AddCharactersToList(all, team, false, true);
            return all.Where(c => !c.IsDead && !c.IsDestroyed).ToList();
        }
        internal static IEnumerable<CharacterState> AllAllies() {
            var all = new List<CharacterState>(); Core.GetMonsterManager().AddCharactersToList(all); return all.Where(u => !u.IsDead && !u.IsDestroyed);
        }
        /// <summary>
        /// Core comes from CardManager's private allGameManagers field and is set first, because
        /// BeginBattle receives it; every cache is cleared so nothing carries between battles.
        /// </summary>
        internal static void Reset(CardManager manager) { Core = ((AllGameManagers)AccessTools.Field(typeof(CardManager), "allGameManagers").GetValue(manager)).GetCoreManagers(); SocialRules.AuraBonuses.Clear(); ZeroAttack.Clear(); FixedCosts.Clear(); BoundForAttack.Clear(); Turn = 0; ConversionDepth = 0; HostileHealingDepth = 0; EquipmentPreviewDepth = 0; Frames.Clear(); LastPlayedCommonSpell = null; HealingModes.Clear(); SpellRules.Reset(); MineMineMine.Claimed.Clear(); FrozenTuition.Reset(); EffectLifetimes.Reset(); FrozenCardPlays.Pending.Clear(); DamageSpellPlayed = false; FirstDamageSpell = null; CardEffectAcademicPurgePermit.BeginBattle(Core); }
        internal static IEnumerator BeginTurn() {
            // Skipped in preview so simulated turns neither advance Turn nor run turn-start rules.
            if (Core == null || Core.GetSaveManager().PreviewMode) yield break;
            Turn++; DamageSpellPlayed = false; FirstDamageSpell = null; HealingModes.Clear();
            yield return EffectLifetimes.StartPlayerTurn(); yield return SpellRules.BeginTurn(); yield return SocialRules.BeginTurn(); SocialRules.RefreshAuras(); yield return CateringRules.BeginTurn();
        }
        internal static void EndTurn() {
            // DamageSpellPlayed is handed to relics before BeginTurn resets it, and pending
            // "power" rules are dropped so they do not reach the next turn.
            if (!Active) return; AcademicRelics.EndTurn(DamageSpellPlayed); EffectLifetimes.FinishCombatTurn(); HealingModes.Clear(); SpellRules.Pending.RemoveAll(r => r.Kind == "power");
        }
        /// <summary>
        /// Damage, Healing and Kills are keyed by floor index; only the frame on top of Frames
        /// collects them.
        /// </summary>
        internal sealed class SpellResolution {
            internal CardState Card; internal int Floor; internal bool FirstDamage, WasFrozen, Redirected, Indirect; internal CharacterState Target, EnemyBehind; internal int RepresentativeDamage;
            internal readonly HashSet<string> Rules = new HashSet<string>(); internal readonly List<Action> Cleanup = new List<Action>(); internal readonly Dictionary<int, int> Damage = new Dictionary<int, int>(), Healing = new Dictionary<int, int>(), Kills = new Dictionary<int, int>();
        }
        internal static readonly Dictionary<CharacterState, int> HealingModes = new Dictionary<CharacterState, int>();
        /// <summary>
        /// A stack, so a spell resolving inside another records into its own frame; records for any
        /// other card are ignored.
        /// </summary>
        internal static readonly Stack<SpellResolution> Frames = new Stack<SpellResolution>();
        /// <summary>
        /// ArmorHonorsRound drops units from this set once combat in their room ends or they are
        /// destroyed.
        /// </summary>
        internal static readonly HashSet<CharacterState> ZeroAttack = new HashSet<CharacterState>();
        internal static readonly Dictionary<CharacterState, List<CardState>> BoundForAttack = new Dictionary<CharacterState, List<CardState>>();
        internal static readonly Dictionary<CardState, int> FixedCosts = new Dictionary<CardState, int>();
        internal static void RecordDamage(CharacterState target, int lost, bool died, CardState card, CharacterState attacker, int floor) {
            if (!Active || ConversionDepth != 0) return;
            // FrozenTuition sees every recorded hit, even without a spell frame, and applies its
            // discount through ModifyCard without a turn limit.
            FrozenTuition.RecordDamage(Core, attacker, lost, (selected, discount) => ModifyCard(selected, 0, discount, false));
            if (Frames.Count == 0 || card == null || Frames.Peek().Card != card) return;
            var frame = Frames.Peek();
            if (target.GetTeamType() != Team.Type.Monsters) return;
            // Only monsters count: hits of 3 and 4 on floor 1 leave Damage[1] at 7, and each kill
            // adds one to Kills for that floor.
            int old; frame.Damage[floor] = frame.Damage.TryGetValue(floor, out old) ? old + lost : lost;
            if (died) frame.Kills[floor] = frame.Kills.TryGetValue(floor, out old) ? old + 1 : 1;
        }
        internal static void RecordHeal(CharacterState target, int restored, int excess, CardState source) {
            if (!Active) return;
            if (ConversionDepth != 0) return;
            if (Frames.Count == 0 || source == null || Frames.Peek().Card != source || target.GetTeamType() != Team.Type.Heroes) return;
            // Filed under the floor where the healed hero currently stands.
            int floor = target.GetCurrentRoomIndex(); var frame = Frames.Peek(); int old;
            frame.Healing[floor] = frame.Healing.TryGetValue(floor, out old) ? old + restored : restored;
        }
        internal static IEnumerator AfterSpell(SpellResolution frame) {
            yield return frame.Rules.Contains("floors") || frame.Rules.Contains("behind") ? SpellReplay.PreserveView(SpellRules.After(frame)) : SpellRules.After(frame);
            if (frame.FirstDamage) UnitSpellPassives.ApplyRepresentative(AllAllies(), frame.RepresentativeDamage, EffectLifetimes.EndCombatTurn);
            // While ConversionDepth is raised, RecordDamage, RecordHeal and the arcane slay hook
            // ignore the medics' healing; finally restores it even if the coroutine is abandoned.
            ConversionDepth++; try {
                // Skipped for indirect spells. For each floor whose damage qualifies through
                // OnceTurn, every First Aid unit there makes one HealShared call with that floor's
                // total, so two such units heal twice.
                if (!frame.Indirect) foreach (var record in frame.Damage) if (AcademicMath.FirstQualifyingSpell(SpellRules.OnceTurn, "U02Damage", record.Key, record.Value)) foreach (var medic in Units(record.Key, Team.Type.Heroes).Where(u => u.GetSourceCharacterData() == UnitSpellPassives.FirstAid).ToArray()) yield return UnitSpellPassives.HealShared(Core, record.Key, record.Value, frame.Card);
            } finally { ConversionDepth--; }
        }
        internal static CardUpgradeState ModifyCard(CardState card, int power, int discount, bool thisTurn) {
            // An existing fixed cost drops by the discount, floored at 0: fixed 5 with discount 2
            // becomes 3, and fixed 1 with discount 2 becomes 0, a cut of 1.
            int baseCost, cut = 0; if (FixedCosts.TryGetValue(card, out baseCost) && discount != 0) { FixedCosts[card] = Math.Max(0, baseCost - discount); cut = baseCost - FixedCosts[card]; }
            var upgrade = PowerUpgrade(power, card.GetMagicPowerMultiplierFromTraits()); upgrade.SetCostReduction(discount); var mods = card.GetTemporaryCardStateModifiers(); mods.AddUpgrade(upgrade); card.UpdateCardBodyText();
            // For this turn only, the end of the combat turn removes the upgrade and adds the cut
            // back to whatever fixed cost the card then has.
            if (thisTurn) EffectLifetimes.AtEndCombatTurn(() => { mods.RemoveUpgrade(upgrade); int current; if (FixedCosts.TryGetValue(card, out current)) FixedCosts[card] = Math.Max(0, current + cut); card.UpdateCardBodyText(); });
            return upgrade;
        }
        internal static CardUpgradeState PowerUpgrade(int power, int multiplier = 1) {
            var upgrade = new CardUpgradeState(); upgrade.Setup();
            // Nonzero power attaches, by reflection, a CardUpgradeData with the unscaled power as
            // bonus damage and heal; zero power attaches none.
            if (power != 0) { var data = ScriptableObject.CreateInstance<CardUpgradeData>(); AccessTools.Field(typeof(CardUpgradeData), "bonusDamage").SetValue(data, power); AccessTools.Field(typeof(CardUpgradeData), "bonusHeal").SetValue(data, power); AccessTools.Field(typeof(CardUpgradeState), "sourceCardUpgradeData").SetValue(upgrade, data); }
            // Scaled values: power 2 with multiplier 3 gives +6 damage and +6 heal.
            upgrade.SetAttackDamage(power * multiplier); upgrade.SetAdditionalHeal(power * multiplier);
            return upgrade;
        }
        /// <summary>
        /// With thisTurn, the end of the combat turn restores the previous fixed cost, or removes
        /// the entry if there was none.
        /// </summary>
        internal static void SetFixedCost(CardState card, int cost, bool thisTurn) { int old; bool had = FixedCosts.TryGetValue(card, out old); FixedCosts[card] = cost; if (thisTurn) EffectLifetimes.AtEndCombatTurn(() => { if (had) FixedCosts[card] = old; else FixedCosts.Remove(card); card.UpdateCardBodyText(); }); card.UpdateCardBodyText(); }
        /// <summary>
        /// Adds a trait built from its type name as a temporary trait; Core must already be set.
        /// </summary>
        internal static void Trait(CardState card, string type) { var trait = new CardTraitData(); trait.Setup(type); Core.GetCardManager().AddTemporaryTraitToCard(card, trait, true, false, true); }
    }
    internal static class AcademicTooltips {
        internal static string ClassId = "";
        const TooltipDesigner.TooltipDesignType EffectDesign = TooltipDesigner.TooltipDesignType.Effect;
        internal static bool TryCreate(CardState card, CharacterState unit, out TooltipContent content) {
            content = default(TooltipContent);
            if (card == null || unit == null) return false;
            string id = AcademicRuntime.Id(card);
            if (card.GetCardType() != CardType.Monster || card.GetLinkedClassID() != ClassId) return false;
            string key = card.GetOverrideDescriptionKey();
            // Skips blank or untranslated keys, and keys the unit's own ability already shows, so
            // no text appears twice.
            if (string.IsNullOrWhiteSpace(key) || !LocalizationExtensions.HasTranslation(key) || NativeAbilityDescribes(unit, key)) return false;
            string text = LocalizationExtensions.Localize(key, new CardEffectLocalizationContext(card, unit, null, null, null));
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The id carries the card's asset name; Append uses it to drop duplicates.
            content = new TooltipContent(card.GetTitle(), text, EffectDesign, "modder.evdaza.effect." + id, false, false);
            return true;
        }
        internal static bool NativeAbilityDescribes(CharacterState unit, string key) {
            if (!unit.HasUnitAbility()) return false;
            CardState ability = unit.GetUnitAbilityCardState();
            // Only plain description tooltips count; status and trigger tooltips with the same key
            // are ignored.
            return ability != null && ability.GetEffectStates().Any(effect => effect.GetAdditionalTooltips().Any(tooltip => !tooltip.isStatusTooltip && !tooltip.isTriggerTooltip && tooltip.descriptionKey == key));
        }
        internal static bool Reserved(CharacterState unit, out TooltipContent content) {
            content = default(TooltipContent);
            var titles = new List<string>(); List<CardState> archived;
            // Titles come from a copy of the unit's archived cards.
            if (SpellRules.Archived.TryGetValue(unit, out archived)) foreach (var card in archived.ToArray()) titles.Add(card.GetTitle());
            if (titles.Count == 0) return false;
            content = new TooltipContent(LocalizationExtensions.Localize("modder.evdaza.ReservedSpellsTitle"), string.Join("<br>", titles), EffectDesign, "modder.evdaza.reserved", false, false);
            return true;
        }
        /// <summary>
        /// Lazy, so it runs only when the caller enumerates. Original entries come first, then the
        /// spawner and reserved entries, each only if its id is unseen.
        /// </summary>
        internal static IEnumerable<(TooltipContent, bool)> Append(IEnumerable<(TooltipContent, bool)> original, CharacterState unit) {
            var seen = new HashSet<string>();
            foreach (var entry in original) { seen.Add(entry.Item1.tooltipId); yield return entry; }
            TooltipContent spawner, reserved;
            if (TryCreate(unit.GetSpawnerCard(), unit, out spawner) && seen.Add(spawner.tooltipId)) yield return (spawner, false);
            if (Reserved(unit, out reserved) && seen.Add(reserved.tooltipId)) yield return (reserved, false);
        }
    }
    [HarmonyPatch(typeof(CharacterTooltipHelper), "GetAdditionalTooltipContents")]
    static class AcademicCharacterTooltipHook { static void Postfix(CharacterState characterState, ref IEnumerable<(TooltipContent, bool)> __result) { __result = AcademicTooltips.Append(__result, characterState); } }
}
