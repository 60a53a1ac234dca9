/*
 * Manages temporary card upgrades that carry a next-use trait. Playing the card strips every
 * temporary upgrade holding this trait's own data. A lasting upgrade can also replace any
 * temporary next-use upgrade whose other traits it already supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Conductor.Data;
using Conductor.Interfaces;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TrainworksReloaded.Base;
using TrainworksReloaded.Core;
using UnityEngine;
using UnityEngine.UI;
using SimpleInjector;
using TrainworksReloaded.Core.Extensions;
using EvdaZa;

namespace EvdaZa;

public sealed class CardTraitAcademicNextUseUpgrade : CardTraitState
{
    /// <summary>
    /// Traits are compared by state name. A temporary upgrade is removed only if it has a next-use
    /// trait and the lasting upgrade supplies every other trait it has. Example: temporary
    /// {next-use, A} against lasting {A, B} is removed, while temporary {next-use, A, C} stays.
    /// </summary>
    internal static void ReplaceCoveredBy(CardState card, CardUpgradeData lasting)
    {
        string[] supplied = lasting.GetTraitDataUpgrades().Select(t => t.GetTraitStateName()).ToArray();
        CardStateModifiers modifiers = card.GetTemporaryCardStateModifiers();
        // The loop walks an array copy of the upgrades, so removing one does not change the
        // sequence being iterated.
        foreach (CardUpgradeState state in modifiers.GetCardUpgrades().ToArray())
        {
            List<CardTraitData> traits = state.GetTraitDataUpgrades();
            if (!traits.Any(IsNextUseTrait)) continue;
            // An upgrade whose only trait is the next-use trait has no other traits, so All is
            // true and it is always removed.
            if (traits.Where(t => !IsNextUseTrait(t)).All(t => supplied.Contains(t.GetTraitStateName())))
                card.RemoveUpgrade(state, modifiers);
        }
    }
    internal static bool IsNextUseTrait(CardTraitData trait) => ShinyShoe.TypeNameCache.GetType(trait.GetTraitStateName()) == typeof(CardTraitAcademicNextUseUpgrade);
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public override string GetCardText() => string.Empty;
    public override IEnumerator OnCardPlayed(CardState card, ICoreGameManagers managers)
    {
        // Nothing is removed during previews or simulations, so the upgrade is still present for
        // the real play.
        if (managers.GetSaveManager().PreviewMode || AcademicRuntime.Simulating) yield break;
        CardStateModifiers modifiers = card.GetTemporaryCardStateModifiers();
        CardTraitData ownData = GetCardTraitData();
        // Matching uses this trait's own data, so next-use upgrades that came from other data stay
        // on the card.
        foreach (CardUpgradeState state in modifiers.GetCardUpgrades().Where(u => u.GetTraitDataUpgrades().Contains(ownData)).ToArray())
            card.RemoveUpgrade(state, modifiers);
        card.UpdateCardBodyText();
        managers.GetCardManager().RefreshCardInHand(card);
    }
}
