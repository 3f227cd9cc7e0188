// Stand-in for Unity's Material and Shader: a shader name and a bag of named properties. Part of the engine stand-in (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>No shader code exists; Find returns a Shader holding the name, never null.</summary>
    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    /// <summary>
    /// Properties live in one dictionary keyed by name. A shader's properties are unknown, so
    /// HasProperty is true for the two every Unity shader here declares (_Color, _MainTex) and
    /// for any property set on the material.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Shader shader { get; set; }

        /// <summary>-1 means "use the shader's queue", as in Unity.</summary>
        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => _properties.TryGetValue("_MainTex", out object t) ? t as Texture : null;
            set => _properties["_MainTex"] = value;
        }

        public bool HasProperty(string name)
        {
            return name == "_Color" || name == "_MainTex" || _properties.ContainsKey(name);
        }

        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetVector(string name, Vector4 value) => _properties[name] = value;

        /// <summary>Unset colours read as white, Unity's default for _Color.</summary>
        public Color GetColor(string name)
        {
            return _properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        }
    }
}
