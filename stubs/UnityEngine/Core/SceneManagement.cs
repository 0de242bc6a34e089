// Engine stand-in (Unity): UnityEngine.SceneManagement (scenes are handles grouping root GameObjects).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    [Flags]
    public enum LocalPhysicsMode { None = 0, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public bool isLoaded => SceneManager.Data(m_Handle) != null;
        public bool IsValid() => SceneManager.Data(m_Handle) != null;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string Name; public LocalPhysicsMode Mode; }

        static readonly Dictionary<int, SceneData> s_scenes = new Dictionary<int, SceneData>();
        static int s_nextHandle, s_active;

        static SceneManager() => ResetScenes();

        internal static SceneData Data(int handle) => s_scenes.TryGetValue(handle, out var d) ? d : null;

        // Drops every scene and starts again with one empty active scene (Engine.Reset destroys the objects first).
        internal static void ResetScenes()
        {
            s_scenes.Clear();
            s_active = ++s_nextHandle;
            s_scenes[s_active] = new SceneData { Name = "Main", Mode = LocalPhysicsMode.None };
        }

        public static Scene GetActiveScene() => new Scene(s_active);

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            int h = ++s_nextHandle;
            s_scenes[h] = new SceneData { Name = sceneName, Mode = parameters.localPhysicsMode };
            return new Scene(h);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene: invalid GameObject or scene");
            if (go.transform.parent != null) { Debug.LogError("MoveGameObjectToScene: only a root GameObject can be moved"); return; }
            go._sceneHandle = scene.handle;
        }

        // Destroys the scene's objects at once; the returned operation is already done.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) return null;
            foreach (var go in Engine.AllGameObjects())
                if (!go._destroyed && go.transform.parent == null && go._sceneHandle == scene.handle) Engine.DestroyNow(go);
            // Unlike Unity, which refuses to unload the last loaded scene, this stub removes it
            // too; s_active then keeps the removed handle, so GetActiveScene returns a scene whose
            // IsValid is false.
            s_scenes.Remove(scene.handle);
            if (s_active == scene.handle)
                foreach (var h in s_scenes.Keys) { s_active = h; break; }
            return new AsyncOperation { _done = true };
        }
    }
}
