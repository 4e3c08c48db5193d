// Stand-in for the Unity engine (UnityEngine and its Addressables package), which no registry serves: objects, the
// GameObject hierarchy and components, asset bundles and addressable assets, with no rendering, physics or frame loop.
// The art is a placeholder: an asset is a blank object named after its file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // false for null and for a destroyed object, as in Unity
        public static implicit operator bool(Object obj) => (object)obj != null && !obj.destroyed;

        /// <summary>
        /// Only a GameObject can be copied, as the cast shows, where Unity copies any Object;
        /// worldPositionStays is ignored, since transforms here have no position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = ((GameObject)(Object)original).Copy();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)copy;
        }

        /// <summary>
        /// Takes effect at once, whereas Unity destroys the object only after the current frame's
        /// update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
                component.gameObject.components.Remove(component);
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (var part in gameObject.GetComponentsInChildren<Component>(true))
                    part.gameObject.destroyed = part.destroyed = true;
            }
            if ((object)obj != null)
                obj.destroyed = true;
        }

        internal static T Blank<T>(string name) where T : Object
        {
            var blank = Activator.CreateInstance<T>();
            blank.name = name;
            return blank;
        }

        internal Object Clone() => (Object)MemberwiseClone();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // this object's components, then its children's, depth-first in hierarchy order
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal GameObject Copy()
        {
            var copy = new GameObject(name);
            foreach (var component in components.Where(component => !(component is Transform)))
            {
                // A shallow copy: fields that point at objects inside the copied hierarchy, such
                // as a SkinnedMeshRenderer's bones, still point at the original's, whereas Unity's
                // Instantiate remaps them to the copies.
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (var child in transform.children)
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        // joins parent as its last child
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        // true for parent itself and for any transform below it
        public bool IsChildOf(Transform parent) => this == parent || (this.parent != null && this.parent.IsChildOf(parent));
    }

    public class ScriptableObject : Object
    {
        // runs the new object's Awake, as Unity does
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = Activator.CreateInstance<T>();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = Array.Empty<Transform>();
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Prints the full float values, where Unity rounds each one to a few decimals.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning: Unity Log] {message}");
    }

    // A bundle whose placeholder file lists its assets' paths, one a line.
    public class AssetBundle : Object
    {
        private readonly string[] paths;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle(string[] paths)
        {
            this.paths = paths;
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return new AssetBundle(reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray());
        }

        // finds the asset by its path or its file name, '\' and '/' alike, case ignored
        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.Replace('\\', '/');
            var path = paths.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
            if (path == null)
                return null;
            if (!loaded.TryGetValue(path, out var asset))
                loaded[path] = asset = Blank<T>(Path.GetFileNameWithoutExtension(path));
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // the game's asset for that key: a blank one named after the key
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // Any key gives an asset, whereas Addressables fails the operation for a key it
            // doesn't know; the handle is complete from the start.
            if (!assets.TryGetValue(key, out var asset))
                assets[key] = asset = Object.Blank<T>(key.ToString());
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
