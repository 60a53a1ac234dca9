// Stand-in for the game's text, localization, tooltip and card UI pieces (the game is not rebuilt):
// texts come from the localization table the content fills; tooltips and displayed upgrades are kept
// in plain lists the host can read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ILocalizationParameterContext { }
public sealed class CharacterStatusEffectAdjustments { }

public sealed class CardEffectLocalizationContext : ILocalizationParameterContext
{
    public CardEffectLocalizationContext(CardState card, CharacterState character, CardState sourceCard, IRoomStateModifier roomModifier, CharacterStatusEffectAdjustments adjustments) { }
    public CardEffectLocalizationContext(CardUpgradeData upgrade, CharacterState character, CardState card, IRoomStateModifier roomModifier, CharacterStatusEffectAdjustments adjustments) { }
    public CardEffectLocalizationContext(CardTraitData trait) { }
}

public static class LocalizationUtil
{
    public static Language CurrentLanguage { get; set; } = Language.English;
}

/// <summary>Looks keys up in the localization table; an unknown key reads as itself.</summary>
public static class LocalizationExtensions
{
    internal static readonly Dictionary<string, string> Table = new();
    public static bool HasTranslation(string key) => key != null && Table.ContainsKey(key);
    public static string Localize(this string key, ILocalizationParameterContext context = null) => key != null && Table.TryGetValue(key, out var text) ? text : key ?? "";
}

public static class TooltipDesigner
{
    public enum TooltipDesignType { Default = 0, Buff = 1, Debuff = 2, Keyword = 3, Effect = 8 }
}

public struct TooltipContent
{
    public string title;
    public string body;
    public TooltipDesigner.TooltipDesignType designType;
    public string tooltipId;
    public bool isStatusTooltip;
    public bool isTriggerTooltip;

    public TooltipContent(string title, string body, TooltipDesigner.TooltipDesignType designType, string tooltipId, bool isStatusTooltip = false, bool isTriggerTooltip = false)
    {
        this.title = title; this.body = body; this.designType = designType; this.tooltipId = tooltipId;
        this.isStatusTooltip = isStatusTooltip; this.isTriggerTooltip = isTriggerTooltip;
    }

    public bool IsEmpty() => string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body);
}

public sealed class TooltipUI
{
    public enum TitleStyle { Default }

    /// <summary>A status's title and text are its id's localized "_CardText" and "_CardTooltipText".</summary>
    public static void GetStatusEffectTooltipContents(string statusId, StatusEffectManager statusEffectManager, out string title, out string body)
    {
        title = (statusId + "_CardText").Localize();
        body = (statusId + "_CardTooltipText").Localize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TooltipContent GetStatusEffectCharacterContent(StatusEffectState statusEffectState, CharacterState characterState)
    {
        GetStatusEffectTooltipContents(statusEffectState.GetStatusId(), StatusEffectManager.Instance, out var title, out var body);
        return new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Default, statusEffectState.GetStatusId(), true);
    }
}

public static class CardTooltipHelper
{
    public static bool TryGetStatusEffectTooltipContent(string statusId, StatusEffectManager statusEffectManager, out TooltipContent content)
    {
        content = default;
        if (statusEffectManager.GetStatusEffectDataById(statusId) == null) return false;
        TooltipUI.GetStatusEffectTooltipContents(statusId, statusEffectManager, out var title, out var body);
        content = new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Default, statusId, true);
        return true;
    }

    public static List<TooltipContent> GenerateTooltipContentForInternalUpgrade(CardUpgradeData upgrade)
    {
        var list = new List<TooltipContent>();
        if (!string.IsNullOrEmpty(upgrade.titleKey))
            list.Add(new TooltipContent(upgrade.titleKey.Localize(), upgrade.descriptionKey.Localize(), TooltipDesigner.TooltipDesignType.Default, upgrade.name));
        return list;
    }

    /// <summary>The tooltips of the statuses an effect applies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<TooltipContent> GetCardEffectTooltipContents(CardEffectState cardEffectState, TooltipUI.TitleStyle titleStyle, SaveManager saveManager)
        => StatusTooltips(cardEffectState.GetParamStatusEffectStackData());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<TooltipContent> GetCardEffectTooltipContents(CardEffectData cardEffectData, SaveManager saveManager)
        => StatusTooltips(cardEffectData.GetParamStatusEffects());

    private static IEnumerable<TooltipContent> StatusTooltips(IEnumerable<StatusEffectStackData> stacks)
    {
        foreach (var stack in stacks)
            if (TryGetStatusEffectTooltipContent(stack.statusId, StatusEffectManager.Instance, out var content)) yield return content;
    }

    public static string GetTooltipContentForGeneratedCard(CardData cardData, CardState cardState, SaveManager saveManager, bool includeBody, CharacterState character)
        => cardState.GetTitle() + (includeBody ? "<br>" + cardState.GetCardText(null, saveManager) : "");
}

