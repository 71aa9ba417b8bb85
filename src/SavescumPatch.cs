/*
 * Rewrites GameNetworkManager.SaveGameValues so that the savescum penalty threshold comes from
 * config rather than the constant 4. The transpiler finds the "TimesSavescumming" string in the
 * method's bytecode and replaces the first literal 4 after it with a call to Threshold, which is
 * evaluated on every save. If no match is found, it logs a warning and leaves the method
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PointGen
{
    // --- Штраф за сейвскам ---
    // Ванильный штраф срабатывает при пороге 4.
    // Делаем порог недостижимым. Порог находим в ByteCode MethodInfo.SaveGameValues по строке
    // "TimesSavescumming" — иначе патч устарел после обновления и просто выведет предупреждение.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
    internal static class SavescumPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            MethodInfo threshold = AccessTools.Method(typeof(SavescumPatch), nameof(Threshold));
            int patched = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldstr) continue;
                if (!(code[i].operand is string s) || !s.Contains("TimesSavescumming")) continue;
                // Only the 39 instructions after the string are searched, so a 4 used elsewhere in
                // the method is left alone, and only the first 4 found is replaced.
                for (int k = i + 1; k < Math.Min(code.Count, i + 40); k++)
                {
                    if (code[k].opcode != OpCodes.Ldc_I4_4) continue;
                    // The same instruction object is edited in place, so any labels on it still
                    // work. A parameterless static call pushes one int, just as ldc.i4.4 does, so
                    // the stack stays balanced.
                    code[k].opcode = OpCodes.Call;
                    code[k].operand = threshold;
                    patched++;
                    break;
                }
                if (patched > 0) break;
            }
            if (patched == 0)
                Plugin.Log.LogWarning(
                    "[Fix] Сейвскам: не нашёл проверку (игра обновилась?), штраф остаётся ванильным.");
            else Plugin.Log.LogInfo("[Fix] Штраф за сейвскам: патч применён.");
            return code;
        }

        /// <summary>
        /// The config is read on every call, so changing it takes effect without reapplying the
        /// patch. With the option on, the counter would have to reach int.MaxValue.
        /// </summary>
        public static int Threshold() =>
            Plugin.Cfg.RemoveSavescumPenalty.Value ? int.MaxValue : 4;
    }
}
