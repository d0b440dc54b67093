/*
 * Harmony prefixes on VFPreload's material-saving methods pass each non-null material through
 * CustomShaderManager.ReplaceShaderIfAvailable before the original runs. A null argument returns
 * false, which skips the original method. Otherwise returning true lets it run on the already
 * changed materials.
 */
using HarmonyLib;
using UnityEngine;

namespace SphereOpt {
    [HarmonyPatch]
    internal static class Patch_VFPreload {
        
        [HarmonyPatch(typeof(VFPreload), "SaveMaterial")]
        [HarmonyPrefix]
        static bool VFPreload_SaveMaterial(Material mat) {
            if (mat == null) return false;
            CustomShaderManager.ReplaceShaderIfAvailable(mat);
            return true;
        }
        [HarmonyPatch(typeof(VFPreload), "SaveMaterials", typeof(Material[]))]
        [HarmonyPrefix]
        static bool VFPreload_SaveMaterials(Material[] mats) {
            if (mats == null) return false;
            foreach (var mat in mats)
                if (mat != null) CustomShaderManager.ReplaceShaderIfAvailable(mat);
            return true;
        }
        [HarmonyPatch(typeof(VFPreload), "SaveMaterials", typeof(Material[][]))]
        [HarmonyPrefix]
        static bool VFPreload_SaveMaterials(Material[][] mats) {
            if (mats == null) return false;
            // Each inner array is one LOD level; null levels and null entries are skipped without
            // ending the loop.
            foreach (var lod in mats)
                if (lod != null) foreach (var mat in lod)
                        if (mat != null) CustomShaderManager.ReplaceShaderIfAvailable(mat);
            return true;
        }
    }
}
