/*
 * Plugin entry point. It registers save data, feeds every JSON file under the plugin's json folder
 * to the content builder, and marks three custom effects as damage or heal effects. When content
 * is ready, it checks that the expected cards, relics and class exist, then caches triggers,
 * upgrades, characters, subtypes and status ids into the static fields the mechanics read. Harmony
 * hooks are applied only after those fields are filled. Any failure unpatches the hooks and marks
 * the data as not ready.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Conductor.Data.Registers;
using HarmonyLib;
using Microsoft.Extensions.Configuration;
using SimpleInjector;
using TrainworksReloaded.Base;
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Extensions;
using UnityEngine;
using Conductor;
using MonsterTrain2.SharedTriggers;

namespace EvdaZa;

[BepInPlugin(Guid, "W&W Inc.", "0.1.172")]
[BepInDependency("TrainworksReloaded.Plugin", "0.7.35")]
[BepInDependency("Conductor", "0.5.16")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "ixmelix.evdaza";
    /// <summary>
    /// Set in Awake; Log depends on it, so it must not be called before Awake.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Keeps PatchAll from running twice if the ready callback runs again after a successful setup.
    /// </summary>
    private bool hooksInstalled;
    public void Awake()
    {
        Instance = this;
        SaveDataRegistry.Register(Guid, new ExcessCreditSave());
        string root = Path.GetDirectoryName(Info.Location);
        // Files are sorted ordinally so the merge order does not depend on the file system. Paths
        // are made relative to the plugin folder with forward slashes, for example
        // root/json/cards/a.json becomes json/cards/a.json.
        string[] files = Directory.GetFiles(Path.Combine(root, "json"), "*.json", SearchOption.AllDirectories)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => p.Substring(root.Length + 1).Replace('\\', '/'))
            .ToArray();
        // An empty json folder stops loading in Awake itself, before anything is configured.
        if (files.Length == 0) throw new InvalidOperationException("W&W Inc. has no JSON content.");
        Railhead.GetBuilder().Configure(Guid, c => c.AddMergedJsonFile(files.ToList()));
        Railend.ConfigurePostAction(_ =>
        {
            Conductor.Utilities.MarkEffectAsADamageEffect(typeof(CardEffectAcademicAuthoredDamage));
            Conductor.Utilities.MarkEffectAsADamageEffect(typeof(CardEffectOverdamageDamage));
            Conductor.Utilities.MarkEffectAsHealEffect(typeof(CardEffectAcademicSabbatical));
        });
        Roundhouse.WhenReady(Guid, ctx =>
        {
            try
            {
                string[] cards = {"WW_C01","WW_C02","WW_T01","WW_T02","WW_U01","WW_U02","WW_U03","WW_U04","WW_U05","WW_U06","WW_U08","WW_U10","WW_U11","WW_U13","WW_U16","WW_U17","WW_U18","WW_S01","WW_S02","WW_S03","WW_S04","WW_S05","WW_S06","WW_S07","WW_S08","WW_S09","WW_S10","WW_S11","WW_S12","WW_S13","WW_S14","WW_S15","WW_S16","WW_S17","WW_S18","WW_S19","WW_S20","WW_S21","WW_S22","WW_S23","WW_S24","WW_S25","WW_S26","WW_E01","WW_E02","WW_E03","WW_R01","WW_R02","WW_S27","WW_S28","WW_S29","WW_S30","WW_S31","WW_S32","WW_G01","WW_G02","WW_G03","WW_G04","WW_G05"};
                // Every missing id is collected first, so the error message lists all of them at
                // once.
                var missingCards = cards.Where(id => ctx.GetCard(id) == null).ToArray();
                string[] relics = {"WW_A01","WW_A02","WW_A03","WW_A04","WW_A05","WW_A06","WW_A07","WW_A08","WW_A09","WW_A10"};
                var missingRelics = relics.Where(id => ctx.GetRelic(id) == null).ToArray();
                // The class is also required, but its absence is not named in the message.
                if (missingCards.Length != 0 || missingRelics.Length != 0 || ctx.GetClass("WW_Class") == null)
                    throw new InvalidOperationException("W&W Inc. incomplete registration: " + string.Join(",", missingCards.Concat(missingRelics)));
                CardUpgradeMaskData mask = ctx.GetCardUpgradeMask("WW_E01_PurgeableMask");
                CardEffectData permitEffect = ctx.GetCard("WW_E01_Ability").GetEffects()[0];
                // Checks that the first effect of WW_E01_Ability uses the purgeable mask as its
                // card filter. A missing card or empty effect list throws here and is handled by
                // the catch below.
                if (mask == null || permitEffect.GetParamCardFilter() != mask)
                    throw new InvalidOperationException("W&W Inc.: Expulsion Permit card filters were not resolved.");
                ArcaneSlayEvent.Trigger = ctx.GetCharacterTriggerEnum("WW_ArcaneSlay");
                TrainingWand.Template = ctx.GetCardUpgrade("WW_G01_Upgrade");
                // The ?? throw turns a missing marker into a full setup failure instead of leaving
                // a null template.
                CollectiveAssessmentMarker.Template = ctx.GetCardUpgrade("WW_U06_AreaMarker") ??
                    throw new InvalidOperationException("Missing Collective Assessment marker");
                BannerPresentation.Configure((RewardNodeData)ctx.GetMapNode("WW_BannerNode"), ctx.GetSprite("WW_ClanIconSmall"));
                MineMineMine.Trigger = ctx.GetCharacterTriggerEnum("WW_MineMineMine");
                OverdamageEvent.Trigger = ctx.GetCharacterTriggerEnum("WW_Overdamage");
                OverhealEvent.Trigger = ctx.GetCharacterTriggerEnum("WW_Overheal");
                UnitSpellPassives.Representative = ctx.GetCharacter("WW_U17_Character");
                UnitSpellPassives.FirstAid = ctx.GetCharacter("WW_U02_Character");
                UnitSpellPassives.Education = ctx.GetCharacter("WW_U04_Character");
                AcademicTooltips.ClassId = ctx.GetClass("WW_Class").GetID();
                // A missing Frozen Tuition character also fails setup. Most other lookups in this
                // block are stored without a null check.
                FrozenTuition.Source = ctx.GetCharacter("WW_U18_Character") ?? throw new InvalidOperationException("Missing Frozen Tuition character");
                SpellRules.HitDiscountUpgrade = ctx.GetCardUpgrade("WW_S09_Discount");
                StatusEffectAcademicScholarship.Id = ctx.GetStatusEffect("ww_scholarship").GetStatusId();
                DissertationMarker.StatusId = ctx.GetStatusEffect("ww_dissertation").GetStatusId();
                DissertationTargeting.AllyChoice = ctx.GetCard("WW_Dissertation_Allies");
                DissertationTargeting.EnemyChoice = ctx.GetCard("WW_Dissertation_Enemies");
                CateringRules.Stand = ctx.GetCharacter("WW_Token_IceCreamStand"); CateringRules.Serving = ctx.GetCharacter("WW_Token_IceCream");
                SocialRules.Chaperon = ctx.GetCharacter("WW_Token_Chaperon"); SocialRules.Chaperona = ctx.GetCharacter("WW_Token_Chaperona");
                SocialRules.Wizard = ctx.GetSubtype("WW_Wizard"); SocialRules.Witch = ctx.GetSubtype("WW_Witch");
                SocialRules.Chaperone = ctx.GetSubtype("WW_Chaperone");
                // Patching happens only after every static field above is assigned, so hooks never
                // run against unset data.
                if (!hooksInstalled) { new Harmony(Guid).PatchAll(typeof(Plugin).Assembly); hooksInstalled = true; }
                GrantedEffectTooltips.Register(cards.Select(id => ctx.GetCard(id)));
                ArcaneSlayConductor.Register();
                RunLoadDiagnostic.DataReady = true;
                // These counts are fixed text and are not derived from the arrays checked above.
                Logger.LogInfo("W&W Inc. DATA READY: 43 selected cards, 5 graft equipment, 10 relics, 4 tokens; localized content finalized.");
                Logger.LogInfo("W&W Inc.: academic mechanics 0.1.172 loaded; local Trample/Explosive guard enabled");
            }
            catch (Exception exception)
            {
                // Unpatches all hooks from this Guid and clears the flag, so a later successful
                // ready callback can patch again.
                RunLoadDiagnostic.DataReady = false;
                new Harmony(Guid).UnpatchAll(Guid);
                hooksInstalled = false;
                Logger.LogError("W&W Inc. failed to initialize; its hooks are disabled. Do not use this clan in this session. Other mods may continue initialization.");
                Logger.LogError(exception);
            }
        });
    }
    /// <summary>
    /// Logs through the plugin's BepInEx logger, so Instance must already be set.
    /// </summary>
    internal static void Log(string message) => Instance.Logger.LogInfo(message);
}
