/*
 * Keeps combat previews consistent with this mod's static state. Turning preview mode on pushes a
 * snapshot of several rule classes and clears AcademicRuntime.Frames, and turning it off restores
 * the snapshot. An exception thrown inside the setter also restores it. Preview targets are
 * widened to every living unit with a UI when a pending floor rule, an academic relic or one of
 * this mod's units is present. Removal of an equipment's owner is suppressed while an equipment
 * preview is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TrainworksReloaded.Core.Extensions;

namespace EvdaZa;

internal static class PreviewDependencies
{
    internal static bool RequiresExpansion(RoomManager rooms)
    {
        // Acts only for the room manager of the battle currently being presented.
        if (!BattlePresentationContext.TryGet(out ICoreGameManagers core) || !ReferenceEquals(rooms, core.GetRoomManager()))
            return false;
        if (SpellRules.Pending.Any(rule => rule.Kind == "floors") ||
            core.GetRelicManager().GetRelicEffects<RelicEffectAcademic>(new List<RelicEffectAcademic>()).Count > 0)
            return true;
        List<CharacterState> units = new();
        for (int floor = 0; floor < rooms.GetNumRooms(); floor++)
            rooms.GetRoom(floor)?.AddCharactersToList(units, Team.Type.Monsters, false, true);
        // This mod's units are recognised by the source data name prefix Guid + "-Character-".
        return units.Any(unit => !unit.IsDestroyed && unit.IsAlive &&
            unit.GetSourceCharacterData().name.StartsWith(Plugin.Guid + "-Character-", StringComparison.Ordinal));
    }
    /// <summary>
    /// In preview mode, only preview or temporary-preview units may be changed. Outside preview,
    /// writing is blocked during a card-play preview and for temporary-preview units.
    /// </summary>
    internal static bool CanWrite(CharacterState unit, ICoreGameManagers core)
    {
        if (unit.IsDestroyed) return false;
        return core.GetSaveManager().PreviewMode ? unit.PreviewMode || unit.TemporaryPreviewsEnabled :
            !core.GetCombatManager().IsRunningCardPlayPreview && !unit.TemporaryPreviewsEnabled;
    }
}

internal static class PreviewTargets
{
    internal static void Expand(RoomManager rooms, List<CharacterState> targets)
    {
        if (!BattlePresentationContext.TryGet(out ICoreGameManagers core) || !ReferenceEquals(rooms, core.GetRoomManager()))
            return;
        List<CharacterState> units = new();
        for (int floor = 0; floor < rooms.GetNumRooms(); floor++)
            rooms.GetRoom(floor)?.AddCharactersToList(units, Team.Type.Heroes | Team.Type.Monsters, false, true);
        foreach (CharacterState unit in units)
            if (!unit.IsDestroyed && unit.IsAlive && unit.GetCharacterUI() != null && !targets.Contains(unit))
                targets.Add(unit);
    }
}

internal static class PreviewScope
{
    /// <summary>
    /// A stack is used so that nested Begin calls are undone in reverse order.
    /// </summary>
    private static readonly Stack<CollectionSnapshot> snapshots = new();
    internal static bool Active => snapshots.Count > 0;
    internal static void Begin()
    {
        snapshots.Push(new CollectionSnapshot(typeof(AcademicRuntime), typeof(SpellRules),
            typeof(SocialRules), typeof(FrozenTuition), typeof(EffectLifetimes), typeof(FrozenCardPlays)));
        AcademicRuntime.Frames.Clear();
    }
    /// <summary>
    /// Calling End with no snapshot does nothing.
    /// </summary>
    internal static void End() { if (snapshots.Count > 0) snapshots.Pop().Restore(); }
}

[HarmonyPatch]
internal static class PreviewStateHook
{
    private static MethodBase TargetMethod() => AccessTools.PropertySetter(typeof(SaveManager), nameof(SaveManager.PreviewMode));
    private static void Prefix(SaveManager __instance, bool value, out bool __state)
    {
        // __state is true only when the value actually changes. Example: false→true begins a
        // scope, and true→true leaves the stack untouched.
        __state = __instance.PreviewMode != value; if (__state && value) PreviewScope.Begin();
    }
    private static void Postfix(bool value, bool __state) { if (__state && !value) PreviewScope.End(); }
    /// <summary>
    /// If the setter throws while preview mode is changing, the scope is ended so the snapshot is
    /// not left on the stack.
    /// </summary>
    private static void Finalizer(bool __state, Exception __exception) { if (__state && __exception != null) PreviewScope.End(); }
}

[HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CollectPreviewTargets))]
internal static class AcademicPreviewTargetsHook
{ private static void Postfix(RoomManager roomManager, ref List<CharacterState> previewTargets)
    { if (PreviewDependencies.RequiresExpansion(roomManager)) PreviewTargets.Expand(roomManager, previewTargets); } }

[HarmonyPatch(typeof(CardState), nameof(CardState.RemoveEquippedCharacterState))]
internal static class EquipmentPreviewOwnerHook
{ private static bool Prefix() => AcademicRuntime.EquipmentPreviewDepth == 0; }
