/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.Pool): only the
 * members that src/ and its callers use. Nothing is rendered or uploaded. It also plays the host's
 * frame loop: MonoBehaviour.PlayFrame sets Time.deltaTime and calls Update on every live behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using Unity.Collections;
using Unity.Mathematics;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// A shallow copy: a cloned GameObject shares the original's component list and transform,
        /// whereas Unity copies the whole hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)((Object)original).MemberwiseClone();

        /// <summary>
        /// Destroys a GameObject with its components and children; a destroyed object equals null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Takes effect at once, while Unity defers destruction to the end of the frame. The
            // destroyed components stay in the list, so GetComponent can still return them.
            obj._destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject._components)
                    Destroy(component);
                foreach (var child in gameObject.transform._children)
                    Destroy(child.gameObject);
            }
            if (obj is MonoBehaviour behaviour)
                MonoBehaviour._live.Remove(behaviour);
        }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || IsNull(a) && IsNull(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unlike Unity, this calls no Awake, OnEnable or Start. Only Update ever runs, through
            // PlayFrame.
            var component = new T { gameObject = this };
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
                MonoBehaviour._live.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> _live = new();

        /// <summary>
        /// The host's part: plays one frame, calling each live behaviour's Update.
        /// </summary>
        public static void PlayFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Iterates over a copy, so an Update that adds or destroys behaviours does not disturb
            // the loop. Unity skips disabled behaviours, but this stub has no such state.
            foreach (var behaviour in _live.ToArray())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent)
        {
            // Local position, rotation and scale are left as they were, whereas Unity's SetParent
            // by default changes them to keep the world placement.
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Material sharedMaterial { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Material : Object
    {
        public Texture2D mainTexture { get; set; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Decodes PNG or JPEG data and takes its size; false when the data can't be decoded.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                // Decodes only to take the size. The pixels are not kept, and the format stays as
                // it was created, where Unity changes it to suit the image.
                var image = ImageResult.FromMemory(data);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads nothing, where Unity sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }

        /// <summary>
        /// Always sets DXT5, whereas Unity picks DXT1 for textures without alpha.
        /// </summary>
        public void Compress(bool highQuality) => format = TextureFormat.DXT5;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    /// <summary>
    /// Keeps what is set on it readable, even after UploadMeshData.
    /// </summary>
    public class Mesh : Object
    {
        private readonly Dictionary<int, int[]> _indices = new();
        private readonly Dictionary<int, float3[]> _uvs = new();

        public float3[] vertices { get; private set; }
        public float3[] normals { get; private set; }

        private static T[] Slice<T>(NativeArray<T> array, int start, int length) where T : struct =>
            Enumerable.Range(start, length).Select(i => array[i]).ToArray();

        public void SetVertices(NativeArray<float3> inVertices, int start, int length) => vertices = Slice(inVertices, start, length);
        public void SetNormals(NativeArray<float3> inNormals, int start, int length) => normals = Slice(inNormals, start, length);
        public void SetUVs(int channel, NativeArray<float3> uvs, int start, int length) => _uvs[channel] = Slice(uvs, start, length);
        public void SetIndices(NativeArray<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh) =>
            _indices[submesh] = Slice(indices, indicesStart, indicesLength);

        public int[] GetIndices(int submesh) => _indices[submesh];
        public float3[] GetUVs(int channel) => _uvs[channel];

        /// <summary>
        /// Computes nothing, unlike Unity, which sets the bounds from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class AudioClip : Object { }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine($"Warning: {message}");
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new() { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGBA32, DXT5 }
    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }
    public enum AudioType { UNKNOWN, WAV, OGGVORBIS, MPEG }

    public class AsyncOperation
    {
        /// <summary>
        /// The requests here have finished when they are returned, so a handler runs as soon as it
        /// is added, as the engine does for a finished operation.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>
    /// Reads file:// addresses only, which is all that the mods ask of it.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string _url;
        internal byte[] _data;

        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                // Reads the file synchronously, so result is final when this returns, while Unity
                // finishes the request later. Only an IOException becomes an error result, and
                // other exceptions propagate.
                _data = File.ReadAllBytes(new Uri(_url).LocalPath);
                result = Result.Success;
            }
            catch (IOException)
            {
                result = Result.ConnectionError;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() => _data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { _url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>
        /// Decodes no audio, and the clip carries only the file's name.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) =>
            www._data == null ? null : new AudioClip { name = Path.GetFileNameWithoutExtension(new Uri(www._url).LocalPath) };
    }
}

namespace UnityEngine.Pool
{
    public static class ListPool<T>
    {
        private static readonly Stack<List<T>> _pool = new();

        public static PooledObject Get(out List<T> value)
        {
            value = _pool.Count > 0 ? _pool.Pop() : new List<T>();
            return new PooledObject(value);
        }

        public readonly struct PooledObject : IDisposable
        {
            private readonly List<T> _list;

            public PooledObject(List<T> list) => _list = list;

            public void Dispose()
            {
                _list.Clear();
                _pool.Push(_list);
            }
        }
    }
}
