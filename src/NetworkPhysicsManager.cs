/*
 * Declares two scene components: one Zenject IInitializable that only prints a start message when
 * initialized, and one empty component.
 */
using UnityEngine;
using Zenject;

public class NetworkPhysicsManager : MonoBehaviour, IInitializable
{
    public void Initialize() => print("NetworkPhysicsManager: network physics started");
}

public class AlgoryxNetworkPhysicsManager : MonoBehaviour { }
