using System.Collections.Generic;
using UnityEngine;

namespace RuneFoxMods
{
    public static class Utils
    {
        // drops the "(Clone)" that Instantiate appends to a copy's name
        public static string RemoveCloneNaming(string name)
        {
            return name.Replace("(Clone)", "");
        }

        // the first transform of that name in root's tree, root included, breadth-first
        public static Transform FindChildInTree(this Transform root, string name)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count != 0)
            {
                var transform = queue.Dequeue();
                if (transform.name == name)
                    return transform;
                for (int i = 0; i < transform.childCount; i++)
                    queue.Enqueue(transform.GetChild(i));
            }
            return null;
        }
    }
}
