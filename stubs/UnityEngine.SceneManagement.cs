// Stand-in for UnityEngine.SceneManagement: scenes, so that a student and an instructor can run in one process.
// A GameObject belongs to the scene that was active when it was made.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public class Scene
    {
        public string name { get; }
        internal readonly List<GameObject> objects = new List<GameObject>();
        internal Scene(string name) => this.name = name;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal static readonly List<Scene> scenes = new List<Scene>();
        private static Scene active = CreateScene("Default");

        public static Scene CreateScene(string name)
        {
            var scene = new Scene(name);
            scenes.Add(scene);
            return scene;
        }

        public static Scene GetActiveScene() => active;
        public static bool SetActiveScene(Scene scene) => (active = scene) != null;
    }
}
