/*
 * Plain data for a path, with its hex colour parsed into a Unity Color.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    public class PathDef
    {
        public string Id, Name, Theme, ColorHex, Icon;
        /// <summary>
        /// Parses again on every read, and an unparseable ColorHex yields gray.
        /// </summary>
        public Color Color => ColorUtility.TryParseHtmlString(ColorHex, out var c) ? c : Color.gray;
    }
}
