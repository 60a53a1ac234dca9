/*
 * Turns overkill damage into a credit token card that grows stronger with each overkill. Origins
 * links each credit card to the monster card whose spawned unit earned it. Generate fills Origins,
 * Owner reads it back, and the damage effect uses Owner so the credit hits as that unit. The copy
 * hook passes links on to copied cards. The save class writes the links as deck indices and
 * rebuilds them on load, so a credit keeps its owner between sessions.
 */
using HarmonyLib;
using Conductor;

namespace EvdaZa;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Conductor.Interfaces;
using UnityEngine;

using Object = UnityEngine.Object;

internal static class ExcessCredit
{
    /// <summary>
    /// A card counts as a credit when its id ends with the token suffix, compared ordinally.
    /// </summary>
    internal static bool IsCredit(CardState card) => AcademicRuntime.Id(card).EndsWith("WW_Token_ExtraCredit", StringComparison.Ordinal);

    /// <summary>
    /// Gives null when the spell is null or has no origin, or when no living ally was spawned by
    /// the origin card. Otherwise it gives the first matching ally.
    /// </summary>
    internal static CharacterState Owner(CardState spell) => spell is not null && Origins.TryGetValue(spell, out var card)
        ? AcademicRuntime.AllAllies().FirstOrDefault(u => u.GetSpawnerCard() == card)
        : null;

    internal static void Generate(CharacterState attacker, int excess, int percent, CardUpgradeData grantedUpgrade, CardData template)
    {
        // Nothing is granted by an attacker that is dead or destroyed, or while the runtime is
        // inactive or simulating.
        if (!AcademicRuntime.Active || AcademicRuntime.Simulating || attacker.IsDestroyed || !attacker.IsAlive) return;
        int amount = AcademicMath.ScaleOverdamage(excess, percent);
        CardState owner = attacker.GetSpawnerCard();
        if (amount <= 0 || owner is null) return;
        CardManager cards = AcademicRuntime.Core.GetCardManager();
        // The first credit already in hand is reused, so one card builds up the bonus. A new card
        // is made only when none is in hand. It goes to hand when GetBelowHandSize is true, and
        // to a random deck position otherwise.
        CardState credit = cards.GetHand(false).FirstOrDefault(IsCredit)
            ?? cards.AddNewCard(template, cards.GetBelowHandSize() ? CardPile.Hand : CardPile.DeckPileRandom, false, true, null, true);
        if (credit is null) return;
        // TryAdd keeps the first owner, so a later attacker never takes over an existing credit.
        Origins.TryAdd(credit, owner);
        CardStateModifiers modifiers = credit.GetCardStateModifiers();
        // The upgrade is applied only when its ID is missing, so repeated overkills do not stack
        // it.
        if (grantedUpgrade != null && !modifiers.HasUpgrade(grantedUpgrade.GetID()))
        {
            CardUpgradeState upgradeState = new CardUpgradeState();
            upgradeState.Setup(grantedUpgrade, false, false);
            upgradeState.SetAvoidClobberingExistingTraits(true);
            // Magic power scaling is reapplied only when the upgrade actually landed.
            if (CardUpgradeHelper.TryApplyUpgradeToCard(credit, owner, upgradeState, false, AcademicRuntime.Core))
                credit.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(AcademicRuntime.Core);
        }

        // The current bonus is summed as a long, so many large entries cannot overflow int.
        // CreditDamageIncrement then turns that total and the new amount into the increment to add.
        long existing = modifiers.GetAdditionalDamage().Sum(value => (long)value);
        modifiers.IncrementAdditionalDamage(AcademicMath.CreditDamageIncrement(existing, amount));
        credit.UpdateDamageText();
        credit.UpdateCardBodyText();
        cards.RefreshCardInHand(credit, false, false, false);
    }

    internal static void RewardHandOwner(CardState spell, int kills, ICoreGameManagers core)
    {
        // Rewards only outside preview, for a spell whose owning unit is gone, whose origin card
        // is still in hand, and only while the active pyre character data is named
        // PyreHeartSavagery.
        if (kills <= 0 || core.GetSaveManager().PreviewMode || spell is null || Owner(spell) != null
            || !Origins.TryGetValue(spell, out CardState owner)
            || !core.GetCardManager().GetHand(false).Contains(owner)
            || core.GetSaveManager().GetActiveSavePyreCharacterData()?.name != "PyreHeartSavagery") return;
        // Each kill adds one damage to the owner card itself.
        owner.GetCardStateModifiers().IncrementAdditionalDamage(kills);
        owner.UpdateDamageText();
        owner.UpdateCardBodyText();
        core.GetCardManager().RefreshCardInHand(owner, false, false, false);
    }

    /// <summary>
    /// Shared by Generate, Owner, the copy hook and the save class. A credit can only be found as
    /// long as the same CardState instance stays in the deck.
    /// </summary>
    internal static readonly Dictionary<CardState, CardState> Origins = new();
}

