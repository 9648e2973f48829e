// Stand-in for the HooksHangMore mod, which hangs items on hooks: it keeps hanging offsets by item name and holds a hung item at its hook.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace HooksHangMore
{
    [BepInPlugin("hookshangmore", "HooksHangMore", "1.0.0")]
    public class HHM_Plugin : BaseUnityPlugin
    {
        internal static readonly Dictionary<string, (Vector3 posicion, Vector3 giro)> offsets = new Dictionary<string, (Vector3, Vector3)>();

        // Keeps the offsets for items of that name; says whether it took them.
        public static bool AddAttachedOffset(string itemName, Vector3 position, Vector3 rotation)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return false;
            }
            offsets[itemName] = (position, rotation);
            return true;
        }
    }

    // Added to an item to hang it on a hook: every frame it stands at the hook plus its offsets.
    public class AttachableItem : MonoBehaviour
    {
        public Transform hook;
        public Vector3 PositionOffset { get; set; }
        public Vector3 RotationOffset { get; set; }

        private void Awake()
        {
            if (HHM_Plugin.offsets.TryGetValue(name, out var kept))
            {
                PositionOffset = kept.posicion;
                RotationOffset = kept.giro;
            }
        }

        private void LateUpdate()
        {
            if (hook == null)
            {
                return;
            }
            transform.position = hook.TransformPoint(PositionOffset);
            transform.rotation = hook.rotation * Quaternion.Euler(RotationOffset);
        }
    }
}
