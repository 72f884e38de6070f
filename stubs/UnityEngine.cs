// Stand-in for the Unity engine (UnityEngine, UnityEngine.AddressableAssets): only the members that
// the plugin and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // The engine's null test.
        public static implicit operator bool(Object obj) => obj != null;

        // The engine sends its messages (Start, Awake) to private methods too.
        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // As the engine does, the new component is sent its Start.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // The object's components, then its children's, in hierarchy order; none is inactive here.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        // As the engine does, the new object is woken.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Renderer : Component
    {
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The placeholder bundle holds its assets' names, one a line.
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (string name in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                bundle.assets[name] = null;
            return bundle;
        }

        // Made once, so every load of a name gives the same object.
        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out Object asset))
                return null;
            if (asset == null)
                assets[name] = asset = new T { name = name };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AsyncOperationHandle<TObject>
    {
        internal TObject result;

        public TObject WaitForCompletion() => result;
    }

    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // The game's asset, made once, named by its key.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out Object asset))
                assets[key] = asset = new T { name = key.ToString() };
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }
}
