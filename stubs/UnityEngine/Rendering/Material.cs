// Stand-in for the Unity engine: shaders and materials only keep the values they are given
// (stored by property name); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Vector4> s_GlobalVectors = new Dictionary<string, Vector4>();

        // the shaders the stand-in knows: the engine's built-in ones the game asks for and the
        // game's own; any other name gives null, as a shader missing from a build does
        static readonly string[] s_KnownNames =
        {
            "Standard", "Sprites/Default", "Unlit/Transparent", "Unlit/Color", "Unlit/Texture", "GUI/Text Shader",
            "Hidden/L2LauncherAlpha", "L2/CharacterLit", "L2/Additive", "L2/AuraBloom", "L2/EnchantAura", "L2/FxParticle",
            "L2/HeroAura", "L2/Impostor", "L2/NameMark", "L2/NamePlate", "L2/Sky", "L2/TerrainSplat", "L2/Water"
        };

        internal readonly HashSet<string> m_Properties;
        internal readonly int m_RenderQueue;

        Shader(string name, int renderQueue, params string[] props)
        {
            base.name = name;
            m_RenderQueue = renderQueue;
            m_Properties = new HashSet<string>(props);
        }

        static Shader Make(string name)
        {
            switch (name)
            {
                case "Standard":
                    return new Shader(name, 2000, "_Color", "_MainTex", "_MainTex_ST", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic",
                        "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite");
                case "Sprites/Default":
                    return new Shader(name, 3000, "_MainTex", "_MainTex_ST", "_Color", "_RendererColor");
                case "Unlit/Transparent":
                    return new Shader(name, 3000, "_MainTex", "_MainTex_ST");
                case "Unlit/Texture":
                    return new Shader(name, 2000, "_MainTex", "_MainTex_ST");
                case "Unlit/Color":
                    return new Shader(name, 2000, "_Color");
                case "GUI/Text Shader":
                    return new Shader(name, 3000, "_MainTex", "_MainTex_ST", "_Color");
                default:
                    return new Shader(name, 2000, "_Color", "_MainTex", "_MainTex_ST");
            }
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Known)
            {
                if (s_Known.TryGetValue(name, out var s)) return s;
                if (Array.IndexOf(s_KnownNames, name) < 0) return null;
                s = Make(name);
                s_Known[name] = s;
                return s;
            }
        }


        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (s_Ids.TryGetValue(name, out int id)) return id;
                id = s_Names.Count + 1;
                s_Ids[name] = id;
                s_Names.Add(name);
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_Ids) return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : "#" + id;
        }

        public static void SetGlobalVector(string name, Vector4 value) { lock (s_GlobalVectors) s_GlobalVectors[name] = value; }
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, object> m_Values = new Dictionary<string, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader (Shader.Find gave null).");
            m_Shader = shader;
            base.name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
            base.name = source.name;
        }

        void CopyFrom(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
        }

        internal override Object CloneAsset()
        {
            var m = new Material(this);
            return m;
        }

        public Shader shader => m_Shader;

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.m_RenderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Vector2 mainTextureOffset
        {
            get { var st = ST; return new Vector2(st.z, st.w); }
            set { var st = ST; st.z = value.x; st.w = value.y; m_Values["_MainTex_ST"] = st; }
        }

        public Vector2 mainTextureScale
        {
            get { var st = ST; return new Vector2(st.x, st.y); }
            set { var st = ST; st.x = value.x; st.y = value.y; m_Values["_MainTex_ST"] = st; }
        }

        Vector4 ST => m_Values.TryGetValue("_MainTex_ST", out var v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// Here a name counts as a property once any value has been set for it, even if the shader
        /// lacks it, while Unity's HasProperty looks only at the properties of the material's
        /// shader.
        /// </summary>
        public bool HasProperty(string name) => m_Values.ContainsKey(name) || (m_Shader != null && m_Shader.m_Properties.Contains(name));

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(string name, Texture value) => m_Values[name] = value;

        public float GetFloat(string name)
        {
            if (!m_Values.TryGetValue(name, out var v)) return 0f;
            return v is float f ? f : v is Color c ? c.r : v is Vector4 w ? w.x : 0f;
        }

        internal Color GetColor(string name)
        {
            if (!m_Values.TryGetValue(name, out var v)) return name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f);
            return v is Color c ? c : v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : new Color(0f, 0f, 0f, 0f);
        }

        public Vector4 GetVector(string name)
        {
            if (!m_Values.TryGetValue(name, out var v)) return name == "_MainTex_ST" ? new Vector4(1f, 1f, 0f, 0f) : Vector4.zero;
            return v is Vector4 w ? w : v is Color c ? (Vector4)c : Vector4.zero;
        }

        internal Texture GetTexture(string name) => m_Values.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public void Clear() => m_Values.Clear();
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(string name, Texture value) => m_Values[name] = value;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.m_Values.Clear();
            foreach (var kv in m_Values) other.m_Values[kv.Key] = kv.Value;
        }
    }
}
