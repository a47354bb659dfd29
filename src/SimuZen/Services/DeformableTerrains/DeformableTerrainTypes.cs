/*
 * Declares empty types: a nested event-args class, a particles event-args class, two plain
 * classes, a marker interface and two MonoBehaviours. Scenes aliases DeformableTerrain to the
 * AGXUnity type so the two names do not clash.
 */
using System;
using UnityEngine;

namespace SimuZen.Services.DeformableTerrains
{
    public class DeformableTerrainService
    {
        public class TileModifiedEventArgs : EventArgs { }
    }

    public class ParticlesData : EventArgs { }

    public class DeformableTerrain { }

    public class TerrainModifier { }

    public interface ISceneryCargoManager { }

    public class UnloadZoneChecker : MonoBehaviour { }

    public class UnloadZoneContainer : MonoBehaviour { }
}
