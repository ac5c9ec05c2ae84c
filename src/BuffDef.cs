using System;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// One buff: its stacking rules, the item it belongs to, and the metadata that drives
    /// the offer cards.
    /// </summary>
    public class BuffDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Flavor;
        public float PerStack;
        public StackMode Mode;
        public int MaxStacks;
        public string Icon;
        public ItemType Item;

        // UI metadata
        public string Badge;                 // "Common" | "Uncommon" | "Combo" | "Challenge"
        public Func<float, string> Value;    // human-readable value, given current stacks
        public string Class;                 // class Id ("warrior")
        public string Class2;                // the second class, shown as a logo pair
        public CardTier Tier;
        public bool Experimental;
        public string Needs;                 // item Ids this Combo needs at offer time
        public string ItemGroup;             // same-name counterparts sharing one random pool line

        /// <summary>
        /// Resolved by Id on every access, and null when Class matches no class, which Color
        /// handles.
        /// </summary>
        public ClassDef ClassInfo => HoleBuffs.Buffs.GetClass(Class);
        /// <summary>Card frame tint: the class color, gray when there is no class.</summary>
        public Color Color => ClassInfo?.Color ?? Color.gray;

        /// <summary>
        /// Tier, not the Badge text, decides the combo, challenge and focus flags.
        /// </summary>
        public bool IsCombo => Tier == CardTier.Combo;
        public bool IsChallenge => Tier == CardTier.Challenge;
        public bool FocusBoosted => Tier == CardTier.Common;
        /// <summary>
        /// Only a MaxStacks of exactly 1 marks a one-time buff; 0 or 2 do not.
        /// </summary>
        public bool OneTime => MaxStacks == 1;
    }
}
