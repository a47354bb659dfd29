/*
 * Lets services reach a vehicle's parts through interfaces. The local user vehicle and the remote
 * vehicle helper each return their own game object as the model and search it and its children for
 * components.
 */
using UnityEngine;

namespace SimuZen.Vehicles
{
    public interface IUserVehicle
    {
        GameObject Model3D { get; }
        T GetComponentInVehicle<T>() where T : class;
        T[] GetComponentsInVehicle<T>() where T : class;
    }

    public class UserVehicle : MonoBehaviour, IUserVehicle
    {
        public GameObject Model3D => gameObject;
        /// <summary>
        /// The search starts on the object itself and returns the first match, or null when there
        /// is none. The class constraint lets T be an interface.
        /// </summary>
        public T GetComponentInVehicle<T>() where T : class => GetComponentInChildren<T>();
        public T[] GetComponentsInVehicle<T>() where T : class => GetComponentsInChildren<T>();
    }

    public interface IRemoteVehicleHelper
    {
        GameObject GraphicVehicle { get; }
        T GetComponentInGraphicVehicle<T>() where T : class;
    }

    public class RemoteVehicleHelper : MonoBehaviour, IRemoteVehicleHelper
    {
        public GameObject GraphicVehicle => gameObject;
        public T GetComponentInGraphicVehicle<T>() where T : class => GetComponentInChildren<T>();
    }
}
