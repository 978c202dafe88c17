// Stand-in for Unity (UnityEngine.SceneManagement and UnityEngine.AddressableAssets): named scenes and an in-memory asset table.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        static readonly Scene active = new Scene("StandIn");

        /// <summary>
        /// Always returns one fixed scene built once, whatever scenes are created or objects moved,
        /// unlike Unity, which returns the currently active loaded scene.
        /// </summary>
        public static Scene GetActiveScene() => active;
        public static Scene CreateScene(string sceneName) => new Scene(sceneName);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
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
