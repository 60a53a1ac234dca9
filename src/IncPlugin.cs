/*
 * Loads the mod's JSON content, checks that the content resolved, and wires hand-written combat
 * rules into the game through Harmony patches. At startup the plugin registers its save data,
 * gathers every JSON file under its folder, and hands the list to the content builder. It also
 * registers a readiness callback that verifies the expected cards, relics, class and card filter,
 * then stores the resolved triggers, upgrades, cards and subtypes in static fields of the rule
 * classes. Custom character triggers work by wrapping the coroutine that FireTriggers returns.
 * While that coroutine runs, a context stack lets card effects read the excess amount and the
 * source card. A preview section adds keyword text to one card and re-renders its UI only when
 * that text would change.
 */
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Extensions;
using TrainworksReloaded.Base;
using Conductor.Data.Registers;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Conductor.Interfaces;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EvdaZa
{
    [BepInPlugin("ixmelix.evdaza", "W&W Inc.", "0.1.145")]
    [BepInDependency("TrainworksReloaded.Plugin", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Conductor", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the plugin id, the save-data key, the builder and readiness key, and the Harmony
        /// id.
        /// </summary>
        public const string Guid = "ixmelix.evdaza";
        /// <summary>
        /// Set at the start of Awake; Log dereferences it, so calling Log before Awake throws a
        /// NullReferenceException.
        /// </summary>
        internal static Plugin Instance;
        public void Awake()
        {
            Instance = this;
            Conductor.Data.Registers.SaveDataRegistry.Register(Guid, new ExcessCreditSave());

            // The folder that holds the plugin assembly; JSON paths are made relative to it.
            var root = Path.GetDirectoryName(Info.Location);
            // Searches recursively under json and sorts ordinally so the merge order does not
            // depend on the file system. The search root starts with root, so
            // Substring(root.Length + 1) drops root and its separator: for example,
            // root\json\cards\a.json becomes json/cards/a.json.
            var files = Directory.GetFiles(Path.Combine(root, "json"), "*.json", SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => p.Substring(root.Length + 1).Replace('\\', '/'))
                .ToArray();
            // An empty json folder stops Awake here, before the readiness callback is registered
            // or any patch is applied.
            if (files.Length == 0) throw new InvalidOperationException("W&W Inc. has no JSON content.");
            Railhead.GetBuilder().Configure(Guid, c => c.AddMergedJsonFile(files.ToList()));

            // Every static field assigned in this callback keeps its default (null or the default
            // enum value) until the callback runs.
            Roundhouse.WhenReady(Guid, ctx =>
            {
                // Keeps only the ids that GetCard cannot resolve, so a non-empty array lists the
                // missing cards.
                var cardIds = new[]{"WW_C01","WW_C02","WW_T01","WW_T02","WW_U01","WW_U02","WW_U03",
                    "WW_U04","WW_U05","WW_U06","WW_U08","WW_U10","WW_U11","WW_U13","WW_U16",
                    "WW_U17","WW_U18","WW_S01","WW_S02","WW_S03","WW_S04","WW_S05","WW_S06",
                    "WW_S07","WW_S08","WW_S09","WW_S10","WW_S11","WW_S12","WW_S13","WW_S14",
                    "WW_S15","WW_S16","WW_S17","WW_S18","WW_S19","WW_S20","WW_S21","WW_S22",
                    "WW_S23","WW_S24","WW_S25","WW_S26","WW_E01","WW_E02","WW_E03","WW_R01",
                    "WW_R02","WW_S27","WW_S28","WW_S29","WW_S30","WW_S31","WW_S32"}
                    .Where(id => ctx.GetCard(id) == null).ToArray();
                // Range(1,10) with the 00 format yields WW_A01 through WW_A10.
                var artifactIds = Enumerable.Range(1,10).Select(i => $"WW_A{i:00}")
                    .Where(id => ctx.GetRelic(id) == null).ToArray();
                // Any missing card, relic or class aborts with the missing ids in the message; if
                // only the class is missing, the list after the colon is empty.
                if (cardIds.Length != 0 || artifactIds.Length != 0 ||
                    ctx.GetClass("WW_Class") == null)
                    throw new InvalidOperationException("W&W Inc. incomplete registration: " +
                        string.Join(",", cardIds.Concat(artifactIds)));
                // Checks that the first effect of the ability card resolved to the same mask
                // object that was registered under this name.
                var purgeFilter = ctx.GetCardUpgradeMask("WW_E01_PurgeableMask");
                var expulsion = ctx.GetCard("WW_E01_Ability").GetEffects()[0];
                if (purgeFilter == null || expulsion.GetParamCardFilter() != purgeFilter)
                    throw new InvalidOperationException("W&W Inc.: Expulsion Permit card filters were not resolved.");
                // The counts in this message are literal text and are not computed from the checks
                // above.
                Log("W&W Inc. DATA READY: 43 active cards, 10 relics, 4 tokens; localized content finalized.");
                // From here on, resolved handles are stored in static fields that the rule classes
                // read during combat.
                AcademicRuntime.ArcaneSlay = ctx.GetCharacterTriggerEnum("WW_ArcaneSlay");
                MineMineMine.Trigger = ctx.GetCharacterTriggerEnum("WW_MineMineMine");
                OverdamageEvent.Trigger = ctx.GetCharacterTriggerEnum("WW_Overdamage");
                OverhealEvent.Trigger = ctx.GetCharacterTriggerEnum("WW_Overheal");
                SpellRules.HitDiscountUpgrade = ctx.GetCardUpgrade("WW_S09_Discount");
                CardEffectAcademicWizardDraw.NextUseUpgrade = ctx.GetCardUpgrade("WW_C01_NextUseUpgrade");
                // Only the status id string is kept, not the status effect object.
                StatusEffectAcademicScholarship.Id = ctx.GetStatusEffect("ww_scholarship").GetStatusId();
                DissertationMarker.StatusId = ctx.GetStatusEffect("ww_dissertation").GetStatusId();
                DissertationTargeting.AllyChoice = ctx.GetCard("WW_Dissertation_Allies");
                DissertationTargeting.EnemyChoice = ctx.GetCard("WW_Dissertation_Enemies");
                ExcessCredit.Template = ctx.GetCard("WW_Token_ExtraCredit");
                CateringRules.Stand = ctx.GetCharacter("WW_Token_IceCreamStand");
                CateringRules.Serving = ctx.GetCharacter("WW_Token_IceCream");
                SocialRules.Chaperon = ctx.GetCharacter("WW_Token_Chaperon");
                SocialRules.Chaperona = ctx.GetCharacter("WW_Token_Chaperona");
                SocialRules.Wizard = ctx.GetSubtype("WW_Wizard");
                SocialRules.Witch = ctx.GetSubtype("WW_Witch");
                SocialRules.Chaperone = ctx.GetSubtype("WW_Chaperone");
            });
            // Applies every HarmonyPatch class in this assembly, including those in WwRules.cs,
            // immediately during Awake and not inside the readiness callback.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log("W&W Inc.: academic mechanics 0.1.145 loaded; local Trample/Explosive guard enabled");
        }
        /// <summary>
        /// Logs through the plugin's BepInEx logger; relies on Instance being set.
        /// </summary>
        internal static void Log(string message) => Instance.Logger.LogInfo(message);
    }

    /// <summary>
    /// The explicit parameter-type array selects a single QueueTrigger overload; Harmony fails to
    /// patch if no overload has exactly these types.
    /// </summary>
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.QueueTrigger),
        new[]{typeof(CharacterState),typeof(CharacterTriggerData.Trigger),typeof(CharacterState),typeof(bool),typeof(bool),typeof(CharacterState.FireTriggersData),typeof(int),typeof(CharacterTriggerState)})]
    internal static class MineMineMineSlayHook
    {
        // Harmony binds parameters by name, so trigger and dyingCharacter must match the
        // original's names. Returning false skips QueueTrigger; that happens only for an OnKill
        // trigger with a non-null dying character for which SuppressOriginalSlay returns true.
        private static bool Prefix(CharacterTriggerData.Trigger trigger,CharacterState dyingCharacter)
        {
            return trigger != CharacterTriggerData.Trigger.OnKill || dyingCharacter == null ||
                !MineMineMine.SuppressOriginalSlay(dyingCharacter);
        }
    }
    [HarmonyPatch(typeof(CharacterState),"CheckDeathCardTriggers")]
    internal static class MineMineMineDeathHook
    {
        /// <summary>
        /// Replaces the death-trigger coroutine with the one BeforeDeath builds around it.
        /// </summary>
        private static void Postfix(CharacterState __instance,ref IEnumerator __result) =>
            __result=MineMineMine.BeforeDeath(__result,__instance);
    }

    [HarmonyPatch(typeof(CharacterState),"CheckForDeath")]
    internal static class MineMineMineCreditHook
    {
        /// <summary>
        /// Because attacker is passed by ref, a non-null result from Claim replaces the attacker
        /// that CheckForDeath sees. Sacrifice deaths are left unchanged.
        /// </summary>
        private static void Prefix(CharacterState __instance,bool forSacrifice,ref CharacterState attacker)
        {
            if (!forSacrifice)
            {
                CharacterState claimed=MineMineMine.Claim(MineMineMine.Current(__instance));
                if (claimed!=null) attacker=claimed;
            }
        }
    }
    [HarmonyPatch(typeof(CharacterState),"FireTriggers")]
    internal static class MineMineMineTriggerHook
    {
        private static void Postfix(CharacterState __instance,CharacterTriggerData.Trigger trigger,
            CharacterState.FireTriggersData fireTriggersData,ref IEnumerator __result)
        {
            // Three postfixes patch FireTriggers; each one wraps the coroutine only for its own
            // trigger value.
            if (trigger==MineMineMine.Trigger && fireTriggersData is MineMineMine.Data data)
                __result=MineMineMine.Execute(__result,__instance,data);
        }
    }

    /// <summary>
    /// Always passes its test, also runs in preview mode and after the boss is dead, and delegates
    /// its work to GrantSlay.
    /// </summary>
    public sealed class CardEffectMineMineMineClaim : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool CanPlayAfterBossDead => true;
        public override bool TestEffect(CardEffectState state,CardEffectParams parameters,ICoreGameManagers core) =>
            true;
        public override IEnumerator ApplyEffect(CardEffectState state,CardEffectParams parameters,
            ICoreGameManagers core,ISystemManagers systems) =>
            MineMineMine.GrantSlay(parameters,core);
    }

    internal static class MineMineMineRules
    {
        /// <summary>
        /// Returns the index of the first true entry, or -1 for an empty or all-false list; for
        /// example, [false,true,true] gives 1.
        /// </summary>
        internal static int FirstHolder(IReadOnlyList<bool> holders)
        {
            for (int i=0;i<holders.Count;i++) if (holders[i]) return i;
            return -1;
        }
    }
    // Shared one-use upgrade mechanism. No visible text is injected
    // into card templates; the next play simply consumes the upgrade.
    public sealed class CardTraitAcademicNextUseUpgrade : CardTraitState
    {
        /// <summary>
        /// Hidden in the editor inspector and shows no card text.
        /// </summary>
        public override PropDescriptions CreateEditorInspectorDescriptions() =>
            PropDescriptions.DisplayNone;
        public override string GetCardText() => string.Empty;
        public override IEnumerator OnCardPlayed(CardState card,ICoreGameManagers managers)
        {
            // Preview and simulated plays leave the upgrade in place, so only a real play consumes
            // it.
            if (managers.GetSaveManager().PreviewMode || AcademicRuntime.Simulating) yield break;
            var modifiers=card.GetTemporaryCardStateModifiers();
            var ownData=GetCardTraitData();
            // Removes each temporary upgrade whose trait-data list contains this trait's data,
            // which removes the upgrade carrying this trait along with the trait. ToArray copies
            // the matches first because RemoveUpgrade changes the collection being filtered.
            foreach (var upgrade in modifiers.GetCardUpgrades()
                .Where(u => u.GetTraitDataUpgrades().Contains(ownData)).ToArray())
                card.RemoveUpgrade(upgrade,modifiers);
            // Rebuilds the body text and refreshes the in-hand card so the removed upgrade stops
            // showing.
            card.UpdateCardBodyText();
            managers.GetCardManager().RefreshCardInHand(card,true,false,false);
        }
    }
    // ---- overdamage and overheal -------------------------------
    internal static class OverdamageEvent
    {
        internal static CharacterTriggerData.Trigger Trigger;
        /// <summary>
        /// Nested trigger runs push onto this stack, so Amount and Source always read the innermost
        /// run.
        /// </summary>
        private static readonly Stack<Context> contexts=new();
        /// <summary>
        /// paramInt carries the excess amount; Source carries the card that caused it.
        /// </summary>
        internal sealed class Data : CharacterState.FireTriggersData { internal CardState Source; }
        private sealed class Context
        {
            internal CharacterState Unit;
            internal int Amount;
            internal CardState Source;
        }
        internal static IEnumerator Dispatch(CharacterState unit,int excess,CardState source)
        {
            // Nothing is dispatched while the runtime is inactive, when the excess is zero or
            // negative, or when the unit is destroyed or dead.
            if (!AcademicRuntime.Active || excess<=0 || unit.IsDestroyed || !unit.IsAlive) yield break;
            yield return AcademicRuntime.Core.GetCombatManager().QueueAndRunTrigger(unit,Trigger,null,
                true,true,new Data{paramInt=excess,Source=source});
        }
        /// <summary>
        /// As an iterator, the push happens at the first MoveNext and not at the call. The finally
        /// block pops the context when the original finishes, throws or is disposed early, so the
        /// stack stays balanced. Negative amounts are clamped to 0.
        /// </summary>
        internal static IEnumerator Run(IEnumerator original,CharacterState unit,Data data)
        {
            contexts.Push(new Context{Unit=unit,Amount=Math.Max(0,data.paramInt),Source=data.Source});
            try {yield return original;}
            finally {contexts.Pop();}
        }
        internal static int Amount(CardEffectParams parameters)
        {
            // An effect reads 0 unless the top context's unit is the effect's own target and the
            // effect was fired by this trigger, so other effects in the same chain never see the
            // excess.
            if (contexts.Count==0 || contexts.Peek().Unit != parameters.selfTarget ||
                parameters.sourceCharacterTriggerState?.GetTrigger()!=Trigger) return 0;
            return contexts.Peek().Amount;
        }
        internal static CardState Source=>contexts.Count>0?contexts.Peek().Source:null;
    }
    [HarmonyPatch(typeof(CharacterState),"Attacking")]
    internal static class OverdamageAttackHook
    {
        private static void Postfix(CharacterState __instance,CharacterState attackedCharacter,
            int damage,int damageSustained,Damage.Type damageType,CardState damageSourceCard,ref IEnumerator __result)
        {
            __result=Run(__result,__instance,attackedCharacter,damage,damageSustained,damageType,damageSourceCard);
        }
        private static IEnumerator Run(IEnumerator original,CharacterState attacker,CharacterState victim,
            int damage,int sustained,Damage.Type kind,CardState source)
        {
            // Evaluated at the wrapper's first MoveNext, before the original attack coroutine
            // runs. It counts only a victim that is already dead but not destroyed and that is on
            // the other team.
            bool overkill=victim!=null && !victim.IsDestroyed && victim.IsDead && victim.GetTeamType()!=attacker.GetTeamType();
            // Only the DAMAGE type produces an excess; any other type gives 0.
            int excess=kind==Damage.Type.DAMAGE && overkill ? AcademicMath.OverdamageAmount(damage,sustained) : 0;
            yield return original;
            // The trigger fires on the attacker after the original attack coroutine has finished.
            if (excess>0) yield return OverdamageEvent.Dispatch(attacker,excess,source);
        }
    }
    [HarmonyPatch(typeof(CharacterState),"FireTriggers")]
    internal static class OverdamageTriggerHook
    {
        private static void Postfix(CharacterState __instance,CharacterTriggerData.Trigger trigger,
            CharacterState.FireTriggersData fireTriggersData,ref IEnumerator __result)
        {
            if (trigger==OverdamageEvent.Trigger && fireTriggersData is OverdamageEvent.Data data)
                __result=OverdamageEvent.Run(__result,__instance,data);
        }
    }
    public sealed class CardEffectOverdamageExtraCredit : AcademicEffectBase
    {
        public override bool TestEffect(CardEffectState state,CardEffectParams parameters,ICoreGameManagers core) => true;
        public override IEnumerator ApplyEffect(CardEffectState state,CardEffectParams parameters,
            ICoreGameManagers core,ISystemManagers systems)
        {
            // Skips in preview mode and when there is no self target. Outside an overdamage
            // trigger, Amount returns 0 and that 0 is passed to Generate.
            if (core.GetSaveManager().PreviewMode || parameters.selfTarget==null) yield break;
            ExcessCredit.Generate(parameters.selfTarget,OverdamageEvent.Amount(parameters),
                state.GetParamInt(),state.GetParamCardUpgradeData());
        }
    }
    internal static class OverhealEvent
    {
        internal static CharacterTriggerData.Trigger Trigger;
        private static readonly Stack<Context> contexts=new();
        internal sealed class Data : CharacterState.FireTriggersData { internal CardState Source; }
        private sealed class Context
        {
            internal CharacterState Unit;
            internal int Amount;
            internal CardState Source;
        }
        internal static IEnumerator Dispatch(CharacterState unit,int excess,CardState source)
        {
            if (!AcademicRuntime.Active || excess<=0 || unit.IsDestroyed || !unit.IsAlive) yield break;
            yield return AcademicRuntime.Core.GetCombatManager().QueueAndRunTrigger(unit,Trigger,null,
                true,true,new Data{paramInt=excess,Source=source});
        }
        /// <summary>
        /// Accepts any trigger data: Source is set only when the data is OverhealEvent.Data and is
        /// otherwise null, while the amount is always taken from paramInt.
        /// </summary>
        internal static IEnumerator Run(IEnumerator original,CharacterState unit,CharacterState.FireTriggersData data)
        {
            var context=new Context{Unit=unit,Amount=Math.Max(0,data.paramInt),Source=(data as Data)?.Source};
            contexts.Push(context);
            try {yield return original;}
            finally {contexts.Pop();}
        }
        internal static int Amount(CardEffectParams p)
        {
            // Same rule as the overdamage Amount: it is non-zero only for the target unit and only
            // inside this trigger.
            return contexts.Count>0 && contexts.Peek().Unit==p.selfTarget &&
                p.sourceCharacterTriggerState?.GetTrigger()==Trigger ? contexts.Peek().Amount : 0;
        }
        internal static CardState Source=>contexts.Count>0?contexts.Peek().Source:null;
        /// <summary>
        /// Builds a fresh effect state from the same effect data for the self target's team, so
        /// callers can change its parameters without touching the original state.
        /// </summary>
        internal static CardEffectState Copy(CardEffectState s,CardEffectParams p,ICoreGameManagers m)
        {
            var copy=new CardEffectState();
            copy.Setup(s.GetSourceCardEffectData(),p.selfTarget.GetTeamType(),m.GetSaveManager());
            return copy;
        }
        /// <summary>
        /// Clamps both factors to at least 0, multiplies in long and caps at int.MaxValue. For
        /// example, 3 and 4 give 12; -2 and 5 give 0; 100000 and 100000 give 2147483647.
        /// </summary>
        internal static int Scale(int value,int amount)
            => (int)Math.Min(int.MaxValue,(long)Math.Max(0,value)*Math.Max(0,amount));
    }
    [HarmonyPatch(typeof(CharacterState),"FireTriggers")]
    internal static class OverhealTriggerHook
    {
        private static void Postfix(CharacterState __instance,CharacterTriggerData.Trigger trigger,
            CharacterState.FireTriggersData fireTriggersData,ref IEnumerator __result)
        {
            // Unlike the overdamage hook, any non-null data is accepted here; see Run.
            if (trigger==OverhealEvent.Trigger && fireTriggersData!=null)
                __result=OverhealEvent.Run(__result,__instance,fireTriggersData);
        }
    }
    public sealed class CardEffectOverhealStatus : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s,CardEffectParams p,ICoreGameManagers m) => true;
        public override IEnumerator ApplyEffect(CardEffectState s,CardEffectParams p,ICoreGameManagers m,ISystemManagers systems)
        {
            // Outside an overheal context the amount is 0 and the effect does nothing.
            int amount=OverhealEvent.Amount(p);
            if (amount<=0) yield break;
            var copy=OverhealEvent.Copy(s,p,m);
            // Each stack is copied and its count is multiplied by the overheal amount; for
            // example, 2 stacks with an amount of 3 give 6. Armor counts are then passed through
            // OverhealArmor together with the target's maximum HP.
            var stacks=s.GetParamStatusEffectStackData().Select(stack=>
            {
                var scaled=stack.Copy();
                scaled.count=OverhealEvent.Scale(scaled.count,amount);
                if (scaled.statusId=="armor")
                    scaled.count=AcademicMath.OverhealArmor(scaled.count,p.selfTarget.GetMaxHP());
                return scaled;
            }).ToArray();
            copy.SetParamStatusEffects(stacks);
            // The scaled copy is applied through the stock add-status effect, so the original
            // state's parameters stay unchanged.
            yield return new CardEffectAddStatusEffect().ApplyEffect(copy,p,m,systems);
        }
    }
    public sealed class CardEffectOverhealDamage : AcademicEffectBase
    {
        public override bool CanApplyInPreviewMode => true;
        public override bool TestEffect(CardEffectState s,CardEffectParams p,ICoreGameManagers m) => true;
        public override IEnumerator ApplyEffect(CardEffectState s,CardEffectParams p,ICoreGameManagers m,ISystemManagers systems)
        {
            int amount=OverhealEvent.Amount(p);
            if (amount>0)
            {
                // While HostileHealingDepth is non-zero, which includes the time this effect's own
                // damage is running, a nested overheal damage does nothing.
                if (AcademicRuntime.HostileHealingDepth!=0) yield break;
                var copy=OverhealEvent.Copy(s,p,m);
                // Damage is the base param multiplied by the overheal amount; for example, 5 with
                // an amount of 3 gives 15.
                copy.SetParamInt(OverhealEvent.Scale(s.GetParamInt(),amount));
                var originalSource=p.playedCard;
                // For the duration of the damage, the played card is swapped for the card that
                // caused the overheal and is restored in finally.
                p.playedCard=OverhealEvent.Source;
                // Both counters are incremented before the damage and decremented in finally, so
                // an exception or early disposal cannot leave them raised.
                AcademicRuntime.ConversionDepth++;
                AcademicRuntime.HostileHealingDepth++;
                try {yield return new CardEffectDamage().ApplyEffect(copy,p,m,systems);}
                finally
                {
                    AcademicRuntime.HostileHealingDepth--;
                    AcademicRuntime.ConversionDepth--;
                    p.playedCard=originalSource;
                }
            }
        }
    }

    // Preview the W/W keyword-gain text while a player's S32 card is in hand
    // and the selected floor holds a mixed pair.
    internal static class PairAssignmentPreview
    {
        /// <summary>
        /// Returns a bit mask of the keywords the card lacks, or 0 unless every precondition holds:
        /// the card id ends in WW_S32, the game is in the player action phase, the card is in hand,
        /// and a room is selected.
        /// </summary>
        internal static int MissingKeywords(CardState card)
        {
            if (card==null || AcademicRuntime.Core==null || SocialRules.Wizard==null ||
                SocialRules.Witch==null || !AcademicRuntime.Id(card).EndsWith("WW_S32",StringComparison.Ordinal))
                return 0;
            var core=AcademicRuntime.Core;
            if (!core.GetCombatManager().IsPlayerActionPhase() ||
                !core.GetCardManager().GetHand(false).Contains(card)) return 0;
            var selected=core.GetRoomManager().GetSelectedRoom();
            if (selected<0) return 0;
            var allies=AcademicRuntime.Units(selected,Team.Type.Monsters);
            // Pairs each ally with the next one; for example, [a,b,c] is checked as (a,b) and
            // (b,c). Fewer than two allies produce no pair and the method returns 0.
            if (!allies.Zip(allies.Skip(1),SocialRules.Mixed).Any(mixed=>mixed)) return 0;
            // Bit 1 means DamageOverflow is missing and bit 2 means StrongerMagicPower is missing;
            // a card that has only DamageOverflow gives 2.
            return (card.HasTrait(typeof(CardTraitDamageOverflow))?0:1) |
                (card.HasTrait(typeof(CardTraitStrongerMagicPower))?0:2);
        }
        /// <summary>
        /// Text comes from fresh trait instances; blank parts are dropped, so mask 3 joins both
        /// texts with a space and mask 0 gives an empty string.
        /// </summary>
        internal static string Text(int mask)
        {
            var overflow=(mask&1)!=0?new CardTraitDamageOverflow().GetCardText():"";
            var magicPower=(mask&2)!=0?new CardTraitStrongerMagicPower().GetCardText():"";
            return string.Join(" ",new[]{overflow,magicPower}.Where(t=>!string.IsNullOrWhiteSpace(t)));
        }
    }
    [HarmonyPatch(typeof(CardState),nameof(CardState.GetCardText),
        typeof(CardStatistics),typeof(SaveManager),typeof(bool))]
    internal static class PairAssignmentTextHook
    {
        private static void Postfix(CardState __instance,ref string __result)
        {
            string keywordText=PairAssignmentPreview.Text(PairAssignmentPreview.MissingKeywords(__instance));
            // Puts the keyword text, formatted as upgrade text, on its own line above the normal
            // card text.
            if (keywordText.Length>0) __result=CardTextHelper.FormatTextAsUpgrade(keywordText,true,true)+
                Environment.NewLine+__result;
        }
    }
    [HarmonyPatch(typeof(CardUI),"LateUpdate")]
    internal static class PairAssignmentRefreshHook
    {
        private sealed class View
        {
            internal CardState Card;
            /// <summary>
            /// Starts at -1, a value MissingKeywords never returns, so the first check always
            /// re-renders.
            /// </summary>
            internal int Mask=-1;
            internal string Language="";
        }
        /// <summary>
        /// Keyed weakly by CardUI, so cached entries do not keep discarded UI objects alive.
        /// </summary>
        private static readonly ConditionalWeakTable<CardUI,View> views=new();
        /// <summary>
        /// Runs every frame; the triple underscore injects the private currentCardStats field.
        /// </summary>
        private static void Postfix(CardUI __instance,CardStatistics ___currentCardStats)
        {
            CardState card=__instance.GetCardState();
            if (card==null || ___currentCardStats==null ||
                !AcademicRuntime.Id(card).EndsWith("WW_S32",StringComparison.Ordinal)) return;
            int mask=PairAssignmentPreview.MissingKeywords(card);
            string language=LocalizationUtil.CurrentLanguage.ToString();
            var view=views.GetValue(__instance,_=>new View());
            // Re-renders only when the card, the mask or the language has changed since the last
            // frame, because GetCardText output depends on all three.
            if (view.Card==card && view.Mask==mask && view.Language==language) return;
            view.Card=card;view.Mask=mask;view.Language=language;
            __instance.UpdateTextContent(card,___currentCardStats,false);
        }
    }
}
