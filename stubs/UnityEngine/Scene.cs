// Stand-in for the Unity engine: a live scene graph of objects, components and transforms, and the assets kept on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal bool destroyed;
        public string name { get; set; }

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T[] FindObjectsByType<T>() where T : Object
        {
            var found = new List<T>();
            // Only components are searched, so asking for GameObject or any other non-component
            // type gives an empty array here; Unity finds any loaded object of the asked type.
            foreach (GameObject go in Scene.ToArray()) foreach (Component c in go.components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>
        /// Does nothing in this stub; Unity marks the object so that it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// worldPositionStays is ignored: the copy always takes the original's local position,
        /// rotation and scale under the new parent. Awake is not sent to the copied behaviours
        /// either, unlike Unity.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = Clone(original, parent); copy.name = original.name + "(Clone)"; return copy;
        }

        static GameObject Clone(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            foreach (Component c in original.components)
                if (!(c is Transform)) { var k = (Component)c.MemberwiseClone(); k.gameObject = copy; copy.components.Add(k); }
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Transform child in original.transform.children.ToArray()) Clone(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here; Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, true); Scene.Remove(go);
            }
            else if (target is Component c && !(c is Transform))
            {
                if (c is Behaviour) Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            target.destroyed = true;
        }

        // Calls a behaviour's message method, whatever its visibility, as the engine does.
        internal static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { try { method.Invoke(target, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); } return; }
            }
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            Scene.Add(this);
            foreach (Type type in components) AddComponent(type);
        }

        /// <summary>
        /// Matches on the name alone; Unity also accepts a slash-separated path and finds only
        /// active objects.
        /// </summary>
        public static GameObject Find(string name) => Scene.Find(go => go.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets a plain Collider and a mesh with no geometry here; Unity gives
            // the collider type that fits the shape and real geometry.
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(Collider));
            go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent; Unity also sends OnEnable, and Start before the component's
            // first Update.
            if (component is MonoBehaviour) Send(component, "Awake");
            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>() { T[] all = GetComponentsInChildren<T>(); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    /// <summary>
    /// Awake and OnEnable are not sent here, unlike Unity's CreateInstance.
    /// </summary>
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position), scale = parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        /// <summary>
        /// With worldPositionStays, only position and rotation are kept; Unity also changes
        /// localScale so that the world scale stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position; Quaternion turn = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays) { position = world; rotation = turn; }
        }
    }

    public class Collider : Component { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[1];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// A fixed aspect in this stub; Unity derives it from the screen or target size by default.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public sealed class AudioClip : Object
    {
        public float[] samples;
        public int channels, frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public AudioClip clip { get; set; }
        /// <summary>
        /// Play and PlayOneShot do nothing here, so no sound is made.
        /// </summary>
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Gives a new object on each call and never null, even for a name with no shader; Unity
        /// gives null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); keywords = new HashSet<string>(source.keywords); }
        public Color color { get => properties.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => properties["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => properties.TryGetValue("_MainTex_ST", out object s) ? (Vector2)s : new Vector2(1f, 1f); set => properties["_MainTex_ST"] = value; }
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object t) ? t as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4) { name = "White" }; for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int size, TextureFormat format, bool mipChain) { width = height = size; }
        public void SetPixels(Color[] colors, CubemapFace face) => faces[(int)face] = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Only resizes the normals array to zero vectors; Unity computes the normals from the
        /// triangles. RecalculateBounds and RecalculateTangents do nothing here.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    // Assets under Resources/ beside the program: a file that is there loads as a blank asset of the asked type.
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (loaded.TryGetValue(key, out Object cached)) return cached as T;
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(folder) || Directory.GetFiles(folder, Path.GetFileName(path) + ".*").Length == 0) return null;
            Object asset;
            if (typeof(T) == typeof(GameObject))
            {
                var model = new GameObject(Path.GetFileName(path), typeof(MeshFilter), typeof(MeshRenderer));
                model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = Path.GetFileName(path) };
                Object.Scene.Remove(model);
                asset = model;
            }
            else if (typeof(T) == typeof(Texture2D)) asset = new Texture2D(1, 1);
            else asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileName(path);
            loaded[key] = asset;
            return (T)asset;
        }
    }
}
