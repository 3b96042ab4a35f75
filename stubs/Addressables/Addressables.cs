// Stand-in for Unity Addressables (UnityEngine.AddressableAssets): loads content/ by address through ContentStore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.Exceptions;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    // Operations are issued now and complete in the Update phase of the next frame (or at once through
    // WaitForCompletion); unknown keys fail with InvalidKeyException, as Addressables does.
    public static class Addressables
    {
        private static readonly List<AddressablesOperation> s_pending = new();
        private static readonly Dictionary<object, List<AddressablesOperation>> s_byResult = new(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<GameObject, AddressablesOperation> s_instances = new();
        private static bool s_hooked;
        private static readonly HashSet<string> s_placeholderTypes = new() { "Sprite", "Texture", "Texture2D", "AudioClip", "VideoClip", "Material" };

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.Register(EngineLoop.Phase.Update, RunPending);
            EngineLoop.Resetting += () =>
            {
                s_pending.Clear();
                s_byResult.Clear();
                s_instances.Clear();
            };
        }

        private static void RunPending()
        {
            if (s_pending.Count == 0) return;
            var batch = s_pending.ToArray();
            s_pending.Clear();
            foreach (var op in batch) op.RunNow();
        }

        private static AddressablesOperation Start(string name, Func<AddressablesOperation, object> work)
        {
            Hook();
            var op = new AddressablesOperation(name) { Work = work };
            op.OnReleased = Forget;
            s_pending.Add(op);
            return op;
        }

        private static void Track(AddressablesOperation op, object result)
        {
            if (result == null) return;
            if (!s_byResult.TryGetValue(result, out var list)) s_byResult[result] = list = new List<AddressablesOperation>();
            list.Add(op);
        }

        private static void Forget(AddressablesOperation op)
        {
            s_pending.Remove(op);
            if (op.Result != null && s_byResult.TryGetValue(op.Result, out var list))
            {
                list.Remove(op);
                if (list.Count == 0) s_byResult.Remove(op.Result);
            }
        }

        private static string KeyText(object key) => key switch
        {
            null => null,
            string s => s,
            IResourceLocation location => location.PrimaryKey,
            _ => key.ToString(),
        };

        private static object LoadOne(object key, Type type)
        {
            var address = KeyText(key);
            if (string.IsNullOrEmpty(address)) throw new InvalidKeyException(key, type);
            var file = ContentStore.FindFile(address);
            // In this stub, a key with no content file gets past this check when the requested
            // type's name is in s_placeholderTypes or the type is object. Addressables fails any
            // key that has no location with InvalidKeyException.
            if (file == null && !s_placeholderTypes.Contains(type.Name) && type != typeof(object)) throw new InvalidKeyException(key, type);
            Object asset;
            try
            {
                asset = ContentStore.LoadAsset(address, type == typeof(object) ? typeof(Object) : type);
            }
            catch (Exception e)
            {
                throw new ProviderException($"Unable to load asset of type {type} from location {address}.", new ResourceLocation(address, file ?? address, type), e);
            }
            if (asset == null || !type.IsInstanceOfType(asset)) throw new InvalidKeyException(key, type);
            return asset;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = Start($"LoadAssetAsync({KeyText(key)})", o =>
            {
                var result = LoadOne(key, typeof(TObject));
                Track(o, result);
                return result;
            });
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback)
        {
            var op = Start($"LoadAssetsAsync({KeyText(key)})", o =>
            {
                var label = KeyText(key);
                var dir = string.IsNullOrEmpty(label) ? null : ContentStore.FindDirectory(label);
                // Here a key resolves only to a content directory, so the address of a single
                // asset fails with InvalidKeyException. Addressables' LoadAssetsAsync also accepts
                // a plain address key.
                if (dir == null) throw new InvalidKeyException(key, typeof(TObject));
                var results = new List<TObject>();
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var address = label + "/" + Path.GetRelativePath(dir, file).Replace('\\', '/');
                    Object asset;
                    try
                    {
                        asset = ContentStore.LoadAsset(address, typeof(TObject) == typeof(object) ? typeof(Object) : typeof(TObject));
                    }
                    catch (Exception e)
                    {
                        throw new ProviderException($"Unable to load asset of type {typeof(TObject)} from location {address}.", new ResourceLocation(address, file, typeof(TObject)), e);
                    }
                    if (asset is TObject t)
                    {
                        results.Add(t);
                        callback?.Invoke(t);
                    }
                }
                Track(o, results);
                return results;
            });
            return new AsyncOperationHandle<IList<TObject>>(op);
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var op = Start($"LoadResourceLocationsAsync({KeyText(key)})", o =>
            {
                var address = KeyText(key);
                IList<IResourceLocation> locations = new List<IResourceLocation>();
                if (string.IsNullOrEmpty(address)) return locations;
                var file = ContentStore.FindFile(address);
                if (file != null || (type != null && s_placeholderTypes.Contains(type.Name)))
                    locations.Add(new ResourceLocation(address, file ?? address, type ?? typeof(Object)));
                else if (type == null && ContentStore.FindDirectory(address) is string dir)
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        locations.Add(new ResourceLocation(address + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/'), f, typeof(Object)));
                return locations;
            });
            return new AsyncOperationHandle<IList<IResourceLocation>>(op);
        }

        private static AsyncOperationHandle<GameObject> Instantiate(object key, Func<GameObject, GameObject> make)
        {
            var op = Start($"InstantiateAsync({KeyText(key)})", o =>
            {
                var prefab = (GameObject)LoadOne(key, typeof(GameObject));
                var instance = make(prefab);
                s_instances[instance] = o;
                Track(o, instance);
                return instance;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        /// <summary>
        /// This stub ignores trackHandle and records every instance in s_instances, so
        /// ReleaseInstance finds the instance even when trackHandle is false. Addressables leaves
        /// an untracked instance to be released through its handle.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
            => Instantiate(key, prefab => Object.Instantiate(prefab, position, rotation, parent));

        /// <summary>
        /// trackHandle is ignored here too, as in the overload above.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
            => Instantiate(key, prefab => Object.Instantiate(prefab, parent, instantiateInWorldSpace));

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
            {
                Debug.LogError("Addressables.Release was called on an invalid operation handle.");
                return;
            }
            var op = handle.Op;
            op.Release();
            if (op.ReferenceCount == 0 && op.Result is GameObject go && s_instances.TryGetValue(go, out var owner) && owner == op)
            {
                s_instances.Remove(go);
                if (go) Object.Destroy(go);
            }
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        public static bool ReleaseInstance(GameObject instance)
        {
            if (ReferenceEquals(instance, null) || !s_instances.TryGetValue(instance, out var op)) return false;
            s_instances.Remove(instance);
            if (instance) Object.Destroy(instance);
            if (op.ReferenceCount > 0) op.Release();
            return true;
        }
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"No Location found for Key={key}, Type={type}") { Key = key; Type = type; }
    }
}
