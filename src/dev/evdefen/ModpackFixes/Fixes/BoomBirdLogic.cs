/*
 * Geometry and selection helpers for routing BoomBird enemies around a ship's bounding box to a
 * perch on the ground outside it. ShouldUseBiggerShipRouting decides whether this routing applies
 * at all. TrySelectExteriorPerchAnchor builds rings of candidates around the ship, snaps each
 * through the injected nav-mesh sampler, discards snapped points inside the exclusion zone or
 * without a complete path, and keeps the one nearest the bird. SelectFollowerPerchTarget then
 * spreads other birds around that anchor, and HasArrivedAtExteriorPerch judges arrival. Nav-mesh
 * and path queries come in as delegates, and the only shared state is the readonly default arrays.
 */
#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes
{
	internal static class BoomBirdLogic
	{
		internal static readonly float[] DefaultSpawnRecoveryRadii = new float[] { 8f, 20f, 35f };
		/// <summary>
		/// Margins added to each half-extent of the ship, so each entry yields one ring of
		/// perimeter candidates.
		/// </summary>
		internal static readonly float[] DefaultPerimeterDistances = new float[] { 3.5f, 6.5f, 10f };
		/// <summary>
		/// Follower ring radii around the anchor, tried nearest first.
		/// </summary>
		internal static readonly float[] DefaultFollowerRadii = new float[] { 2.5f, 4.25f, 6f };

		private const float TauFloat = 6.2831855f;
		private const int FollowerDirections = 12;
		private const float ArrivalTargetDistance = 5.5f;

		/// <summary>
		/// Returns true and sets sampledPoint when a nav-mesh point lies within maxDistance of
		/// candidate.
		/// </summary>
		internal delegate bool TrySampleNavMeshPoint(Vector3 candidate, float maxDistance, out Vector3 sampledPoint);

		/// <summary>
		/// Any loaded flag wins outright; otherwise the measured size decides. For example, bounds
		/// (20, 13, 10) qualify because y 13 exceeds 12, and with no size known the result is
		/// false.
		/// </summary>
		internal static bool ShouldUseBiggerShipRouting(bool widerShipLoaded, bool twoStoryShipLoaded, bool anyConfiguredCompatGuidLoaded, Vector3? shipBoundsSize)
		{
			if (widerShipLoaded || twoStoryShipLoaded || anyConfiguredCompatGuidLoaded)
			{
				return true;
			}

			if (shipBoundsSize is not { } bounds)
			{
				return false;
			}

			return bounds.y > 12f || bounds.z > 12f || bounds.x > 25f;
		}

		/// <summary>
		/// The ship box is widened by xzPadding on X and Z, and by 3 below and 2 above. With center
		/// y 0 and extents y 4, points from y -7 to 6 count. The inner room box is tested without
		/// padding.
		/// </summary>
		internal static bool IsPointInsideShipExclusion(Vector3 point, Bounds shipBounds, float xzPadding, Bounds? innerRoomBounds)
		{
			Vector3 center = shipBounds.center;
			Vector3 extents = shipBounds.extents;

			float minX = center.x - extents.x - xzPadding;
			float maxX = center.x + extents.x + xzPadding;
			float minZ = center.z - extents.z - xzPadding;
			float maxZ = center.z + extents.z + xzPadding;
			float minY = center.y - extents.y - 3f;
			float maxY = center.y + extents.y + 2f;

			if (point.x >= minX && point.x <= maxX && point.z >= minZ && point.z <= maxZ && point.y >= minY && point.y <= maxY)
			{
				return true;
			}

			return innerRoomBounds.HasValue && ContainsPoint(innerRoomBounds.Value, point);
		}

		/// <summary>
		/// Inclusive on every face, so a point exactly on the boundary counts as inside.
		/// </summary>
		private static bool ContainsPoint(Bounds bounds, Vector3 point)
		{
			Vector3 center = bounds.center;
			Vector3 extents = bounds.extents;
			return point.x >= center.x - extents.x && point.x <= center.x + extents.x
				&& point.y >= center.y - extents.y && point.y <= center.y + extents.y
				&& point.z >= center.z - extents.z && point.z <= center.z + extents.z;
		}

		/// <summary>
		/// Each ring is an ellipse with X radius extents.x + distance and Z radius extents.z +
		/// distance, so its shape follows the ship's footprint. Defaults give 3 rings × 16 angles =
		/// 48 points, ordered ring by ring. Fewer than 4 directions are raised to 4, and an empty
		/// distance list yields an empty list.
		/// </summary>
		internal static List<Vector3> GenerateExteriorPerimeterCandidates(Bounds shipBounds, float groundY, IReadOnlyList<float>? distances = null, int directions = 16)
		{
			distances ??= DefaultPerimeterDistances;
			if (directions < 4)
			{
				directions = 4;
			}

			Vector3 center = shipBounds.center;
			Vector3 extents = shipBounds.extents;
			List<Vector3> candidates = new List<Vector3>(distances.Count * directions);
			for (int distanceIndex = 0; distanceIndex < distances.Count; distanceIndex++)
			{
				float distance = distances[distanceIndex];
				float distanceX = extents.x + distance;
				float distanceZ = extents.z + distance;
				for (int directionIndex = 0; directionIndex < directions; directionIndex++)
				{
					// With 16 directions, index 4 gives τ/4, which points along +Z.
					float angle = TauFloat * directionIndex / directions;
					float x = center.x + (MathF.Cos(angle) * distanceX);
					float z = center.z + (MathF.Sin(angle) * distanceZ);
					// All candidates share groundY; the nav-mesh sampling supplies the real
					// height.
					candidates.Add(new Vector3(x, groundY, z));
				}
			}

			return candidates;
		}

		/// <summary>
		/// Returns false and leaves selectedAnchor at default when no candidate passes. Because the
		/// comparison is strict, ties keep the earliest candidate.
		/// </summary>
		internal static bool TrySelectExteriorPerchAnchor(
			Bounds shipBounds,
			Bounds? innerRoomBounds,
			float groundY,
			Vector3 birdPosition,
			TrySampleNavMeshPoint sampleNavMesh,
			Func<Vector3, bool> isPathComplete,
			out Vector3 selectedAnchor,
			float xzPadding = 0.75f,
			float navSampleRadius = 8f)
		{
			selectedAnchor = default;
			List<Vector3> candidates = GenerateExteriorPerimeterCandidates(shipBounds, groundY);
			bool found = false;
			float bestSqrDistance = float.MaxValue;

			for (int index = 0; index < candidates.Count; index++)
			{
				if (!sampleNavMesh(candidates[index], navSampleRadius, out Vector3 sampledPoint))
				{
					continue;
				}

				// Tested on the snapped point, since sampling can move a point that was outside
				// back into the ship.
				if (IsPointInsideShipExclusion(sampledPoint, shipBounds, xzPadding, innerRoomBounds))
				{
					continue;
				}

				if (!isPathComplete(sampledPoint))
				{
					continue;
				}

				// Squared distance ranks candidates in the same order as true distance without a
				// square root.
				float sqrDistance = (sampledPoint - birdPosition).sqrMagnitude;
				if (!found || sqrDistance < bestSqrDistance)
				{
					found = true;
					bestSqrDistance = sqrDistance;
					selectedAnchor = sampledPoint;
				}
			}

			return found;
		}

		/// <summary>
		/// The seed picks the starting angle, so birds with different seeds try different slots
		/// first. Seed 25 gives 25 % 12 = 1, so the search starts at 30°. The first candidate that
		/// passes wins, and the inner ring is exhausted before the next. If none pass, the anchor
		/// itself is returned, so such birds share it.
		/// </summary>
		internal static Vector3 SelectFollowerPerchTarget(
			Vector3 anchor,
			int deterministicBirdSeed,
			Bounds shipBounds,
			Bounds? innerRoomBounds,
			TrySampleNavMeshPoint sampleNavMesh,
			Func<Vector3, bool> isPathComplete,
			float xzPadding = 0.75f)
		{
			int startDirection = Math.Abs(deterministicBirdSeed) % FollowerDirections;
			for (int radiusIndex = 0; radiusIndex < DefaultFollowerRadii.Length; radiusIndex++)
			{
				float radius = DefaultFollowerRadii[radiusIndex];
				for (int offset = 0; offset < FollowerDirections; offset++)
				{
					int direction = (startDirection + offset) % FollowerDirections;
					float angle = TauFloat * direction / FollowerDirections;
					Vector3 candidate = new Vector3(
						anchor.x + (MathF.Cos(angle) * radius),
						anchor.y,
						anchor.z + (MathF.Sin(angle) * radius));

					// Uses a tighter search radius than the anchor search's default of 8.
					if (!sampleNavMesh(candidate, 4f, out Vector3 sampledPoint))
					{
						continue;
					}

					if (IsPointInsideShipExclusion(sampledPoint, shipBounds, xzPadding, innerRoomBounds))
					{
						continue;
					}

					if (!isPathComplete(sampledPoint))
					{
						continue;
					}

					return sampledPoint;
				}
			}

			return anchor;
		}

		/// <summary>
		/// Keeps a still-valid leader; otherwise the first valid candidate in list order, or null
		/// when the list is null or holds no valid bird.
		/// </summary>
		internal static TBird? PromoteLeader<TBird>(TBird? currentLeader, IReadOnlyList<TBird>? candidates, Func<TBird, bool> isValidLivingBird)
			where TBird : class
		{
			if (currentLeader != null && isValidLivingBird(currentLeader))
			{
				return currentLeader;
			}

			if (candidates == null)
			{
				return null;
			}

			for (int index = 0; index < candidates.Count; index++)
			{
				TBird candidate = candidates[index];
				if (candidate != null && isValidLivingBird(candidate))
				{
					return candidate;
				}
			}

			return null;
		}

		/// <summary>
		/// Near enough in a straight line (5.5 or less), or the path is settled with little left.
		/// Distance 7, remaining 1 and stopping 0.5 pass because 1 ≤ 2.5 and 7 ≤ 9.
		/// </summary>
		internal static bool HasArrivedAtExteriorPerch(Vector3 birdPosition, Vector3 targetPosition, bool pathPending, float remainingDistance, float stoppingDistance)
		{
			float targetDistance = Vector3.Distance(birdPosition, targetPosition);
			if (targetDistance <= ArrivalTargetDistance)
			{
				return true;
			}

			return !pathPending && remainingDistance <= (stoppingDistance + 2f) && targetDistance <= 9f;
		}

		/// <summary>
		/// Nulls and dead walkies are dropped. Outdoor ones come first, and each group keeps its
		/// input order; a null input yields an empty array.
		/// </summary>
		internal static TWalkie[] OrderWalkiesOutdoorFirst<TWalkie>(IEnumerable<TWalkie?>? walkies, Func<TWalkie, bool> isAlive, Func<TWalkie, bool> isInFactory)
			where TWalkie : class
		{
			if (walkies == null)
			{
				return Array.Empty<TWalkie>();
			}

			List<TWalkie> outdoor = new List<TWalkie>();
			List<TWalkie> indoor = new List<TWalkie>();
			foreach (TWalkie? walkie in walkies)
			{
				if (walkie == null || !isAlive(walkie))
				{
					continue;
				}

				if (isInFactory(walkie))
				{
					indoor.Add(walkie);
				}
				else
				{
					outdoor.Add(walkie);
				}
			}

			TWalkie[] ordered = new TWalkie[outdoor.Count + indoor.Count];
			outdoor.CopyTo(ordered, 0);
			indoor.CopyTo(ordered, outdoor.Count);
			return ordered;
		}
	}
}
