/*
 * Holds a terrain's numeric id, serialized for the inspector, and looks up the TerrainCollider on
 * the same object on each access.
 */
using UnityEngine;

public class DeformableTerrainDescriptor : MonoBehaviour
{
    [SerializeField] private int terrainId;

    public int TerrainId { get => terrainId; set => terrainId = value; }

    public TerrainCollider TerrainCollider => GetComponent<TerrainCollider>();
}
