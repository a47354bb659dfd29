/*
 * Declares empty types: two plain classes and three MonoBehaviours, none with any members.
 */
using UnityEngine;

namespace Simuzen.DynamicObject.Services
{
    public class SceneObjectsService { }

    public class AGXDynamicObjectsManager : MonoBehaviour { }

    public class AGXStaticObjectsManager { }

    public class CargoIsTranslatedBetweenZonesModule : MonoBehaviour { }

    public class CargoIsTranslatedCheckingDistance : MonoBehaviour { }
}
