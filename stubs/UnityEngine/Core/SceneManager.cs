// Stand-in for the Unity engine (it can't be had here): scenes built by the host's scene-builder hook, holding only what the client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        internal SceneManager.SceneData Data => SceneManager.Get(m_handle);
        public string name => Data?.name;
        public string path => Data?.path;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_handle;
            return GameObject.s_all.Where(g => Object.IsAlive(g) && g.transform.m_parent == null && g.m_scene.m_handle == h).ToArray();
        }
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string name, path; }
        static readonly Dictionary<int, SceneData> s_scenes = new Dictionary<int, SceneData>();
        static readonly List<int> s_loadedOrder = new List<int>();
        static int s_nextHandle = 1, s_active, s_ddol, s_loadingInto;
        static readonly List<(string path, LoadSceneMode mode, AsyncOperation op)> s_pending = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int h) => s_scenes.TryGetValue(h, out var d) ? d : null;

        static Scene Create(string path)
        {
            int h = s_nextHandle++;
            s_scenes[h] = new SceneData { name = Path.GetFileNameWithoutExtension(path), path = path };
            s_loadedOrder.Add(h);
            return new Scene(h);
        }

        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                if (s_ddol == 0) { s_ddol = s_nextHandle++; s_scenes[s_ddol] = new SceneData { name = "DontDestroyOnLoad", path = "" }; }
                return new Scene(s_ddol);
            }
        }

        /// <summary>The scene new GameObjects go to: the one being built, else the active one (made on first use).</summary>
        internal static Scene SceneForNewObjects => s_loadingInto != 0 ? new Scene(s_loadingInto) : GetActiveScene();

        public static Scene GetActiveScene()
        {
            if (s_active == 0) s_active = Create("").m_handle;
            return new Scene(s_active);
        }
        public static int sceneCount => s_loadedOrder.Count;
        public static Scene GetSceneAt(int index) => new Scene(s_loadedOrder[index]);

        static string Resolve(string nameOrPath)
        {
            if (nameOrPath.Contains('/') || nameOrPath.EndsWith(".unity", StringComparison.Ordinal)) return nameOrPath;
            return StandInPlayer.BuildScenes.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == nameOrPath) ?? nameOrPath;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_pending.Add((Resolve(sceneName), mode, null));

        static void Unload(Scene scene)
        {
            if (!scene.IsValid()) return;
            int h = scene.m_handle;
            PlayerLoopCore.DestroyAllInScenes(s => s.m_handle == h);
            s_loadedOrder.Remove(h);
            try { sceneUnloaded?.Invoke(scene); } catch (Exception e) { Debug.LogException(e); }
            s_scenes.Remove(h);
            if (s_active == h) s_active = s_loadedOrder.Count > 0 ? s_loadedOrder[0] : 0;
        }

        /// <summary>Called at the start of each frame: loads what LoadScene queued last frame.</summary>
        internal static void ProcessPending()
        {
            if (s_pending.Count == 0) return;
            var batch = s_pending.ToArray();
            s_pending.Clear();
            foreach (var (path, mode, op) in batch)
            {
                LoadNow(path, mode);
                op?.Complete();
            }
        }

        internal static void LoadNow(string path, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var h in s_loadedOrder.ToArray())
                    if (h != s_ddol) Unload(new Scene(h));
                PlayerLoopCore.ProcessDestroyQueue();
            }
            var scene = Create(path);
            var oldActive = s_active;
            if (mode == LoadSceneMode.Single || s_active == 0) s_active = scene.m_handle;
            s_loadingInto = scene.m_handle;
            bool ok;
            try { ok = StandInPlayer.SceneBuilder != null && StandInPlayer.SceneBuilder(path); }
            catch (Exception e) { Debug.LogException(e); ok = true; }
            finally { s_loadingInto = 0; }
            if (!ok) Debug.LogError($"Scene '{path}' couldn't be loaded because it has not been added to the build settings or the scene builder does not know it.");
            if (oldActive != s_active && oldActive != 0) activeSceneChanged?.Invoke(new Scene(oldActive), scene);
            try { sceneLoaded?.Invoke(scene, mode); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
