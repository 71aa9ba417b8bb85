/*
 * Widens night vision and thins fog by config multipliers, each floored at 0.1. Night vision is
 * scaled once per light. Weather fog is scaled after the game sets the weather, and zone fog when
 * each reverb trigger starts. The indoor fog object is switched off after the enemy list refresh
 * when configured. VolumeFogScanner must exist for scans to happen: it rescans Volume profiles
 * after each scene load and remembers which profiles it already scaled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace PointGen;

/// <summary>
/// Общий множитель видимости сквозь туман из настроек (не меньше 0.1).
/// </summary>
internal static class Visibility
{
    /// <summary>
    /// The 0.1 floor keeps fog values from being multiplied to zero or below; a setting of 0.5
    /// halves meanFreePath and fogEnabledAmount.
    /// </summary>
    public static float FogFactor => Math.Max(0.1f, Plugin.Cfg.FogVisibilityMult.Value);
}

/// <summary>
/// Ночное зрение: при первой активации фонаря запоминаем его исходные дальность
/// и яркость и умножаем их на множители из настроек. Повторные вызовы
/// SetNightVisionEnabled уже обработанный фонарь не трогают.
/// </summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.SetNightVisionEnabled))]
internal static class NightVisionPatch
{
    /// <summary>
    /// Keyed by the light: being present marks it as already scaled, and the stored values are the
    /// unscaled ones. Nothing here removes entries.
    /// </summary>
    private static readonly Dictionary<Light, Orig> Originals = new();

    private struct Orig
    {
        public float Range; // HDAdditionalLightData.range перекрывает Light.range
        public float Intensity;
    }

    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
    {
        try
        {
            var l = __instance.nightVision;
            // Skipping known lights keeps repeated toggles from compounding: a range of 10 with
            // multiplier 2 stays at 20 instead of growing to 40, then 80.
            if (l == null || Originals.ContainsKey(l)) return;

            // When HDRP's additional data is present, values are read and written there; otherwise
            // the plain Light fields are used.
            var d = l.GetComponent<HDAdditionalLightData>();
            var orig = new Orig
            {
                Range = d != null ? d.range : l.range,
                Intensity = d != null ? d.intensity : l.intensity,
            };
            Originals[l] = orig;

            float rm = Math.Max(0.1f, Plugin.Cfg.NightVisionRangeMult.Value);
            float im = Math.Max(0.1f, Plugin.Cfg.NightVisionIntensityMult.Value);
            if (d != null)
            {
                d.range = orig.Range * rm;
                d.intensity = orig.Intensity * im;
            }
            else
            {
                l.range = orig.Range * rm;
                l.intensity = orig.Intensity * im;
            }
            Plugin.Debug($"[Vision] ночное зрение: дальность {orig.Range:0.#} -> {orig.Range * rm:0.#}, яркость x{im}");
        }
        catch (Exception e) { Plugin.Log.LogError("[Vision] NightVisionPatch: " + e); }
    }
}

/// <summary>
/// Туманная погода: meanFreePath тумана погоды умножается на множитель из настроек
/// после того, как игра выставила параметры погоды.
/// </summary>
[HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetWeatherBasedOnVariables))]
internal static class FoggyWeatherPatch
{
    private static void Postfix(TimeOfDay __instance)
    {
        try
        {
            // Only foggy weather is changed, and the multiplier applies to whatever meanFreePath
            // the game's call left in place.
            if (__instance.currentLevelWeather != LevelWeatherType.Foggy) return;
            var w = __instance.foggyWeather;
            if (w == null) return;
            float orig = w.parameters.meanFreePath;
            w.parameters.meanFreePath = orig * Math.Max(0.1f, Plugin.Cfg.FoggyWeatherMult.Value);
            Plugin.Debug($"[Vision] туманная погода: {orig:0.#} -> {w.parameters.meanFreePath:0.#}");
        }
        catch (Exception e) { Plugin.Log.LogError("[Vision] FoggyWeatherPatch: " + e); }
    }
}

/// <summary>
/// Локальный туман зон: у триггеров внутри здания он отключается, если туман
/// в здании убран настройкой; иначе fogEnabledAmount умножается на общий множитель.
/// </summary>
[HarmonyPatch(typeof(AudioReverbTrigger), "Start")]
internal static class ZoneFogPatch
{
    private static void Postfix(AudioReverbTrigger __instance)
    {
        if (__instance.localFog == null) return;
        // туман в самом здании выключает IndoorFogPatch
        if (__instance.insideLighting && Plugin.Cfg.RemoveIndoorFog.Value)
        {
            // Inside the building, with indoor fog removal on, the zone's local fog is switched
            // off instead of scaled.
            __instance.toggleLocalFog = false;
            return;
        }
        // Uses the same factor as the Volume profile fog.
        __instance.fogEnabledAmount *= Visibility.FogFactor;
    }
}

/// <summary>
/// Postfix on RefreshEnemiesList. When RemoveIndoorFog is on and the indoor fog object is active,
/// it is deactivated; the activeSelf check means the debug line is written only when something
/// changed.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
internal static class IndoorFogPatch
{
    // после RefreshEnemiesList выключаем туман в здании, если игра его включила
    private static void Postfix(RoundManager __instance)
    {
        try
        {
            if (!Plugin.Cfg.RemoveIndoorFog.Value || __instance.indoorFog == null) return;
            var o = __instance.indoorFog.gameObject;
            if (o.activeSelf)
            {
                o.SetActive(false);
                Plugin.Debug("[Vision] выпал туман в здании — выключен");
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[Vision] IndoorFogPatch: " + e); }
    }
}

/// <summary>
/// Туман в профилях Volume: после загрузки сцены и по запросу проходим по всем Volume
/// и умножаем meanFreePath тумана каждого профиля на общий множитель, по разу на профиль.
/// </summary>
internal class VolumeFogScanner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; RequestScan does nothing while it is null.
    /// </summary>
    private static VolumeFogScanner _instance;
    /// <summary>
    /// Profiles already handled. Scaling multiplies the current value, so a second pass over the
    /// same profile would compound it.
    /// </summary>
    private readonly HashSet<VolumeProfile> _done = new();
    private readonly List<float> _scheduled = new();

    private void Awake()
    {
        _instance = this;
        // после загрузки сцены проходим через 1 и через 4 секунды
        UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
            (_, _) => RequestScan(1f, 4f);
    }

    // ставит проходы через заданные задержки (в секундах)
    public static void RequestScan(params float[] delays)
    {
        if (_instance == null) return;
        // Unscaled time means pauses or time-scale changes do not delay scans.
        foreach (var d in delays) _instance._scheduled.Add(Time.unscaledTime + d);
    }

    private void Update()
    {
        if (_scheduled.Count == 0) return;
        bool due = false;
        // Iterating backwards lets due entries be removed in place; several due at once still
        // trigger only one scan.
        for (int i = _scheduled.Count - 1; i >= 0; i--)
            if (Time.unscaledTime >= _scheduled[i]) { _scheduled.RemoveAt(i); due = true; }
        if (due) Scan();
    }

    private void Scan()
    {
        // With a factor of 1 the scan exits before marking any profile, so a later factor change
        // can still apply.
        if (Math.Abs(Visibility.FogFactor - 1f) < 0.001f) return; // множитель 1: не трогаем

        try
        {
            foreach (var vol in FindObjectsOfType<Volume>())
            {
                var p = vol.sharedProfile;
                if (p == null || _done.Contains(p)) continue;
                // Marked before the Fog check, so profiles without Fog are not looked at again.
                _done.Add(p);

                if (!p.TryGet<Fog>(out var fog) || fog == null) continue;
                float orig = fog.meanFreePath.value;
                fog.meanFreePath.value = orig * Visibility.FogFactor;
                Plugin.Debug($"[Vision] туман '{p.name}': {orig:0.#} -> {fog.meanFreePath.value:0.#}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Vision] VolumeFogScanner: " + e);
            // Disabling the component stops Update, so no further scans run.
            enabled = false; // не сыпать ошибками за каждый проход
        }
    }
}
