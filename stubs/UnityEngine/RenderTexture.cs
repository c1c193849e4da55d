// Stand-in for the Unity engine's RenderTexture.
namespace UnityEngine
{
    /// <summary>A render target without pixels: keeps its size, format and settings, whether it is
    /// created, and the colour it was last cleared to.</summary>
    public class RenderTexture : Object
    {
        private bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>The texture that rendering and GL.Clear go to; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public int width { get; set; }
        public int height { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The colour the whole texture was last cleared to (clear before any clear).</summary>
        internal Color clearedTo;

        public void Create() => created = true;

        public bool IsCreated() => created && !destroyed;

        public void Release()
        {
            created = false;
            clearedTo = default;
        }
    }
}
