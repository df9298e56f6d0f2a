/*
 * Builds a slash-separated hierarchy path for a transform by recursing up to its root, such as
 * "/Root/Child/Leaf".
 */
using GameNetcodeStuff;
using UnityEngine;

namespace dev.evdefen.LevelDown.Utilities
{
    public static class TransformExtensions
    {
        public static string GetPath(this Transform current)
        {
            if (current.parent == null)
                return "/" + current.name;
            return current.parent.GetPath() + "/" + current.name;
        }
    }
}
