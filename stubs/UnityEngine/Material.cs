// Stand-in for the Unity engine: materials keep their property values by name, shaders are known
// by name, and a mesh renderer holds its material slots.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private Shader()
        {
        }

        // Every shader of the game is loaded, so one of any name can be found.
        public static Shader Find(string name)
        {
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(shader => shader.name == name)
                ?? new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> m_Floats;
        private readonly Dictionary<string, Texture> m_Textures;
        private readonly Dictionary<string, Color> m_Colors;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Floats = new Dictionary<string, float>();
            m_Textures = new Dictionary<string, Texture>();
            m_Colors = new Dictionary<string, Color>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => m_Colors.GetValueOrDefault("_Color");
            set => m_Colors["_Color"] = value;
        }

        public float GetFloat(string name) => m_Floats.GetValueOrDefault(name);

        public void SetFloat(string name, float value) => m_Floats[name] = value;

        public Texture GetTexture(string name) => m_Textures.GetValueOrDefault(name);

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;

        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }

    public class MeshRenderer : Object
    {
        private Material[] m_SharedMaterials = new Material[0];

        // The getter hands out a copy, as the engine does: a change counts once it is assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set => m_SharedMaterials = (Material[])value.Clone();
        }
    }
}
