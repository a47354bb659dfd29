/*
 * Zenject factory: it makes a GameObject named after the id, adds a UserVehicle, hands it to the
 * optional callback and returns it.
 */
using System;
using SimuZen.Vehicles;
using UnityEngine;
using Zenject;

namespace VehicleFactory
{
    public class AlgoryxUserVehicleFactory : IFactory<int, Action<IUserVehicle>, IUserVehicle>
    {
        public IUserVehicle Create(int id, Action<IUserVehicle> onCreated)
        {
            var vehicle = new GameObject("UserVehicle_" + id).AddComponent<UserVehicle>();
            onCreated?.Invoke(vehicle);
            return vehicle;
        }
    }
}
