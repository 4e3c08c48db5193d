using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicSkinBuilder
{
    public static class DynamicSkinHelpers
    {
        // the body's own skinned renderers, directly under the model, not those of accessories hung under bones
        public static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject)
        {
            // Inactive renderers count too; a skinned renderer one level deeper, such as under a
            // bone, is left out.
            return modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(renderer => renderer.transform.parent == modelObject.transform)
                .ToArray();
        }

        // the index just past parent and every descendant of it that bones holds, where new bones under parent follow its own
        public static int FindBoneIndex(Transform parent, List<Transform> bones)
        {
            // FindLastIndex gives -1 when no bone is parent or under it, so the result is then 0
            // and new bones go first.
            return bones.FindLastIndex(bone => bone.IsChildOf(parent)) + 1;
        }

        // root and all its descendants, depth-first
        public static Transform[] BoneArrayBuilder(Transform root)
        {
            return root.GetComponentsInChildren<Transform>(true);
        }

        public static Transform GetArmature(GameObject obj)
        {
            // The search takes in obj itself and inactive children, ignores case, gives the first
            // match in depth-first order, and null when none matches.
            return obj.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(transform => transform.name.ToLowerInvariant().Contains("armature"));
        }
    }
}
