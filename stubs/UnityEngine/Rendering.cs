// Stand-in for the Unity engine's meshes, textures, materials and renderers (UnityEngine.dll can't be had here).
// Nothing is drawn: each keeps what it is given and gives it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private Shader()
        {
        }

        /// <summary>Every shader name is found here: there is no shader library to miss it.</summary>
        public static Shader Find(string name)
        {
            // No name is ever missing here, unlike Unity, whose Shader.Find returns null for a
            // shader it cannot find.
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader;
        public Texture mainTexture;
        public int renderQueue;

        public void SetInt(string name, int value)
        {
            m_ints[name] = value;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_whiteTexture;
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color32[width * height];
        }

        public TextureFormat format;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_whiteTexture == null)
                {
                    s_whiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < s_whiteTexture.m_pixels.Length; i++)
                    {
                        s_whiteTexture.m_pixels[i] = new Color32(255, 255, 255, 255);
                    }
                }
                return s_whiteTexture;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            m_pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_pixels.Clone();
        }

        /// <summary>
        /// An empty body: the pixels set before are already what GetPixels32 returns, whereas
        /// Unity's Apply uploads them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } }
        public Color[] colors { get { return (Color[])m_colors.Clone(); } }
        public Bounds bounds;

        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
                m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
            }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_vertices = inVertices.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // The channel is ignored and every call replaces the same single UV set, unlike Unity,
            // which keeps a separate set per channel.
            m_uv = uvs.ToArray();
        }

        public void SetColors(List<Color> inColors)
        {
            m_colors = inColors.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // The bounds are left as they were, unlike Unity, whose SetTriangles recalculates the
            // bounds unless told not to.
            m_subMeshes[submesh] = triangles.ToArray();
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])m_subMeshes[submesh].Clone();
        }

        public void RecalculateBounds()
        {
            bounds = new Bounds(m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 vertex in m_vertices)
            {
                bounds.Encapsulate(vertex);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0
    }

    public enum FilterMode
    {
        Bilinear = 1
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}
