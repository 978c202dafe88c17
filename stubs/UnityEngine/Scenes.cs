// Stand-in for Unity (UnityEngine.SceneManagement and UnityEngine.AddressableAssets): named scenes and an in-memory asset table.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int handles = 1;
        static readonly Scene active = new Scene(1, "StandIn");

        public static Scene GetActiveScene() => active;
        public static Scene CreateScene(string sceneName) => new Scene(++handles, sceneName);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || go.transform.parent != null) throw new System.ArgumentException("Only root GameObjects can be moved to a scene.");
            go.scene = scene;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(T result) { Result = result; }
        public T Result { get; }
        public T WaitForCompletion() => Result;
    }

    public static class Addressables
    {
        static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        /// <summary>Stand-in only: the game stand-in registers its assets under their keys.</summary>
        public static void Register(object key, object asset) => assets[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new AsyncOperationHandle<T>(assets.TryGetValue(key, out object asset) && asset is T t ? t : default);
    }
}
