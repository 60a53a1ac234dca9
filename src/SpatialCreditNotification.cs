/*
 * Replaces the size notification text for one specific upgrade when it reduces size.
 */
using HarmonyLib;

namespace EvdaZa
{
    internal static class SpatialCreditNotification
    {
        /// <summary>
        /// Matches only a negative size on an asset whose name has the mod's prefix and the S23
        /// upgrade suffix.
        /// </summary>
        internal static bool Matches(string asset, int size)
            => size < 0 && asset != null && asset.StartsWith("ixmelix.evdaza-", System.StringComparison.Ordinal)
                && asset.EndsWith("-WW_S23_Upgrade", System.StringComparison.Ordinal);
    }

    [HarmonyPatch(typeof(CardEffectAddCardUpgradeToUnits), "GetSizeNotificationText")]
    internal static class SpatialCreditNotificationHook
    {
        static void Postfix(CardUpgradeState upgradeState, ref string __result)
        {
            int size = upgradeState.GetAdditionalSize();
            // On a match, fills the localized size notification format with the negative size as
            // it is.
            if (SpatialCreditNotification.Matches(upgradeState.GetAssetName(), size))
                __result = string.Format("SizeNotificationText".Localize(), size);
        }
    }
}
