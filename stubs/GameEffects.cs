// Stand-in for the game's card effects (the game is not rebuilt): effect state and parameters, the
// effect base class, and the game's own effects that the plug-in calls or derives from, each doing its
// plain work on its targets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public interface ICardEffect { }
public interface ICardEffectUiDialog { }
public interface ICardEffectChangesUnitPosition { }
public interface ICardTargetingCardEffect { int GetNumCardTargets(CardState card, CardEffectState effect, CardStatistics statistics); }
public interface ICardEffectDrawsCards { }

public sealed class CardEffectParams
{
    public CardState playedCard;
    public int selectedRoom;
    public List<CharacterState> targets = new();
    public CharacterState selfTarget;
    public CharacterState characterThatActivatedAbility;
    public SpawnPoint dropLocation;
    public bool isFromHiddenTrigger;
    public CharacterTriggerState sourceCharacterTriggerState;
    internal CharacterState overrideTargetCharacter;
    internal List<CharacterState> skipCharacters;
}

public sealed class CardEffectState
{
    private CardEffectData data;
    private ICardEffect effect;
    private CardState parentCard;
    private Team.Type teamType;
    private int paramInt;
    private StatusEffectStackData[] statuses = Array.Empty<StatusEffectStackData>();

    internal static CardEffectState Create(CardEffectData data, CardState parent)
    {
        var state = new CardEffectState();
        state.Setup(data, data.targetTeamType, null);
        state.parentCard = parent;
        return state;
    }

    public void Setup(CardEffectData cardEffectData, Team.Type teamType, SaveManager saveManager)
    {
        data = cardEffectData;
        this.teamType = teamType;
        paramInt = data.paramInt;
        statuses = data.paramStatusEffects.Select(s => s.Copy()).ToArray();
        var type = data.GetEffectStateType() ?? throw new InvalidOperationException("Unknown card effect " + data.effectStateName);
        effect = (ICardEffect)Activator.CreateInstance(type);
    }

    public ICardEffect GetCardEffect() => effect;
    public CardEffectData GetSourceCardEffectData() => data;
    public CardState GetParentCardState() => parentCard;
    /// <summary>The equipment whose granted ability holds this effect, if any.</summary>
    public CardState GetParentEquipment() => parentCard?.abilityOf;
    public TargetMode GetTargetMode() => data.targetMode;
    public Team.Type GetTargetTeamType() => data.targetTeamType;
    public bool HasRandomTarget(CombatManager combatManager) => data.randomTarget;
    public int GetParamInt() => paramInt;
    public void SetParamInt(int value) => paramInt = value;
    public string GetParamStr() => data.paramStr;
    public StatusEffectStackData[] GetParamStatusEffectStackData() => statuses;
    public void SetParamStatusEffects(StatusEffectStackData[] value) => statuses = value;
    public CardUpgradeData GetParamCardUpgradeData() => data.paramCardUpgradeData;
    public CardUpgradeMaskData GetParamCardFilter() => data.paramCardFilter;
    public CardPool GetParamCardPool() => data.paramCardPool;
    public CharacterData GetParamCharacterData() => data.paramCharacterData;
    public List<AdditionalTooltipData> GetAdditionalTooltips() => data.additionalTooltips;
}

public abstract class CardEffectBase : ICardEffect
{
    public virtual bool CanPlayAfterBossDead => true;
    public virtual bool CanApplyInPreviewMode => true;
    public virtual PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public virtual bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => true;
    public abstract IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers);
    public virtual string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null) => "";
}

public class CardEffectDamage : CardEffectBase
{
    /// <summary>The effect's amount plus the card's bonus damage and magic power.</summary>
    internal static int Amount(CardEffectState state, ICoreGameManagers core)
    {
        var card = state.GetParentCardState();
        return state.GetParamInt() + (card == null ? 0 : card.BonusDamage() + card.MagicPower(core?.GetCardManager()));
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => cardEffectParams.targets.Count > 0;

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var target in cardEffectParams.targets.ToArray())
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(Amount(cardEffectState, coreGameManagers), target,
                new CombatManager.ApplyDamageToTargetParameters { playedCard = cardEffectParams.playedCard, damageType = Damage.Type.Spell, attacker = cardEffectParams.selfTarget });
    }

    public override string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null)
        => $"Deal {Amount(cardEffectState, AllGameManagers.Instance)} damage.";
}

public class CardEffectHeal : CardEffectBase
{
    /// <summary>The effect's amount plus the card's bonus heal and magic power.</summary>
    protected int GetHealAmount(CardEffectState cardEffectState)
    {
        var card = cardEffectState.GetParentCardState();
        return cardEffectState.GetParamInt() + (card == null ? 0 : card.BonusHeal() + card.MagicPower(AllGameManagers.Instance?.GetCardManager()));
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => cardEffectParams.targets.Count > 0;

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var target in cardEffectParams.targets.ToArray())
            yield return target.ApplyHeal(GetHealAmount(cardEffectState), false, cardEffectParams.playedCard);
    }

    public override string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null) => $"Restore {GetHealAmount(cardEffectState)} health.";
}

