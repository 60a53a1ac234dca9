/*
 * Isolates preview simulations and adjusts how preview targets, equipment and reserved cards are
 * shown. When SaveManager.PreviewMode changes to true, static collections of three rule classes
 * are snapshotted and the frames are cleared; when it changes back, or the setter throws, the
 * snapshot is restored. The other patches widen the preview target list to every character and
 * block equipment removal while an equipment preview depth is set. They also show reserved cards
 * in the cemetery view and give those cards a marker upgrade for icons and tooltips.
 */
using Conductor.Data;
using Conductor.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvdaZa
{
    // Scope lifetime: even an exception or an early compiler-generated iterator
    // return cannot leak a partial simulation state.
    internal static class PreviewScope
    {
        /// <summary>
        /// A stack so that nested preview scopes restore in reverse order.
        /// </summary>
        private static readonly Stack<CollectionSnapshot> snapshots=new();
        internal static bool Active=>snapshots.Count>0;
        internal static void Begin()
        {
            // The snapshot is taken before the frames are cleared, so End restores the frames that
            // were present before the preview.
            snapshots.Push(new CollectionSnapshot(typeof(AcademicRuntime),typeof(SpellRules),typeof(SocialRules)));
            AcademicRuntime.Frames.Clear();
        }
        internal static void End()
        {
            // Calling End without a matching Begin does nothing.
            if (snapshots.Count>0) snapshots.Pop().Restore();
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class PreviewStateHook
    {
        private static System.Reflection.MethodBase TargetMethod()
            => HarmonyLib.AccessTools.PropertySetter(typeof(SaveManager),nameof(SaveManager.PreviewMode));
        private static void Prefix(SaveManager __instance,bool value,out bool __state)
        {
            // __state is true only when the value actually changes, so setting the same value
            // again neither begins nor ends a scope.
            __state=__instance.PreviewMode!=value;
            if (__state && value) PreviewScope.Begin();
        }
        private static void Postfix(bool value,bool __state) { if (__state && !value) PreviewScope.End(); }
        /// <summary>
        /// If the setter throws after the state changed, the scope is ended here because the
        /// postfix does not run.
        /// </summary>
        private static void Finalizer(bool __state,Exception __exception)
        { if (__state && __exception!=null) PreviewScope.End(); }
    }

    // ---- known target lists, displayed by the current preview ----
    [HarmonyLib.HarmonyPatch(typeof(TargetHelper),"CollectPreviewTargets")]
    internal static class AcademicPreviewTargetsHook
    {
        private static void Postfix(RoomManager roomManager,ref List<CharacterState> previewTargets)
        {
            if (AcademicRuntime.Core==null) return;
            // Whole Class must see the eventual target side, so every
            // character on either team is added to the preview list.
            var all=new List<CharacterState>();
            AcademicRuntime.Core.GetHeroManager().AddCharactersToList(all);
            AcademicRuntime.Core.GetMonsterManager().AddCharactersToList(all);
            for (int i=0;i<roomManager.GetNumRooms();i++)
                roomManager.GetRoom(i)?.AddCharactersToList(all,Team.Type.Heroes|Team.Type.Monsters,false,true);
            // Contains prevents duplicates, so characters already in the list are not added twice.
            foreach (var target in all)
                if (!previewTargets.Contains(target)) previewTargets.Add(target);
        }
    }

    // ---- multi-target equipment without deleting living attachments
    [HarmonyLib.HarmonyPatch(typeof(CardState),"RemoveEquippedCharacterState")]
    internal static class EquipmentPreviewOwnerHook
    {
        /// <summary>
        /// Returning false skips the original removal while EquipmentPreviewDepth is non-zero.
        /// </summary>
        private static bool Prefix() { return AcademicRuntime.EquipmentPreviewDepth==0; }
    }
    // ---- Reserved-card presentation -------------------------------------
    // Reserve is intentionally not a Keyword.  The upgrade below supplies
    // Reserve's localized text and status-icon data.
    internal static class ReservedSpellMarkers
    {
        /// <summary>
        /// Returns a new marker state only for cards in ReservedCards, and only after the
        /// main-scene managers are ready. It returns null when no upgrade data name ends in
        /// WW_ReservedMarker; the data list is searched on every call.
        /// </summary>
        internal static CardUpgradeState Marker(CardState card)
        {
            var all=AllGameManagers.Instance;
            if (card==null || all==null || !all.AreMainSceneOnlyManagersInitialized() ||
                !SpellRules.ReservedCards.Contains(card)) return null;
            var data=all.GetCoreManagers().GetAllGameData().GetAllCardUpgradeData()
                .FirstOrDefault(u=>u!=null && u.name.EndsWith("WW_ReservedMarker",
                    StringComparison.Ordinal));
            if (data==null) return null;
            var state=new CardUpgradeState();
            state.Setup(data,false,false);
            return state;
        }
    }
    // Reserve Zone is an explicit player-visible collection. Showing the rules
    // status on every card would falsely imply that all Spell cards are held.
    [HarmonyLib.HarmonyPatch(typeof(DeckScreen),"CollectCardsForMode")]
    internal static class ReservedCemeteryViewHook
    {
        private static void Postfix(DeckScreen.Mode ___mode,ref List<CardState> __result)
        {
            var all=AllGameManagers.Instance;
            if (___mode!=DeckScreen.Mode.CEMETERY || all==null ||
                !all.AreMainSceneOnlyManagersInitialized()) return;
            // Used only in cemetery mode; Distinct drops reserved cards that are already in the
            // list.
            __result=__result.Concat(SpellRules.ReservedCards).Distinct().ToList();
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(CardUpgradeDisplayContainer),"DisplayUpgrades")]
    internal static class ReservedCardIconHook
    {
        private static void Prefix(CardUpgradeDisplayContainer __instance,
            ref List<CardUpgradeState> temporaryUpgrades,bool ____isRegionRunDisplay)
        {
            // Run-region displays get no marker.
            if (____isRegionRunDisplay) return;
            var marker=ReservedSpellMarkers.Marker(__instance.GetComponentInParent<CardUI>()?.GetCardState());
            if (marker==null) return;
            // Copies the list, or starts a new one if it is null, so adding the marker never
            // changes the caller's list object.
            temporaryUpgrades=new List<CardUpgradeState>(temporaryUpgrades??new List<CardUpgradeState>());
            temporaryUpgrades.Add(marker);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(CardTooltipContainer),"AddTooltipsForCardState")]
    internal static class ReservedCardTooltipHook
    {
        private static void Postfix(CardTooltipContainer __instance,CardState cardState,SaveManager saveManager)
        {
            var marker=ReservedSpellMarkers.Marker(cardState);
            // Adds the marker's tooltip only for reserved cards.
            if (marker!=null) __instance.AddTooltipsCardUpgrade(cardState,marker,saveManager);
        }
    }
}
