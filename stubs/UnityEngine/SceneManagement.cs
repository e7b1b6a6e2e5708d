// Stand-in for the Unity engine: SceneManager and Scene (one scene at a time, loaded at the end of the frame).
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene("");
        static string pendingLoad;

        /// <summary>Raised after a load has replaced the scene's objects and made the new scene active.</summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Loads the scene at the end of the current frame: every object not marked
        /// DontDestroyOnLoad is destroyed, then sceneLoaded is raised.
        /// </summary>
        public static void LoadScene(string sceneName) => pendingLoad = sceneName;

        internal static string TakePendingLoad()
        {
            string name = pendingLoad;
            pendingLoad = null;
            return name;
        }

        internal static void Activate(string name)
        {
            active = new Scene(name);
            Time.LevelLoaded();
        }

        internal static void RaiseLoaded() => sceneLoaded?.Invoke(active, LoadSceneMode.Single);

        internal static void Reset()
        {
            active = new Scene("");
            pendingLoad = null;
        }
    }
}
