// Stand-in for the Unity engine (headless): cameras, lights, quality and render settings, GI, Graphics and GL.
// Nothing is drawn; settings are kept so callers can read back what they read in Unity.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum DefaultReflectionMode { Skybox = 0 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1 }
    public enum LightShadows { Soft = 2 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Medium = 1, VeryHigh = 3 }
    public enum ColorSpace { Linear = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Camera : Behaviour
    {

        internal Camera() { }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { internal get; set; } = 0.3f;
        public float farClipPlane { internal get; set; } = 1000f;
        public CameraClearFlags clearFlags { internal get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { internal get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { internal get; set; } = -1;
        public bool allowHDR { internal get; set; } = true;
        public RenderTexture targetTexture { internal get; set; }

        // The first enabled camera, active in the hierarchy, whose object is tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in FindAll<Camera>()) if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // Nothing is drawn: the target texture only takes the clear colour.
        public void Render()
        {
            if (targetTexture != null)
                targetTexture.fill = clearFlags == CameraClearFlags.SolidColor ? (Color32)backgroundColor : new Color32(0, 0, 0, 255);
        }
    }

    public sealed class Light : Behaviour
    {

        internal Light() { }

        public LightType type { internal get; set; }
        public Color color { internal get; set; } = Color.white;
        public float intensity { internal get; set; } = 1f;
        public float shadowStrength { internal get; set; } = 1f;
        public LightShadows shadows { internal get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear here, whatever the project says. Unity reports the project's colour space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static AnisotropicFiltering anisotropicFiltering { internal get; set; }
        public static int antiAliasing { internal get; set; }
        public static int globalTextureMipmapLimit { internal get; set; }
        public static float lodBias { internal get; set; } = 1f;
        public static float shadowDistance { internal get; set; } = 150f;
        public static ShadowResolution shadowResolution { internal get; set; }
        public static ShadowQuality shadows { internal get; set; } = ShadowQuality.All;
        public static int vSyncCount { internal get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { internal get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { internal get; set; } = 0.01f;
        public static float fogStartDistance { internal get; set; }
        public static float fogEndDistance { internal get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { internal get; set; }
        public static AmbientMode ambientMode { internal get; set; }
        public static Color ambientSkyColor { internal get; set; }
        public static Color ambientEquatorColor { internal get; set; }
        public static Color ambientGroundColor { internal get; set; }
        public static DefaultReflectionMode defaultReflectionMode { internal get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Does nothing here, while Unity updates the environment lighting from the current
        /// settings.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both Blit overloads leave dest as it was, unlike Unity, which copies source into it,
        /// through mat when one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        /// <summary>
        /// Draws nothing, while Unity draws the texture to the screen with the given borders.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder) { }
    }

    public static class GL
    {
        // Clearing the colour of the active render texture is kept: it is what a later ReadPixels gets.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.fill = backgroundColor;
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }
}
