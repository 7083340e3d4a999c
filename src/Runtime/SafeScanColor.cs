/*
 * Gives this mod's scan nodes their own HUD colour and builds and hides those nodes. The
 * transpiler on HUDManager.UpdateScanNodes replaces the single nodeType read fed to the animator's
 * colorNumber integer with a call to GetDisplayType, which reports 2 for nodes carrying
 * SafeScanMarker. SafeScanning.Add attaches that marker to each node it creates. If the expected
 * instruction pattern is not found exactly once, the method is returned unchanged and the
 * ScanColor flag is switched off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace IndustrialGoldSafe.Runtime
{
    internal static class SafeRuntimeCapabilities
    {
        /// <summary>
        /// Both flags start true; the transpiler below clears ScanColor when it cannot patch, and
        /// Reset sets both back.
        /// </summary>
        internal static bool InputLock = true;
        internal static bool ScanColor = true;
        internal static void Reset() { InputLock = true; ScanColor = true; }
    }

    /// <summary>
    /// Empty tag component; its presence on a scan node makes GetDisplayType return 2.
    /// </summary>
    public sealed class SafeScanMarker : MonoBehaviour { }

    [HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
    internal static class SafeScanColor
    {
        /// <summary>
        /// Takes the node reference the replaced ldfld would have consumed and returns an int in
        /// its place, so the evaluation stack keeps the same shape.
        /// </summary>
        internal static int GetDisplayType(ScanNodeProperties node)
        {
            if (node == null) return 0;
            if (node.GetComponent<SafeScanMarker>() != null) return 2;
            return node.nodeType;
        }

        [HarmonyPriority(Priority.Last)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo redirected = AccessTools.Method(typeof(SafeScanColor), nameof(GetDisplayType));
            int replaceAt = -1, found = 0;
            // Starting at 2 and stopping one short of the end keeps code[i - 2] and code[i + 1] in
            // range.
            for (int i = 2; i + 1 < code.Count; i++)
            {
                // A match needs ldfld ScanNodeProperties.nodeType, ldstr "colorNumber" two
                // instructions earlier, and a call to Animator.SetInteger(string, int) right
                // after.
                if (code[i].opcode != OpCodes.Ldfld || !(code[i].operand is System.Reflection.FieldInfo f) || f.DeclaringType != typeof(ScanNodeProperties) || f.Name != nameof(ScanNodeProperties.nodeType)) continue;
                if (code[i - 2].opcode != OpCodes.Ldstr || !Equals(code[i - 2].operand, "colorNumber")) continue;
                if (!(code[i + 1].operand is MethodInfo setter) || setter.DeclaringType != typeof(Animator) || setter.Name != nameof(Animator.SetInteger)) continue;
                if (setter.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(string), typeof(int) })) { found++; replaceAt = i; }
            }
            // Zero or several matches return the code unchanged; the error is logged only while
            // ScanColor is still true, so it appears once per session until Reset.
            if (found != 1)
            {
                if (SafeRuntimeCapabilities.ScanColor)
                {
                    SafeRuntimeCapabilities.ScanColor = false;
                    SafePlugin.Log.LogError("Safe scan colours require exactly one native colorNumber assignment; found " + found + ". This mod's scan nodes keep the native colour for this session.");
                }
                return code;
            }
            // Rewriting the matched instruction in place keeps its labels, so branches that target
            // it still land correctly.
            code[replaceAt].opcode = OpCodes.Call;
            code[replaceAt].operand = redirected;
            return code;
        }
    }

    internal static class SafeScanning
    {
        /// <summary>
        /// Creates a child node at center in parent space with a solid box of the given size,
        /// scannable from 0 to 20 m with line of sight.
        /// </summary>
        internal static ScanNodeProperties Add(GameObject parent, Vector3 center, Vector3 size, string header, string description)
        {
            GameObject node = new GameObject("ScanNode");
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            // Falls back to layer 22 when no layer is named ScanNode.
            node.layer = scanLayer >= 0 ? scanLayer : 22;
            node.transform.SetParent(parent.transform, false);
            node.transform.localPosition = center;
            if (parent.GetComponent<Rigidbody>() != null)
            {
                Rigidbody body = node.AddComponent<Rigidbody>();
                body.isKinematic = true; body.useGravity = false;
            }
            BoxCollider box = node.AddComponent<BoxCollider>();
            box.size = size; box.isTrigger = false;
            ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
            node.AddComponent<SafeScanMarker>();
            properties.headerText = header;
            properties.subText = description;
            // nodeType 0 is stored, but with the marker and the transpiler in place the HUD colour
            // uses 2.
            properties.nodeType = 0;
            properties.scrapValue = 0;
            properties.creatureScanID = -1;
            properties.minRange = 0;
            properties.maxRange = 20;
            properties.requiresLineOfSight = true;
            return properties;
        }

        /// <summary>
        /// Searches inactive children too, disabling each node's colliders and deactivating its
        /// object; a null item is ignored.
        /// </summary>
        internal static void Hide(GrabbableObject item)
        {
            if (item == null) return;
            var nodes = item.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < nodes.Length; i++)
            {
                var colliders = nodes[i].GetComponents<Collider>();
                for (int j = 0; j < colliders.Length; j++) colliders[j].enabled = false;
                nodes[i].gameObject.SetActive(false);
            }
        }
    }
}
