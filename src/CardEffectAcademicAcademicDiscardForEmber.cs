/*
 * Adds Harmony patches that let spells aimed at monsters be retargeted through heroes that pass
 * `AcademicRuntime.Is(u, "WW_U01")`, adds two card effects (discard a hand card for energy, copy
 * the last common spell), and runs extra rules around game coroutines for damage, death, discard,
 * unit turns and spawning. Most coroutine hooks replace the returned IEnumerator with a wrapper
 * that yields the original first and only then runs follow-up steps, so extra effects resolve
 * after the game's own work. Shared state lives in static collections such as
 * `AcademicRuntime.Frames`, `BoundForAttack`, `SpellRules.BoundAttacks` and the stacks in
 * `RedirectTeamScope` and `MineMineMine`. Entries are pushed before a wrapped call and popped in a
 * finally block or finalizer, so nested calls see the innermost entry. Several hooks do nothing
 * unless `AcademicRuntime.Active` is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace EvdaZa;

[HarmonyPatch]
internal static class EligibleRedirectHook
{
    /// <summary>
    /// Picks the CollectTargets overload whose first parameter is CardEffectState; Single throws if
    /// no overload or more than one matches, so the patch cannot attach silently to the wrong
    /// method.
    /// </summary>
    static MethodBase TargetMethod()
        => typeof(TargetHelper).GetMethods().Single(m => m.Name == "CollectTargets" && m.GetParameters()[0].ParameterType == typeof(CardEffectState));

    /// <summary>
    /// Runs after the game has filled cardEffectParams.targets and edits that list in place; only
    /// non-ability spells are touched.
    /// </summary>
    static void Postfix(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardState card = cardEffectParams.playedCard;
        if (card == null || card.IsUnitAbility() || card.GetCardType() != CardType.Spell) return;
        // In preview mode the hook acts only while PreviewScope.Active, so ordinary previews keep
        // the game's own target list.
        if (coreGameManagers.GetSaveManager().PreviewMode && !PreviewScope.Active) return;
        // Stores the managers for later static helpers such as RedirectTargets and
        // AcademicRuntime.Units, which read AcademicRuntime.Core.
        AcademicRuntime.Core = coreGameManagers;
        // Area spells have their targets replaced by every monster RedirectTargets returns for the
        // selected room, discarding whatever the game collected.
        if (SpellRules.IsAreaEffect(card, effectState))
        {
            cardEffectParams.targets.Clear();
            cardEffectParams.targets.AddRange(RedirectTargets.InRoom(coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom), Team.Type.Monsters));
            return;
        }
        if (!effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters)) return;
        // A drop-on-character spell aimed at monsters also gains each matching hero in the room,
        // but only if that room holds at least one monster; the Contains check keeps the list free
        // of duplicates.
        if (effectState.GetTargetMode() == TargetMode.DropTargetCharacter
            && RedirectTargets.InRoom(coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom), Team.Type.Monsters).Count > 0)
            cardEffectParams.targets.AddRange(RedirectTargets.InRoom(coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom), Team.Type.Heroes)
                .Where(u => AcademicRuntime.Is(u, "WW_U01") && !cardEffectParams.targets.Contains(u)));
    }
}

[HarmonyPatch(typeof(TargetHelper), "CheckTargetsOverride")]
internal static class RedirectTargetHook
{
    /// <summary>
    /// Returning false skips the game's CheckTargetsOverride; true lets it run with the possibly
    /// changed overrideTargetCharacter.
    /// </summary>
    static bool Prefix(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation, ref CharacterState overrideTargetCharacter)
    {
        CardState card = effectState.GetParentCardState();
        if (card == null || card.IsUnitAbility()) return true;
        // Area spells skip the override step entirely, so the room-wide list built in
        // EligibleRedirectHook stays intact.
        if (SpellRules.IsAreaEffect(card, effectState)) return false;
        // While SpellRules.EffectFloor is non-negative, the game's own override logic runs
        // unchanged.
        if (SpellRules.EffectFloor >= 0) return true;
        // When the innermost runtime frame belongs to this same card and is marked Redirected, its
        // stored target is forced as the override for monster-targeting effects.
        if (AcademicRuntime.Frames.Count > 0 && ReferenceEquals(AcademicRuntime.Frames.Peek().Card, card) && AcademicRuntime.Frames.Peek().Redirected
            && effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters))
        {
            overrideTargetCharacter = AcademicRuntime.Frames.Peek().Target;
            return true;
        }
        // Dropping the spell on a matching hero retargets it to the first monster in that hero's
        // room; if the room has none, the override is left unchanged.
        CharacterState dropped = dropLocation?.GetCharacterState();
        if (dropped != null && AcademicRuntime.Is(dropped, "WW_U01") && effectState.GetTargetTeamType().HasFlag(Team.Type.Monsters))
        {
            CharacterState redirect = RedirectTargets.InRoom(dropped.GetCurrentRoom(false), Team.Type.Monsters).FirstOrDefault();
            if (redirect != null) overrideTargetCharacter = redirect;
        }
        return true;
    }
}

public sealed class CardEffectAcademicDiscardForEmber : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    /// <summary>
    /// The `is … or … or …` pattern binds tighter than &amp;&amp;, so a card qualifies when it is a
    /// spell, equipment or room attachment and has neither the Persistent nor the Infusion trait.
    /// </summary>
    internal static bool Eligible(CardState card)
        => card.GetCardType() is CardType.Spell or CardType.Equipment or CardType.TrainRoomAttachment && !card.HasTrait(typeof(CardTraitPersistent)) && !card.HasTrait(typeof(CardTraitInfusion));
    /// <summary>
    /// Passes only when the hand holds some eligible card other than the one being played, so the
    /// played card can never choose itself.
    /// </summary>
    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        => m.GetCardManager().GetHand(false).Any(c => c != p.playedCard && Eligible(c));
    /// <summary>
    /// CanApplyInPreviewMode is true so TestEffect is evaluated during previews, but the choice and
    /// discard are skipped there by the early exit below.
    /// </summary>
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        if (m.GetSaveManager().PreviewMode) yield break;
        AcademicRuntime.Core = m;
        yield return AcademicRuntime.ChooseHand(p.playedCard, Eligible, card => ResolveWithdrawal(card, p, m));
    }

    /// <summary>
    /// Callback for the hand choice; the hand may have changed while the player was choosing, so
    /// membership and eligibility are checked again before anything is spent.
    /// </summary>
    private static IEnumerator ResolveWithdrawal(CardState card, CardEffectParams p, ICoreGameManagers m)
    {
        AcademicRuntime.Core = m;
        CardManager manager = m.GetCardManager();
        if (!manager.GetHand(false).Contains(card) || !Eligible(card)) yield break;
        // Energy is twice the cost, with negative costs treated as 0, read before the discard; the
        // long multiply and Min clamp keep it in range, e.g. cost 3 gives 6, and a cost of
        // int.MaxValue gives 4294967294, clamped to int.MaxValue.
        int cost = (int)Math.Min(int.MaxValue, 2L * Math.Max(0, SpellRules.Cost(card)));
        yield return manager.DiscardCard(new() { discardCard = card, triggeredByCard = true, triggeredCard = p.playedCard, wasPlayed = false }, false);
        // Energy is granted only if the discard really removed the card from the hand.
        if (!manager.GetHand(false).Contains(card)) m.GetPlayerManager().AddEnergy(cost, false);
    }
}

[HarmonyPatch(typeof(CombatManager), "GetTargetCharacters")]
internal static class RedirectUiHook
{
    /// <summary>
    /// Adds matching heroes to the highlighted target list under the same conditions that
    /// EligibleRedirectHook uses to accept them: a non-ability spell with a monster-targeting
    /// effect and at least one monster in the room.
    /// </summary>
    static void Postfix(List<CharacterState> outCharacters, CardState cardState, RoomState room)
    {
        if (cardState == null || room == null || cardState.IsAnyAbility() || cardState.GetCardType() != CardType.Spell
            || !cardState.GetEffectStates().Any(e => e.GetTargetTeamType().HasFlag(Team.Type.Monsters))) return;
        if (RedirectTargets.InRoom(room, Team.Type.Monsters).Count == 0) return;
        foreach (CharacterState unit in RedirectTargets.InRoom(room, Team.Type.Heroes).Where(u => AcademicRuntime.Is(u, "WW_U01")))
            if (!outCharacters.Contains(unit)) outCharacters.Add(unit);
    }
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GetCost))]
internal static class FixedCostHook
{
    /// <summary>
    /// Returning false replaces GetCost with the stored fixed cost; cards without an entry, or any
    /// card while the runtime is inactive, keep their normal cost.
    /// </summary>
    static bool Prefix(CardState __instance, ref int __result)
    {
        if (!AcademicRuntime.Active || !AcademicRuntime.FixedCosts.TryGetValue(__instance, out int cost)) return true;
        __result = cost;
        return false;
    }
}

[HarmonyPatch(typeof(CardState), nameof(CardState.IsConsumeRemainingEnergyCostType))]
internal static class FixedXCostHook
{
    /// <summary>
    /// A card with a fixed cost never reports the consume-remaining-energy cost type, so the stored
    /// number is what gets charged.
    /// </summary>
    static void Postfix(CardState __instance, ref bool __result)
    {
        if (AcademicRuntime.Active && AcademicRuntime.FixedCosts.ContainsKey(__instance)) __result = false;
    }
}

[HarmonyPatch(typeof(CombatManager), "RunUnitTurn")]
internal static class AttackSequenceHook
{
    /// <summary>
    /// __state is always created so the Postfix receives a non-null list even when the runtime is
    /// inactive and the callback is left unwrapped.
    /// </summary>
    static void Prefix(CharacterState attackerState, ref Action<int> perAttackVfxCallback, out List<CardState> __state)
    {
        __state = [];
        if (!AcademicRuntime.Active) return;
        List<CardState> seen = __state;
        Action<int> original = perAttackVfxCallback;
        // The wrapped callback runs once per attack index: it rebuilds this attacker's
        // BoundForAttack list and moves every bound card into it, decrementing the remaining
        // counts before the original callback runs.
        perAttackVfxCallback = index =>
        {
            AcademicRuntime.BoundForAttack[attackerState] = [];
            if (SpellRules.BoundAttacks.TryGetValue(attackerState, out var queue))
                foreach ((CardState card, int remaining) in queue.ToArray())
                {
                    AcademicRuntime.BoundForAttack[attackerState].Add(card); seen.Add(card); queue.Remove((card, remaining));
                    if (remaining > 1) queue.Add((card, remaining - 1));
                }
            // queue is null when the attacker had no bound entry, and null compared with 0 is
            // false, so nothing is removed in that case.
            if (queue?.Count == 0) SpellRules.BoundAttacks.Remove(attackerState);
            DissertationMarker.Refresh(attackerState);
            original?.Invoke(index);
        };
    }

    static void Postfix(CharacterState attackerState, List<CardState> __state, ref IEnumerator __result)
        => __result = Run(__result, attackerState, __state);

    /// <summary>
    /// The finally block clears the attacker's BoundForAttack entry even if the turn coroutine is
    /// abandoned; afterwards each distinct card seen during the turn is released once.
    /// </summary>
    private static IEnumerator Run(IEnumerator original, CharacterState unit, List<CardState> seen)
    {
        try { yield return original; }
        finally { AcademicRuntime.BoundForAttack.Remove(unit); }
        foreach (CardState card in seen.Distinct())
            yield return SpellRules.ReleaseBoundSpell(card);
    }
}

internal static class RedirectTeamScope
{
    /// <summary>
    /// Cards whose target check is currently being validated against a matching hero;
    /// RedirectCardTeamHook only looks at the top entry.
    /// </summary>
    internal static readonly Stack<CardState> Cards = new();
}

[HarmonyPatch(typeof(CharacterTargetValidator), nameof(CharacterTargetValidator.IsValidTarget))]
internal static class RedirectTeamValidationHook
{
    /// <summary>
    /// Pushes the card only when the hovered unit is a living matching hero, the spell aims at
    /// monsters and the room holds a monster; __state records the push for the Finalizer.
    /// </summary>
    static void Prefix(CharacterTargetValidator __instance, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, out bool __state)
    {
        __state = false;
        CardState card = __instance.GetActiveCard();
        CharacterState target = selectedSpawnPointUI?.GetParentSpawnPoint()?.GetCharacterState();
        if (card == null || selectedRoom == null || target == null || target.IsDead || target.IsDestroyed
            || card.IsAnyAbility() || card.GetCardType() != CardType.Spell || !AcademicRuntime.Is(target, "WW_U01")
            || !card.GetEffectStates().Any(e => e.GetTargetTeamType().HasFlag(Team.Type.Monsters))
            || RedirectTargets.InRoom(selectedRoom, Team.Type.Monsters).Count == 0) return;
        RedirectTeamScope.Cards.Push(card);
        __state = true;
    }

    /// <summary>
    /// Harmony runs finalizers even when IsValidTarget throws, so the push from the Prefix is
    /// always undone exactly once.
    /// </summary>
    static void Finalizer(bool __state)
    {
        if (__state) RedirectTeamScope.Cards.Pop();
    }
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GetTargetedTeamType))]
internal static class RedirectCardTeamHook
{
    /// <summary>
    /// Adds the Heroes flag only for the card on top of the scope stack, so the hero passes team
    /// validation during that one check.
    /// </summary>
    static void Postfix(CardState __instance, ref Team.Type __result)
    {
        if (RedirectTeamScope.Cards.Count > 0 && ReferenceEquals(RedirectTeamScope.Cards.Peek(), __instance))
            __result |= Team.Type.Heroes;
    }
}

public sealed class CardEffectAcademicCopyLastCommon : AcademicEffectBase
{
    /// <summary>
    /// Requires a remembered common spell that can be copied and room in the hand.
    /// </summary>
    public override bool TestEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m)
        => AcademicRuntime.LastPlayedCommonSpell is { } card && card.CanBeCopied() && m.GetCardManager().GetBelowHandSize();
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers systems)
    {
        if (m.GetSaveManager().PreviewMode) yield break;
        AcademicRuntime.Core = m;
        // LastPlayedCommonSpell is read again because it may have changed since TestEffect ran.
        if (AcademicRuntime.LastPlayedCommonSpell is { } card) SpellRules.CopyEphemeral(card);
        yield break;
    }
}

[HarmonyPatch(typeof(MonsterManager), nameof(MonsterManager.RemoveCharacter))]
internal static class DeathHook
{
    /// <summary>
    /// Units that die and whose source data name contains "WW_Token_" are forced to vanish.
    /// </summary>
    static void Prefix(CharacterState removeCharacter, bool death, ref bool vanishUnit)
    {
        if (AcademicRuntime.Active && death && removeCharacter.GetSourceCharacterData().name.Contains("WW_Token_")) vanishUnit = true;
    }

    static void Postfix(CharacterState removeCharacter, bool death, ref IEnumerator __result)
    {
        if (AcademicRuntime.Active && death) __result = Run(__result, removeCharacter);
    }

    /// <summary>
    /// State is captured before the original removal runs, because the removal may clear the floor,
    /// archive and bound-attack data this wrapper needs afterwards.
    /// </summary>
    private static IEnumerator Run(IEnumerator original, CharacterState unit)
    {
        int floor = unit.GetCurrentRoomIndex();
        bool chaperone = SocialRules.Chaperone != null && unit.GetHasSubtype(SocialRules.Chaperone);
        CardState[] archived = SpellRules.Archived.TryGetValue(unit, out var cards) ? [.. cards] : [];
        CardState[] bound = SpellRules.BoundAttacks.TryGetValue(unit, out var queue) ? queue.Select(b => b.Item1).ToArray() : [];
        // Cards moved into BoundForAttack during the current attack are merged in so a unit dying
        // mid-turn still releases them, and Distinct stops a double release.
        if (AcademicRuntime.BoundForAttack.TryGetValue(unit, out var seen)) bound = bound.Concat(seen).Distinct().ToArray();
        yield return original;
        SpellRules.BoundAttacks.Remove(unit);
        foreach (CardState card in bound) yield return SpellRules.ReleaseBoundSpell(card);
        if (!unit.IsDestroyed) DissertationMarker.Refresh(unit);
        // Archived cards are restored only outside simulation; the archive entry is dropped first.
        if (!AcademicRuntime.Simulating && archived.Length > 0)
        {
            SpellRules.Archived.Remove(unit);
            foreach (CardState card in archived) yield return SpellRules.Restore(card, false, true, true, true);
        }
        // The Add call on OnceTurn gates the effect so it fires only when Add reports a new entry;
        // it removes one cooldown stack from each hero on the dead unit's floor that has any.
        if (chaperone && SpellRules.HasRelic("WW_A08") && SpellRules.OnceTurn.Add("A08"))
            foreach (CharacterState ally in AcademicRuntime.Units(floor, Team.Type.Heroes).Where(u => u.GetStatusEffectStacks("cooldown") > 0))
                ally.RemoveStatusEffect("cooldown", 1, true);
        SocialRules.RefreshAuras();
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.GetUnitAbilityCooldown))]
internal static class PlatonicCooldownHook
{
    /// <summary>
    /// In a room with the Platonic attachment modifier, a hero next to a partner for which
    /// SocialRules.Mixed holds (in the Units order) gets its cooldown lowered by 1 without going
    /// under 1, e.g. 3 becomes 2 and 1 stays 1.
    /// </summary>
    static void Postfix(CharacterState __instance, ref int __result)
    {
        if (AcademicRuntime.Core == null || SocialRules.Wizard == null || __instance.IsDestroyed) return;
        RoomState room = __instance.GetCurrentRoom(false);
        if (room == null || !room.GetRoomStateModifiersFromTrainRoomAttachments<RoomStateAcademicPlatonic>(Team.Type.Heroes).Any()) return;
        List<CharacterState> units = AcademicRuntime.Units(room.GetRoomIndex(), Team.Type.Heroes);
        for (int i = 0; i + 1 < units.Count; i++)
            if (SocialRules.Mixed(units[i], units[i + 1]) && (units[i] == __instance || units[i + 1] == __instance))
            {
                __result = Math.Max(1, __result - 1);
                return;
            }
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.SetSpawnPoint))]
internal static class AuraPositionHook { static void Postfix() { SocialRules.RefreshAuras(); } }

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyDamage))]
internal static class UnitAttackHook
{
    /// <summary>
    /// Damage from a card with a registered factor is scaled and floored, e.g. 7 at 1.5 gives 10;
    /// damage of type None is not scaled.
    /// </summary>
    static void Prefix(ref int damage, CharacterState.ApplyDamageParams damageParams)
    {
        if (!AcademicRuntime.Active) return;
        if (damageParams.damageSourceCard != null && damageParams.damageType != Damage.Type.None && SpellRules.DamageFactors.TryGetValue(damageParams.damageSourceCard, out float factor))
            damage = (int)Math.Floor(damage * factor);
    }

    static void Postfix(CharacterState __instance, int damage, CharacterState.ApplyDamageParams damageParams, ref IEnumerator __result)
        => __result = Run(__result, __instance, damage, damageParams);

    private static IEnumerator Run(IEnumerator original, CharacterState target, int damage, CharacterState.ApplyDamageParams parameters)
    {
        // Active is checked again when the coroutine runs, because it can change between the call
        // and execution.
        if (!AcademicRuntime.Active) { yield return original; yield break; }
        CharacterState attacker = parameters.attacker;
        bool direct = parameters.damageType == Damage.Type.Attack;
        int hp = target.GetHP(), floor = target.GetCurrentRoomIndex();
        bool dead = target.IsDead;
        yield return original;
        // Damage dealt is the HP before minus the HP after, with a destroyed target counting as 0
        // HP and the result clamped at 0, e.g. 10 to 4 records 6; the kill flag is set only if the
        // target was alive before.
        AcademicRuntime.RecordDamage(
            target, Math.Max(0, hp - (target.IsDestroyed ? 0 : target.GetHP())), !dead && (target.IsDead || target.IsDestroyed),
            parameters.damageSourceCard, attacker, floor);
        if (attacker != null && direct)
        {
            List<CardState> due = [];
            List<CardState> completed = [];
            // During a unit turn AttackSequenceHook has already consumed the queue for this
            // attack, so its recorded list is reused; otherwise the queue is decremented here, and
            // cards that reach zero are released after repeating.
            if (AcademicRuntime.BoundForAttack.TryGetValue(attacker, out var recorded)) due.AddRange(recorded);
            else if (SpellRules.BoundAttacks.TryGetValue(attacker, out var queue))
            {
                foreach ((CardState card, int remaining) in queue.ToArray())
                {
                    due.Add(card); queue.Remove((card, remaining));
                    if (remaining > 1) queue.Add((card, remaining - 1)); else completed.Add(card);
                }
                if (queue.Count == 0) SpellRules.BoundAttacks.Remove(attacker);
                DissertationMarker.Refresh(attacker);
            }
            // Each due card is repeated against the unit that was just hit, on the floor recorded
            // before the damage.
            foreach (CardState card in due)
                yield return DissertationTargeting.Repeat(card, floor, attacker, target);
            foreach (CardState card in completed) yield return SpellRules.ReleaseBoundSpell(card);
        }
        // Outside simulation, positive damage to a unit with Scholarship discounts one random
        // draw-pile card chosen with the CardEffect RNG stream; an empty draw pile is skipped.
        if (!AcademicRuntime.Simulating && damage > 0 && target.HasStatusEffect(StatusEffectAcademicScholarship.Id))
        {
            CardState[] cards = AcademicRuntime.Core.GetCardManager().GetDrawPile(false).ToArray();
            if (cards.Length > 0) SpellRules.ApplyHitDiscount(CoreUtil.RandomElement(cards, RngId.CardEffect));
        }
    }
}

[HarmonyPatch(typeof(CardManager), nameof(CardManager.DiscardCard))]
internal static class DiscardRuleHook
{
    static void Postfix(CardManager __instance, CardManager.DiscardCardParams discardCardParams, ref IEnumerator __result)
        => __result = Run(__instance, discardCardParams, __result);

    static IEnumerator Run(CardManager manager, CardManager.DiscardCardParams parameters, IEnumerator original)
    {
        // Simulated or inactive discards pass straight through.
        if (!AcademicRuntime.Active || AcademicRuntime.Simulating)
        {
            yield return original;
            yield break;
        }
        CardState card = parameters.discardCard;
        // Rule checks apply only to played discards and are read before the original runs;
        // return_frozen is consumed immediately, and kill_return needs at least one recorded kill.
        bool chain = parameters.wasPlayed && SpellRules.HasRule(card, "spellchain");
        bool returned = parameters.wasPlayed && SpellRules.HasRule(card, "kill_return")
            && SpellRules.PlayedKills.TryGetValue(card, out int kills) && kills > 0;
        bool frozenReturn = parameters.wasPlayed && SpellRules.HasRule(card, "return_frozen");
        if (frozenReturn) SpellRules.RemoveRule(card, "return_frozen");
        bool deferred = parameters.wasPlayed && SpellRules.HasRule(card, "defer");
        // Suppresses the exhaust trait's discard handling for cards that will be deferred or
        // returned.
        if (returned || deferred || frozenReturn) parameters.outSuppressTraitOnDiscard = typeof(CardTraitExhaustState);
        yield return original;
        // spellchain works once: the rule is removed, then a copy goes to the hand carrying the
        // card's temporary upgrades and modifiers, with a fixed cost of 1 and the Ephemeral trait.
        if (chain && card.CanBeCopied())
        {
            SpellRules.RemoveRule(card, "spellchain");
            CardState copy = manager.AddNewCardCopy(AcademicRuntime.Core.GetAllGameData().FindCardData(card.GetCardDataID()), card, CardPile.HandPile, false,
                new CardManager.AddCardUpgradingInfo { tempCardUpgrade = true, upgradingCardSource = card, ignoreTempUpgrades = false, copyModifiersFromCard = card }, true);
            if (copy != null) { AcademicRuntime.SetFixedCost(copy, 1, false); AcademicRuntime.Trait(copy, nameof(CardTraitEphemeral)); }
        }
        if (deferred)
        {
            SpellRules.RemoveRule(card, "defer");
            // Deferred cards are set apart until the next turn instead of being returned.
            SpellRules.Apart(card, AcademicRuntime.Turn + 1, false);
            yield break;
        }
        if (returned || frozenReturn)
        {
            // Returned cards are restored; a frozen return is also protected until the next turn.
            yield return SpellRules.Restore(card, false, false, false, false);
            if (frozenReturn) CardEffectAcademicReturnFrozen.ProtectUntilNextTurn(card, manager);
            yield break;
        }
    }
}

[HarmonyPatch(typeof(MonsterManager), nameof(MonsterManager.CreateMonsterState))]
internal static class ChampionSpawnAuraHook
{
    /// <summary>
    /// Auras are refreshed after the spawn coroutine finishes, so the new unit is counted.
    /// </summary>
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);
    private static IEnumerator Run(IEnumerator original) { yield return original; SocialRules.RefreshAuras(); }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyCardUpgrade))]
internal static class ChampionUpgradeAuraHook
{
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);
    private static IEnumerator Run(IEnumerator original) { yield return original; SocialRules.RefreshAuras(); }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.RemoveCardUpgrade))]
internal static class ChampionRemovedUpgradeAuraHook
{
    static void Postfix(ref IEnumerator __result) => __result = Run(__result);
    private static IEnumerator Run(IEnumerator original) { yield return original; SocialRules.RefreshAuras(); }
}

[HarmonyPatch(typeof(CardManager), nameof(CardManager.PlayAnyCard))]
internal static class FrozenCardDrawHook
{
    /// <summary>
    /// The freeze check is captured before the play; after a successful play it draws one card,
    /// once per turn, while the relic "WW_A03" is held.
    /// </summary>
    static void Prefix(CardState cardState, out bool __state) { __state = AcademicRuntime.Active && !AcademicRuntime.Simulating && !cardState.IsAnyAbility() && cardState.HasTrait(typeof(CardTraitFreeze)); }
    static void Postfix(CardManager __instance, bool __result, bool __state)
    { if (__result && __state && SpellRules.HasRelic("WW_A03") && SpellRules.OnceTurn.Add("A03")) __instance.DrawCards(1, null); }
}

/// <summary>
/// Lets a hero holding Trigger claim kills from spell damage. ObserveDamage opens a DamageContext
/// around non-attack spell damage to a monster. Claim picks the first holder on the floor and
/// records it as the victim's last attacker. BeforeDeath fires Trigger once per context, and
/// GrantSlay lets that trigger's execution fire OnKill once.
/// </summary>
internal static class MineMineMine
{
    /// <summary>
    /// Owner is cached on the first successful claim; Dispatched keeps Trigger from firing twice
    /// for one damage event.
    /// </summary>
    internal sealed class DamageContext
    {
        internal CharacterState Victim;
        internal CardState Spell;
        internal int Floor;
        internal CharacterState Owner;
        internal bool Dispatched;
    }

    internal sealed class Data : CharacterState.FireTriggersData
    {
        internal CharacterState Victim;
        internal CardState Spell;
    }

    private sealed class Execution
    {
        internal CharacterState Owner;
        internal Data Data;
        internal bool SlayGranted;
    }

    internal static CharacterTriggerData.Trigger Trigger;
    /// <summary>
    /// Victims claimed outside simulation; a victim's entry is cleared whenever new damage to it is
    /// observed.
    /// </summary>
    internal static readonly HashSet<CharacterState> Claimed = [];
    private static readonly Stack<DamageContext> damageContexts = new();
    private static readonly Stack<Execution> executions = new();
    private static readonly Stack<CharacterState> grantingSlay = new();
    /// <summary>
    /// Reflection handles used to overwrite the lastAttackerCharacter field inside the victim's
    /// PrimaryStateInformation.
    /// </summary>
    private static readonly PropertyInfo Primary = AccessTools.Property(typeof(CharacterState), "PrimaryStateInformation");
    private static readonly FieldInfo LastAttacker = AccessTools.Field(Primary.PropertyType, "lastAttackerCharacter");

    /// <summary>
    /// Only the innermost context counts, and only when it is for this victim; nested damage to
    /// another unit yields null.
    /// </summary>
    internal static DamageContext Current(CharacterState victim)
        => damageContexts.Count > 0 && ReferenceEquals(damageContexts.Peek().Victim, victim) ? damageContexts.Peek() : null;

    internal static bool Holds(CharacterState unit) => unit.HasEffectTrigger(Trigger);

    /// <summary>
    /// Returns null unless a context exists and its victim is dead but not destroyed.
    /// </summary>
    internal static CharacterState Claim(DamageContext context)
    {
        if (context == null || context.Victim.IsDestroyed || !context.Victim.IsDead) return null;
        if (context.Owner == null)
        {
            List<CharacterState> enemies = AcademicRuntime.Units(context.Floor, Team.Type.Heroes);
            // FirstHolder gets one flag per hero in Units order and returns an index, with a
            // negative value meaning no holder.
            int owner = MineMineMineRules.FirstHolder(enemies.ConvertAll(Holds));
            if (owner >= 0) context.Owner = enemies[owner];
        }
        if (context.Owner != null)
        {
            LastAttacker.SetValue(Primary.GetValue(context.Victim), context.Owner);
            if (!AcademicRuntime.Simulating) Claimed.Add(context.Victim);
        }
        return context.Owner;
    }

    internal static IEnumerator ObserveDamage(IEnumerator original, CharacterState victim, CharacterState.ApplyDamageParams parameters)
    {
        if (!AcademicRuntime.Active) { yield return original; yield break; }
        if (!AcademicRuntime.Simulating) Claimed.Remove(victim);
        CardState spell = parameters.damageSourceCard;
        // Only non-attack damage from a non-ability spell card to a living monster opens a
        // context; everything else passes through.
        if (spell == null || spell.GetCardType() != CardType.Spell || spell.IsAnyAbility() || parameters.damageType == Damage.Type.Attack
            || victim.IsDestroyed || victim.IsDead || victim.GetTeamType() != Team.Type.Monsters) { yield return original; yield break; }
        damageContexts.Push(new() { Victim = victim, Spell = spell, Floor = victim.GetCurrentRoomIndex() });
        // The finally block pops the context even if the damage coroutine is abandoned.
        try { yield return original; }
        finally { damageContexts.Pop(); }
    }

    /// <summary>
    /// Suppresses the game's own slay when a holder claims the kill, except while GrantSlay is
    /// firing OnKill for this same victim.
    /// </summary>
    internal static bool SuppressOriginalSlay(CharacterState victim)
        => (grantingSlay.Count <= 0 || !ReferenceEquals(grantingSlay.Peek(), victim))
            && Claim(Current(victim)) != null;

    internal static IEnumerator BeforeDeath(IEnumerator original, CharacterState victim)
    {
        DamageContext context = Current(victim);
        CharacterState owner = Claim(context);
        // Dispatched is set before yielding, so a re-entrant death path for the same context
        // cannot queue Trigger again.
        if (owner != null && context != null && !context.Dispatched)
        {
            context.Dispatched = true;
            yield return AcademicRuntime.Core.GetCombatManager().QueueAndRunTrigger(owner, Trigger, victim, true, true,
                new Data { Victim = victim, Spell = context.Spell });
        }
        yield return original;
    }

    /// <summary>
    /// Marks the owner and data of the running trigger so GrantSlay, called from that trigger's
    /// effects, can find them.
    /// </summary>
    internal static IEnumerator Execute(IEnumerator original, CharacterState owner, Data data)
    {
        executions.Push(new() { Owner = owner, Data = data });
        try { yield return original; }
        finally { executions.Pop(); }
    }

    internal static IEnumerator GrantSlay(CardEffectParams parameters, ICoreGameManagers core)
    {
        // Acts only inside an execution for the same owner, and only for effects coming from a
        // Trigger trigger state.
        if (executions.Count == 0 || parameters.selfTarget != executions.Peek().Owner
            || parameters.sourceCharacterTriggerState?.GetTrigger() != Trigger) yield break;
        Execution execution = executions.Peek();
        // SlayGranted allows one OnKill per execution; pushing the victim on grantingSlay stops
        // SuppressOriginalSlay from cancelling it.
        if (execution.SlayGranted) yield break;
        execution.SlayGranted = true;
        grantingSlay.Push(execution.Data.Victim);
        try { yield return core.GetCombatManager().QueueAndRunTrigger(execution.Owner, CharacterTriggerData.Trigger.OnKill, execution.Data.Victim); }
        finally { grantingSlay.Pop(); }
    }
}

[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.ApplyDamage))]
internal static class MineMineMineDamageHook
{
    /// <summary>
    /// Second ApplyDamage postfix, alongside UnitAttackHook; it wraps whatever coroutine it
    /// receives in ObserveDamage.
    /// </summary>
    static void Postfix(CharacterState __instance, CharacterState.ApplyDamageParams damageParams, ref IEnumerator __result)
        => __result = MineMineMine.ObserveDamage(__result, __instance, damageParams);
}