public sealed class CardEffectAcademicAuthoredDamage : CardEffectDamage
{
    public override IEnumerator ApplyEffect(CardEffectState state, CardEffectParams parameters, ICoreGameManagers core, ISystemManagers systems)
    {
        // The caller's selfTarget is kept so the finally block can restore it even if the
        // coroutine is stopped early.
        CharacterState previous = parameters.selfTarget;
        var owner = ExcessCredit.Owner(parameters.playedCard);
        // Living monster victims are captured before damage, so the later count sees which of them
        // died. Distinct stops a repeated target from counting twice.
        var victims = parameters.targets.Where(u => !u.IsDestroyed && u.IsAlive && u.GetTeamType() == Team.Type.Monsters).Distinct().ToArray();
        // Owner may be null, in which case the damage has no self unit.
        parameters.selfTarget = owner;
        try
        {
            var damage = base.ApplyEffect(state, parameters, core, systems);
            CardState source = parameters.playedCard;
            yield return source is null
                ? damage
                : SpellReplay.WithSource(source, core, parameters.selectedRoom, damage);
        }
        finally
        {
            parameters.selfTarget = previous;
        }
        // Counts victims that are now destroyed or dead and not in MineMineMine.Claimed. For
        // example, three victims with one kill claimed gives a reward of two.
        if (!core.GetSaveManager().PreviewMode && !AcademicRuntime.Simulating)
            ExcessCredit.RewardHandOwner(parameters.playedCard,
                victims.Count(u => (u.IsDestroyed || u.IsDead) && !MineMineMine.Claimed.Contains(u)),
                core);
    }
}

[HarmonyPatch(typeof(CardManager), nameof(CardManager.AddNewCardCopy))]
internal static class ExcessCreditCopyHook
{
    private static void Postfix(CardState sourceCardState, CardState __result)
    {
        // A copy of a linked card inherits the same owner. Copies made while simulating are
        // ignored.
        if (!AcademicRuntime.Simulating && __result is not null && ExcessCredit.Origins.TryGetValue(sourceCardState, out var owner))
            ExcessCredit.Origins[__result] = owner;
    }
}

internal sealed class ExcessCreditSave : ISaveData
{
    public string Key => "extra-credit-origins";

    [Serializable]
    public sealed class Snapshot
    {
        public List<Entry> Entries = new List<Entry>();
    }

    [Serializable]
    public sealed class Entry
    {
        public int Spell;
        public int Owner;
        public string SpellData = "";
        public string OwnerData = "";
    }

    /// <summary>
    /// Writes only when managers exist and at least one link is held.
    /// </summary>
    public bool ShouldSerialize() => AllGameManagers.Instance != null && ExcessCredit.Origins.Count > 0;

    public void Reset() => ExcessCredit.Origins.Clear();

    // Credits remain in Core's deck across battles, so deck membership is the
    // persistent identity. Store stable indices with CardData checks.
    public string Serialize()
    {
        var deck = (AllGameManagers.Instance ?? throw new InvalidOperationException("Game managers unavailable for Extra Credit persistence.")).GetSaveManager().GetDeckState();
        var snapshot = new Snapshot();
        foreach (var origin in ExcessCredit.Origins)
        {
            // A link is dropped when either card is no longer in the deck, since it has no index
            // to store.
            int spell = deck.IndexOf(origin.Key);
            int owner = deck.IndexOf(origin.Value);
            if (spell >= 0 && owner >= 0)
                snapshot.Entries.Add(new Entry
                {
                    Spell = spell,
                    Owner = owner,
                    SpellData = origin.Key.GetCardDataID(),
                    OwnerData = origin.Value.GetCardDataID()
                });
        }
        return JsonUtility.ToJson(snapshot);
    }

    public void Deserialize(string payload)
    {
        // Clearing first means a missing or empty payload leaves no stale links behind.
        Reset();
        var snapshot = JsonUtility.FromJson<Snapshot>(payload);
        if (snapshot?.Entries is null) return;
        var deck = (AllGameManagers.Instance ?? throw new InvalidOperationException("Game managers unavailable for Extra Credit persistence.")).GetSaveManager().GetDeckState();
        foreach (Entry entry in snapshot.Entries)
        {
            // Indices outside the current deck are skipped rather than thrown on.
            if (entry.Spell < 0 || entry.Spell >= deck.Count || entry.Owner < 0 || entry.Owner >= deck.Count) continue;
            CardState spell = deck[entry.Spell];
            CardState owner = deck[entry.Owner];
            // A link is restored only if the slot still holds a credit with the saved data ID and
            // the owner slot holds a monster with its saved data ID. If the deck has shifted, the
            // link is dropped.
            if (ExcessCredit.IsCredit(spell) && spell.GetCardDataID() == entry.SpellData
                && owner.GetCardDataID() == entry.OwnerData && owner.GetCardType() == CardType.Monster)
                ExcessCredit.Origins[spell] = owner;
        }
    }
}
