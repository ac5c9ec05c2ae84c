/*
 * After the local player's giant form starts, any c_midnight stacks trigger Fx.Vanish with one
 * plus the stack count.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    [HarmonyPatch(typeof(PlayerInfo), "LocalPlayerActivateJumboBurgerGiantForm")]
    static class GiantStartPatch
    {
        static void Postfix() { int s = Buffs.Stacks("c_midnight"); if (s > 0) Fx.Vanish(1f + s); }
    }
}
