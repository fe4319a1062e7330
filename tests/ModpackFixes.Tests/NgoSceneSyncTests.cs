/*
 * Checks scene synchronization for a joining client when an object's parent has been despawned. A
 * child of a live parent is written with its parent link. A child of a despawned parent is written
 * as a root, and the fix logs a warning that names only that orphan, leaving its
 * AlwaysReplicateAsRoot flag unset.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ModpackFixes.Tests
{
    public class NgoSceneSyncTests
    {
        private static NetworkObject Spawn(string name, NetworkObject parent = null)
        {
            NetworkObject obj = StandInHost.Add<NetworkObject>(name);
            // Parenting happens before Spawn, so the object is spawned already under its parent.
            if (parent != null) obj.transform.SetParent(parent.transform);
            obj.Spawn();
            return obj;
        }

        [Fact]
        public void SynchronizingJoiningClient_WritesChildOfDespawnedParentAsRoot()
        {
            using var host = new StandInHost();
            NetworkManager manager = StandInHost.Add<NetworkManager>();
            manager.StartHost();
            NetworkObject parent = Spawn("Parent");
            NetworkObject child = Spawn("Child", parent);
            NetworkObject goneParent = Spawn("GoneParent");
            NetworkObject orphan = Spawn("Orphan", goneParent);
            // Despawning after the child spawned leaves Orphan spawned under a parent that no
            // longer is.
            goneParent.Despawn();

            var written = manager.SceneManager.SynchronizeNetworkObjects(1);

            NetworkObject.SceneObject childObject = written.Find(o => o.NetworkObjectId == child.NetworkObjectId);
            NetworkObject.SceneObject orphanObject = written.Find(o => o.NetworkObjectId == orphan.NetworkObjectId);
            Assert.True(childObject.HasParent);
            Assert.Equal(parent.NetworkObjectId, childObject.ParentObjectId);
            Assert.False(orphanObject.HasParent);
            Assert.False(orphan.AlwaysReplicateAsRoot);
            Assert.Contains("[NgoSceneSyncNullParentFix] Parent NetworkObject of 'Orphan' is not spawned", host.Log);
            Assert.DoesNotContain("'Child'", host.Log);
        }
    }
}