public static class CharacterTooltipHelper
{
    /// <summary>One tooltip for each status the unit holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<(TooltipContent, bool)> GetAdditionalTooltipContents(CharacterState characterState)
    {
        var stacks = new List<CharacterState.StatusEffectStack>();
        characterState.GetStatusEffects(ref stacks);
        return stacks.Select(s => (TooltipUI.GetStatusEffectCharacterContent(s.State, characterState), false)).ToList();
    }
}

public static class CardTextHelper
{
    public static string FormatTextAsUpgrade(string text, bool bold, bool upgradeColor) => "<upgrade>" + text + "</upgrade>";
    public static string RemoveBold(string text) => (text ?? "").Replace("<b>", "").Replace("</b>", "");

    /// <summary>"Apply N status." for a status an equipment card grants.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string SetUnupgradedStatusEffectText(CardState cardState, StatusEffectStackData statusEffectStackData, bool dualityAlreadyApplied)
        => $"Apply {statusEffectStackData.count} {statusEffectStackData.statusId}.";

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string SetStatusEffectsUpgradeText(CardState cardState, StatusEffectStackData status)
        => $"+{status.count} {status.statusId}.";
}

public sealed class CardUI : MonoBehaviour
{
    public enum CardUIState { Default, ExitButtonClickable }
    private CardState cardState;
    private CardStatistics currentCardStats;
    /// <summary>The text the card shows.</summary>
    public string DisplayedText { get; private set; } = "";

    public void Show(CardState card, CardStatistics statistics) { cardState = card; currentCardStats = statistics; UpdateTextContent(card, statistics); }
    public CardState GetCardState() => cardState;
    public void UpdateTextContent(CardState card, CardStatistics statistics, bool instant = false)
        => DisplayedText = card.GetCardText(statistics, AllGameManagers.Instance?.GetSaveManager(), false);

    /// <summary>Called by the engine every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }

    public void Tick() => LateUpdate();
}

public sealed class CardUpgradeDisplayContainer : MonoBehaviour
{
    private bool _isRegionRunDisplay;
    /// <summary>The upgrades shown as icons.</summary>
    public List<CardUpgradeState> Displayed { get; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayUpgrades(List<CardUpgradeState> upgrades, List<CardUpgradeState> temporaryUpgrades)
    {
        Displayed.Clear();
        Displayed.AddRange(upgrades ?? new());
        Displayed.AddRange(temporaryUpgrades ?? new());
    }
}

public sealed class CardTooltipContainer
{
    /// <summary>The tooltips shown.</summary>
    public List<TooltipContent> Tooltips { get; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTooltipsUI(CardState cardState, SaveManager saveManager)
    {
        Tooltips.Clear();
        AddTooltipsForCardState(cardState, saveManager);
    }

    /// <summary>Each upgrade's tooltip, then each effect's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTooltipsForCardState(CardState cardState, SaveManager saveManager)
    {
        foreach (var upgrade in cardState.AllUpgrades().ToArray()) AddTooltipsCardUpgrade(cardState, upgrade, saveManager);
        foreach (var effect in cardState.GetEffectStates()) Tooltips.AddRange(CardTooltipHelper.GetCardEffectTooltipContents(effect, TooltipUI.TitleStyle.Default, saveManager));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTooltipsCardUpgrade(CardState cardState, CardUpgradeState upgradeState, SaveManager saveManager)
    {
        var data = upgradeState.GetSourceCardUpgradeData();
        if (data != null) Tooltips.AddRange(CardTooltipHelper.GenerateTooltipContentForInternalUpgrade(data));
    }
}
