using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Minimal, Unity-free metadata carried for each candidate <c>EnemyType</c> so
    /// <see cref="DawnInfoCloneRepairEngine"/> can be unit-tested without a live
    /// Unity runtime. The Harmony-side implementation also feeds
    /// <see cref="EnemyName"/> through so the fallback scan can resolve
    /// donors for enemies that lost their <c>enemyPrefab.EnemyAI.enemyType</c> link.
    /// </summary>
    internal readonly struct EnemyTypeCandidate
    {
        public EnemyTypeCandidate(
            object enemyTypeInstance,
            string? displayName,
            string? enemyName,
            object? enemyPrefab,
            object? prefabCanonicalEnemyType)
        {
            EnemyTypeInstance = enemyTypeInstance;
            DisplayName = displayName;
            EnemyName = enemyName;
            EnemyPrefab = enemyPrefab;
            PrefabCanonicalEnemyType = prefabCanonicalEnemyType;
        }

        public object EnemyTypeInstance { get; }

        public string? DisplayName { get; }

        public string? EnemyName { get; }

        public object? EnemyPrefab { get; }

        /// <summary>
        /// The canonical <c>enemyType</c> referenced by
        /// <c>enemyPrefab.GetComponent&lt;EnemyAI&gt;().enemyType</c>, or
        /// <c>null</c> when the prefab does not expose one.
        /// </summary>
        public object? PrefabCanonicalEnemyType { get; }
    }

    /// <summary>
    /// Pure, Unity-free implementation of the DawnEnemyInfo donor lookup and
    /// clone-repair algorithm. Donor resolution tries, in order:
    /// <list type="bullet">
    ///   <item>
    ///     <term><b>Prefab-canonical donor reference</b></term>
    ///     <description>
    ///       The candidate's own <see cref="EnemyTypeCandidate.PrefabCanonicalEnemyType"/>,
    ///       i.e. <c>EnemyPrefab.GetComponent&lt;EnemyAI&gt;().enemyType</c>, when it is
    ///       a different instance and carries a non-null <c>DawnInfo</c>.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><b>Loaded-asset fallback</b></term>
    ///     <description>
    ///       Donors among all loaded candidates whose enemy prefab matches the
    ///       target's or, failing that, whose <c>enemyName</c> (via
    ///       <see cref="EnemyTypeCandidate.EnemyName"/>) matches the target's,
    ///       and whose <c>DawnInfo</c> is non-null.
    ///     </description>
    ///   </item>
    /// </list>
    ///
    /// Donor ambiguity short-circuits the repair (skip without calling
    /// <see cref="DawnInfoPropertyAccessor.SetDawnInfo"/>) so content that
    /// legitimately shares a prefab with distinct behaviours cannot be
    /// cross-wired.
    /// </summary>
    internal sealed class DawnInfoCloneRepairEngine
    {
        private readonly DawnInfoPropertyAccessor _accessor;
        private readonly Func<object, object, bool> _prefabEquals;

        public DawnInfoCloneRepairEngine(
            DawnInfoPropertyAccessor accessor,
            Func<object, object, bool>? prefabEquals = null)
        {
            _accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
            _prefabEquals = prefabEquals ?? new Func<object, object, bool>(ReferenceEquals);
        }

        /// <summary>
        /// Repairs candidates whose DawnInfo is null, using the DawnInfo of the
        /// candidate's prefab-canonical EnemyType first and, if that yields none,
        /// falling through to scanning all loaded candidates via
        /// <paramref name="fallbackRegistryProvider"/>.
        ///
        /// Returns the number of DawnInfo assignments written. Never sets a
        /// DawnInfo that is already non-null.
        /// </summary>
        public int RepairCandidates(
            IEnumerable<EnemyTypeCandidate> candidates,
            Func<IReadOnlyList<EnemyTypeCandidate>> fallbackRegistryProvider,
            Action<string>? logRepairedOnce = null)
        {
            if (candidates == null)
            {
                return 0;
            }

            // Candidates are compared by identity, so a type listed in several levels or lists is
            // processed once, and Unity's overloaded Equals is bypassed.
            var visited = new HashSet<object>(ReferenceEqualityComparerInstance.Instance);
            IReadOnlyList<DonorEntry>? cachedDonors = null;
            // The donor list is built lazily, only when a candidate first needs the fallback, and
            // at most once per call. The flag stops an empty result from being rebuilt for every
            // later candidate.
            bool donorBuildAttempted = false;
            int repairCount = 0;

            foreach (EnemyTypeCandidate candidate in candidates)
            {
                object instance = candidate.EnemyTypeInstance;
                if (instance == null || !visited.Add(instance))
                {
                    continue;
                }

                if (!_accessor.IsDawnObject(instance))
                {
                    continue;
                }

                // An existing DawnInfo is never overwritten. Once a type is repaired, later hook
                // passes skip it, and repairCount counts only fresh writes.
                if (_accessor.GetDawnInfo(instance) != null)
                {
                    continue;
                }

                // 1. Donor from the canonical prefab linkage.
                object? donor = null;
                string donorSource = string.Empty;

                object? canonical = candidate.PrefabCanonicalEnemyType;
                // Skips a type whose prefab points back to itself. Its DawnInfo is null at this
                // point, so there is nothing to copy.
                if (canonical != null &&
                    !ReferenceEquals(canonical, instance) &&
                    _accessor.IsDawnObject(canonical))
                {
                    donor = _accessor.GetDawnInfo(canonical);
                    // A canonical type with no DawnInfo leaves donor null, so the fallback scan
                    // below still runs.
                    if (donor != null)
                    {
                        donorSource = "enemyPrefab.EnemyAI.enemyType";
                    }
                }

                // 2. Fallback registry scan (all loaded EnemyType assets).
                if (donor == null && fallbackRegistryProvider != null)
                {
                    if (!donorBuildAttempted)
                    {
                        donorBuildAttempted = true;
                        cachedDonors = BuildDonorList(fallbackRegistryProvider());
                    }

                    if (cachedDonors != null && cachedDonors.Count > 0)
                    {
                        donor = TryResolveFromFallbackDonors(
                            candidate,
                            cachedDonors,
                            out donorSource);
                    }
                }

                if (donor == null)
                {
                    continue;
                }

                _accessor.SetDawnInfo(instance, donor);
                repairCount++;

                // The log line is written once per instance for this engine's lifetime, while
                // repairCount still counts every write.
                if (logRepairedOnce != null && !_loggedRepairs.TryGetValue(
                        instance, out RepairedLogMarker _))
                {
                    _loggedRepairs.Add(instance, new RepairedLogMarker());
                    logRepairedOnce(
                        "Copied DawnEnemyInfo onto cloned EnemyType '" +
                        candidate.DisplayName +
                        "' (enemyName='" + (candidate.EnemyName ?? "<null>") +
                        "', source=" + donorSource + ").");
                }
            }

            return repairCount;
        }

        private IReadOnlyList<DonorEntry> BuildDonorList(IReadOnlyList<EnemyTypeCandidate>? allCandidates)
        {
            if (allCandidates == null || allCandidates.Count == 0)
            {
                return Array.Empty<DonorEntry>();
            }

            var result = new List<DonorEntry>();
            var visited = new HashSet<object>(ReferenceEqualityComparerInstance.Instance);
            for (int i = 0; i < allCandidates.Count; i++)
            {
                EnemyTypeCandidate candidate = allCandidates[i];
                object instance = candidate.EnemyTypeInstance;
                if (instance == null || !visited.Add(instance))
                {
                    continue;
                }

                if (!_accessor.IsDawnObject(instance))
                {
                    continue;
                }

                object? donorInfo = _accessor.GetDawnInfo(instance);
                if (donorInfo == null)
                {
                    continue;
                }

                result.Add(new DonorEntry(
                    instance,
                    candidate.EnemyName,
                    candidate.EnemyPrefab,
                    donorInfo));
            }

            return result;
        }

        private object? TryResolveFromFallbackDonors(
            EnemyTypeCandidate target,
            IReadOnlyList<DonorEntry> donors,
            out string donorSource)
        {
            // Prefab matching comes first. If it finds no donor or an ambiguous one, the enemyName
            // match below is still tried.
            if (target.EnemyPrefab != null)
            {
                object? prefabDonor = null;
                bool prefabAmbiguous = false;
                for (int i = 0; i < donors.Count; i++)
                {
                    DonorEntry donor = donors[i];
                    if (ReferenceEquals(donor.EnemyTypeInstance, target.EnemyTypeInstance))
                    {
                        continue;
                    }

                    // In game this is Unity equality; with the default comparer it is reference
                    // identity.
                    if (donor.EnemyPrefab == null || !_prefabEquals(donor.EnemyPrefab, target.EnemyPrefab))
                    {
                        continue;
                    }

                    if (prefabDonor == null)
                    {
                        prefabDonor = donor.DawnInfo;
                    }
                    else if (!ReferenceEquals(prefabDonor, donor.DawnInfo))
                    {
                        prefabAmbiguous = true;
                        break;
                    }
                }

                if (prefabDonor != null && !prefabAmbiguous)
                {
                    donorSource = "Resources.FindObjectsOfTypeAll(enemyPrefab)";
                    return prefabDonor;
                }
            }

            // A null or empty enemyName skips name matching entirely.
            if (!string.IsNullOrEmpty(target.EnemyName))
            {
                object? nameDonor = null;
                bool nameAmbiguous = false;
                for (int i = 0; i < donors.Count; i++)
                {
                    DonorEntry donor = donors[i];
                    if (ReferenceEquals(donor.EnemyTypeInstance, target.EnemyTypeInstance))
                    {
                        continue;
                    }

                    // Ordinal comparison is case-sensitive, so "Masked" and "masked" do not match.
                    if (!string.Equals(donor.EnemyName, target.EnemyName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (nameDonor == null)
                    {
                        nameDonor = donor.DawnInfo;
                    }
                    else if (!ReferenceEquals(nameDonor, donor.DawnInfo))
                    {
                        nameAmbiguous = true;
                        break;
                    }
                }

                if (nameDonor != null && !nameAmbiguous)
                {
                    donorSource = "Resources.FindObjectsOfTypeAll(enemyName)";
                    return nameDonor;
                }
            }

            donorSource = string.Empty;
            return null;
        }

        private readonly struct DonorEntry
        {
            public DonorEntry(object enemyTypeInstance, string? enemyName, object? enemyPrefab, object dawnInfo)
            {
                EnemyTypeInstance = enemyTypeInstance;
                EnemyName = enemyName;
                EnemyPrefab = enemyPrefab;
                DawnInfo = dawnInfo;
            }

            public object EnemyTypeInstance { get; }

            public string? EnemyName { get; }

            public object? EnemyPrefab { get; }

            public object DawnInfo { get; }
        }

        /// <summary>
        /// Tracks instances whose repair has already been logged. Entries stay alive
        /// only while the clone itself is referenced; once clones are destroyed
        /// the weak table drops the corresponding entries on the next GC.
        /// </summary>
        private readonly ConditionalWeakTable<object, RepairedLogMarker> _loggedRepairs
            = new ConditionalWeakTable<object, RepairedLogMarker>();

        /// <summary>
        /// Empty sentinel for <see cref="ConditionalWeakTable{TKey, TValue}"/>.
        /// The engine only uses the table as a weak presence test, but the API requires
        /// a non-null value so we store an empty instance per visited instance.
        /// </summary>
        private sealed class RepairedLogMarker
        {
        }

        /// <summary>
        /// Local <see cref="IEqualityComparer{T}"/> that
        /// compares objects by identity.
        /// </summary>
        private sealed class ReferenceEqualityComparerInstance : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparerInstance Instance = new ReferenceEqualityComparerInstance();

            /// <summary>
            /// The parameters are typed object, so == here is reference equality, not Unity's
            /// overload. The hash from RuntimeHelpers agrees with it.
            /// </summary>
            public new bool Equals(object? x, object? y)
            {
                return x == y;
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
