/*
 * Detector variant whose own Start calls only its empty Initialize override.
 */
using AGXUnity;
using UnityEngine;

public class BucketParticlesDetector : AGXParticlesDetector
{
    private void Start()
    {
        Initialize();
    }

    public override void Initialize()
    {

    }
}
