/*
 * Fills missing DawnInfo on runtime EnemyType copies by gathering the spawn-list entries of the
 * levels the game currently knows about and handing them to one shared DawnInfoCloneRepairEngine.
 * TryApply binds the reflective accessor and resolves the three game methods. Only after both
 * succeed does it store the engine and logger in static fields; until then every hook and every
 * RepairClonedEnemyTypes call returns 0 without doing work. Each pass turns EnemyTypes into
 * EnemyTypeCandidate values carrying the prefab and the prefab's EnemyAI.enemyType. The engine
 * requests the full loaded set at most once per pass, and only when some candidate's canonical
 * EnemyType yields no DawnInfo. Errors inside a pass are logged and counted as zero repairs, so
 * the hooked game methods still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Repairs DawnLib's <c>IDawnObject.DawnInfo</c> on EnemyTypes that have been
    /// instantiated at runtime (for example <c>MaskedPlayerEnemy(Clone)</c>) and
    /// therefore carry no DawnInfo.
    ///
    /// The fix collects the EnemyTypes from the level spawn lists on three lifecycle
    /// hooks (<c>TimeOfDay.Start</c>, <c>RoundManager.LoadNewLevel</c> Prefix,
    /// and <c>RoundManager.BeginEnemySpawning</c> Prefix). For each one without
    /// DawnInfo it copies the DawnInfo of the prefab's canonical EnemyType or, failing
    /// that, of a loaded EnemyType (found via <c>Resources.FindObjectsOfTypeAll</c>)
    /// that shares the enemy prefab or the <c>enemyName</c>, and writes it back
    /// through <c>IDawnObject</c> via cached reflection — no compile-time
    /// reference to DawnLib is required.
    /// </summary>
    internal sealed class DawnEnemyInfoCloneRepairFix : IFixModule
    {
        /// <summary>
        /// Listed in RequiredPluginGuids, so FixModuleRunner skips this module unless a plugin with
        /// this GUID is loaded.
        /// </summary>
        public const string DawnLibPluginGuid = "com.github.teamxiaolan.dawnlib";
        /// <summary>
        /// Returned as Id, so it is both the config key and the bracketed prefix of every log
        /// message this module writes.
        /// </summary>
        public const string ModuleConfigKey = "CopyDawnInfoToClonedEnemyTypes";

        /// <summary>
        /// Non-null exactly when TryApply has succeeded. IsActive and RepairClonedEnemyTypes read
        /// it, and ResetForTesting clears it. Holding it statically lets the static Harmony patch
        /// methods reach it, and keeps the engine's once-per-clone log table alive across passes.
        /// </summary>
        private static DawnInfoCloneRepairEngine _activeEngine;
        /// <summary>
        /// Always read through ?., so while it is null, logging is skipped rather than throwing.
        /// </summary>
        private static ManualLogSource _logger;

        public IReadOnlyList<string> RequiredPluginGuids { get; } = new[] { DawnLibPluginGuid };

        public string Id { get { return ModuleConfigKey; } }

        public string ConfigDescription
        {
            get
            {
                return "Copies DawnLib's DawnEnemyInfo metadata onto runtime-cloned EnemyType " +
                       "assets (such as Mirage's MaskedPlayerEnemy(Clone)) so DawnLib, " +
                       "FacilityMeltdown, and other DawnEnemyInfo consumers do not throw " +
                       "NullReferenceException on the host.";
            }
        }

        /// <summary>
        /// Lets other modules, such as the meltdown guard, check whether a repair pass would do
        /// anything before they call RepairClonedEnemyTypes.
        /// </summary>
        public static bool IsActive
        {
            get { return _activeEngine != null; }
        }

        /// <summary>
        /// Returns the module to its inactive state. Harmony patches already applied stay in place,
        /// but each of their passes then returns 0.
        /// </summary>
        internal static void ResetForTesting()
        {
            _activeEngine = null;
            _logger = null;
        }

        /// <summary>
        /// Returns false without touching static state when the DawnInfo accessor or any of the
        /// three hook targets cannot be resolved. On success the engine is stored before any patch
        /// is applied, so the first hooked call already finds it.
        /// </summary>
        public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
        {
            DawnInfoPropertyAccessor accessor;
            string accessorFailureReason;
            if (!DawnInfoPropertyAccessor.TryCreate(pluginDetector, out accessor, out accessorFailureReason) || accessor == null)
            {
                statusMessage = "could not bind DawnLib IDawnObject.DawnInfo (" + accessorFailureReason + ")";
                return false;
            }

            MethodInfo timeOfDayStart = AccessTools.Method(typeof(TimeOfDay), "Start");
            // The explicit parameter list selects the (int, SelectableLevel) overload. Harmony
            // hands its SelectableLevel argument to the prefix by the parameter name newLevel.
            MethodInfo roundManagerLoadNewLevel = AccessTools.Method(
                typeof(RoundManager), "LoadNewLevel", new[] { typeof(int), typeof(SelectableLevel) });
            MethodInfo roundManagerBeginEnemySpawning =
                AccessTools.Method(typeof(RoundManager), "BeginEnemySpawning");

            if (timeOfDayStart == null || roundManagerLoadNewLevel == null || roundManagerBeginEnemySpawning == null)
            {
                statusMessage = "one or more Lethal Company lifecycle methods (TimeOfDay.Start / " +
                                "RoundManager.LoadNewLevel / RoundManager.BeginEnemySpawning) were not found";
                return false;
            }

            _logger = logger;
            // UnityObjectEquals is the prefab comparer, so fallback prefab matching uses Unity's
            // object equality instead of plain reference identity.
            _activeEngine = new DawnInfoCloneRepairEngine(accessor, UnityObjectEquals);

            MethodInfo postfixMethod = typeof(DawnEnemyInfoCloneRepairFix).GetMethod(
                nameof(TimeOfDayStartPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            // Priority.Last runs this postfix after the other postfixes on TimeOfDay.Start, so it
            // sees any spawn-list changes they make.
            var postfix = new HarmonyMethod(postfixMethod) { priority = Priority.Last };

            MethodInfo loadNewLevelPrefixMethod = typeof(DawnEnemyInfoCloneRepairFix).GetMethod(
                nameof(RoundManagerLoadNewLevelPrefix), BindingFlags.NonPublic | BindingFlags.Static);
            // Priority.First is ahead of Priority.Normal, the default, so DawnInfo is filled
            // before most other prefixes on these methods run.
            var loadNewLevelPrefix = new HarmonyMethod(loadNewLevelPrefixMethod) { priority = Priority.First };

            MethodInfo beginEnemySpawningPrefixMethod = typeof(DawnEnemyInfoCloneRepairFix).GetMethod(
                nameof(RoundManagerBeginEnemySpawningPrefix), BindingFlags.NonPublic | BindingFlags.Static);
            var beginEnemySpawningPrefix = new HarmonyMethod(beginEnemySpawningPrefixMethod) { priority = Priority.First };

            harmony.Patch(timeOfDayStart, postfix: postfix);
            harmony.Patch(roundManagerLoadNewLevel, prefix: loadNewLevelPrefix);
            harmony.Patch(roundManagerBeginEnemySpawning, prefix: beginEnemySpawningPrefix);

            statusMessage = "hooked TimeOfDay.Start (with deferred post-MonoMod frame pass), " +
                            "RoundManager.LoadNewLevel, and RoundManager.BeginEnemySpawning.";
            return true;
        }

        /// <summary>
        /// Runs a full candidate scan and donor-copy pass. Exposed for Harmony hooks and
        /// for unit tests; returns the number of clones repaired (0 if the fix is not
        /// active or no injection was performed).
        /// </summary>
        public static int RepairClonedEnemyTypes(SelectableLevel? additionalLevel = null)
        {
            // Reading the field once keeps the null check and the call on the same engine, even if
            // ResetForTesting runs in between.
            DawnInfoCloneRepairEngine engine = _activeEngine;
            if (engine == null)
            {
                return 0;
            }

            try
            {
                List<EnemyTypeCandidate> levelCandidates = CollectLevelEnemyCandidates(additionalLevel);
                // With no spawn-list entries there is nothing to repair, so the
                // FindObjectsOfTypeAll scan is never triggered.
                if (levelCandidates.Count == 0)
                {
                    return 0;
                }

                // CollectAllLoadedEnemyTypes is passed uncalled; the engine invokes it at most
                // once per pass. The log callback fires only the first time a given instance is
                // repaired, so later passes over the same instance stay quiet.
                return engine.RepairCandidates(
                    levelCandidates,
                    CollectAllLoadedEnemyTypes,
                    (string message) => _logger?.LogInfo("[" + ModuleConfigKey + "] " + message));
            }
            catch (Exception ex)
            {
                // Any failure, including exceptions from the reflective DawnInfo calls, becomes a
                // warning and a result of 0, so the exception never reaches the hooked game
                // method.
                _logger?.LogWarning(
                    string.Format("[{0}] Unexpected error while scanning cloned EnemyTypes: {1}", ModuleConfigKey, ex));
                return 0;
            }
        }

        /// <summary>
        /// Runs one pass immediately, then schedules a second pass one frame later on TimeOfDay's
        /// coroutine runner. The second pass picks up EnemyTypes added to the levels after Start
        /// returns.
        /// </summary>
        private static void TimeOfDayStartPostfix(TimeOfDay __instance)
        {
            RepairClonedEnemyTypes();

            // StartCoroutine needs a live MonoBehaviour to host the deferred pass, hence the
            // check.
            if (__instance != null)
            {
                __instance.StartCoroutine(DeferredTimeOfDayRepair());
            }
        }

        private static IEnumerator DeferredTimeOfDayRepair()
        {
            // Yielding null resumes on the next frame, so the second pass sees changes made during
            // the rest of the current frame.
            yield return null;
            RepairClonedEnemyTypes();
        }

        /// <summary>
        /// newLevel is passed in so its spawn lists are scanned even if it is not yet
        /// RoundManager.currentLevel.
        /// </summary>
        private static void RoundManagerLoadNewLevelPrefix(SelectableLevel newLevel)
        {
            RepairClonedEnemyTypes(newLevel);
        }

        private static void RoundManagerBeginEnemySpawningPrefix()
        {
            RepairClonedEnemyTypes();
        }

        /// <summary>
        /// Duplicates are expected here. The additional level and the current level can also appear
        /// in StartOfRound.levels, and one EnemyType can sit in several lists. The engine drops
        /// repeated instances by reference.
        /// </summary>
        private static List<EnemyTypeCandidate> CollectLevelEnemyCandidates(SelectableLevel? additionalLevel)
        {
            var candidates = new List<EnemyTypeCandidate>();
            if (additionalLevel != null)
            {
                AddSelectableLevelEnemies(additionalLevel, candidates);
            }

            // Either singleton can be null, so each source is optional and an empty list is a
            // valid result.
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager != null && roundManager.currentLevel != null)
            {
                AddSelectableLevelEnemies(roundManager.currentLevel, candidates);
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound != null && startOfRound.levels != null)
            {
                foreach (SelectableLevel level in startOfRound.levels)
                {
                    if (level != null)
                    {
                        AddSelectableLevelEnemies(level, candidates);
                    }
                }
            }

            return candidates;
        }

        private static void AddSelectableLevelEnemies(SelectableLevel level, List<EnemyTypeCandidate> destination)
        {
            AddSpawnableList(level.Enemies, destination);
            AddSpawnableList(level.OutsideEnemies, destination);
            AddSpawnableList(level.DaytimeEnemies, destination);
        }

        private static void AddSpawnableList(List<SpawnableEnemyWithRarity>? list, List<EnemyTypeCandidate> destination)
        {
            if (list == null)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                SpawnableEnemyWithRarity spawnable = list[i];
                // Null entries and entries without an enemyType are skipped, so this path never
                // hands the engine a null instance.
                if (spawnable == null || spawnable.enemyType == null)
                {
                    continue;
                }

                destination.Add(CreateCandidate(spawnable.enemyType));
            }
        }

        /// <summary>
        /// Supplies the engine's fallback donor pool. FindObjectsOfTypeAll also returns assets that
        /// are not in any scene, so both the original EnemyType assets and runtime copies are
        /// included. The engine keeps only those that already carry DawnInfo.
        /// </summary>
        private static IReadOnlyList<EnemyTypeCandidate> CollectAllLoadedEnemyTypes()
        {
            EnemyType[] found = Resources.FindObjectsOfTypeAll<EnemyType>();
            if (found == null || found.Length == 0)
            {
                return Array.Empty<EnemyTypeCandidate>();
            }

            var list = new List<EnemyTypeCandidate>(found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                EnemyType enemyType = found[i];
                // Unity's overloaded null check also drops destroyed objects that may still be
                // listed.
                if (enemyType == null)
                {
                    continue;
                }

                list.Add(CreateCandidate(enemyType));
            }

            return list;
        }

        /// <summary>
        /// For an EnemyType copy whose enemyPrefab still points at the original prefab, the
        /// prefab's EnemyAI.enemyType becomes the canonical donor, which the engine tries first.
        /// </summary>
        private static EnemyTypeCandidate CreateCandidate(EnemyType enemyType)
        {
            // The ternary runs the reference through Unity's null check, so a destroyed prefab
            // becomes a real null and the engine treats it as having no prefab.
            GameObject? prefab = enemyType.enemyPrefab != null
                ? enemyType.enemyPrefab
                : null;

            EnemyType? canonical = null;
            if (prefab != null)
            {
                EnemyAI? ai = prefab.GetComponent<EnemyAI>();
                // ai.enemyType may be enemyType itself; the engine ignores a canonical reference
                // equal to its target.
                if (ai != null && ai.enemyType != null)
                {
                    canonical = ai.enemyType;
                }
            }

            // The log prefers the Unity object name, such as 'MaskedPlayerEnemy(Clone)'. It falls
            // back to enemyName, and then to a placeholder when both are missing.
            string displayName = string.IsNullOrEmpty(enemyType.name)
                ? enemyType.enemyName ?? "<unnamed EnemyType>"
                : enemyType.name;

            return new EnemyTypeCandidate(
                enemyType,
                displayName,
                enemyType.enemyName,
                prefab,
                canonical);
        }

        /// <summary>
        /// When both values are UnityEngine.Object, Unity's overloaded == decides, and it also
        /// takes destroyed state into account. Every other pair, including a Unity object mixed
        /// with a non-Unity value, compares by reference.
        /// </summary>
        private static bool UnityObjectEquals(object? left, object? right)
        {
            var lo = left as UnityEngine.Object;
            var ro = right as UnityEngine.Object;
            if (!ReferenceEquals(lo, null) && !ReferenceEquals(ro, null))
            {
                return lo == ro;
            }

            return ReferenceEquals(left, right);
        }
    }
}
