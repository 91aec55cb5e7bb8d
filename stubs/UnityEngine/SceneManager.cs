// Stand-in for Unity's SceneManagement (UnityEngine.SceneManagement): scenes as handles over the live objects; loads run at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists in this stub; Unity also offers Additive, which loads a scene beside the
    /// ones already open.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        SceneManager.Data D => SceneManager.Get(m_Handle);
        public int handle => m_Handle;
        public string name => D?.Name;
        /// <summary>
        /// The path is always built from a fixed Assets/Scenes folder and the scene name, unlike
        /// Unity, which gives the scene asset's real path.
        /// </summary>
        public string path => D == null ? null : "Assets/Scenes/" + D.Name + ".unity";
        public int buildIndex => D?.BuildIndex ?? -1;
        public bool isLoaded => D != null && D.Loaded;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects() { var l = new List<GameObject>(); GetRootGameObjects(l); return l.ToArray(); }
        public void GetRootGameObjects(List<GameObject> roots)
        {
            roots.Clear();
            foreach (GameObject go in Registry.GameObjects)
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_SceneHandle == m_Handle) roots.Add(go);
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        internal sealed class Data { public string Name; public int BuildIndex; public bool Loaded = true; }
        static readonly Dictionary<int, Data> s_Scenes = new Dictionary<int, Data>();
        static readonly List<int> s_Order = new List<int>();
        static readonly List<string> s_BuildNames = new List<string>();
        static readonly List<KeyValuePair<string, LoadSceneMode>> s_Pending = new List<KeyValuePair<string, LoadSceneMode>>();
        static int s_NextHandle, s_Active, s_Building, s_Ddol;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() { Reset(); }

        internal static Data Get(int handle) => s_Scenes.TryGetValue(handle, out Data d) ? d : null;
        internal static int ActiveHandle => s_Building != 0 ? s_Building : s_Active;
        internal static int DontDestroyScene
        {
            get
            {
                if (s_Ddol == 0) { s_Ddol = ++s_NextHandle; s_Scenes[s_Ddol] = new Data { Name = "DontDestroyOnLoad", BuildIndex = -1 }; }
                return s_Ddol;
            }
        }

        public static int sceneCount => s_Order.Count;
        public static Scene GetActiveScene() => new Scene(s_Active);
        public static Scene GetSceneAt(int index) => new Scene(s_Order[index]);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid() || !scene.isLoaded) throw new ArgumentException("MoveGameObjectToScene: invalid object or scene");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_SceneHandle = scene.handle;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        static string NameOf(int index)
        {
            if (index < 0 || index >= s_BuildNames.Count) throw new ArgumentException("Scene with build index " + index + " is not known");
            return s_BuildNames[index];
        }

        static void Unload(int handle)
        {
            if (!s_Order.Contains(handle)) return;
            foreach (GameObject go in new Scene(handle).GetRootGameObjects()) go.DestroyNow();
            s_Order.Remove(handle);
            s_Scenes[handle].Loaded = false;
            s_Scenes.Remove(handle);
        }

        // Runs the loads asked for during the frame (called by EngineLoop at the end of the frame).
        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var req = s_Pending[0];
                s_Pending.RemoveAt(0);
                if (req.Value == LoadSceneMode.Single)
                    foreach (int h in s_Order.ToArray()) Unload(h);
                int bi = s_BuildNames.IndexOf(req.Key);
                // A name never seen before is accepted here and given the next build index, while
                // Unity reports an error for a scene that is not in the build settings.
                if (bi < 0) { bi = s_BuildNames.Count; s_BuildNames.Add(req.Key); }
                int handle = ++s_NextHandle;
                s_Scenes[handle] = new Data { Name = req.Key, BuildIndex = bi };
                s_Order.Add(handle);
                if (req.Value == LoadSceneMode.Single) s_Active = handle;
                s_Building = handle;
                try { EngineLoop.SceneBuilder?.Invoke(req.Key); }
                catch (Exception ex) { Debug.LogException(ex); }
                finally { s_Building = 0; }
                sceneLoaded?.Invoke(new Scene(handle), req.Value);
            }
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            s_Ddol = s_Building = 0;
            s_Active = ++s_NextHandle;
            s_Scenes[s_Active] = new Data { Name = "", BuildIndex = -1 };
            s_Order.Add(s_Active);
        }
    }
}

namespace UnityEngine.Events
{
    using System;
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    [Serializable]
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
    }
}
