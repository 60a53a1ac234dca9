/*
 * Adds tooltips for the mod's effects. Register gathers effect data from the mod's cards: direct
 * effects, card triggers, effect triggers and the triggers of spawned characters. Append is hooked
 * onto both GetCardEffectTooltipContents overloads. It leaves other effects untouched. For
 * registered or mod-defined effects it filters the native tooltips through
 * TooltipIdentity.Prepare. For mod-defined effects it then adds status effect, upgrade and trait
 * tooltips, dropping any tooltipId already shown.
 */
namespace EvdaZa;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class GrantedEffectTooltips
{
    internal static void Register(IEnumerable<CardData> cards)
    {
        // The set is cleared first, so only the most recently registered cards count.
        ownedEffects.Clear();
        foreach (CardData card in cards)
        {
            foreach (CardEffectData effect in card.GetEffects()) ownedEffects.Add(effect);
            foreach (CardTriggerEffectData trigger in card.GetCardTriggers())
                foreach (CardEffectData effect in trigger.GetCardEffects()) ownedEffects.Add(effect);
            foreach (CharacterTriggerData trigger in card.GetEffectTriggers())
                foreach (CardEffectData effect in trigger.GetEffects()) ownedEffects.Add(effect);
            CharacterData spawned = card.GetSpawnCharacterData();
            // Cards that spawn no character skip this step.
            if (spawned)
                foreach (CharacterTriggerData trigger in spawned.GetTriggers())
                    foreach (CardEffectData effect in trigger.GetEffects()) ownedEffects.Add(effect);
        }
    }

    internal static IEnumerable<TooltipContent> Append(IEnumerable<TooltipContent> original, CardEffectData data)
    {
        // Custom means the effect state type is defined in the plugin's own assembly. A null state
        // type is never custom.
        bool custom = data.GetEffectStateType()?.Assembly == typeof(Plugin).Assembly;
        // Unrelated effects get the native tooltips passed through lazily and unchanged.
        if (!custom && !ownedEffects.Contains(data))
        {
            foreach (var content in original) yield return content;
            yield break;
        }
        // The native tooltips are collected into a list first, so their ids can seed the seen set
        // before extras are added.
        var native = new List<TooltipContent>();
        foreach (var content in original)
        {
            var prepared = content;
            if (TooltipIdentity.Prepare(ref prepared)) native.Add(prepared);
        }
        foreach (var content in native) yield return content;
        // Registered effects from other assemblies stop after the native tooltips. A hidden
        // tooltip or a missing StatusEffectManager also stops here.
        if (!custom || data.GetHideTooltip() || StatusEffectManager.Instance == null) yield break;
        var seen = new HashSet<string>(native.Select(t => t.tooltipId));
        if (!data.GetStatusEffectTooltipsSuppressed())
            foreach (var stack in data.GetParamStatusEffects())
            {
                // Statuses the manager does not know, or that have no tooltip content, are
                // skipped. The title and body are then taken from TooltipUI.
                if (StatusEffectManager.Instance.GetStatusEffectDataById(stack.statusId) == null
                    || !CardTooltipHelper.TryGetStatusEffectTooltipContent(stack.statusId, StatusEffectManager.Instance, out TooltipContent content)) continue;
                TooltipUI.GetStatusEffectTooltipContents(stack.statusId, StatusEffectManager.Instance, out content.title, out content.body);
                if (TooltipIdentity.Prepare(ref content) && seen.Add(content.tooltipId)) yield return content;
            }
        CardUpgradeData upgrade = data.GetParamCardUpgradeData();
        // Effects without an upgrade parameter add nothing more.
        if (!upgrade) yield break;
        foreach (var content in CardTooltipHelper.GenerateTooltipContentForInternalUpgrade(upgrade))
        {
            var prepared = content;
            if (TooltipIdentity.Prepare(ref prepared) && seen.Add(prepared.tooltipId)) yield return prepared;
        }
        foreach (CardTraitData trait in upgrade.GetTraitDataUpgrades())
        {
            if (trait.GetTooltipSuppressed()) continue;
            // A throwaway trait state is built from its state type name and set up against
            // CardState.None, only to read its title, text and tooltip id.
            var state = (CardTraitState)Activator.CreateInstance(ShinyShoe.TypeNameCache.GetType(trait.GetTraitStateName()));
            state.Setup(trait, CardState.None, false);
            string title = state.GetCardTooltipTitle();
            // Blank titles or texts fall back to localization keys built from the trait state's
            // type name.
            if (string.IsNullOrEmpty(title)) title = CardTraitData.GetTraitCardTextLocalizationKey(state.GetType().Name).Localize();
            string text = state.GetCardTooltipText();
            if (string.IsNullOrEmpty(text)) text = CardTraitData.GetTraitTooltipTextLocalizationKey(state.GetType().Name)
                .Localize(new CardEffectLocalizationContext(trait));
            // Bold markup is stripped from the title and text.
            var content = new TooltipContent(CardTextHelper.RemoveBold(title), CardTextHelper.RemoveBold(text),
                StatusEffectManager.Instance.GetTooltipDesignType(state), state.GetCardTooltipId());
            if (TooltipIdentity.Prepare(ref content) && seen.Add(content.tooltipId)) yield return content;
        }
    }

    private static readonly HashSet<CardEffectData> ownedEffects = new();
}

[HarmonyLib.HarmonyPatch(typeof(CardTooltipHelper), nameof(CardTooltipHelper.GetCardEffectTooltipContents),
    new[] { typeof(CardEffectState), typeof(TooltipUI.TitleStyle), typeof(SaveManager) })]
internal static class GrantedEffectStateTooltipHook
{
    // The state overload resolves to its source effect data, so both hooks share one check.
    private static void Postfix(CardEffectState cardEffectState, ref IEnumerable<TooltipContent> __result) =>
        __result = GrantedEffectTooltips.Append(__result, cardEffectState.GetSourceCardEffectData());
}

[HarmonyLib.HarmonyPatch(typeof(CardTooltipHelper), nameof(CardTooltipHelper.GetCardEffectTooltipContents),
    new[] { typeof(CardEffectData), typeof(SaveManager) })]
internal static class GrantedEffectDataTooltipHook
{
    private static void Postfix(CardEffectData cardEffectData, ref IEnumerable<TooltipContent> __result) =>
        __result = GrantedEffectTooltips.Append(__result, cardEffectData);
}
