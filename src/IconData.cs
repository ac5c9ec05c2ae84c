/*
 * Defines one constant, 128, visible to every part of the partial IconData class.
 */
using UnityEngine;

namespace HoleBuffs
{
    internal static partial class IconData
    {
        public const int Size = 128;
    }
}
