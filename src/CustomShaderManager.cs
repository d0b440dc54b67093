using System.Collections.Generic;
using UnityEngine;

namespace SphereOpt
{
    /// <summary>
    /// Holds the shaders of the renderer's bundle by name, and the game shaders that some of them replace.
    /// </summary>
    internal static class CustomShaderManager
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, ComputeShader> ComputeShaders = new Dictionary<string, ComputeShader>();
        /// <summary>
        /// Keyed by the desc's key, so registering a key again replaces its desc.
        /// </summary>
        private static readonly Dictionary<string, (Shader shader, string replaces)> Descs = new Dictionary<string, (Shader, string)>();

        public static void InitWithBundle(AssetBundle bundle)
        {
            foreach (Shader shader in bundle.LoadAllAssets<Shader>()) Shaders[shader.name] = shader;
            foreach (ComputeShader shader in bundle.LoadAllAssets<ComputeShader>()) ComputeShaders[shader.name] = shader;
        }

        public static Shader GetShader(string name) => Shaders.TryGetValue(name, out Shader shader) ? shader : null;

        public static ComputeShader LoadComputeShader(string name) => ComputeShaders.TryGetValue(name, out ComputeShader shader) ? shader : null;

        public static void AddCustomShaderDesc(string key, string name, string replaces = null) => Descs[key] = (GetShader(name), replaces);

        /// <summary>
        /// A material keeps its shader unless a registered desc names that shader as the one it replaces.
        /// </summary>
        public static void ReplaceShaderIfAvailable(Material material)
        {
            foreach ((Shader shader, string replaces) in Descs.Values)
                if (replaces != null && material.shader != null && material.shader.name == replaces)
                {
                    material.shader = shader;
                    return;
                }
        }
    }
}
