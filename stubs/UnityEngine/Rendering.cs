// Stand-in for the engine's rendering, animation, particle, physics and audio types: plain data; nothing is
// rendered, animated, simulated or played.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        /// <summary>
        /// ReadPixels does nothing in this stub, unlike Unity, which copies pixels from the active
        /// render target into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        /// <summary>
        /// Both Apply overloads are empty here, while Unity uploads the texture's pixels to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// Bounds and vertices assume a fixed 100 pixels per unit and ignore the pivot, while Unity
        /// uses the sprite's own pixels-per-unit and pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / 100f, rect.height / 100f, 0));
        public Vector2[] vertices => new[] { new Vector2(-rect.width / 200f, -rect.height / 200f), new Vector2(-rect.width / 200f, rect.height / 200f), new Vector2(rect.width / 200f, rect.height / 200f), new Vector2(rect.width / 200f, -rect.height / 200f) };
        public Vector2[] uv => new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        /// <summary>
        /// The pixelsPerUnit argument is ignored here, unlike Unity, which sizes the sprite by it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public bool SetPass(int pass) => true;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public void RecalculateBounds() { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public class MeshFilter : Component { public Mesh mesh { get; set; } }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        /// <summary>
        /// SampleAnimation does nothing here, while Unity poses the object at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => runtimeAnimatorController == null ? 0 : 1;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { fullPathHash = runtimeAnimatorController == null ? 0 : runtimeAnimatorController.name.GetHashCode() };
        public void Play(string stateName) { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        private bool m_emissionEnabled = true;
        public bool isPlaying { get; private set; }

        public struct EmissionModule
        {
            internal ParticleSystem m_system;
            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
        }

        public EmissionModule emission => new EmissionModule { m_system = this };
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
    }

    public class AudioClip : Object { }
    public class AudioSource : Behaviour { public AudioClip clip { get; set; } }
    public class AudioListener : Behaviour { public static bool pause { get; set; } }

    /// <summary>Reads a local image file (the "file://" form) into a texture of the image's size.</summary>
    public class WWW : IDisposable
    {
        public WWW(string url)
        {
            string path = url.StartsWith("file://") ? url.Substring(7) : url;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // A PNG keeps its width and height as big-endian ints at bytes 16..23.
                if (bytes.Length < 24 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G') error = "Unsupported image: " + path;
                else texture = new Texture2D(BigEndian(bytes, 16), BigEndian(bytes, 20)) { name = Path.GetFileNameWithoutExtension(path) };
            }
            catch (Exception ex) { error = ex.Message; }
        }

        private static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        public bool isDone => true;
        public string error { get; }
        public Texture2D texture { get; }
        public void Dispose() { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
    }
}
