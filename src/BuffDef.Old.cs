using System;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>A class/archetype grouping buffs that are more valuable together.</summary>
    public class ClassDef
    {
        public string Id;         // "ninja"
        public string Name;       // "Ninja"
        public string Theme;      // one-liner
        public string Playstyle;  // how it plays
        public string ColorHex;   // for UI + particles
        public string Icon;       // file in AssetBundles/icons/classes: no extension
        /// <summary>
        /// An unparseable or null ColorHex falls back to gray rather than throwing, so a typo shows
        /// up only as a grey card.
        /// </summary>
        public Color Color => ColorUtility.TryParseHtmlString(ColorHex, out var c) ? c : Color.gray;
        // Only these items can roll on cards of this class. Each class gets a
        // unique set: card items are single-use (due diligence, devil bargain).
        public ItemType[] Items = new ItemType[0];
    }

    public class BuffDef
    {
        public string Id;
        public string Name;
        public string Description;
        public float PerStack;        // per-stack increment (e.g. 0.03 = 3%)
        public string Icon;           // file in AssetBundles/icons: no extension
        public string Badge;          // text on the card thumbnail ("+15%")
        /// <summary>
        /// Takes the stack count so the text can show the exact total at that stack.
        /// </summary>
        public Func<int, string> Value; // magnitude text: Value(stack) -> exact number at that stack
        public string StackText;        // , you have N of this, once owned
        public string Class;          // ClassDef id, or null for classless cards
        public string Class2;         // optional second class membership
        public bool Experimental;     // WIP flag, shows an Experimental tag on
                                      // the card and in the buffs panel
        public string Needs;          // why it is experimental / what is broken
        public string ItemGroup;      // shared item pool: cards with the same id
                                      // roll from one pool, null is always eligible
        public ClassDef ClassInfo => Buffs.GetClass(Class);
        public StackMode Mode = StackMode.Additive;
        /// <summary>
        /// Zero means no cap, so a check against MaxStacks must treat 0 specially before comparing.
        /// </summary>
        public int MaxStacks = 0;     // 0 = infinite
        public ItemType Item = default(ItemType);
        /// <summary>
        /// Classless cards, or a Class id that GetClass does not resolve, get gray; Class2 never
        /// affects the colour.
        /// </summary>
        public Color Color => ClassInfo?.Color ?? Color.gray;
        public CardTier Tier = CardTier.Common;
        public bool IsCombo => Tier == CardTier.Combo;
        /// <summary>
        /// A null cls matches any card with no Class or no Class2, not just classless cards.
        /// </summary>
        public bool InClass(string cls) => Class == cls || Class2 == cls;
    }
}
