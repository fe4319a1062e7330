/*
 * Patches PingIt and ScalerCore types, found by name at runtime, so that ping markers behave on
 * resized and carried items. Bounds proxies named PingIt_BoundsProxy are refused or destroyed on
 * scaled objects, and the remaining proxy sizes are clamped per axis. Around each PingLabel
 * Update, a prefix widens the look angle for items the local player holds and records the typing
 * progress. The postfix restores the angle, and it puts the earlier progress back if progress fell
 * to zero within a grace window after the label was last typing. LastLookedAtUnscaledTime carries
 * that timing per label between frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ModpackFixes;

internal static class PingItFixModule
{
    private static ConfigEntry<bool>? _fixShrunkBounds;
    private static ConfigEntry<bool>? _fixCarriedFlicker;
    private static ConfigEntry<float>? _lookConeGraceSeconds;
    private static ConfigEntry<float>? _carriedLookAngle;

    /// <summary>
    /// Null when ScalerCore is absent; IsObjectScaled then relies on localScale alone.
    /// </summary>
    private static Type? _scaleControllerType;
    private static PropertyInfo? _scaleIsScaledProp;

    private static FieldInfo? _labelTargetField;
    private static FieldInfo? _labelLookAngleField;
    private static FieldInfo? _labelTypeProgressField;
    private static FieldInfo? _labelTextField;
    private static FieldInfo? _labelFullTextField;

    /// <summary>
    /// Keyed by the label's Unity instance ID, this holds the last unscaled time its typing
    /// progress was above 0.01. Unscaled time keeps the grace window independent of Time.timeScale.
    /// </summary>
    private static readonly Dictionary<int, float> LastLookedAtUnscaledTime = new();

    internal static void Init(ConfigFile config, Harmony harmony)
    {
        _fixShrunkBounds = config.Bind(
            "PingItFix",
            "FixShrunkBounds",
            true,
            "Prevent PingIt from attaching oversized bounds proxies to shrunk/scaled items and clamp oversized discover brackets.");

        _fixCarriedFlicker = config.Bind(
            "PingItFix",
            "FixCarriedFlicker",
            true,
            "Stop carried/held pinged items from flickering and re-typing their ping info label while moving.");

        _lookConeGraceSeconds = config.Bind(
            "PingItFix",
            "LookConeGraceSeconds",
            0.45f,
            new ConfigDescription(
                "Hysteresis grace window (seconds) before a brief look-away clears a typed PingLabel.",
                new AcceptableValueRange<float>(0f, 2f)));

        _carriedLookAngle = config.Bind(
            "PingItFix",
            "CarriedLookAngle",
            45f,
            new ConfigDescription(
                "Effective look cone half-angle (degrees) for an item currently grabbed by the local player.",
                new AcceptableValueRange<float>(5f, 180f)));

        // Optional: without ScaleController, no ApplyScale postfix is installed and IsScaled is
        // never read.
        _scaleControllerType = AccessTools.TypeByName("ScalerCore.ScaleController");
        if (_scaleControllerType != null)
        {
            _scaleIsScaledProp = AccessTools.Property(_scaleControllerType, "IsScaled");

            var scaleApply = AccessTools.Method(_scaleControllerType, "ApplyScale");
            if (scaleApply != null)
            {
                harmony.Patch(
                    scaleApply,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(ScaleApplyPostfix))));
            }
        }

        var pingItType = AccessTools.TypeByName("PingIt.PingIt");
        var pingLabelType = AccessTools.TypeByName("PingIt.PingLabel");

        if (pingItType != null)
        {
            // Patch whichever of the known proxy attach methods exist.
            foreach (var proxyMethodName in new[] { "AttachValuableBoundsProxy", "AttachBoundsProxy" })
            {
                // Each name that exists gets the same prefix; a missing one is skipped.
                var attachMethod = AccessTools.Method(pingItType, proxyMethodName, new[] { typeof(PhysGrabObject) });
                if (attachMethod == null)
                    continue;

                harmony.Patch(
                    attachMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(AttachBoundsProxyPrefix))));
            }

            var buildBounds = AccessTools.Method(
                pingItType,
                "BuildBoundsProxy",
                new[] { typeof(PhysGrabObject), typeof(Vector3), typeof(Vector3) });

            if (buildBounds != null)
            {
                harmony.Patch(
                    buildBounds,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(BuildBoundsProxyPrefix))));
            }
        }
        else
        {
            // Returning here leaves the PingLabel and ValuableDiscoverGraphic patches uninstalled,
            // while the ApplyScale postfix above may already be in place.
            Plugin.Log?.LogInfo("PingIt not found; PingItFixModule inactive.");
            return;
        }

        if (pingLabelType != null)
        {
            // Any of these may be null. The label patches check the three they need, and they skip
            // the text restore when the text fields are null.
            _labelTargetField = AccessTools.Field(pingLabelType, "_target");
            _labelLookAngleField = AccessTools.Field(pingLabelType, "_lookAngle");
            _labelTypeProgressField = AccessTools.Field(pingLabelType, "_typeProgress");
            _labelTextField = AccessTools.Field(pingLabelType, "_text");
            _labelFullTextField = AccessTools.Field(pingLabelType, "_fullText");

            var labelUpdate = AccessTools.Method(pingLabelType, "Update");
            if (labelUpdate != null)
            {
                // The prefix and postfix pair up through Harmony's __state, so the postfix undoes
                // exactly what its own prefix changed.
                harmony.Patch(
                    labelUpdate,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(PingLabelUpdatePrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(PingLabelUpdatePostfix))));
            }

            var labelDestroy = AccessTools.Method(pingLabelType, "OnDestroy");
            if (labelDestroy != null)
            {
                harmony.Patch(
                    labelDestroy,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(PingItFixModule),
                        nameof(PingLabelDestroyPostfix))));
            }
        }

        var discoverUpdateMethod = AccessTools.Method(
            typeof(ValuableDiscoverGraphic),
            "Update");

        if (discoverUpdateMethod != null)
        {
            harmony.Patch(
                discoverUpdateMethod,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(PingItFixModule),
                    nameof(DiscoverUpdatePrefix))));
        }

        Plugin.Log?.LogInfo("PingItFixModule: initialized shrunk-bounds and carried-label anti-flicker fixes.");
    }

    // Prevent huge PingIt proxies from being attached to shrunk items.
    private static bool AttachBoundsProxyPrefix(PhysGrabObject physGrab)
    {
        // For scaled objects, returning false skips PingIt's attach, and any proxy already under
        // the object is removed.
        if (_fixShrunkBounds?.Value != true || physGrab == null)
            return true;

        if (IsObjectScaled(physGrab))
        {
            DestroyPingProxyChildren(physGrab.transform);
            Plugin.LogVerbose($"PingItFix: skipped oversized bounds proxy on scaled object '{physGrab.name}'.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// There are three outcomes. A scaled object, or any lossyScale axis under 0.05 in magnitude,
    /// skips the build and clears proxies. A NaN or infinite x component of center or size skips
    /// the build without clearing. Otherwise each size axis is clamped to 0.05..3.5, e.g. (8, 0.01,
    /// 2) becomes (3.5, 0.05, 2), and the build runs with that size.
    /// </summary>
    private static bool BuildBoundsProxyPrefix(PhysGrabObject physGrab, Vector3 worldCenter, ref Vector3 worldSize)
    {
        if (_fixShrunkBounds?.Value != true || physGrab == null)
            return true;

        var lossy = physGrab.transform.lossyScale;
        if (IsObjectScaled(physGrab) || Mathf.Abs(lossy.x) < 0.05f || Mathf.Abs(lossy.y) < 0.05f || Mathf.Abs(lossy.z) < 0.05f)
        {
            DestroyPingProxyChildren(physGrab.transform);
            return false;
        }

        if (float.IsNaN(worldCenter.x) || float.IsInfinity(worldCenter.x) || float.IsNaN(worldSize.x) || float.IsInfinity(worldSize.x))
            return false;

        worldSize = new Vector3(
            Mathf.Clamp(worldSize.x, 0.05f, 3.5f),
            Mathf.Clamp(worldSize.y, 0.05f, 3.5f),
            Mathf.Clamp(worldSize.z, 0.05f, 3.5f));

        return true;
    }

    /// <summary>
    /// Runs after every ScaleController.ApplyScale and removes proxies under the rescaled object.
    /// </summary>
    private static void ScaleApplyPostfix(MonoBehaviour __instance)
    {
        if (_fixShrunkBounds?.Value != true || __instance == null)
            return;

        DestroyPingProxyChildren(__instance.transform);
    }

    /// <summary>
    /// Runs every frame for each discover graphic and removes proxies under a target that is
    /// scaled.
    /// </summary>
    private static void DiscoverUpdatePrefix(ValuableDiscoverGraphic __instance)
    {
        if (_fixShrunkBounds?.Value != true || __instance == null || __instance.target == null)
            return;

        if (IsObjectScaled(__instance.target))
            DestroyPingProxyChildren(__instance.target.transform);
    }

    /// <summary>
    /// __state stays null when the fix is off, a field is missing or the target is not a
    /// PhysGrabObject, and the postfix then does nothing for that call.
    /// </summary>
    private static void PingLabelUpdatePrefix(MonoBehaviour __instance, out PingLabelUpdateState? __state)
    {
        __state = null;
        if (_fixCarriedFlicker?.Value != true || __instance == null
            || _labelTargetField == null || _labelLookAngleField == null || _labelTypeProgressField == null)
            return;

        // The extra null test catches a destroyed Unity object, which passes the type pattern but
        // compares equal to null.
        if (_labelTargetField.GetValue(__instance) is not PhysGrabObject target || target == null)
            return;

        var originalLook = _labelLookAngleField.GetValue(__instance) is float v ? v : 0f;
        var prevProgress = _labelTypeProgressField.GetValue(__instance) is float p ? p : 0f;

        var state = new PingLabelUpdateState
        {
            Modified = true,
            OriginalLookAngle = originalLook,
            PrevTypeProgress = prevProgress
        };

        if (IsHeldByLocalPlayer(target))
        {
            var carried = _carriedLookAngle?.Value ?? 45f;
            // Max keeps a wider angle already set. For example, 30 with the default 45 becomes 45
            // for this Update only, while 60 stays 60.
            var stabilized = Mathf.Max(originalLook, carried);
            _labelLookAngleField.SetValue(__instance, stabilized);
        }

        __state = state;
    }

    private static void PingLabelUpdatePostfix(MonoBehaviour __instance, PingLabelUpdateState? __state)
    {
        if (__state == null || !__state.Modified || __instance == null
            || _labelLookAngleField == null || _labelTypeProgressField == null)
            return;

        // Restored first so the widened angle never persists past this Update.
        _labelLookAngleField.SetValue(__instance, __state.OriginalLookAngle);

        var current = _labelTypeProgressField.GetValue(__instance) is float c ? c : 0f;
        var id = __instance.GetInstanceID();
        var now = Time.unscaledTime;

        // Progress above 0.01 means the label is typing or fully typed, so its time is recorded
        // and nothing is restored.
        if (current > 0.01f)
        {
            LastLookedAtUnscaledTime[id] = now;
            return;
        }

        // A grace of 0.001 s or less turns the hold-over off.
        var grace = _lookConeGraceSeconds?.Value ?? 0.45f;
        if (grace <= 0.001f)
            return;

        // Only a drop from positive progress to zero during this Update is restored; a label
        // already at zero is left alone.
        if (__state.PrevTypeProgress <= 0.01f)
            return;

        // A restore does not refresh the timestamp, so repeated drops are bridged only until grace
        // after the last real positive reading. Example with grace 0.45: last seen at 10.0 s, a
        // drop at 10.3 s is restored, but a drop at 10.5 s stands.
        if (LastLookedAtUnscaledTime.TryGetValue(id, out var lastSeen) && now - lastSeen <= grace)
        {
            _labelTypeProgressField.SetValue(__instance, __state.PrevTypeProgress);
            var txt = _labelTextField?.GetValue(__instance) as TextMeshProUGUI;
            if (txt != null)
            {
                var full = _labelFullTextField?.GetValue(__instance) as string ?? string.Empty;
                if (!string.IsNullOrEmpty(full))
                {
                    txt.text = full;
                    // Shows the full string cut to the old progress truncated to an int, but at
                    // least 1; e.g. 7.8 shows 7 characters and 0.5 shows 1.
                    txt.maxVisibleCharacters = Mathf.Max(1, (int)__state.PrevTypeProgress);
                }
            }
        }
    }

    /// <summary>
    /// Removes the entry so the dictionary does not keep IDs of destroyed labels.
    /// </summary>
    private static void PingLabelDestroyPostfix(MonoBehaviour __instance)
    {
        if (__instance != null)
            LastLookedAtUnscaledTime.Remove(__instance.GetInstanceID());
    }

    /// <summary>
    /// True when any non-null entry in playerGrabbing is the local grabber.
    /// </summary>
    private static bool IsHeldByLocalPlayer(PhysGrabObject target)
    {
        var holders = target.playerGrabbing;
        if (holders == null || holders.Count == 0)
            return false;

        foreach (var holder in holders)
        {
            if (holder != null && holder.isLocal)
                return true;
        }

        return false;
    }

    /// <summary>
    /// An object counts as scaled when ScaleController reports IsScaled, or when any localScale
    /// axis differs from 1 by more than 0.08. For example, 0.9 counts (0.1 off) while 1.05 does
    /// not.
    /// </summary>
    private static bool IsObjectScaled(PhysGrabObject obj)
    {
        if (_scaleControllerType != null)
        {
            var controller = obj.GetComponent(_scaleControllerType);
            if (controller != null && _scaleIsScaledProp?.GetValue(controller) is true)
                return true;
        }

        var scale = obj.transform.localScale;
        return Mathf.Abs(scale.x - 1f) > 0.08f
               || Mathf.Abs(scale.y - 1f) > 0.08f
               || Mathf.Abs(scale.z - 1f) > 0.08f;
    }

    private static void DestroyPingProxyChildren(Transform root)
    {
        // Looks only at direct children and matches by exact name, so nested proxies are not
        // found.
        for (var i = root.childCount - 1; i >= 0; i--)
        {
            var child = root.GetChild(i);
            if (child != null && child.name == "PingIt_BoundsProxy")
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Carries the saved look angle and progress from PingLabelUpdatePrefix to its postfix for a
    /// single Update call.
    /// </summary>
    private sealed class PingLabelUpdateState
    {
        public bool Modified;
        public float OriginalLookAngle;
        public float PrevTypeProgress;
    }
}
