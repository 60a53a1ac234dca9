/*
 * Adds a tinted emblem image to each state sprite of a reward node's map icon: white when enabled,
 * grey when disabled and translucent blue when frozen.
 */
using UnityEngine;
using UnityEngine.UI;
using TrainworksReloaded.Base.Extension;

namespace EvdaZa {
    internal static class BannerPresentation {
        internal static void Configure(RewardNodeData node, Sprite emblem) { var icon = node.GetMapIconPrefab(); Add(icon.transform.Find("Art root/IconSprite_Enabled"), emblem, Color.white); Add(icon.transform.Find("Art root/IconSprite_Disabled"), emblem, new Color(.45f, .45f, .45f, 1)); Add(icon.transform.Find("Art root/IconSprite_Frozen"), emblem, new Color(.7f, .85f, 1, .7f)); }
        /// <summary>
        /// A missing sprite, or one already holding the emblem, is skipped, so repeated calls add
        /// nothing. Anchors size it as a fraction of the parent, and raycastTarget off lets clicks
        /// reach the icon.
        /// </summary>
        static void Add(Transform parent, Sprite emblem, Color tint) { if (parent == null || parent.Find("W&W emblem") != null) return; var go = new GameObject("W&W emblem", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)); go.transform.SetParent(parent, false); var rect = (RectTransform)go.transform; rect.anchorMin = new Vector2(.405f, .44f); rect.anchorMax = new Vector2(.555f, .59f); rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero; var image = go.GetComponent<Image>(); image.sprite = emblem; image.preserveAspect = true; image.color = tint; image.raycastTarget = false; }
    }
}
