/*
 * A postfix on GiftBoxItem.GetParentOfGiftObject that replaces a null result with the round's
 * spawned scrap container, but only when FixGiftBox is on and RoundManager has that container.
 */
using HarmonyLib;
using UnityEngine;

namespace PointGen
{
    // Если GetParentOfGiftObject вернул null, подставляем контейнер со скрапом раунда.
    [HarmonyPatch(typeof(GiftBoxItem), nameof(GiftBoxItem.GetParentOfGiftObject))]
    internal static class GiftBoxFix
    {
        private static void Postfix(ref Transform __result)
        {
            if (__result != null || !Plugin.Cfg.FixGiftBox.Value) return;
            if (RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null)
                __result = RoundManager.Instance.spawnedScrapContainer;
        }
    }
}
