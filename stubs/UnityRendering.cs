// Stand-in for the Unity engine's rendering, image and physics parts (UnityEngine,
// UnityEngine.Rendering): it keeps the data the plugin gives it and hands it back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer
    {
        public Material[] sharedMaterials;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        private readonly List<int[]> m_triangles = new List<int[]>();

        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Rendering.IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => m_triangles.Count;
            set
            {
                m_triangles.Clear();
                m_triangles.AddRange(Enumerable.Repeat(new int[0], value));
            }
        }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();

        public void SetUVs(int channel, List<Vector2> list)
        {
            if (channel == 0)
            {
                uv = list.ToArray();
            }
        }

        public void SetTriangles(int[] triangles, int submesh) => m_triangles[submesh] = triangles;
        public int[] GetTriangles(int submesh) => m_triangles[submesh];

        /// <summary>
        /// Does nothing in this stub, so normals stay as SetNormals left them, whereas Unity
        /// computes them from the vertices and triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_builtIn = new[]
        {
            new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness")
        }.ToDictionary(s => s.name);

        internal readonly string[] m_properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = properties;
        }

        public static Shader Find(string name) => s_builtIn.TryGetValue(name, out Shader shader) ? shader : null;

        internal static IEnumerable<Shader> Loaded => s_builtIn.Values;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This is a separate value in this stub, whereas Unity's color reads and writes the _Color
        /// property, so SetColor("_Color") does not change it here.
        /// </summary>
        public Color color { get; set; }
        public Texture2D mainTexture { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string property) => shader != null && shader.m_properties.Contains(property);

        public void SetTexture(string property, Texture2D texture) => m_values[property] = texture;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public void SetColor(string property, Color value) => m_values[property] = value;
        public void SetInt(string property, int value) => m_values[property] = value;
        public float GetFloat(string property) => m_values.TryGetValue(property, out object value) ? (float)value : 0f;
    }

    public static class Resources
    {
        /// <summary>
        /// Returns only the built-in shaders here, so a type such as Material gives an empty array,
        /// whereas Unity returns every loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Shader.Loaded.OfType<T>().ToArray();
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG bytes and sizes the texture to the image; false for bytes that are
        /// no image.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            try
            {
                // Only the size is kept and the decoded pixels are dropped, whereas Unity's
                // LoadImage also fills the texture with them.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                texture.width = image.Width;
                texture.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();
        }
    }
}