public sealed class CardEffectAddStatusEffect : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var target in cardEffectParams.targets.ToArray())
            foreach (var stack in cardEffectState.GetParamStatusEffectStackData())
                target.AddStatusEffect(stack.statusId, stack.count);
        yield break;
    }
}

public class CardEffectDraw : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        coreGameManagers.GetCardManager().DrawCards(cardEffectState.GetParamInt(), cardEffectParams.playedCard, CardType.Any);
        yield break;
    }
}

/// <summary>The draw that also says how many cards it targets.</summary>
public sealed class CardEffectDrawType : CardEffectDraw, ICardTargetingCardEffect
{
    public int GetNumCardTargets(CardState card, CardEffectState effect, CardStatistics statistics) => effect.GetParamInt();
}

/// <summary>Each target makes one attack on the front enemy of its room.</summary>
public sealed class CardEffectAttackWithUnit : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var unit in cardEffectParams.targets.ToArray())
            yield return coreGameManagers.GetCombatManager().Attack(unit);
    }
}

/// <summary>Puts the played card on the target unit as equipment, with the card's upgrade.</summary>
public class CardEffectAttachEquipment : CardEffectBase
{
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => cardEffectParams.targets.Count > 0;

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var unit = cardEffectParams.targets.FirstOrDefault();
        if (unit == null || cardEffectParams.playedCard == null) yield break;
        yield return unit.AddEquipment(cardEffectParams.playedCard, cardEffectState.GetParamCardUpgradeData(), coreGameManagers);
    }

    public override string GetCardText(CardEffectState state, RelicManager relicManager = null) => "Equip.";
}

/// <summary>Applies the effect's upgrade to every target unit.</summary>
public sealed class CardEffectAddCardUpgradeToUnits : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var unit in cardEffectParams.targets.ToArray())
        {
            var upgrade = new CardUpgradeState();
            upgrade.Setup(cardEffectState.GetParamCardUpgradeData(), false);
            yield return unit.ApplyCardUpgrade(upgrade);
            unit.notification = GetSizeNotificationText(upgrade);
        }
    }

    /// <summary>Only a growth in size is announced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetSizeNotificationText(CardUpgradeState upgradeState)
        => upgradeState.GetAdditionalSize() > 0 ? string.Format("SizeNotificationText".Localize(), "+" + upgradeState.GetAdditionalSize()) : "";
}

/// <summary>The helper that puts an effect's upgrade on a hand card for this turn.</summary>
public sealed class CardEffectAddTempCardUpgradeToCardsInHand : CardEffectBase
{
    public static bool TryApplyUpgradeToCard(CardState card, bool fromHiddenTrigger, CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
        => CardUpgradeHelper.TryApplyUpgradeToCard(card, cardEffectParams.playedCard, cardEffectState.GetParamCardUpgradeData(), true, fromHiddenTrigger, coreGameManagers, out _);

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (var card in coreGameManagers.GetCardManager().GetHand().ToArray())
            TryApplyUpgradeToCard(card, cardEffectParams.isFromHiddenTrigger, cardEffectState, cardEffectParams, coreGameManagers);
        yield break;
    }
}

public sealed class CardEffectBuffDamage : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { foreach (var unit in p.targets) unit.SetAttackDamage(unit.GetAttackDamageWithoutStatusEffectBuffs() + s.GetParamInt()); yield break; }
}

public sealed class CardEffectDebuffDamage : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { foreach (var unit in p.targets) unit.SetAttackDamage(Math.Max(0, unit.GetAttackDamageWithoutStatusEffectBuffs() - s.GetParamInt())); yield break; }
}

public sealed class CardEffectBuffMaxHealth : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { foreach (var unit in p.targets) unit.SetHealth(unit.GetHP() + s.GetParamInt(), unit.GetMaxHP() + s.GetParamInt()); yield break; }
}

public sealed class CardEffectDebuffMaxHealth : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { foreach (var unit in p.targets) { int max = Math.Max(1, unit.GetMaxHP() - s.GetParamInt()); unit.SetHealth(Math.Min(unit.GetHP(), max), max); } yield break; }
}

/// <summary>Heals each target by its missing health.</summary>
public sealed class CardEffectHealAndDamageRelative : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    {
        foreach (var unit in p.targets.ToArray())
        {
            int amount = unit.GetMaxHP() - unit.GetHP();
            yield return unit.ApplyHeal(amount, false, p.playedCard);
        }
    }
}

public sealed class CardEffectNULL : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys) { yield break; }
}

public sealed class CardEffectRewardGold : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { m.GetSaveManager().gold += s.GetParamInt(); yield break; }
}

public sealed class CardEffectAdjustDragonsHoard : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState s, CardEffectParams p, ICoreGameManagers m, ISystemManagers sys)
    { m.GetSaveManager().dragonsHoard += s.GetParamInt(); yield break; }
}
