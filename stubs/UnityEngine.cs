// Stand-in for the Unity engine, which can't be had here: plain objects with only the members that
// the plug-in, the DynamicSkins code and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // Like the engine, a destroyed object tests false.
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        // Copies the object and its children under parent; the prefabs here hold no other components.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy.transform.SetParent(parent);
            for (int i = 0; i < original.transform.childCount; i++)
            {
                Instantiate(original.transform.GetChild(i).gameObject, copy.transform);
            }
            return copy;
        }

        // at once, not at the end of the frame
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                foreach (Transform child in gameObject.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.destroyed = true;
                }
            }
        }

        // the engine's messages: Awake, Start
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            component.Call("Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(Enumerable.Range(0, transform.childCount)
                .SelectMany(i => transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        // Like the engine, calls the new object's Awake.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            instance.Call("Awake");
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }

    public class Sprite : Object { }

    public class Mesh : Object { }

    public class Renderer : Component
    {
        public Material material;
        public Mesh mesh;
    }

    public class AssetBundle : Object
    {
        private string[] lines;
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Reads the placeholder bundle: one asset name a line, a prefab's bones indented under it.
        public static AssetBundle LoadFromStream(Stream stream)
        {
            return new AssetBundle { lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(line => line.TrimEnd()).ToArray() };
        }

        // The same object for the same name each time; null for a name the bundle lacks.
        public T LoadAsset<T>(string name) where T : Object
        {
            int index = Array.IndexOf(lines, name);
            if (index < 0)
            {
                return null;
            }
            if (!assets.TryGetValue(name, out Object asset))
            {
                asset = typeof(T) == typeof(GameObject) ? Prefab(index) : (Object)Activator.CreateInstance(typeof(T));
                asset.name = name;
                assets[name] = asset;
            }
            return asset as T;
        }

        // Builds the prefab on the given line, the lines indented under it as its bones.
        private GameObject Prefab(int index)
        {
            List<Transform> path = new List<Transform> { new GameObject(lines[index]).transform };
            for (int i = index + 1; i < lines.Length && lines[i].StartsWith(" "); i++)
            {
                int depth = (lines[i].Length - lines[i].TrimStart().Length) / 2;
                path.RemoveRange(depth, path.Count - depth);
                GameObject bone = new GameObject(lines[i].Trim());
                bone.transform.SetParent(path[depth - 1]);
                path.Add(bone.transform);
            }
            return path[0].gameObject;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // The game's content isn't here: a key loads a blank asset named by it, the same one each time.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                asset = (Object)Activator.CreateInstance(typeof(T));
                asset.name = key.ToString();
                assets[key] = asset;
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
