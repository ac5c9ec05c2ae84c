// Stand-in of the engine's scene management and Resources, written from the plug-in's callers (not the real engine).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name is not null;
    }

    public static partial class SceneManager
    {
        // Set through StandIn.LoadScene (driver).
        internal static string activeSceneName = "Main";
        public static Scene GetActiveScene() => new Scene(activeSceneName);
    }
}

namespace UnityEngine
{
    public static partial class Resources
    {
        // Every live object of the type, active or not (assets included).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All(type);
    }
}
