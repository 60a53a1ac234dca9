/*
 * Card effects that move statuses between units, swap health, delay healing, lend upgrades for a
 * turn and send equipment back to the deck. Each effect sets AcademicRuntime.Core to the current
 * managers before calling the AcademicRuntime helpers that look up units, allies or per-unit
 * state. Settings come from the effect state: a mode string, status stack entries, an integer or
 * upgrade data. Work that must undo itself is scheduled through EffectLifetimes.AtNextPlayerTurn
 * with the unit and values captured at play time.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace EvdaZa;

/// <summary>Moves the heroes' spell weakness, or the other monsters' debuffs, onto the target.</summary>
public sealed class CardEffectAcademicTransfer : AcademicEffectBase
{
    /// <summary>
    /// Turns preview application back on, which AcademicEffectBase disables.
    /// </summary>
    public override bool CanApplyInPreviewMode => true;

    /// <summary>
    /// ApplyEffect reads targets[0], so at least one target is required.
    /// </summary>
    public override bool TestEffect(
        CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m) => p.targets.Count > 0;

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        CharacterState target = p.targets[0];
        string mode = s.GetParamStr();
        // Only "weakness" and "debuffs" are accepted; any other mode string throws.
        if (mode == "weakness")
        {
            var heroes = new System.Collections.Generic.List<CharacterState>();
            m.GetHeroManager().AddCharactersToList(heroes);
            // All heroes' stacks are summed before any are removed, so the target gets the full
            // total: heroes with 2 and 3 stacks end with 0 and the target gains 5.
            int count = 0;
            foreach (CharacterState unit in heroes)
            {
                count += unit.GetStatusEffectStacks("spell weakness");
            }
            foreach (CharacterState unit in heroes)
            {
                unit.RemoveStatusEffect("spell weakness", unit.GetStatusEffectStacks("spell weakness"));
            }
            target.AddStatusEffect("spell weakness", count);
        }
        else if (mode == "debuffs")
        {
            // Every other monster in the target's room gives up its debuffs to the target; the
            // target is skipped so it does not move stacks onto itself.
            foreach (CharacterState unit in AcademicRuntime.Units(target.GetCurrentRoomIndex(), Team.Type.Monsters))
            {
                if (unit == target) continue;
                TransferDebuffs(unit, target);
            }
        }
        else
        {
            throw new InvalidOperationException("Unknown academic transfer: " + mode);
        }
        yield break;
    }

    /// <summary>
    /// Moves each negative-category status of source to target with the same id and the full stack
    /// count; statuses in other display categories stay on the source.
    /// </summary>
    internal static void TransferDebuffs(CharacterState source,
        CharacterState target)
    {
        var stacks = new System.Collections.Generic.List<CharacterState.StatusEffectStack>();
        source.GetStatusEffects(ref stacks);
        foreach (CharacterState.StatusEffectStack stack in stacks)
        {
            if (stack.State.GetDisplayCategory() != StatusEffectData.DisplayCategory.Negative)
            {
                continue;
            }
            int count = stack.Count;
            string id = stack.State.GetStatusId();
            source.RemoveStatusEffect(id, count);
            target.AddStatusEffect(id, count);
        }
    }
}

/// <summary>Swaps health between the first and last monster in the room.</summary>
public sealed class CardEffectAcademicHealthExchange : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    public override bool TestEffect(
        CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m)
    {
        AcademicRuntime.Core = m;
        // Needs at least two monsters in the selected room to have a first and a distinct last.
        return AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters).Count >= 2;
    }

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        System.Collections.Generic.List<CharacterState> units =
            AcademicRuntime.Units(p.selectedRoom, Team.Type.Monsters);
        // Guards the indexing below; with fewer than two monsters nothing changes.
        if (units.Count < 2)
        {
            yield break;
        }
        // Only the ends of the room's list are swapped; monsters between them are untouched.
        CharacterState first = units[0];
        CharacterState last = units[units.Count - 1];
        // Both values are read before either SetHealth so each side receives the other's original
        // health.
        int firstHealth = first.GetHP();
        int lastHealth = last.GetHP();
        // Only the status id of the first status entry is used; its count is ignored.
        string shield = s.GetParamStatusEffectStackData()[0].statusId;
        // Health is capped at the receiver's maximum: first 10/20 and last 35/40 become 20/20 and
        // 10/40, and first also gains 15 shield stacks below.
        first.SetHealth(Math.Min(lastHealth, first.GetMaxHP()), first.GetMaxHP());
        last.SetHealth(Math.Min(firstHealth, last.GetMaxHP()), last.GetMaxHP());
        // Health beyond the receiver's maximum turns into stacks of the shield status instead of
        // being lost.
        if (lastHealth > first.GetMaxHP())
        {
            first.AddStatusEffect(shield, lastHealth - first.GetMaxHP(), null, true);
        }
        if (firstHealth > last.GetMaxHP())
        {
            last.AddStatusEffect(shield, firstHealth - last.GetMaxHP(), null, true);
        }
    }
}

/// <summary>Sabbatical healing until the start of the next player turn.</summary>
public sealed class CardEffectAcademicSabbatical : CardEffectHeal
{
    public override bool CanApplyInPreviewMode => true;

    public override bool TestEffect(
        CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m)
    {
        // Playable when at least one target lacks untouchable, matching the targets ApplyEffect
        // will use.
        foreach (CharacterState unit in p.targets)
        {
            if (!unit.HasStatusEffect("untouchable")) return true;
        }
        return false;
    }

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        foreach (CharacterState unit in p.targets)
        {
            if (unit.HasStatusEffect("untouchable"))
            {
                continue;
            }
            // Each loop pass captures its own unit, card, heal amount and status, so every
            // scheduled wake works on its own target.
            StatusEffectStackData status = s.GetParamStatusEffectStackData()[0];
            int extra = GetHealAmount(s);
            CardState source = p.playedCard;
            // The status is added now and Wake removes the same count later.
            unit.AddStatusEffect(status.statusId, status.count, null, true);
            EffectLifetimes.AtNextPlayerTurn(() => Wake(unit, source, extra,
                status.statusId, status.count));
        }
        yield break;
    }

    private static IEnumerator Wake(CharacterState unit,
        CardState card,
        int extra,
        string status,
        int count)
    {
        // A destroyed or dead unit gets neither the status removal nor the heal.
        if (unit.IsDestroyed || unit.IsDead)
        {
            yield break;
        }
        unit.RemoveStatusEffect(status, count);
        // Heals half of the missing health, rounded down, plus the effect's heal amount: a unit at
        // 9 of 40 with an amount of 3 heals 31 / 2 + 3 = 18.
        yield return unit.ApplyHeal(Math.Max(
            0,
            unit.GetMaxHP() - unit.GetHP()) / 2 + extra, true, card);
    }
}

/// <summary>Turns each target's attack into a status and zeroes its attack.</summary>
public sealed class CardEffectAcademicArmorHonors : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        foreach (CharacterState unit in p.targets)
        {
            // Attack is read before the unit joins ZeroAttack, and the first status gains that
            // many stacks; the effect needs at least two status entries.
            int damage = unit.GetAttackDamage();
            StatusEffectStackData[] statuses = s.GetParamStatusEffectStackData();
            unit.AddStatusEffect(statuses[0].statusId, damage, null, true);
            AcademicRuntime.ZeroAttack.Add(unit);
            unit.AddStatusEffect(statuses[1].statusId, statuses[1].count, null, true);
        }
        yield break;
    }
}

public sealed class CardEffectAcademicConversion : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        // The activating character is preferred over the self target; if both are null nothing is
        // stored.
        CharacterState owner = p.characterThatActivatedAbility ?? p.selfTarget;
        if (owner != null)
        {
            // One value per owner; a later conversion on the same owner overwrites the earlier
            // one.
            AcademicRuntime.HealingModes[owner] = s.GetParamInt();
        }
        yield break;
    }
}

/// <summary>Moves every ally's stacks of the configured status onto a chosen spell in hand.</summary>
public sealed class CardEffectAcademicConduitTransfer : AcademicEffectBase, ICardEffectUiDialog
{
    public override bool CanPlayAfterBossDead => false;

    public override bool CanApplyInPreviewMode => true;

    public override bool TestEffect(CardEffectState s, CardEffectParams p,
        ICoreGameManagers m)
    {
        // Needs a spell in hand other than the card being played.
        return m.GetCardManager().GetHand(false).FindAll(
            c => c != p.playedCard && c.GetCardType() == CardType.Spell).Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p,
        ICoreGameManagers m, ISystemManagers systems)
    {
        // In preview nothing is chosen and no stacks move.
        if (m.GetSaveManager().PreviewMode)
        {
            yield break;
        }
        AcademicRuntime.Core = m;
        yield return HandSelection.ChooseHand(
            m,
            p.playedCard,
            c => c.GetCardType() == CardType.Spell,
            delegate(CardState chosen)
            {
                // Set again inside the callback so the helpers below use these managers when the
                // choice resolves.
                AcademicRuntime.Core = m;
                int moved = 0;
                string conduit = s.GetParamStatusEffectStackData()[0].statusId;
                // Each ally gives up its full stack count and the total goes to the chosen card:
                // allies with 2 and 4 stacks give 6.
                foreach (CharacterState unit in AcademicRuntime.AllAllies())
                {
                    int count = unit.GetStatusEffectStacks(conduit);
                    moved += count;
                    unit.RemoveStatusEffect(conduit, count);
                }
                AcademicRuntime.ModifyCard(chosen, moved, 0, false);
                // Without upgrade data this throws InvalidOperationException.
                CardUpgradeData grant = s.GetParamCardUpgradeData() ??
                    throw new InvalidOperationException("Missing Explosive grant");
                // The covering upgrade is replaced before the configured traits are granted from
                // the same upgrade data.
                CardTraitAcademicNextUseUpgrade.ReplaceCoveredBy(chosen, grant);
                SpellRules.GrantConfiguredTraits(chosen, grant);
            });
    }
}

/// <summary>Returns each target's first equipment card and gives the target a damage shield.</summary>
public sealed class CardEffectAcademicEquipmentReturn : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        foreach (CharacterState unit in p.targets)
        {
            // Only the first equipment card returns; units without equipment are skipped and get
            // no shield.
            CardState equipment = unit.GetEquipment().FirstOrDefault();
            if (equipment is null)
            {
                continue;
            }
            bool preview = m.GetSaveManager().PreviewMode;
            // Outside preview the card's standby-pile removal is pointed at
            // CardPile.DeckPileRandom before the removal runs.
            if (!preview)
            {
                equipment.SetRemoveFromStandByPileOverride(
                    CardPile.DeckPileRandom);
            }
            if (preview)
            {
                // The preview depth counter covers exactly the removal; the finally keeps it
                // balanced when the coroutine is disposed mid-removal.
                AcademicRuntime.EquipmentPreviewDepth++;
            }
            try
            {
                yield return unit.RemoveEquipment(m, equipment);
            }
            finally
            {
                if (preview)
                {
                    AcademicRuntime.EquipmentPreviewDepth--;
                }
            }
            if (!preview)
            {
                // The zero fixed cost is applied only outside preview, after the card has left the
                // unit.
                AcademicRuntime.SetFixedCost(equipment, 0, true);
            }
            unit.AddStatusEffect("damage shield", 1, null, true);
        }
    }
}

/// <summary>Apply an ordinary improvement until the next player turn.</summary>
public sealed class CardEffectAcademicOneTurnUpgrade : AcademicEffectBase
{
    public override bool CanApplyInPreviewMode => true;

    public override IEnumerator ApplyEffect(CardEffectState s,
        CardEffectParams p,
        ICoreGameManagers m,
        ISystemManagers systems)
    {
        AcademicRuntime.Core = m;
        foreach (CharacterState unit in p.targets)
        {
            // A new upgrade state per target gives each scheduled removal its own instance.
            CardUpgradeState upgrade = new CardUpgradeState();
            upgrade.Setup(s.GetParamCardUpgradeData(), false, false);
            yield return unit.ApplyCardUpgrade(upgrade);
            // Removed at the start of the next player turn, unless the unit has been destroyed by
            // then.
            EffectLifetimes.AtNextPlayerTurn(() => Remove(unit, upgrade));
        }
    }

    private static IEnumerator Remove(CharacterState unit,
        CardUpgradeState upgrade)
    {
        if (!unit.IsDestroyed)
        {
            yield return unit.RemoveCardUpgrade(upgrade);
        }
    }
}
