/*
 * Null test that also treats destroyed Unity objects as null, through Unity's bool conversion.
 */
namespace SimuZen
{
    public static class ObjectUtil
    {
        public static bool IsNotNull(object obj) => obj is UnityEngine.Object unityObject ? (bool)unityObject : obj != null;
    }
}
