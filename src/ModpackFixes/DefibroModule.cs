/*
 * Turns the revive item into a rechargeable tool by attaching the game's own battery component and
 * a small state component to it, then using Harmony patches to gate its behaviour on the charge.
 * When a revive item starts, the battery is set up and seeded either from a saved stat or from
 * config. After that, the item's per-frame and equip methods are skipped while the battery is
 * depleted. A revive lets the native consume path run, but blocks stat removal and object
 * destruction, then writes the configured leftover charge. Battery updates feed back into the
 * state, so recharging to full makes the item usable again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ModpackFixes;

/// <summary>
/// Rechargeable Defibro built around the game's native battery implementation.
/// </summary>
internal static class DefibroModule
{
    /// <summary>
    /// Config entries are bound in Init; every reader falls back through ?. and a default, so the
    /// patches also behave if Init has not bound them yet.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _batteryBars;
    private static ConfigEntry<int> _chargeOnSpawn;
    private static ConfigEntry<int> _chargeAfterUse;

    /// <summary>
    /// Set only for the span of a ReviveAndDestroy call on the current thread, so
    /// StatsItemRemovePrefix can skip the stat removal it triggers without affecting other threads.
    /// </summary>
    [ThreadStatic] private static bool _suppressItemRemove;

    /// <summary>
    /// Reflection handles into private game members; any of them may be null if the member is not
    /// found, which is why every use goes through ?. or a null check.
    /// </summary>
    private static readonly FieldInfo ChargerListField = AccessTools.Field(typeof(ItemBattery), "chargerList");
    private static readonly Type BatteryChargerType = AccessTools.Inner(typeof(ItemBattery), "BatteryCharger");
    private static readonly FieldInfo UsesFullBarsField = AccessTools.Field(typeof(ItemBattery), "usesFullBars");
    private static readonly FieldInfo ItemInstanceNameField = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    private static readonly FieldInfo BatteryLifeIntField = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
    private static readonly FieldInfo CurrentBarsField = AccessTools.Field(typeof(ItemBattery), "currentBars");
    private static readonly FieldInfo BatteryColorMediumField = AccessTools.Field(typeof(ItemBattery), "batteryColorMedium");
    private static readonly FieldInfo BatteryAttributesField = AccessTools.Field(typeof(ItemBattery), "itemAttributes");
    private static readonly FieldInfo BatteryEquippableField = AccessTools.Field(typeof(ItemBattery), "itemEquippable");
    private static readonly FieldInfo BatteryPhysGrabField = AccessTools.Field(typeof(ItemBattery), "physGrabObject");
    private static readonly FieldInfo BatteryPhotonViewField = AccessTools.Field(typeof(ItemBattery), "photonView");
    private static readonly FieldInfo BatteryVisualLogicField = AccessTools.Field(typeof(ItemBattery), "batteryVisualLogic");
    private static readonly MethodInfo BatteryStateInitMethod = AccessTools.Method(typeof(ItemBattery), "BatteryStateInitialize");
    private static readonly MethodInfo SaveBatteryChargeMethod = AccessTools.Method(typeof(ItemBattery), "SaveBatteryCharge");

    private static readonly FieldInfo ReviveInReleaseSeqField = AccessTools.Field(typeof(ItemReviveItem), "isInReleaseSequence");
    private static readonly FieldInfo ReviveHasTargetField = AccessTools.Field(typeof(ItemReviveItem), "hasTarget");
    private static readonly FieldInfo RevivePlayerTargetField = AccessTools.Field(typeof(ItemReviveItem), "playerTarget");
    private static readonly MethodInfo ReviveHardResetVisualsMethod = AccessTools.Method(typeof(ItemReviveItem), "HardResetVisuals");

    /// <summary>
    /// Per-item flags kept beside the battery: IsDepleted gates the revive item, ReviveFired marks
    /// a revive in progress, and LastReviveRealtime anchors the destruction shield.
    /// </summary>
    internal sealed class DefibroBatteryState : MonoBehaviour
    {
        public bool IsDepleted;
        public bool ReviveFired;
        /// <summary>
        /// The -999 default puts the first comparison in DestroyPhysGrabPrefix about 1000 seconds
        /// away from any real timestamp, so the 4-second shield is inactive until a revive happens.
        /// </summary>
        public float LastReviveRealtime = -999f;
    }

    internal static void Init(ConfigFile config, Harmony harmony)
    {
        _enabled = config.Bind("RechargeableDefibro", "Enabled", true,
            "Make the Defibro rechargeable instead of single-use, keep it across revives/shops/levels, and block activation at 0 charges.");
        _batteryBars = config.Bind("RechargeableDefibro", "BatteryBars", 1,
            new ConfigDescription("Number of battery bars shown for the Defibro.",
                new AcceptableValueRange<int>(1, 6)));
        _chargeOnSpawn = config.Bind("RechargeableDefibro", "ChargeOnSpawn", 100,
            new ConfigDescription("Starting battery percentage when a Defibro has no saved charge.",
                new AcceptableValueRange<int>(0, 100)));
        _chargeAfterUse = config.Bind("RechargeableDefibro", "ChargeAfterUse", 0,
            new ConfigDescription("Battery percentage remaining after reviving a player.",
                new AcceptableValueRange<int>(0, 100)));

        harmony.Patch(AccessTools.Method(typeof(ItemReviveItem), "Start"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(ReviveStartPostfix))));

        // Methods that are not found are skipped rather than patched, so a missing method leaves
        // that path unguarded instead of failing the whole init.
        foreach (var methodName in new[] { "Update", "FixedUpdate", "HeldChanged", "EquipChanged" })
        {
            var method = AccessTools.Method(typeof(ItemReviveItem), methodName);
            if (method == null)
                continue;

            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(ReviveGuardedActionPrefix))));
        }

        var reviveAndDestroy = AccessTools.Method(typeof(ItemReviveItem), nameof(ItemReviveItem.ReviveAndDestroy));
        if (reviveAndDestroy != null)
        {
            // The finalizer runs whether ReviveAndDestroy returns or throws, so the suppression
            // flag set in the prefix is always cleared.
            harmony.Patch(reviveAndDestroy,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(ReviveAndDestroyPrefix))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(ReviveAndDestroyFinalizer))));
        }

        var itemRemove = AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ItemRemove), new[] { typeof(string) });
        if (itemRemove != null)
        {
            harmony.Patch(itemRemove,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(StatsItemRemovePrefix))));
        }

        foreach (var name in new[] { "DestroyPhysGrabObject", "DestroyPhysGrabObjectRPC" })
        {
            var method = AccessTools.Method(typeof(PhysGrabObject), name);
            if (method == null)
                continue;

            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(DestroyPhysGrabPrefix))));
        }

        foreach (var name in new[] { "BatteryLookAt", "BatteryUpdateBars", "BatteryChargingVisuals" })
        {
            var method = AccessTools.Method(typeof(ItemBattery), name);
            if (method == null)
                continue;

            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(NullVisualGuardPrefix))));
        }

        // These postfixes re-derive the bar count and depleted state after any charge change,
        // which is how charging from outside this module re-enables the item.
        foreach (var name in new[] { "Update", "ChargeBattery", "ReceiveCharge", "SetBatteryLife" })
        {
            var method = AccessTools.Method(typeof(ItemBattery), name);
            if (method == null)
                continue;

            harmony.Patch(method,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(DefibroModule), nameof(BatteryPostUpdatePostfix))));
        }

        Plugin.Log?.LogInfo("DefibroModule: initialized v0.5.4-native Rechargeable Defibro.");
    }

    private static void ReviveStartPostfix(ItemReviveItem __instance)
    {
        if (_enabled?.Value != true || __instance == null)
            return;

        // An existing state component is reused so repeated Start calls keep their flags.
        var state = __instance.GetComponent<DefibroBatteryState>();
        if (state == null)
            state = __instance.gameObject.AddComponent<DefibroBatteryState>();

        var battery = __instance.GetComponent<ItemBattery>();
        bool addedBattery = false;
        // Only a battery added here is seeded with a charge below; a battery already on the prefab
        // keeps whatever life it has.
        if (battery == null)
        {
            battery = __instance.gameObject.AddComponent<ItemBattery>();
            addedBattery = true;
        }

        // Clamped again even though the config range is 1 to 6, since the fallback path and
        // hand-edited values bypass the range.
        int bars = Mathf.Clamp(_batteryBars?.Value ?? 1, 1, 6);
        battery.batteryBars = bars;
        battery.autoDrain = false;
        battery.batteryDrainRate = 0f;
        battery.isUnchargable = false;
        battery.hasBatteryVisuals = false;
        battery.batteryActive = false;
        battery.onlyShowWhenItemToggleIsOn = false;
        battery.batteryColor = new Color(0.25f, 1f, 0.45f, 1f);
        BatteryColorMediumField?.SetValue(battery, new Color(1f, 0.85f, 0.15f, 1f));

        EnsureBatteryReferences(battery);

        if (addedBattery)
        {
            // The config percentage is the default, and a saved stat under this item's instance
            // name overrides it; for example, a saved 40 yields 40% even if ChargeOnSpawn is 100.
            int spawnCharge = Mathf.Clamp(_chargeOnSpawn?.Value ?? 100, 0, 100);
            var attributes = __instance.GetComponent<ItemAttributes>();
            string itemName = attributes != null
                ? (ItemInstanceNameField?.GetValue(attributes) as string ?? string.Empty)
                : string.Empty;

            if (!string.IsNullOrEmpty(itemName))
            {
                var stats = StatsManager.instance;
                if (stats != null && stats.itemStatBattery != null && stats.itemStatBattery.TryGetValue(itemName, out int saved))
                    spawnCharge = Mathf.Clamp(saved, 0, 100);
            }

            battery.batteryLife = spawnCharge;
            // Invoked after batteryLife is set so the native initialisation sees the chosen
            // charge.
            BatteryStateInitMethod?.Invoke(battery, null);
        }

        SyncBatteryInts(battery);
        state.IsDepleted = IsBatteryDepleted(battery);

        // A depleted item starts with no revive target or active visuals.
        if (state.IsDepleted)
            ClearTargetAndVisuals(__instance);

        Plugin.LogVerbose($"Defibro Start: life={battery.batteryLife:0.#}%, depleted={state.IsDepleted}, bars={battery.batteryBars}.");
    }

    /// <summary>
    /// Prefix for Update, FixedUpdate, HeldChanged and EquipChanged: it syncs state on every call,
    /// so a recharge is noticed here too, and it returns false to skip the original while depleted.
    /// </summary>
    private static bool ReviveGuardedActionPrefix(ItemReviveItem __instance)
    {
        if (_enabled?.Value != true || __instance == null)
            return true;

        var state = __instance.GetComponent<DefibroBatteryState>();
        var battery = __instance.GetComponent<ItemBattery>();
        // Items without both components run unchanged.
        if (state == null || battery == null)
            return true;

        SyncStateFromBattery(__instance, battery, state);

        if (!state.IsDepleted)
            return true;

        ClearTargetAndVisuals(__instance);
        return false;
    }

    private static bool ReviveAndDestroyPrefix(ItemReviveItem __instance)
    {
        if (_enabled?.Value != true || __instance == null)
            return true;

        // If the battery is missing, the state cannot be synced and a new state is not depleted,
        // so the revive proceeds.
        var state = __instance.GetComponent<DefibroBatteryState>() ?? __instance.gameObject.AddComponent<DefibroBatteryState>();
        var battery = __instance.GetComponent<ItemBattery>();
        if (battery != null)
            SyncStateFromBattery(__instance, battery, state);

        if (state.IsDepleted)
        {
            ClearTargetAndVisuals(__instance);
            Plugin.LogVerbose("Blocked Defibro ReviveAndDestroy while depleted (0 charges).");
            return false;
        }

        // ReviveFired tells the finalizer that the original actually ran and opens the destruction
        // shield together with the timestamp.
        state.ReviveFired = true;
        state.LastReviveRealtime = Time.realtimeSinceStartup;
        _suppressItemRemove = true;
        return true;
    }

    private static void ReviveAndDestroyFinalizer(ItemReviveItem __instance)
    {
        _suppressItemRemove = false;

        // The flag is cleared before this early return so it can never remain set.
        if (_enabled?.Value != true || __instance == null)
            return;

        var state = __instance.GetComponent<DefibroBatteryState>();
        if (state == null || !state.ReviveFired)
            return;

        state.ReviveFired = false;
        // Marked depleted first so visuals are cleared, then recomputed from the leftover charge:
        // with one bar, ChargeAfterUse 100 leaves the item usable, while 50 is below 99 and keeps
        // it depleted.
        state.IsDepleted = true;
        ClearTargetAndVisuals(__instance);

        var physGrab = __instance.GetComponent<PhysGrabObject>();
        // The consume path may have flagged the object dead; clearing it keeps the item in play.
        if (physGrab != null)
            physGrab.dead = false;

        var battery = __instance.GetComponent<ItemBattery>();
        if (battery != null)
        {
            int remain = Mathf.Clamp(_chargeAfterUse?.Value ?? 0, 0, 100);
            ApplyBatteryLifeNow(battery, remain);
            state.IsDepleted = IsBatteryDepleted(battery);
        }

        Plugin.Log?.LogInfo("DefibroModule: revive completed — battery set to 0%, preserved in StatsManager.");
    }

    /// <summary>
    /// Returning false skips StatsManager.ItemRemove, so the revive item keeps its saved entry
    /// while a revive is being consumed.
    /// </summary>
    private static bool StatsItemRemovePrefix()
    {
        return !_suppressItemRemove;
    }

    private static bool DestroyPhysGrabPrefix(PhysGrabObject __instance)
    {
        if (_enabled?.Value != true || __instance == null)
            return true;

        if (__instance.GetComponent<ItemReviveItem>() == null)
            return true;

        var state = __instance.GetComponent<DefibroBatteryState>();
        if (state == null)
            return true;

        // Destruction is refused while a revive is in progress or for 4 real seconds after it; for
        // example, a revive at 100.0 blocks a destroy call at 102.5 but allows one at 104.1.
        const float shieldSeconds = 4f;
        bool inWindow = state.ReviveFired
            || (Time.realtimeSinceStartup - state.LastReviveRealtime) < shieldSeconds;
        if (!inWindow)
            return true;

        __instance.dead = false;
        Plugin.LogVerbose("DefibroModule: prevented post-revive PhysGrabObject destruction.");
        return false;
    }

    /// <summary>
    /// Skips the native look-at, bar and charging-visual methods when no BatteryVisualLogic is
    /// attached; for revive items it still refreshes the integer bar fields those methods would
    /// keep current.
    /// </summary>
    private static bool NullVisualGuardPrefix(ItemBattery __instance)
    {
        if (__instance == null)
            return false;

        var visual = BatteryVisualLogicField?.GetValue(__instance) as BatteryVisualLogic;
        if (visual == null)
        {
            if (IsDefibroBattery(__instance))
                SyncBatteryInts(__instance);
            return false;
        }

        return true;
    }

    private static void BatteryPostUpdatePostfix(ItemBattery __instance)
    {
        if (_enabled?.Value != true || __instance == null || !IsDefibroBattery(__instance))
            return;

        var revive = __instance.GetComponent<ItemReviveItem>();
        var state = __instance.GetComponent<DefibroBatteryState>();
        if (revive == null || state == null)
            return;

        SyncBatteryInts(__instance);
        SyncStateFromBattery(revive, __instance, state);
    }

    // ----- native battery references / bars -----

    private static void EnsureBatteryReferences(ItemBattery battery)
    {
        // The charger list is built through MakeGenericType because the element type is a nested
        // type reached only by reflection.
        if (ChargerListField != null && ChargerListField.GetValue(battery) == null && BatteryChargerType != null)
        {
            var chargerListType = typeof(List<>).MakeGenericType(BatteryChargerType);
            ChargerListField.SetValue(battery, Activator.CreateInstance(chargerListType));
        }

        // Each native reference that is still null is filled from a sibling component on the same
        // object.
        if (BatteryAttributesField?.GetValue(battery) == null)
            BatteryAttributesField?.SetValue(battery, battery.GetComponent<ItemAttributes>());
        if (BatteryEquippableField?.GetValue(battery) == null)
            BatteryEquippableField?.SetValue(battery, battery.GetComponent<ItemEquippable>());
        if (BatteryPhysGrabField?.GetValue(battery) == null)
            BatteryPhysGrabField?.SetValue(battery, battery.GetComponent<PhysGrabObject>());
        if (BatteryPhotonViewField?.GetValue(battery) == null)
            BatteryPhotonViewField?.SetValue(battery, battery.GetComponent<PhotonView>());
    }

    private static bool IsDefibroBattery(ItemBattery battery)
    {
        return battery.GetComponent<ItemReviveItem>() != null;
    }

    /// <summary>
    /// A single-bar battery counts as depleted below 99%, so 98.7 is empty; with more bars it is
    /// depleted only when the computed bar count is 0.
    /// </summary>
    private static bool IsBatteryDepleted(ItemBattery battery)
    {
        if (battery.batteryBars <= 1)
            return battery.batteryLife < 99f;

        return ComputeBarsInt(battery) <= 0;
    }

    /// <summary>
    /// Rounds the life fraction to a bar count: 40% of 3 bars is 1.2, giving 1, and 10% of 6 bars
    /// is 0.6, giving 1. When usesFullBars is false, any positive charge keeps at least one bar, so
    /// 5% of 3 bars becomes 1 instead of 0.
    /// </summary>
    private static int ComputeBarsInt(ItemBattery battery)
    {
        int bars = Mathf.Max(1, battery.batteryBars);
        float life = Mathf.Clamp(battery.batteryLife, 0f, 100f);

        // Values at or below 0.01 count as empty regardless of the usesFullBars setting.
        if (life <= 0.01f)
            return 0;

        int barCount = Mathf.RoundToInt((life / 100f) * bars);
        if (UsesFullBarsField?.GetValue(battery) is bool usesFullBars && usesFullBars == false && barCount == 0 && life > 0.01f)
            barCount = 1;

        return Mathf.Clamp(barCount, 0, bars);
    }

    /// <summary>
    /// Both native integer fields receive the same bar count, so the rest of the game reads a
    /// consistent value.
    /// </summary>
    private static void SyncBatteryInts(ItemBattery battery)
    {
        int bars = ComputeBarsInt(battery);
        BatteryLifeIntField?.SetValue(battery, bars);
        CurrentBarsField?.SetValue(battery, bars);
    }

    private static void SyncStateFromBattery(ItemReviveItem revive, ItemBattery battery, DefibroBatteryState state)
    {
        // A full recharge restores revive, not just visuals.
        if (state.IsDepleted && battery.batteryLife >= 99.5f)
        {
            // Snapping 99.5 or more to exactly 100 keeps the single-bar test below 99 from
            // treating a nearly full charge as empty; for example, 99.6 becomes 100 and re-arms
            // the item.
            battery.batteryLife = 100f;
            SyncBatteryInts(battery);
            state.IsDepleted = false;
            state.ReviveFired = false;

            var revivePhys = revive.GetComponent<PhysGrabObject>();
            if (revivePhys != null)
                revivePhys.dead = false;

            ReviveHardResetVisualsMethod?.Invoke(revive, null);
            // The full charge is saved at once so it persists with the item.
            SaveBatteryChargeMethod?.Invoke(battery, null);
            Plugin.Log?.LogInfo("DefibroModule: Defibro recharged to 100% — ready to revive again.");
            return;
        }

        // This branch catches a charge drop while the item is armed and disarms it; it only runs
        // when the recharge branch above did not return.
        if (!state.IsDepleted && IsBatteryDepleted(battery))
        {
            state.IsDepleted = true;
            ClearTargetAndVisuals(revive);
        }
    }

    private static void ApplyBatteryLifeNow(ItemBattery battery, int lifePercent)
    {
        // Applied locally first so this client's state is correct immediately, even when not
        // master.
        float life = Mathf.Clamp(lifePercent, 0, 100);
        battery.batteryLife = life;
        SyncBatteryInts(battery);

        // Only the master client or a single player pushes the value through the native setter,
        // saves it and updates the stats.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            battery.SetBatteryLife((int)life);
            SaveBatteryChargeMethod?.Invoke(battery, null);

            var attributes = battery.GetComponent<ItemAttributes>();
            string itemName = attributes != null
                ? (ItemInstanceNameField?.GetValue(attributes) as string ?? string.Empty)
                : string.Empty;

            // The battery stat is written only outside the shop and only when the item has an
            // instance name.
            if (!string.IsNullOrEmpty(itemName) && StatsManager.instance != null && !SemiFunc.RunIsShop())
                StatsManager.instance.ItemUpdateStatBattery(itemName, (int)life, false);
        }
    }

    private static void ClearTargetAndVisuals(ItemReviveItem revive)
    {
        // Clears the release sequence and the target, then resets the visuals, so a blocked item
        // shows nothing half-active.
        ReviveInReleaseSeqField?.SetValue(revive, false);
        ReviveHasTargetField?.SetValue(revive, false);
        RevivePlayerTargetField?.SetValue(revive, null);
        ReviveHardResetVisualsMethod?.Invoke(revive, null);
    }
}
