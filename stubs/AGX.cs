// Stand-in for AGX Dynamics and AGX Dynamics for Unity (agx, agxSDK, agxTerrain, AGXUnity): a deformable terrain is a
// native height grid built from the Unity TerrainData; what the host digs is written back into the TerrainData at each
// step of the Simulation, which then fires SimulationPost. No soil physics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace agx
{
    public struct Vec2i
    {
        public long x, y;
        public Vec2i(long x, long y) { this.x = x; this.y = y; }
    }
}

namespace agxSDK
{
    public class Simulation
    {
        /// <summary>Writes what the simulation holds: each terrain's name, resolution and native heights.</summary>
        public bool write(string path)
        {
            // This stub writes only a text listing of each terrain's heights, while AGX Dynamics'
            // write saves the whole simulation in its own file format.
            using var writer = new StreamWriter(path);
            foreach (var terrain in AGXUnity.Model.DeformableTerrain.all)
            {
                var native = terrain.Native;
                writer.WriteLine($"terrain {terrain.name} resolution {native.resolution}");
                for (var y = 0; y < native.resolution; y++)
                    writer.WriteLine(string.Join(" ", Enumerable.Range(0, native.resolution).Select(x => native.getHeight(new agx.Vec2i(x, y)).ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
            }
            return true;
        }
    }
}

namespace agxTerrain
{
    /// <summary>The native terrain: heights in metres on a square grid of vertices (x, y).</summary>
    public class TerrainGrid
    {
        private double[,] heights;
        private List<agx.Vec2i> changing = new List<agx.Vec2i>(), modified = new List<agx.Vec2i>();
        private readonly TerrainMaterial material = new TerrainMaterial();
        public int resolution => heights.GetLength(0);
        public int soilParticleCount { get; set; }
        public double compaction { get; private set; }

        internal TerrainGrid(double[,] heights) => this.heights = heights;

        public double getHeight(agx.Vec2i vertex) => heights[vertex.x, vertex.y];

        /// <summary>Sets one vertex's height, as digging does.</summary>
        public void setHeight(agx.Vec2i vertex, double height)
        {
            heights[vertex.x, vertex.y] = height;
            if (!changing.Contains(vertex)) changing.Add(vertex);
        }

        /// <summary>The vertices changed during the last step.</summary>
        public List<agx.Vec2i> getModifiedVertices() => modified;

        internal List<agx.Vec2i> Step()
        {
            modified = changing;
            changing = new List<agx.Vec2i>();
            return modified;
        }

        internal void Reset(double[,] initial)
        {
            heights = (double[,])initial.Clone();
            changing.Clear();
            modified.Clear();
        }

        public void clearAllSoilParticles() => soilParticleCount = 0;
        public TerrainMaterial getTerrainMaterial() => material;
        /// <summary>
        /// Only the value is stored, and no soil is compacted as it would be in AGX Dynamics.
        /// </summary>
        public void setCompaction(double value) => compaction = value;
    }

    public class TerrainMaterial
    {
        private readonly BulkProperties bulk = new BulkProperties();
        public BulkProperties getBulkProperties() => bulk;
    }

    public class BulkProperties
    {
        public double deltaReposeAngle { get; private set; }
        public void setDeltaReposeAngle(double angle) => deltaReposeAngle = angle;
    }

    public class TerrainProperties
    {
        public double soilParticleSizeScaling { get; private set; } = 1;
        public void setSoilParticleSizeScaling(double scaling) => soilParticleSizeScaling = scaling;
    }
}

namespace AGXUnity
{
    public class ScriptComponent : MonoBehaviour
    {
        public agxSDK.Simulation GetSimulation() => Simulation.Instance.Native;
    }

    public class StepCallbackFunctions
    {
        public Action SimulationPost;
    }

    public class Simulation : ScriptComponent
    {
        private static Simulation instance;
        static Simulation() => Engine.Resetting += () => instance = null;

        public static Simulation Instance => instance ? instance : instance = new GameObject("AGXUnity.Simulation").AddComponent<Simulation>();
        public StepCallbackFunctions StepCallbacks { get; } = new StepCallbackFunctions();
        public agxSDK.Simulation Native { get; } = new agxSDK.Simulation();

        private void FixedUpdate()
        {
            foreach (var terrain in Model.DeformableTerrain.all.ToList()) terrain.WriteBack();
            StepCallbacks.SimulationPost?.Invoke();
        }
    }
}

namespace AGXUnity.Model
{
    /// <summary>
    /// The body is empty here, whereas the AGXUnity shovel component sets up the edges a shovel
    /// digs with.
    /// </summary>
    public class DeformableTerrainShovel : ScriptComponent { }

    public class DeformableTerrainMaterial : UnityEngine.Object { }

    public class DeformableTerrain : ScriptComponent
    {
        internal static readonly List<DeformableTerrain> all = new List<DeformableTerrain>();
        static DeformableTerrain() => Engine.Resetting += all.Clear;

        private agxTerrain.TerrainGrid native;
        private double[,] initialNative;
        private float[,] initialData;
        private readonly agxTerrain.TerrainProperties properties = new agxTerrain.TerrainProperties();
        public float MaximumDepth = 20;
        public DeformableTerrainMaterial TerrainMaterial;
        public List<DeformableTerrainShovel> Shovels { get; } = new List<DeformableTerrainShovel>();
        public TerrainData TerrainData => GetComponent<Terrain>().terrainData;

        /// <summary>Built on first use from the TerrainData: vertex (x, y) is row res-1-y, column res-1-x.</summary>
        public agxTerrain.TerrainGrid Native
        {
            get
            {
                if (native != null) return native;
                var data = TerrainData;
                var res = data.heightmapResolution;
                initialData = data.GetHeights(0, 0, res, res);
                initialNative = new double[res, res];
                for (var x = 0; x < res; x++)
                    for (var y = 0; y < res; y++)
                        initialNative[x, y] = initialData[res - 1 - y, res - 1 - x] * data.heightmapScale.y - MaximumDepth;
                return native = new agxTerrain.TerrainGrid((double[,])initialNative.Clone());
            }
        }

        private void Awake()
        {
            all.Add(this);
            _ = Simulation.Instance;
        }

        private void OnDestroy() => all.Remove(this);

        public agxTerrain.TerrainProperties GetProperties() => properties;

        public bool Add(DeformableTerrainShovel shovel)
        {
            if (shovel == null || Shovels.Contains(shovel)) return false;
            Shovels.Add(shovel);
            return true;
        }

        public void ResetHeights()
        {
            Native.Reset(initialNative);
            TerrainData.SetHeights(0, 0, initialData);
        }

        internal void WriteBack()
        {
            if (native == null) return;
            var data = TerrainData;
            var res = data.heightmapResolution;
            foreach (var v in native.Step())
                data.SetHeights((int)(res - 1 - v.x), (int)(res - 1 - v.y), new[,] { { (float)((native.getHeight(v) + MaximumDepth) / data.heightmapScale.y) } });
        }
    }
}

namespace AGXUnity.Collide
{
    public class HeightField : ScriptComponent { }
}
