// Stand-in for Unity's rendering types (Mesh, Texture2D, ImageConversion, Shader, Material,
// Renderer, SkinnedMeshRenderer, Sprite, Animator, Animation): plain data, nothing is drawn.
// Textures keep real pixels; PNG decoding goes through the StbImageSharp package.
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public int[] triangles;
        public Color32[] colors32;
        public Bounds bounds;

        /// <summary>
        /// Both methods are empty, so bounds keep whatever was last assigned, unlike Unity, where
        /// RecalculateBounds recomputes bounds from the vertices.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored in this stub, and every texture
        /// holds one plain Color32 per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            Reinitialize(width, height, new Color32[width * height]);
        }

        internal void Reinitialize(int w, int h, Color32[] pixels) { width = w; height = h; m_pixels = pixels; }

        /// <summary>Rows run bottom-up, as Unity keeps them.</summary>
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Apply does nothing in this stub, even with makeNoLongerReadable set to true, so
        /// GetPixels32 still works afterwards, unlike Unity, where reads fail once the texture is
        /// no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            // The decoder's rows run top-down; Unity's run bottom-up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Reinitialize(w, h, px);
            return true;
        }
    }

    public class Shader : Object
    {
        internal sealed class Property
        {
            public string Name;
            public ShaderPropertyType Type;
            public object Default;
        }

        private static readonly List<Shader> s_loaded = new List<Shader>();
        internal readonly List<Property> m_props = new List<Property>();

        internal Shader(string name, params (string name, ShaderPropertyType type, object value)[] props)
        {
            this.name = name;
            foreach (var p in props) m_props.Add(new Property { Name = p.name, Type = p.type, Default = p.value });
            s_loaded.Add(this);
        }

        public static Shader Find(string name) => s_loaded.Find(s => s && s.name == name);
        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int i) => m_props[i].Name;
        public ShaderPropertyType GetPropertyType(int i) => m_props[i].Type;
        public float GetPropertyDefaultFloatValue(int i) => (float)m_props[i].Default;
        public Vector4 GetPropertyDefaultVectorValue(int i) => m_props[i].Default is Color c ? (Vector4)c : (Vector4)m_props[i].Default;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public Shader shader { get; private set; }

        /// <summary>Properties start at the shader's defaults.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (var p in shader.m_props) m_values[p.Name] = p.Type == ShaderPropertyType.Texture ? null : p.Default;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => m_values.ContainsKey(name);
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => m_values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetVector(string name, Vector4 value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => m_values.TryGetValue(name, out var v) ? v as Texture : null;
        public string[] GetTexturePropertyNames()
            => shader.m_props.FindAll(p => p.Type == ShaderPropertyType.Texture).ConvertAll(p => p.Name).ToArray();

        // Unity ignores a property the shader does not have.
        private void Set(string name, object value) { if (m_values.ContainsKey(name)) m_values[name] = value; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }

    public class Sprite : Object { }
    public class Animator : Behaviour { }
    public class Animation : Behaviour { }
}
