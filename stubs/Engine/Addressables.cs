// Stand-in for Unity Addressables: a registry of address → prefab or asset that the start fills.
// Loads and instantiations complete on the next frame; handles are awaitable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;

namespace UnityEngine.AddressableAssets
{
    public readonly partial struct AsyncOperationHandle<T>
    {
        readonly Task<T> _task;
        internal AsyncOperationHandle(Task<T> t) { _task = t; }
        public TaskAwaiter<T> GetAwaiter() => _task.GetAwaiter();
        public UniTask<T> ToUniTask() => new UniTask<T>(_task);
        public T Result => _task.Result;
    }

    public static partial class Addressables
    {
        static readonly Dictionary<string, Object> _registry = new Dictionary<string, Object>();
        static readonly HashSet<GameObject> _instances = new HashSet<GameObject>();

        /// <summary>Stand-in only: the start registers what the build would pack.</summary>
        public static void Register(string address, Object asset) => _registry[address] = asset;

        static AsyncOperationHandle<T> NextFrame<T>(System.Func<T> work)
        {
            var tcs = new TaskCompletionSource<T>();
            EngineLoop.Post(() => { try { tcs.SetResult(work()); } catch (System.Exception e) { tcs.SetException(e); } });
            return new AsyncOperationHandle<T>(tcs.Task);
        }

        static Object Lookup(string address)
        {
            if (_registry.TryGetValue(address, out var asset)) return asset;
            // An unknown address is logged, and the operation completes with a null result here,
            // while Unity Addressables instead fails the operation with an InvalidKeyException.
            Debug.LogError($"Addressables: no asset at address '{address}'");
            return null;
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string address) where T : Object => NextFrame(() => Lookup(address) as T);

        static AsyncOperationHandle<GameObject> Instantiate(string address, System.Func<GameObject, GameObject> make) => NextFrame(() =>
        {
            if (!(Lookup(address) is GameObject prefab)) return null;
            var go = make(prefab);
            _instances.Add(go);
            return go;
        });
        public static AsyncOperationHandle<GameObject> InstantiateAsync(string address) => Instantiate(address, p => Object.Instantiate(p));
        public static AsyncOperationHandle<GameObject> InstantiateAsync(string address, Transform parent) => Instantiate(address, p => Object.Instantiate(p, parent));
        public static AsyncOperationHandle<GameObject> InstantiateAsync(string address, Vector3 position, Quaternion rotation) => Instantiate(address, p => Object.Instantiate(p, position, rotation));

        /// <summary>Destroys an instance that InstantiateAsync made; false for anything else.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !_instances.Remove(instance)) return false;
            Object.Destroy(instance);
            return true;
        }
    }
}
