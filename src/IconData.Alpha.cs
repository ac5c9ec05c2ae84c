using System.Collections.Generic;

namespace HoleBuffs
{
    internal static partial class IconData
    {
        /// <summary>
        /// Icon art by key (base64 of a deflated Size x Size alpha mask). The art is not in this
        /// repository: a blank placeholder, so Ui.Icon finds no key and draws nothing.
        /// </summary>
        public static readonly Dictionary<string, string> Alpha = new Dictionary<string, string>();
    }
}
