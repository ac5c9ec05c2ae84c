/*
 * Describes one class: its display text, its colour parsed from a hex string, and the two items it
 * owns.
 */
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>A class, with its colour, icon and its common/uncommon items.</summary>
    public class ClassDef
    {
        public string Id;
        public string Name;
        public string Short;
        public string Mechanic;
        public string ColorHex;
        public string Icon;
        public string[] Gains;
        public ItemType CommonItem;
        public ItemType UncommonItem;

        public string FocusRule => string.Join(" · ", Gains);
        /// <summary>
        /// Builds a new two-element array on each read, with the common item first.
        /// </summary>
        public ItemType[] Items => new[] { CommonItem, UncommonItem };

        public Color Color
        {
            get
            {
                // A hex string that fails to parse gives gray instead.
                if (!ColorUtility.TryParseHtmlString(ColorHex, out Color c))
                    return Color.gray;
                return c;
            }
        }

        public string Loss = "";
    }
}
