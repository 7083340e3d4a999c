// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement): scenes and the load callback.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        // Objects in a loaded scene are valid; prefabs and bundle assets belong to none.
        public bool IsValid() => valid;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Loaded() => sceneLoaded?.Invoke(new Scene(true), LoadSceneMode.Single);
    }
}
