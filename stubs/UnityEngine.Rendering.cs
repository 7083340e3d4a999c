// Stand-in for the Unity engine's rendering enums (UnityEngine.Rendering) and the HD render pipeline (UnityEngine.Rendering.HighDefinition).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        /// <summary>
        /// Sets the keywords and stencil the Lit shader derives from its properties; only Lit
        /// materials validate.
        /// </summary>
        public static bool ValidateMaterial(Material material)
        {
            if (material == null || material.shader == null || material.shader.name != "HDRP/Lit") return false;
            if (material.Get("_MaskMap") != null) material.keywords.Add("_MASKMAP");
            if (material.GetInt("_NormalMapSpace") == 0) material.keywords.Add("_NORMALMAP_TANGENT_SPACE");
            material.SetFloat("_StencilRefGBuffer", material.GetInt("_MaterialID") == 1 ? 10 : 2);
            return true;
        }
    }
}
