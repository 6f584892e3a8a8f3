// Stand-in for the Unity engine: UnityEngine.SceneManagement (no engine scenes exist here).
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene load adds to the open scenes.</summary>
    public enum LoadSceneMode { Additive = 1 }

    /// <summary>Physics scene kind for a loaded scene.</summary>
    public enum LocalPhysicsMode { None }

    /// <summary>A loaded engine scene; the default value is an invalid scene (no scene files exist here).</summary>
    public struct Scene
    {
        private readonly int _handle;

        public bool IsValid() => _handle != 0;

        public bool isLoaded => IsValid();

        public GameObject[] GetRootGameObjects() => throw new ArgumentException("The scene is invalid.");
    }

    /// <summary>Scene loading calls.</summary>
    public static class SceneManager
    {
        public static AsyncOperation UnloadSceneAsync(Scene scene) => throw new ArgumentException("Scene to unload is invalid");
    }
}
