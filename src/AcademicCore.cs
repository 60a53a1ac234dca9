/*
 * Implements card behaviours and Harmony patches for a card battle game, with state shared through
 * static collections. Bind moves a chosen hand card to standby and records its side and a count of
 * 3 in SpellRules. Repeat later replays it, pushing a Cast frame that DissertationTargetOverride
 * reads to pin drop-target effects to the owner or the enemy. EducationTextHook wraps card text
 * generation in a temporary power upgrade, and EducationRefreshHook re-renders a card only when
 * its inputs change. ExcessCredit.Origins links credit token cards to the card that spawned their
 * attacker; it follows card copies and is saved and loaded as deck indices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Conductor.Game.API;
using Conductor.Interfaces;
using Conductor.Interfaces.Models;
using HarmonyLib;
using UnityEngine;

namespace EvdaZa {
	/// <summary>
	/// Decides which side a card's dual-team effects should hit, binds such cards to a character
	/// for later replays, and labels the chosen side.
	/// </summary>
	internal static class DissertationTargeting {
		/// <summary>
		/// Card data for the two temporary choice cards that Bind builds when the side is Mixed, so
		/// both must be set before such a bind.
		/// </summary>
		internal static CardData AllyChoice, EnemyChoice;

		/// <summary>
		/// A card qualifies if any effect's team mask includes the Allies or Monsters bit, targets
		/// the hand, or is a gold reward.
		/// </summary>
		internal static bool CanBind(CardState card) => card.GetEffectStates().Any(e => (e.GetTargetTeamType() & (Team.Type.Allies | Team.Type.Monsters)) != 0 || e.GetTargetMode() == TargetMode.Hand || e.GetCardEffect() is CardEffectRewardGold);
		/// <summary>
		/// Only drop-target effects whose team mask has both Allies and Monsters are classified;
		/// DissertationPolicy.Resolve turns their intents into one side.
		/// </summary>
		internal static DissertationSide PreferredSide(CardState card) => DissertationPolicy.Resolve(card.GetEffectStates().Where(e => e.GetTargetMode() == TargetMode.DropTargetCharacter && e.GetTargetTeamType().HasFlag(Team.Type.Allies) && e.GetTargetTeamType().HasFlag(Team.Type.Monsters)).Select(Intent));
		/// <summary>
		/// Classifies one effect as helping or hurting its target, or Unknown when that cannot be
		/// told. The order of checks matters: a heal-and-damage effect is tested first, so it
		/// returns Unknown even if a later test would also match it.
		/// </summary>
		internal static DissertationIntent Intent(CardEffectState effect) {
			ICardEffect descriptor = effect.GetCardEffect();
			if (descriptor is CardEffectHealAndDamageRelative) return DissertationIntent.Unknown;
			if (descriptor is CardEffectDamage) return DissertationIntent.Harmful;
			if (SpellRules.HealingEffect(effect) || descriptor is CardEffectRewardGold) return DissertationIntent.Beneficial;
			// Every stack must point the same way; a missing status, a count of zero or less, a
			// neutral category, or mixed signs gives Unknown. For example, one Positive and one
			// Negative stack give Unknown, while two Positive stacks give Beneficial.
			if (descriptor is CardEffectAddStatusEffect) {
				StatusEffectStackData[] stacks = effect.GetParamStatusEffectStackData();
				if (stacks.Length == 0) return DissertationIntent.Unknown;
				DissertationIntent result = DissertationIntent.Unknown;
				foreach (StatusEffectStackData stack in stacks) {
					StatusEffectData data = StatusEffectManager.Instance.GetStatusEffectDataById(stack.statusId, true);
					if (data == null || stack.count <= 0) return DissertationIntent.Unknown;
					DissertationIntent stackIntent = data.GetDisplayCategory() == StatusEffectData.DisplayCategory.Positive ? DissertationIntent.Beneficial : data.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative ? DissertationIntent.Harmful : DissertationIntent.Unknown;
					if (stackIntent == DissertationIntent.Unknown || result != DissertationIntent.Unknown && stackIntent != result) return DissertationIntent.Unknown;
					result = stackIntent;
				}
				return result;
			}
			// The sign of the integer parameter decides: +2 is Beneficial, -2 is Harmful, 0 is
			// Unknown.
			if (descriptor is CardEffectBuffDamage || descriptor is CardEffectBuffMaxHealth) return effect.GetParamInt() > 0 ? DissertationIntent.Beneficial : effect.GetParamInt() < 0 ? DissertationIntent.Harmful : DissertationIntent.Unknown;
			if (descriptor is CardEffectDebuffDamage || descriptor is CardEffectDebuffMaxHealth) return DissertationIntent.Harmful;
			return DissertationIntent.Unknown;
		}
		/// <summary>
		/// Coroutine that may wait for the player to pick a side, then reserves the card for
		/// repeated casts by the owner.
		/// </summary>
		internal static IEnumerator Bind(CardState selected, CharacterState owner, ICoreGameManagers core, ISystemManagers systems) {
			DissertationSide selectedSide = PreferredSide(selected);
			// Any resolved side other than Allies, including Mixed before the player chooses,
			// defaults to Monsters.
			Team.Type side = selectedSide == DissertationSide.Allies ? Team.Type.Allies : Team.Type.Monsters;
			if (selectedSide == DissertationSide.Mixed) {
				// Two throwaway cards stand for the options; the pick is matched by reference
				// against them.
				CardState allies = new CardState(AllyChoice, core.GetSaveManager(), true), enemies = new CardState(EnemyChoice, core.GetSaveManager(), true), choice = null;
				yield return SpellRules.SelectPile(systems, TargetMode.Hand, card => card == allies || card == enemies, card => choice = card, false, new List<CardState> { allies, enemies }, "ixmelix.evdaza.DissertationChooseSide");
				// Cancelling the choice leaves the card unbound and still in hand.
				if (choice == null) yield break;
				side = choice == allies ? Team.Type.Allies : Team.Type.Monsters;
			}
			// Checked after the choice because the owner may have died, or the card may have left
			// the hand, while the player was choosing.
			if (owner.IsDestroyed || owner.IsDead || !core.GetCardManager().GetHand(false).Contains(selected)) yield break;
			core.GetCardManager().MoveToStandByPile(selected);
			SpellRules.ReservedCards.Add(selected);
			SpellRules.BoundSides[selected] = side;
			// The per-owner list is created on first use; each entry pairs the card with a count
			// that starts at 3.
			if (!SpellRules.BoundAttacks.TryGetValue(owner, out var attacks)) SpellRules.BoundAttacks[owner] = attacks = new List<(CardState, int)>();
			attacks.Add((selected, 3));
			DissertationMarker.Refresh(owner);
		}
		internal static string SideLabel(CardState card) {
			// The stored bound side is used only for cards with a dual-team drop-target effect;
			// any other card shows its own targeted team.
			Team.Type side = card.GetEffectStates().Any(e => e.GetTargetMode() == TargetMode.DropTargetCharacter && e.GetTargetTeamType().HasFlag(Team.Type.Allies) && e.GetTargetTeamType().HasFlag(Team.Type.Monsters)) && SpellRules.BoundSides.TryGetValue(card, out var chosen) ? chosen : card.GetTargetedTeamType(Team.Type.None);
			// A mask with both bits shows both labels, one with Monsters shows Enemies, and
			// anything else, including None, shows Allies.
			return side.HasFlag(Team.Type.Allies) && side.HasFlag(Team.Type.Monsters) ? LocalizationExtensions.Localize("ixmelix.evdaza.DissertationAllies") + " / " + LocalizationExtensions.Localize("ixmelix.evdaza.DissertationEnemies") : LocalizationExtensions.Localize(side.HasFlag(Team.Type.Monsters) ? "ixmelix.evdaza.DissertationEnemies" : "ixmelix.evdaza.DissertationAllies");
		}
		/// <summary>
		/// Replays a bound card's effects at the given floor against the owner or the enemy, and
		/// does nothing if the owner is gone.
		/// </summary>
		internal static IEnumerator Repeat(CardState card, int floor, CharacterState owner, CharacterState enemy) {
			if (!owner.IsDestroyed && !owner.IsDead) {
				// A card with no recorded side is treated as Monsters, so it hits the enemy.
				Cast frame = new Cast { Card = card, Owner = owner, Enemy = enemy, Side = SpellRules.BoundSides.TryGetValue(card, out var side) ? side : Team.Type.Monsters };
				CharacterState target = frame.Side == Team.Type.Allies ? owner : enemy;
				AcademicRuntime.SpellResolution resolution = new AcademicRuntime.SpellResolution { Card = card, Floor = floor, Target = target, Indirect = true };
				// The previous floor is saved so nested replays restore the outer value.
				int previous = SpellRules.EffectFloor;
				SpellRules.EffectFloor = floor;
				Casts.Push(frame);
				AcademicRuntime.Frames.Push(resolution);
				// The finally block pops both stacks and restores the floor when ApplyEffects ends
				// or the iterator is disposed early, so later target checks never see a stale
				// frame.
				try {
					yield return AcademicRuntime.Core.GetCombatManager().ApplyEffects(card.GetEffectStates(), floor, card, false, null, owner, null, true, null, null, null, false, null, null, 1, target);
				}
				finally { AcademicRuntime.Frames.Pop(); Casts.Pop(); SpellRules.EffectFloor = previous; }
				// Runs only after the frames are popped, so follow-up work does not count as part
				// of this replay.
				yield return AcademicRuntime.AfterSpell(resolution);
			}
		}
		/// <summary>
		/// Stack of active replays; the top frame is the innermost one and is the only frame the
		/// target override reads.
		/// </summary>
		internal static readonly Stack<Cast> Casts = new Stack<Cast>();
		internal sealed class Cast { internal CardState Card; internal CharacterState Owner, Enemy; internal Team.Type Side; }
	}

	[HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CheckTargetsOverride))]
	internal static class DissertationTargetOverride {
		/// <summary>
		/// Harmony prefix: returning true lets the original target check run, and false skips it.
		/// Only drop-target effects of the card on top of the Casts stack are redirected.
		/// </summary>
		private static bool Prefix(CardEffectState effectState, List<CharacterState> targets, ref CharacterState overrideTargetCharacter) {
			if (DissertationTargeting.Casts.Count == 0 || effectState.GetTargetMode() != TargetMode.DropTargetCharacter) return true;
			DissertationTargeting.Cast cast = DissertationTargeting.Casts.Peek();
			if (effectState.GetParentCardState() != cast.Card) return true;
			Team.Type filter = effectState.GetTargetTeamType();
			bool allies = filter.HasFlag(Team.Type.Allies), enemies = filter.HasFlag(Team.Type.Monsters);
			// An allies-only effect, or a dual effect bound to Allies, targets the owner; every
			// other case targets the enemy.
			overrideTargetCharacter = allies && (!enemies || cast.Side == Team.Type.Allies) ? cast.Owner : cast.Enemy;
			// A dead or destroyed forced target empties the list and skips the original check, so
			// the effect lands on nobody.
			if (overrideTargetCharacter.IsDestroyed || overrideTargetCharacter.IsDead) { targets.Clear(); return false; }
			return true;
		}
	}

	internal static class EducationPreview {
		/// <summary>
		/// Counts open preview scopes; while it is positive, Power returns 0, so nested text
		/// requests do not stack a second upgrade.
		/// </summary>
		internal static int TextDepth;

		internal sealed class Scope {
			private readonly CardState card;
			private readonly CardUpgradeState upgrade;
			private bool finished;
			/// <summary>
			/// Adds a temporary upgrade sized from the power and the card's trait multiplier;
			/// Finish must be called to remove it.
			/// </summary>
			internal Scope(CardState card, int power) {
				this.card = card;
				this.upgrade = AcademicRuntime.PowerUpgrade(power, card.GetMagicPowerMultiplierFromTraits());
				card.GetTemporaryCardStateModifiers().AddUpgrade(upgrade);
				TextDepth++;
			}
			/// <summary>
			/// Idempotent because both the Postfix and the Finalizer call it; the depth is
			/// decremented in finally even if removing the upgrade throws.
			/// </summary>
			internal void Finish() {
				if (this.finished) return;
				this.finished = true;
				try { this.card.GetTemporaryCardStateModifiers().RemoveUpgrade(this.upgrade); }
				finally { TextDepth--; }
			}
		}

		/// <summary>
		/// Returns 0 outside combat, during simulation or nested text, when the card is not in hand
		/// or not affected, or while the card is itself being resolved.
		/// </summary>
		internal static int Power(CardState card) {
			ICoreGameManagers managers = AcademicRuntime.Core;
			if (managers == null || AcademicRuntime.Simulating || TextDepth > 0 || card == null || !RoomPowerEligibility.Affected(card) || !managers.GetCombatManager().IsPlayerActionPhase() || !managers.GetCardManager().GetHand(false).Contains(card) || AcademicRuntime.Frames.Any(frame => frame.Card == card)) return 0;
			int floor = managers.GetRoomManager().GetSelectedRoom();
			// The bonus is granted only until the floor's first spell is recorded; floor 2, for
			// example, checks the key "FirstSpell:2". A negative room index gives 0.
			return floor >= 0 && !SpellRules.OnceTurn.Contains("FirstSpell:" + floor) ? SpellRules.EducationPowerOnFloor(floor) : 0;
		}
	}

	[HarmonyPatch(typeof(CardState), nameof(CardState.GetCardText), new Type[] { typeof(CardStatistics), typeof(SaveManager), typeof(bool) })]
	internal static class EducationTextHook {
		// The scope is passed through __state to the Postfix and Finalizer, and trait effect text
		// is forced on so the boosted values are shown.
		private static void Prefix(CardState __instance, ref bool includeCurrentTraitEffectText, out EducationPreview.Scope __state) {
			__state = null;
			int power = EducationPreview.Power(__instance);
			if (power <= 0) return;
			__state = new EducationPreview.Scope(__instance, power);
			includeCurrentTraitEffectText = true;
		}
		private static void Postfix(EducationPreview.Scope __state) => __state?.Finish();
		// Finalizer runs even when GetCardText throws, so the temporary upgrade never stays on the
		// card.
		private static void Finalizer(EducationPreview.Scope __state) => __state?.Finish();
	}

	[HarmonyPatch(typeof(CardUI), "LateUpdate")]
	internal static class EducationRefreshHook {
		/// <summary>
		/// Weak table keyed by the UI object, so cached views do not keep destroyed card UIs alive.
		/// </summary>
		private static readonly ConditionalWeakTable<CardUI, View> views = new();
		/// <summary>
		/// The last inputs this UI was rendered with; Power starts at -1.
		/// </summary>
		internal sealed class View { internal CardState Card; internal int Power = -1, Multiplier; internal string Language = ""; }
		private static void Postfix(CardUI __instance, CardStatistics ___currentCardStats) {
			CardState card = __instance.GetCardState();
			if (card == null || ___currentCardStats == null || !RoomPowerEligibility.Affected(card)) return;
			int power = EducationPreview.Power(card), multiplier = card.GetMagicPowerMultiplierFromTraits();
			string language = LocalizationUtil.CurrentLanguage.ToString();
			View view = views.GetValue(__instance, _ => new View());
			// Text is rebuilt only when the card, power, multiplier or language changed since the
			// last frame, which avoids re-rendering every LateUpdate.
			if (view.Card == card && view.Power == power && view.Multiplier == multiplier && view.Language == language) return;
			view.Card = card; view.Power = power; view.Multiplier = multiplier; view.Language = language;
			__instance.UpdateTextContent(card, ___currentCardStats, false);
		}
	}

	internal static class ExcessCredit {
		internal static CardData Template;
		/// <summary>
		/// Maps a credit card, or a copy of one, to the spawner card of the unit whose overdamage
		/// created it.
		/// </summary>
		internal static readonly Dictionary<CardState, CardState> Origins = new();

		internal static bool IsCredit(CardState card) => AcademicRuntime.Id(card).EndsWith("WW_Token_ExtraCredit", StringComparison.Ordinal);
		/// <summary>
		/// Returns the first unit from AllAllies spawned by the mapped card, or null when there is
		/// no mapping or no such unit.
		/// </summary>
		internal static CharacterState Owner(CardState spell) => spell != null && Origins.TryGetValue(spell, out var card) ? AcademicRuntime.AllAllies().FirstOrDefault(unit => unit.GetSpawnerCard() == card) : null;

		/// <summary>
		/// Turns overdamage into bonus damage on a single credit card in hand, creating the card
		/// when none is present.
		/// </summary>
		internal static void Generate(CharacterState attacker, int excess, int percent, CardUpgradeData grantedUpgrade) {
			if (!AcademicRuntime.Active || AcademicRuntime.Simulating || attacker.IsDestroyed || !attacker.IsAlive) return;
			// Nothing happens when the scaled amount is zero or less, or when the attacker has no
			// spawner card.
			int amount = AcademicMath.ScaleOverdamage(excess, percent);
			CardState spell = attacker.GetSpawnerCard();
			if (amount <= 0 || spell == null) return;
			CardManager manager = AcademicRuntime.Core.GetCardManager();
			CardState credit = manager.GetHand(false).FirstOrDefault(IsCredit);
			// A new credit goes to HandBelowLimit while the hand is below its size limit,
			// otherwise to Hand.
			credit ??= manager.AddNewCard(Template, manager.GetBelowHandSize() ? CardPile.HandBelowLimit : CardPile.Hand);
			if (credit == null) return;
			// The first origin is kept; later credit from a different attacker does not overwrite
			// it.
			if (!Origins.ContainsKey(credit)) Origins[credit] = spell;
			CardStateModifiers modifiers = credit.GetCardStateModifiers();
			// The granted upgrade is applied only once per upgrade ID, and magic power scaling is
			// reapplied only if it succeeded.
			if (grantedUpgrade != null && !modifiers.HasUpgrade(grantedUpgrade.GetID())) {
				CardUpgradeState upgrade = new CardUpgradeState();
				upgrade.Setup(grantedUpgrade); upgrade.SetAvoidClobberingExistingTraits(true);
				if (CardUpgradeHelper.TryApplyUpgradeToCard(credit, spell, upgrade, false, AcademicRuntime.Core)) credit.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(AcademicRuntime.Core);
			}
			// Existing bonus damage is summed as long so a large total does not overflow before
			// CreditDamageIncrement computes the step.
			long current = modifiers.GetAdditionalDamage().Sum(value => (long)value);
			modifiers.IncrementAdditionalDamage(AcademicMath.CreditDamageIncrement(current, amount));
			credit.UpdateDamageText(); credit.UpdateCardBodyText(); manager.RefreshCardInHand(credit);
		}
		internal static void RewardHandOwner(CardState spell, int kills, ICoreGameManagers core) {
			// Rewards only when the origin card has no unit on the field but is in hand, outside
			// preview, and for the named pyre character.
			if (kills <= 0 || core.GetSaveManager().PreviewMode || spell == null || Owner(spell) != null || !Origins.TryGetValue(spell, out var card) || !core.GetCardManager().GetHand(false).Contains(card) || core.GetSaveManager().GetActiveSavePyreCharacterData()?.name != "PyreHeartSavagery") return;
			card.GetCardStateModifiers().IncrementAdditionalDamage(kills); card.UpdateDamageText(); card.UpdateCardBodyText(); core.GetCardManager().RefreshCardInHand(card);
		}
	}

	public sealed class CardEffectAcademicAuthoredDamage : CardEffectDamage {
		/// <summary>
		/// Deals damage with the origin unit as self target, then credits kills back to the origin
		/// card if it is in hand.
		/// </summary>
		public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core, ISystemManagers systems) {
			CharacterState previous = parameters.selfTarget, owner = ExcessCredit.Owner(parameters.playedCard);
			// Living monster targets are captured before the damage, so kills can be counted
			// afterwards.
			CharacterState[] victims = parameters.targets.Where(unit => !unit.IsDestroyed && unit.IsAlive && unit.GetTeamType() == Team.Type.Monsters).Distinct().ToArray();
			parameters.selfTarget = owner;
			try { yield return base.ApplyEffect(state, parameters, core, systems); }
			finally { parameters.selfTarget = previous; }
			// Victims listed in MineMineMine.Claimed are excluded from the kill count.
			if (!core.GetSaveManager().PreviewMode && !AcademicRuntime.Simulating) ExcessCredit.RewardHandOwner(parameters.playedCard, victims.Count(unit => (unit.IsDestroyed || unit.IsDead) && !MineMineMine.Claimed.Contains(unit)), core);
		}
	}

	[HarmonyPatch(typeof(CardManager), nameof(CardManager.AddNewCardCopy))]
	internal static class ExcessCreditCopyHook {
		private static void Postfix(CardState sourceCardState, CardState __result) {
			// Copies of a mapped card inherit its origin, except during simulation.
			if (!AcademicRuntime.Simulating && __result != null && ExcessCredit.Origins.TryGetValue(sourceCardState, out var card)) ExcessCredit.Origins[__result] = card;
		}
	}

	internal sealed class ExcessCreditSave : ISaveData {
		/// <summary>
		/// Persists Origins as pairs of deck indices plus card data IDs.
		/// </summary>
		public string Key => "extra-credit-origins";

		public bool ShouldSerialize() => AllGameManagers.Instance != null && ExcessCredit.Origins.Count > 0;
		public void Reset() => ExcessCredit.Origins.Clear();
		public string Serialize() {
			List<CardState> deck = (AllGameManagers.Instance ?? throw new InvalidOperationException("Game managers unavailable for Extra Credit persistence.")).GetCoreManagers().GetSaveManager().GetDeckState();
			Snapshot snapshot = new Snapshot();
			foreach (KeyValuePair<CardState, CardState> origin in ExcessCredit.Origins) {
				int spell = deck.IndexOf(origin.Key), owner = deck.IndexOf(origin.Value);
				// Pairs whose cards are not both in the saved deck are dropped.
				if (spell >= 0 && owner >= 0) snapshot.Entries.Add(new Entry { Spell = spell, Owner = owner, SpellData = origin.Key.GetCardDataID(), OwnerData = origin.Value.GetCardDataID() });
			}
			return JsonUtility.ToJson(snapshot);
		}
		public void Deserialize(string payload) {
			Reset();
			Snapshot snapshot = JsonUtility.FromJson<Snapshot>(payload);
			if (snapshot?.Entries == null) return;
			List<CardState> deck = (AllGameManagers.Instance ?? throw new InvalidOperationException("Game managers unavailable for Extra Credit persistence.")).GetCoreManagers().GetSaveManager().GetDeckState();
			foreach (Entry entry in snapshot.Entries) {
				if (entry.Spell < 0 || entry.Spell >= deck.Count || entry.Owner < 0 || entry.Owner >= deck.Count) continue;
				CardState spell = deck[entry.Spell], owner = deck[entry.Owner];
				// An entry is restored only if its indices still point at cards with the saved
				// data IDs, the spell is a credit and the owner is a Monster card.
				if (ExcessCredit.IsCredit(spell) && spell.GetCardDataID() == entry.SpellData && owner.GetCardDataID() == entry.OwnerData && owner.GetCardType() == CardType.Monster) ExcessCredit.Origins[spell] = owner;
			}
		}
		[Serializable] public sealed class Snapshot { public List<Entry> Entries = new List<Entry>(); }
		[Serializable] public sealed class Entry { public int Spell, Owner; public string SpellData = "", OwnerData = ""; }
	}

	public sealed class StatusEffectAcademicInsurance : StatusEffectState { }

	public sealed class CardEffectAcademicWizardDraw : AcademicEffectBase, ICardTargetingCardEffect, ICardEffectDrawsCards {
		internal static CardUpgradeData NextUseUpgrade;
		private readonly CardEffectDrawType nativeDraw = new CardEffectDrawType();
		public override bool CanPlayAfterBossDead => false;
		public override bool CanApplyInPreviewMode => true;
		/// <summary>
		/// Playable only while deck draws are allowed, the hand is below its limit, and some other
		/// card in the draw or discard pile passes the filter.
		/// </summary>
		public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { CardManager cards = m.GetCardManager(); CardUpgradeMaskData filter = s.GetParamCardFilter(); return !cards.GetDrawingDeckCardsDisabledThisTurn() && cards.GetBelowHandSize() && filter != null && cards.GetDrawPile(false).Concat(cards.GetDiscardPile(false)).Any(c => c != p.playedCard && filter.FilterCard(c, m.GetRelicManager())); }
		public int GetNumCardTargets(CardState card, CardEffectState effect, CardStatistics statistics) => nativeDraw.GetNumCardTargets(card, effect, statistics);
		public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) {
			if (m.GetSaveManager().PreviewMode || !TestEffect(s, p, m)) yield break;
			AcademicRuntime.Core = m;
			CardUpgradeState granted = new CardUpgradeState(); granted.Setup(NextUseUpgrade); granted.SetAvoidClobberingExistingTraits(true);
			// The upgrade is queued before the native draw runs, so it attaches to the card this
			// draw produces.
			m.GetCardManager().AddTempCardUpgradeToNextDrawnCard(granted);
			yield return nativeDraw.ApplyEffect(s, p, m, systems);
		}
		internal static int Rank(CharacterState unit, string prefix) => unit == null ? 0 : AcademicMath.ChampionRank(ChampionPathText.Selected(unit.GetSpawnerCard(), unit).Select(u => u.GetAssetName()), prefix);
	}

	public sealed class CardEffectAcademicPurgePermit : AcademicEffectBase {
		/// <summary>
		/// One ledger is shared by every instance, and use is tracked per ring key and equipment
		/// card.
		/// </summary>
		private static readonly RingPermitLedger Permit = new RingPermitLedger();
		public override bool CanApplyInPreviewMode => true;
		internal static void BeginBattle(ICoreGameManagers core) => Permit.BeginBattle(Ring(core), SaveManager.IsInUndoModeStatic);
		/// <summary>
		/// The ring key joins run ID, loop index and distance with colons, so a new key starts with
		/// each new position in the run.
		/// </summary>
		private static string Ring(ICoreGameManagers core) => core.GetSaveManager().GetRunId() + ":" + core.GetSaveManager().GetRunState().GetLoopIndex() + ":" + core.GetSaveManager().GetRunState().GetCurrentDistance();
		/// <summary>
		/// Uses the effect's parent equipment, otherwise the last equipment on the activating or
		/// self unit whose ID ends with the given suffix.
		/// </summary>
		private static CardState Equipment(CardEffectState effect, CardEffectParams parameters) {
			CardState equipment = effect.GetParentEquipment();
			if (equipment == null) {
				CharacterState owner = parameters.characterThatActivatedAbility ?? parameters.selfTarget;
				if (owner == null) return null;
				equipment = owner.GetEquipment().LastOrDefault(card => AcademicRuntime.Id(card).EndsWith("WW_E01", StringComparison.Ordinal));
			}
			return equipment;
		}
		private static bool Eligible(CardState card, CardEffectState effect, ICoreGameManagers managers, CardState equipment) {
			CardUpgradeMaskData filter = effect.GetParamCardFilter();
			return Permit.Available(Ring(managers), equipment) && filter != null && filter.FilterCard(card, managers.GetRelicManager());
		}
		public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m) { CardState equipment = Equipment(s, p); return equipment != null && m.GetCardManager().GetHand(false).Any(c => c != p.playedCard && Eligible(c, s, m, equipment)); }
		public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems) {
			if (m.GetSaveManager().PreviewMode) yield break;
			AcademicRuntime.Core = m;
			CardState equipment = Equipment(s, p);
			if (equipment == null || !TestEffect(s, p, m)) yield break;
			// The permit is marked used only inside the callback, so it is spent only when the
			// player actually picks a card.
			yield return AcademicRuntime.ChooseHand(p.playedCard, c => Eligible(c, s, m, equipment), card => {
				AcademicRuntime.Core = m;
				string ring = Ring(m);
				AcademicRuntime.Trait(card, "CardTraitSelfPurge");
				Permit.MarkUsed(ring, equipment);
			});
		}
	}

	[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.GetAttackDamage))]
	internal static class ZeroAttackHook {
		/// <summary>
		/// Units in ZeroAttack report 0 attack only while the runtime is active.
		/// </summary>
		private static void Postfix(CharacterState __instance, ref int __result) { if (AcademicRuntime.Active && AcademicRuntime.ZeroAttack.Contains(__instance)) __result = 0; }
	}

	internal static class RedirectTargets {
		/// <summary>
		/// Returns the living, undestroyed characters of the team in the room, or an empty list for
		/// a null room.
		/// </summary>
		internal static List<CharacterState> InRoom(RoomState room, Team.Type team) {
			List<CharacterState> result = new List<CharacterState>();
			if (room != null) room.AddCharactersToList(result, team, false, true);
			return result.Where(unit => !unit.IsDead && !unit.IsDestroyed).ToList();
		}
	}
}
