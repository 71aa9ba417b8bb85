/*
 * Makes three changes to BushWolfEnemy through patches on its Update. A postfix keeps a drag start
 * time for each fox and releases the held player once a configured timeout passes. On the owner,
 * the same postfix sends the fox back to state 0 when the fox or its target is in the ship room. A
 * transpiler redirects the drop-everything call made on a grab to DropOnGrab, which can drop only
 * the held item.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PointGen
{
    // Лиса (BushWolfEnemy).
    //  1) Цель или лиса в корабле – лиса не тянет, а отступает.
    //  2) Таймаут удержания — отпустить цель, если только тянет, но не убивает.
    //  3) Транспиляция заменяет выпадение всех предметов при захвате на сброс только того, что в руках.
    [HarmonyPatch(typeof(BushWolfEnemy))]
    internal static class FoxPatch
    {
        /// <summary>
        /// Keyed by fox instance. The entry is added on the first frame a fox is seen dragging and
        /// removed when it stops dragging, is released or dies.
        /// </summary>
        private static readonly Dictionary<BushWolfEnemy, float> DragStart = new Dictionary<BushWolfEnemy, float>();
        /// <summary>
        /// Last time each fox was sent back from the ship, used to limit resets to one every two
        /// seconds.
        /// </summary>
        private static readonly Dictionary<BushWolfEnemy, float> LastShipReset = new Dictionary<BushWolfEnemy, float>();
        /// <summary>
        /// This is a private method looked up by name, so it may be null, and every call goes
        /// through ?.Invoke.
        /// </summary>
        private static readonly MethodInfo CancelReel =
            AccessTools.Method(typeof(BushWolfEnemy), "CancelReelingPlayerIn");

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(BushWolfEnemy __instance)
        {
            // Errors are logged instead of thrown, because this runs every frame.
            try
            {
                var s = Plugin.Cfg.Active;
                if (__instance.isEnemyDead) { DragStart.Remove(__instance); return; }

                // 2) Таймаут удержания.
                if (__instance.draggingPlayer != null)
                {
                    // The first dragging frame only records the start time. For example, with
                    // FoxReleaseAfter 8 and a drag starting at t=100, the release happens on the
                    // first frame after t=108. A value of 0 or less turns the timeout off.
                    if (!DragStart.TryGetValue(__instance, out float t0))
                        DragStart[__instance] = Time.time;
                    else if (s.FoxReleaseAfter > 0f && Time.time - t0 > s.FoxReleaseAfter)
                    {
                        DragStart.Remove(__instance);
                        Release(__instance);
                        Plugin.Debug($"[Fox] отпустила игрока после {s.FoxReleaseAfter:0} с");
                    }
                }
                else DragStart.Remove(__instance);

                // 1) Цель в корабле.
                if (!s.FoxNoShip || !__instance.IsOwner) return;
                // The check passes if either the fox itself is inside the ship or its target is in
                // the hangar room.
                var target = __instance.targetPlayer;
                if (!__instance.isInsidePlayerShip &&
                    (target == null || !target.isInHangarShipRoom)) return;
                // A fox already in state 0 is not reset again.
                if (__instance.currentBehaviourStateIndex == 0) return;

                // For example, after a reset at t=50, further resets are skipped until t=52.
                if (LastShipReset.TryGetValue(__instance, out float last) && Time.time - last < 2f)
                    return;
                LastShipReset[__instance] = Time.time;
                CancelReel?.Invoke(__instance, null);
                __instance.SwitchToBehaviourState(0);
                Plugin.Debug("[Fox] цель в корабле — лиса отступает");
            }
            catch (System.Exception ex) { Plugin.Log.LogError("[Fox] Update: " + ex); }
        }

        // Отпустить цель, не убивая: стан, иначе — отмена подтягивания и сброс состояния.
        private static void Release(BushWolfEnemy fox)
        {
            // When the enemy type can be stunned, a 2.5 s stun is used. Otherwise reeling is
            // cancelled, and only the owner switches the state.
            if (fox.enemyType != null && fox.enemyType.canBeStunned)
            {
                fox.SetEnemyStunned(true, 2.5f, null);
                return;
            }
            CancelReel?.Invoke(fox, null);
            if (fox.IsOwner) fox.SwitchToBehaviourState(0);
        }

        // 3) При захвате роняется только то, что в руках, а не всё из инвентаря.
        [HarmonyPatch("Update")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> DropTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            MethodInfo from = AccessTools.Method(typeof(PlayerControllerB), "DropAllHeldItemsAndSync");
            MethodInfo to = AccessTools.Method(typeof(FoxPatch), nameof(DropOnGrab));
            int n = 0;
            // Every call to DropAllHeldItemsAndSync in Update is replaced. DropOnGrab takes the
            // player as its first parameter, followed by the same five vectors, so the arguments
            // already on the stack fit it.
            foreach (var c in code)
                if (c.Calls(from))
                {
                    // The opcode is forced to call because the original instance call may be
                    // callvirt.
                    c.opcode = OpCodes.Call;
                    c.operand = to;
                    n++;
                }
            if (n == 0)
                Plugin.Log.LogWarning("[Fox] не нашёл сброс предметов при захвате (игра обновилась?).");
            return code;
        }

        public static void DropOnGrab(PlayerControllerB player, Vector3 playerPosition, Vector3 itemsPosition,
            Vector3 itemsRotation, Vector3 cameraPosition, Vector3 cameraRotation)
        {
            // With the option off, the original method is called with the same arguments.
            if (!Plugin.Cfg.Active.FoxDropOnlyHeld)
            {
                player.DropAllHeldItemsAndSync(playerPosition, itemsPosition, itemsRotation, cameraPosition, cameraRotation);
                return;
            }
            // Only the object in hand is discarded, so a player with empty hands drops nothing.
            if (player.isHoldingObject && player.currentlyHeldObjectServer != null)
                player.DiscardHeldObject(false, null, default(Vector3), true);
        }
    }
}
