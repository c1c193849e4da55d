// Stand-in for the Unity engine's Camera.
namespace UnityEngine
{
    /// <summary>A camera that keeps its settings and renders nothing: Render only prepares and
    /// clears its target texture.</summary>
    public sealed class Camera : Behaviour
    {
        private float? fixedAspect;

        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>Width over height: the value set, otherwise the target texture's, otherwise 16:9.</summary>
        public float aspect
        {
            get => fixedAspect ?? (targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : 16f / 9f);
            set => fixedAspect = value;
        }

        /// <summary>Goes back to the projection computed from the camera's settings, the only one
        /// the stand-in has.</summary>
        public void ResetProjectionMatrix() { }

        /// <summary>Renders one frame by hand (also when disabled): the target texture is created if
        /// needed and, with solid-colour clearing, cleared to the background colour; nothing is drawn.</summary>
        public void Render()
        {
            if (targetTexture == null)
                return;
            if (!targetTexture.IsCreated())
                targetTexture.Create();
            if (clearFlags == CameraClearFlags.SolidColor)
                targetTexture.clearedTo = backgroundColor;
        }
    }
}
