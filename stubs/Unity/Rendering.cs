/*
 * Stand-in for Unity's rendering types. Nothing is drawn: a Material keeps the properties and
 * texture scale/offset that are set on it, a Shader knows which properties it has, and a texture
 * has a size and an updateCount that grows each time a camera renders into it or Graphics.Blit
 * copies into it. Shader.Find knows Unity's built-in shaders that the mod asks for;
 * the host creates the game's own shaders with new Shader(name, properties).
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private readonly HashSet<string> properties;

        static Shader()
        {
            new Shader("UI/Default", "_MainTex", "_Color");
            new Shader("Sprites/Default", "_MainTex", "_Color");
            new Shader("Legacy Shaders/Unlit/Texture", "_MainTex");
            new Shader("Unlit/Color", "_Color");
            new Shader("Legacy Shaders/Diffuse", "_MainTex", "_Color");
            new Shader("Standard", "_MainTex", "_Color", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite");
        }

        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<string>(propertyNames);
        }

        public static Shader Find(string name)
        {
            return FindLive<Shader>().FirstOrDefault(shader => shader.name == name);
        }

        internal bool HasProperty(string propertyName)
        {
            return properties.Contains(propertyName);
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.HasProperty(propertyName);
        }

        public Texture GetTexture(string propertyName)
        {
            object value;
            return values.TryGetValue(propertyName, out value) ? value as Texture : null;
        }

        public void SetTexture(string propertyName, Texture value)
        {
            values[propertyName] = value;
        }

        public Color GetColor(string propertyName)
        {
            object value;
            return values.TryGetValue(propertyName, out value) && value is Color ? (Color)value : default(Color);
        }

        public void SetColor(string propertyName, Color value)
        {
            values[propertyName] = value;
        }

        public void SetFloat(string propertyName, float value)
        {
            values[propertyName] = value;
        }

        public Vector2 GetTextureScale(string propertyName)
        {
            Vector2 value;
            return scales.TryGetValue(propertyName, out value) ? value : new Vector2(1f, 1f);
        }

        public void SetTextureScale(string propertyName, Vector2 value)
        {
            scales[propertyName] = value;
        }

        public Vector2 GetTextureOffset(string propertyName)
        {
            Vector2 value;
            return offsets.TryGetValue(propertyName, out value) ? value : default(Vector2);
        }

        public void SetTextureOffset(string propertyName, Vector2 value)
        {
            offsets[propertyName] = value;
        }

        /// <summary>
        /// A keyword only changes how a shader draws, and nothing is drawn here.
        /// </summary>
        public void DisableKeyword(string keyword)
        {
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public uint updateCount { get; private set; }

        public void IncrementUpdateCount()
        {
            updateCount++;
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D black;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D blackTexture
        {
            get { return black != null ? black : (black = new Texture2D(4, 4) { name = "black" }); }
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored here; in Unity it sets the bits of the depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// source is ignored and no pixels are copied; only dest's updateCount grows. A null dest
        /// throws here, whereas Unity then blits to the screen.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.IncrementUpdateCount();
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
