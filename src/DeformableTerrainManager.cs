/*
 * Tracks AGX deformable terrains and their Unity terrains by descriptor id, and takes a snapshot
 * of each terrain's starting heightmap in Initialize, which must run before the other members.
 * After each simulation step, OnSimulationPost collects the native modified vertices of every
 * deformable terrain, normalizes their heights and raises OnTerrainModified; subscribers attach
 * through SubscribeToTerrainUpdates. Modified vertices can be packed into gzip-compressed 12-byte
 * records and applied to another terrain with SetModifiedVertices, which CloneTerrainStatus chains
 * together. A terrain reset is refused, with a popup, while raycasts from the user vehicle's
 * colliders hit that terrain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using agxTerrain;
using AGXUnity;
using AGXUnity.Model;
using SimuZen.Services;
using UnityEngine;
using VehicleDynamics;
using Zenject;

public class DeformableTerrainManager : MonoBehaviour
{
    [Inject] private readonly IVehicleService vehicleService;
    [Inject] private readonly IGUIService guiService;
    [Inject] private readonly ILocalizationService localizationService;

    /// <summary>
    /// Keyed by DeformableTerrainDescriptor.TerrainId; Initialize fills all three, but
    /// DeformableTerrains only gets ids whose object also has a DeformableTerrain, so it can hold
    /// fewer keys than Terrains.
    /// </summary>
    public Dictionary<int, DeformableTerrain> DeformableTerrains { get; set; } = new();
    public Dictionary<int, float[,]> InitialHeights { get; set; } = new(); 
    public Dictionary<int, Terrain> Terrains { get; set; } = new();
    /// <summary>
    /// Length of the downward reset-check raycast; probes start resetRaycastHeight units above each
    /// corner, so ground lower than this distance below a probe is not detected.
    /// </summary>
    public float resetRaycastMaxDistance = 10f;
    public int resetRaycastHeight = 0;
    /// <summary>
    /// Box colliders on the main vehicle's model that sit on the P_UserVehicle layer; filled in
    /// Initialize and used as probe sources for the reset checks.
    /// </summary>
    private List<BoxCollider> uvColliders;
    public int currentTerrainId = 1;
    /// <summary>
    /// Limits the raycasts to P_Ground, so the vehicle's own colliders are not hit.
    /// </summary>
    private LayerMask terrainMask;

    /// <summary>
    /// GetModifiedVertices returns an empty list unless the native count for a step exceeds this,
    /// so a step that changes 30 or fewer vertices is never reported.
    /// </summary>
    private const int
        modifiedVerticesThreshold =
            30; // This value was the number of vertices to represent a certain height the wheels of the UserVehicle in its initial position

    /// <summary>
    /// Carries the terrain id and vertices whose heights GetModifiedVertices has already
    /// normalized; OnTerrainReset carries a terrain id, or -1 after all terrains are reset.
    /// </summary>
    public event Action<int, List<(int x, int z, float height)>> OnTerrainModified;
    public event Action<int> OnTerrainReset;

    public void Initialize()
    {
        // Esta línea hace que solo haya que añadir el componente DeformableTerrainDescriptor
        // a los terrenos dentro de AGXSimulationManager
        foreach (var deformableTerrainDescriptor in FindObjectsOfType<DeformableTerrainDescriptor>())
        {
            var terrain = deformableTerrainDescriptor.GetComponent<Terrain>();

            if (terrain)
            {
                // Dictionary.Add throws if two descriptors share a TerrainId.
                Terrains.Add(deformableTerrainDescriptor.TerrainId, terrain);

                var terrainData = terrain.terrainData;
                // Full heightmap at startup; this is the baseline for
                // ModifiedVerticesSinceConnection and ResetTerrainHeights.
                var initialHeights = terrainData.GetHeights(0, 0, terrainData.heightmapResolution,
                    terrainData.heightmapResolution);
                InitialHeights.Add(deformableTerrainDescriptor.TerrainId, initialHeights);

                var deformableTerrain = deformableTerrainDescriptor.GetComponent<DeformableTerrain>();
                if (deformableTerrain)
                {
                    DeformableTerrains.Add(deformableTerrainDescriptor.TerrainId, deformableTerrain);
                }
            }
        }

        // Requires vehicleService.MainVehicle to be set when Initialize runs.
        uvColliders = vehicleService.MainVehicle.Model3D.GetComponentsInChildren<BoxCollider>().Where(boxCollider =>
            boxCollider.gameObject.layer == LayerMask.NameToLayer("P_UserVehicle")).ToList();

        terrainMask = LayerMask.GetMask("P_Ground");
    }

    public List<(int vertexX, int vertexZ, float height)> ModifiedVerticesSinceConnection(int terrainId)
    {
        var currentHeights = GetTerrainHeights(terrainId);
        var initialHeights = InitialHeights[terrainId];

        var modifiedVertices = new List<(int vertexX, int vertexZ, float height)>();

        // GetHeights returns [row, column] with rows along z, so each entry holds the row index
        // first; SetTerrainHeights uses the first item as the first index, which keeps the two
        // consistent. The exact float comparison flags any change, however small.
        for (var z = 0; z < currentHeights.GetLength(0); z++)
        {
            for (var x = 0; x < currentHeights.GetLength(1); x++)
            {
                if (currentHeights[z, x] != initialHeights[z, x])
                {
                    modifiedVertices.Add((z, x, currentHeights[z, x]));
                }
            }
        }

        return modifiedVertices;
    }

    public float[,] GetTerrainHeights(int terrainId)
    {
        var terrain = Terrains[terrainId];
        var data = terrain.terrainData;
        var heights = data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution);
        return heights;
    }

    public void SetTerrainHeights(int terrainId, List<(int vertexX, int vertexZ, float height)> modifiedVertices)
    {
        var terrain = Terrains[terrainId];
        var data = terrain.terrainData;
        var heights = data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution);
        foreach (var (x, z, height) in modifiedVertices)
        {
            // Each height is lowered by 20 divided by the terrain's vertical size before writing;
            // with size.y = 100, a stored 0.5 becomes 0.3.
            heights[x, z] = height - (20 / data.size.y);
        }

        data.SetHeights(0, 0, heights);
    }

    public void ResetDeformableTerrainHeights(int terrainId)
    {
        // Resets only when no vehicle probe hits this terrain's collider; otherwise a localized
        // popup shows for 3 seconds and no event fires.
        if (!IsVehicleOverDeformableTerrain(terrainId))
        {
            DeformableTerrains[terrainId].ResetHeights();
            OnTerrainReset?.Invoke(terrainId);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds( localizationService.Get("Locution_2442"), localizationService.Get("Locution_2443"), 3 );
        }
    }

    public void ResetAllDeformableTerrainHeights()
    {
        // All or nothing: if the vehicle is over any deformable terrain, no terrain is reset.
        if (!IsVehicleOverAnyDeformableTerrain())
        {
            var deformableTerrains = DeformableTerrains.Values;
            foreach (var deformableTerrain in deformableTerrains)
            {
                deformableTerrain.ResetHeights();
            }

            OnTerrainReset?.Invoke(-1);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds( localizationService.Get("Locution_2444"), localizationService.Get("Locution_2445"),3 );
        }
    }

    public void ResetTerrainHeights(int terrainId)
    {
        // Writes the Initialize snapshot straight back to the Unity terrain, without the vehicle
        // check and without raising OnTerrainReset.
        Terrains[terrainId].terrainData.SetHeights(0, 0, InitialHeights[terrainId]);
    }

    public void SubscribeToTerrainUpdates(Action<int, List<(int, int, float)>> modifiedVerticesHandler,
        Action<int> resetHandler)
    {
        // Each call adds another SimulationPost hook, so subscribing twice without unsubscribing
        // makes OnSimulationPost run twice per step and raise its events twice; pair each call
        // with UnsubscribeFromTerrainUpdates.
        Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
        OnTerrainModified += modifiedVerticesHandler;
        OnTerrainReset += resetHandler;
    }
    public void UnsubscribeFromTerrainUpdates(Action<int, List<(int, int, float)>> modifiedVerticesHandler,
        Action<int> resetHandler)
    {
        Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
        OnTerrainModified -= modifiedVerticesHandler;
        OnTerrainReset -= resetHandler;
    }


    void OnSimulationPost()
    {
        foreach (int terrainId in DeformableTerrains.Keys)
        {
            var modifiedVertices = GetModifiedVertices(terrainId);
            if (modifiedVertices.Count > 0)
                OnTerrainModified?.Invoke(terrainId, modifiedVertices);
        }
    }

    public List<(int vertexX, int vertexZ, float height)> GetModifiedVertices(int terrainId)
    {
        var regularlyModifiedVertices = new List<(int vertexX, int vertexZ, float height)>();

        var modifiedVertices = DeformableTerrains[terrainId].Native.getModifiedVertices();
        if (modifiedVertices.Count > modifiedVerticesThreshold)
        {
            var deformableTerrain = DeformableTerrains[terrainId];

            // Native heights are shifted by MaximumDepth and divided by heightmapScale.y to put
            // them on Unity's normalized heightmap scale; height 25, MaximumDepth 5 and a scale of
            // 100 give 0.2.
            float maxHeight = deformableTerrain.TerrainData.heightmapScale.y;
            foreach (agx.Vec2i modifiedVertex in modifiedVertices)
            {
                var height = (float)deformableTerrain.Native.getHeight(modifiedVertex);
                height = (height - deformableTerrain.MaximumDepth) / maxHeight;
                regularlyModifiedVertices.Add(((int)modifiedVertex.x, (int)modifiedVertex.y, height));
            }
        }

        return regularlyModifiedVertices;
    }

    public void SetModifiedVertices(int terrainId, byte[] modifiedVerticesCompressed)
    {
        List<(int vertexX, int vertexZ, float height)> modifiedVertices =
            DecompressModifiedVertices(modifiedVerticesCompressed);
        var terrain = Terrains[terrainId];
        int resolution = terrain.terrainData.heightmapResolution;
        // One 1x1 buffer is refilled for each vertex, and each vertex is written singly.
        float[,] modifiedHeight = new float[1, 1];

        foreach (var (vertexX, vertexZ, height) in modifiedVertices)
        {
            modifiedHeight[0, 0] = height;
            // Indices are mirrored before writing: with resolution 513, vertex (0, 0) lands at
            // base (512, 512) and (512, 512) at (0, 0); heights are written as received.
            terrain.terrainData.SetHeightsDelayLOD(resolution - vertexX - 1, resolution - vertexZ - 1, modifiedHeight);
        }
        // SetHeightsDelayLOD defers LOD and collision updates, so SyncHeightmap must follow the
        // writes to apply them.
        terrain.terrainData.SyncHeightmap();
    }

    public static byte[] CompressModifiedVertices(List<(int vertexX, int vertexZ, float height)> modifiedVertices)
    {
        byte[] byteArray = ConvertToByteArray(modifiedVertices);
        return CompressByteArray(byteArray);
    }

    public static List<(int vertexX, int vertexZ, float height)>
        DecompressModifiedVertices(byte[] compressedData)
    {
        byte[] decompressedData = DecompressByteArray(compressedData);
        return ConvertToVerticesList(decompressedData);
    }


    public static byte[] ConvertToByteArray(List<(int vertexX, int vertexZ, float height)> modifiedVertices)
    {
        // Each record is 12 bytes, with x, z and height at offsets 0, 4 and 8 in BitConverter's
        // machine byte order; 3 vertices make 36 bytes, and vertex i starts at byte 12*i.
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int tupleSize = intSize * 2 + floatSize;
        byte[] byteArray = new byte[modifiedVertices.Count * tupleSize];

        for (int i = 0; i < modifiedVertices.Count; i++)
        {
            (int x, int z, float height) = modifiedVertices[i];

            Buffer.BlockCopy(BitConverter.GetBytes(x), 0, byteArray, i * tupleSize, intSize);
            Buffer.BlockCopy(BitConverter.GetBytes(z), 0, byteArray, i * tupleSize + intSize, intSize);
            Buffer.BlockCopy(BitConverter.GetBytes(height), 0, byteArray, i * tupleSize + intSize * 2, floatSize);
        }

        return byteArray;
    }

    public static byte[] CompressByteArray(byte[] byteArray)
    {
        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionLevel.Optimal))
            {
                gzipStream.Write(byteArray, 0, byteArray.Length);
                // Closing the gzip stream flushes its last block and footer, so reading
                // memoryStream before this would give incomplete data; MemoryStream.ToArray still
                // works after the stream is closed.
                gzipStream.Close();

                return memoryStream.ToArray();
            }
        }
    }

    public static byte[] DecompressByteArray(byte[] compressedData)
    {
        using (MemoryStream memoryStream = new MemoryStream(compressedData))
        {
            using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                using (MemoryStream decompressedStream = new MemoryStream())
                {
                    gzipStream.CopyTo(decompressedStream);
                    return decompressedStream.ToArray();
                }
            }
        }
    }

    public static List<(int vertexX, int vertexZ, float height)>
        ConvertToVerticesList(byte[] byteArray)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int tupleSize = intSize * 2 + floatSize;
        // Integer division drops trailing bytes that do not form a full record, so 38 bytes give 3
        // vertices; the data must use the same byte order as ConvertToByteArray.
        int count = byteArray.Length / tupleSize;

        List<(int vertexX, int vertexZ, float height)> modifiedVertices =
            new List<(int vertexX, int vertexZ, float height)>(count);

        for (int i = 0; i < count; i++)
        {
            int x = BitConverter.ToInt32(byteArray, i * tupleSize);
            int z = BitConverter.ToInt32(byteArray, i * tupleSize + intSize);
            float height = BitConverter.ToSingle(byteArray, i * tupleSize + intSize * 2);

            modifiedVertices.Add((x, z, height));
        }

        return modifiedVertices;
    }

    private bool IsVehicleOverDeformableTerrain(int terrainId)
    {
        // The hit must be exactly this descriptor's TerrainCollider, not just any P_Ground
        // surface.
        var collider = DeformableTerrains[terrainId].GetComponentInChildren<DeformableTerrainDescriptor>()
            .TerrainCollider;
        foreach (var boxCollider in uvColliders)
        {
            // Returns on the first corner whose downward ray hits; with no vehicle colliders the
            // result is false.
            foreach (var corner in GetBoxColliderBaseCorners(boxCollider))
            {
                var probe = corner + Vector3.up * resetRaycastHeight;

                if (Physics.Raycast(probe, Vector3.down, out var hit, resetRaycastMaxDistance, terrainMask) &&
                    hit.collider == collider)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsVehicleOverAnyDeformableTerrain()
    {
        foreach (var terrainId in DeformableTerrains.Keys)
        {
            if (IsVehicleOverDeformableTerrain(terrainId)) return true;
        }

        return false;
    }

    private Vector3[] GetBoxColliderBaseCorners(BoxCollider collider)
    {
        // Corners lie at the local height of the collider's center and are offset only in x and z,
        // in the order (-x,-z), (+x,-z), (-x,+z), (+x,+z); they are then transformed to world
        // space, so rotation and scale apply.
        Vector3[] localCorners = new Vector3[4];
        Vector3 localCenter = collider.center;
        Vector3 localHalfSize = collider.size * 0.5f;

        localCorners[0] = collider.transform.TransformPoint(localCenter +
                                                            new Vector3(-localHalfSize.x, 0, -localHalfSize.z));
        localCorners[1] = collider.transform.TransformPoint(
            localCenter + new Vector3(localHalfSize.x, 0, -localHalfSize.z));
        localCorners[2] = collider.transform.TransformPoint(localCenter +
                                                            new Vector3(-localHalfSize.x, 0, localHalfSize.z));
        localCorners[3] =
            collider.transform.TransformPoint(localCenter + new Vector3(localHalfSize.x, 0, localHalfSize.z));

        return localCorners;
    }
    /// <summary>
    /// Overwrites the heightmap from (0, 0) with the whole given array.
    /// </summary>
    public void SetTerrainHeights(int terrainId, float[,] heights)
    {
        Terrains[terrainId].terrainData.SetHeights(0, 0, heights);
    }

    //NETWORK TERRAIN SYNCH//
    public void CloneTerrainStatus(int sourceTerrainId, int targetTerrainId)
    {
        // Uses only the source's vertices from the latest step, which are empty below the
        // threshold, and passes them through compression and decompression before applying them,
        // mirrored, to the target.
        var compressedVertices = CompressModifiedVertices(GetModifiedVertices(sourceTerrainId));
        SetModifiedVertices(targetTerrainId, compressedVertices);
    }
}
