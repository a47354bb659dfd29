// Stand-in for Unity's terrain, colliders, layers and physics queries (UnityEngine).
// Physics.Raycast casts only straight down, onto the active TerrainColliders in the mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class TerrainData : Object
    {
        private float[,] heights = new float[1, 1], collisionHeights; // the collider's, while a delayed change waits
        public Vector3 size = new Vector3(1, 1, 1);

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            set => (heights, collisionHeights) = (new float[value, value], null);
        }

        public Vector3 heightmapScale =>
            new Vector3(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

        /// <summary>Heights of the block, indexed [y, x], as fractions of size.y.</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var block = new float[height, width];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    block[y, x] = heights[yBase + y, xBase + x];
            return block;
        }

        public void SetHeights(int xBase, int yBase, float[,] block)
        {
            for (var y = 0; y < block.GetLength(0); y++)
                for (var x = 0; x < block.GetLength(1); x++)
                    heights[yBase + y, xBase + x] = block[y, x];
            SyncHeightmap();
        }

        /// <summary>Sets the heights; the collider keeps the old ones until SyncHeightmap.</summary>
        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] block)
        {
            var synced = collisionHeights ?? (float[,])heights.Clone();
            SetHeights(xBase, yBase, block);
            collisionHeights = synced;
        }

        public void SyncHeightmap() => collisionHeights = null;

        internal float CollisionHeight(int x, int y) => (collisionHeights ?? heights)[y, x];
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public class TerrainCollider : Collider { }

    /// <summary>
    /// Carries only the collider; Unity's RaycastHit also reports the hit point, normal and
    /// distance, which this stub never fills.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider;
    }

    public struct LayerMask
    {
        private static readonly List<string> names = new List<string>();
        public int value;

        /// <summary>
        /// An unknown name is added as a new layer and its index returned, unlike Unity, which
        /// returns -1 for a layer that is not defined.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!names.Contains(layerName)) names.Add(layerName);
            return names.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            if (direction.x != 0 || direction.z != 0 || direction.y >= 0) return false;
            foreach (var collider in Object.FindObjectsOfType<TerrainCollider>())
            {
                var data = collider.GetComponent<Terrain>()?.terrainData;
                var corner = collider.transform.position;
                if (data == null || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                float u = origin.x - corner.x, v = origin.z - corner.z;
                if (u < 0 || v < 0 || u > data.size.x || v > data.size.z) continue;
                var scale = data.heightmapScale;
                // Takes the height of the nearest heightmap sample, while Unity's terrain collider
                // follows the surface between samples.
                var surface = corner.y + data.CollisionHeight((int)Math.Round(u / scale.x), (int)Math.Round(v / scale.z)) * scale.y;
                var distance = origin.y - surface;
                if (distance < 0 || distance > maxDistance) continue;
                hit = new RaycastHit { collider = collider };
                return true;
            }
            return false;
        }
    }
}
