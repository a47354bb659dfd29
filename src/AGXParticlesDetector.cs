/*
 * Holds a reference to a deformable terrain and relays mass-variation values to subscribers of
 * OnMassVariation through CallOnMassVariation. Start looks for a terrain in the scene only when
 * none was assigned, then calls the virtual Initialize hook that subclasses override.
 * InitParticlesDetector does the same lookup without calling Initialize, and SetDeformableTerrain
 * replaces the reference outright.
 */
using AGXUnity.Model;
using SimuZen.Services;
using UnityEngine;

public class AGXParticlesDetector : MonoBehaviour
{
    public DeformableTerrain terrain;
    private IDeformableTerrainsOperationsService _deformableTerrainsService;

    public virtual void Initialize(){}

    public event MassVariation OnMassVariation;
    public delegate void MassVariation(float val);
    
    public void CallOnMassVariation(float value)
    {
        OnMassVariation?.Invoke(value);
    }

    private void Start()
    {
        if (!terrain)
        {
            // FindAnyObjectByType returns any matching instance, so in a scene with several
            // terrains the chosen one is not fixed; assign terrain or call SetDeformableTerrain to
            // pick one.
            terrain = FindAnyObjectByType<DeformableTerrain>();
            if (terrain)
            {
                print("AGXParticlesDetector.Start: Terrain found: " + terrain);
            }
            else
            {
                print("AGXParticlesDetector.Start: Terrain not found");
            }
        }
        
        Initialize();
    }

    public void InitParticlesDetector()
    {
        if (!terrain)
        {
            terrain = FindAnyObjectByType<DeformableTerrain>();
            if (terrain)
            {
                print("AGXParticlesDetector.InitParticlesDetectorFromTM: Terrain found: " + terrain);
            }
            else
            {
                print("AGXParticlesDetector.InitParticlesDetectorFromTM: Terrain not found");
            }
        }
    }
    
    public void SetDeformableTerrain(DeformableTerrain deformableTerrain)
    {
        terrain = deformableTerrain;
        print(gameObject.name + " AGXParticlesDetector Terrain asigned " + terrain);
    }
}
