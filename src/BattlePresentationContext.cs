/*
 * Yields the core managers only in a live battle: main-scene managers initialized, game sequence
 * Battle, and combat, card and room managers present. Otherwise it returns false with core null.
 */
using SimpleInjector;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;

namespace EvdaZa {
    internal static class BattlePresentationContext {
        internal static bool TryGet(out ICoreGameManagers core) {
            core = null;
            AllGameManagers all = AllGameManagers.Instance;
            if (all == null || !all.AreMainSceneOnlyManagersInitialized()) return false;
            SaveManager save = all.GetSaveManager();
            if (save == null || save.GetGameSequence() != SaveData.GameSequence.Battle) return false;
            if (all.GetCombatManager() == null || all.GetCardManager() == null || all.GetRoomManager() == null) return false;
            core = all.GetCoreManagers(); return true;
        }
    }
}
