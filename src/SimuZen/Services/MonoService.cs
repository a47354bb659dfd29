/*
 * Base for scene services. It declares readiness and failure events, a readiness flag, and a check
 * for another live service of the same concrete type. The file also defines the simulator mode
 * enum and a query object that answers which single mode is set.
 */
using System.Linq;
using UnityEngine;

namespace SimuZen.Services
{
    public delegate void ServiceReady(MonoService service);

    public delegate void ServiceInitializationFailed(MonoService service, SimZenServiceError error,
        ErrorSeversity severity, string message);

    public enum SimZenServiceError { BasicError_InstanceTwice }

    public enum ErrorSeversity { Error }

    public abstract class MonoService : MonoBehaviour
    {
        public abstract string ServiceName { get; }
        public abstract event ServiceReady OnServiceReady;
        public abstract event ServiceInitializationFailed OnServiceFailed;
        public bool IsServiceReady { get; protected set; }

        /// <summary>
        /// Returns true when another object of exactly this runtime type exists besides this one.
        /// Subclasses and base types do not count.
        /// </summary>
        public bool CheckInstance() =>
            FindObjectsOfType<MonoService>().Any(service => !ReferenceEquals(service, this) && service.GetType() == GetType());
    }

    /// <summary>
    /// The members are implemented explicitly, so they are reachable only through ISimulatorModes.
    /// In Replay mode IsSimulationMode and IsInstructorMode both return false.
    /// </summary>
    public class SimulatorModes : SimulatorModes.ISimulatorModes
    {
        public enum Mode { Student, Instructor, Replay }

        public interface ISimulatorModes
        {
            Mode Mode { get; }
            bool IsSimulationMode();
            bool IsInstructorMode();
            bool IsReplayMode();
        }

        private readonly Mode _mode;

        public SimulatorModes(Mode mode) => _mode = mode;

        Mode ISimulatorModes.Mode => _mode;
        bool ISimulatorModes.IsSimulationMode() => _mode == Mode.Student;
        bool ISimulatorModes.IsInstructorMode() => _mode == Mode.Instructor;
        bool ISimulatorModes.IsReplayMode() => _mode == Mode.Replay;
    }
}
