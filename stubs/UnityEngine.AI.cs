// Stands in for Unity's AI navigation (UnityEngine.AI and the Unity.AI.Navigation package): a plain
// in-memory replacement. The navmesh is everywhere walkable, baked data is only registered, and
// NavMeshAgent / NavMeshLink hold what is set on them (the game stand-in's NPCMovement walks agents).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Vector3 size { get; set; }
        public Matrix4x4 transform { get; set; }
        public int area { get; set; }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshData : Object
    {
        public int agentTypeID { get; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>The sources of the last bake into this data.</summary>
        public List<NavMeshBuildSource> Sources { get; } = new();
        public NavMeshData() : this(0) { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public void Remove() { if (data != null) NavMesh.Added.Remove(data); }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Host view: the navmesh data added and not yet removed.</summary>
        public static readonly List<NavMeshData> Added = new();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            if (data == null) return default;
            Added.Add(data);
            return new NavMeshDataInstance { data = data };
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => agentTypeID == 0
            ? new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, voxelSize = 0.1666667f, tileSize = 256 }
            : new NavMeshBuildSettings { agentTypeID = -1 };
        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID == 0 ? "Humanoid" : null;

        // Everywhere is walkable: the point is its own nearest navmesh point.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>
        /// Only status is set, always to PathComplete, whatever the positions and mask; Unity
        /// searches the baked navmesh and returns false when it finds no path.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
    }

    public static class NavMeshBuilder
    {
        public const int BakeFrames = 3;
        /// <summary>
        /// Nothing is baked here: the sources are copied into data.Sources, the settings and bounds
        /// are ignored, and the operation reports done BakeFrames frames later, whereas Unity
        /// builds the navmesh in the background.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Sources.Clear();
            for (int i = 0; i < sources.Count; i++) data.Sources.Add(sources[i]);
            return new AsyncOperation(BakeFrames);
        }
    }

    public class OffMeshLink : Component { }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; set; }
        public Vector3 endPos { get; set; }
        public OffMeshLink offMeshLink { get; set; }
        public bool valid { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public float baseOffset { get; set; }
        public bool autoTraverseOffMeshLink { get; set; } = true;
        /// <summary>
        /// Unity also requires the agent to stand on a loaded navmesh; here being enabled and in an
        /// active hierarchy is enough.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool isOnOffMeshLink { get; set; }
        public OffMeshLinkData currentOffMeshLinkData { get; set; }

        public void CompleteOffMeshLink() { isOnOffMeshLink = false; currentOffMeshLinkData = default; }
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;

    public class NavMeshLink : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; }
        public Vector3 endPoint { get; set; }
        public float width { get; set; }
        public bool bidirectional { get; set; } = true;
        public int area { get; set; }
        // Nothing is cached from the fields, so there is nothing to refresh.
        public void UpdateLink() { }
    }
}
