using System;
using HarmonyLib;

namespace HoleBuffs;

// All-Terrain: the local player ignores terrain drag overrides, keeps the
// normal dive damping on overriding ground, walks through water at dry-ground
// speed and keeps momentum when entering water.
internal static class AllTerrain
{
    /// <summary>
    /// Returns null when the field is missing; every use below checks for null first.
    /// </summary>
    private static AccessTools.FieldRef<PlayerMovement, T> Ref<T>(string name)
    {
        try { return AccessTools.FieldRefAccess<PlayerMovement, T>(name); }
        catch (Exception e) { Plugin.Log?.LogWarning($"All-Terrain: field {name} missing ({e.Message})"); return null; }
    }

    // If a build renames these fields, the missing-field warning says so and
    // the matching part quietly does nothing
    private static readonly AccessTools.FieldRef<PlayerMovement, bool> wading = Ref<bool>("isWadingInWater");
    private static readonly AccessTools.FieldRef<PlayerMovement, bool> grounded = Ref<bool>("isGrounded");
    private static readonly AccessTools.FieldRef<PlayerMovement, float> drag = Ref<float>("horizontalDrag");
    private static readonly AccessTools.FieldRef<PlayerMovement, TerrainType> terrain = Ref<TerrainType>("groundTerrainType");
    private static readonly AccessTools.FieldRef<PlayerMovement, TerrainLayer> layer = Ref<TerrainLayer>("groundTerrainDominantGlobalLayer");
    private static readonly AccessTools.FieldRef<PlayerMovement, DivingState> diving = Ref<DivingState>("divingState");
    private static readonly AccessTools.FieldRef<PlayerMovement, UnityEngine.Rigidbody> body = Ref<UnityEngine.Rigidbody>("rigidbody");

    // Setting velocity through the property rather than the rigidbody directly
    private static readonly System.Reflection.MethodInfo setVelocity =
        AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

    /// <summary>
    /// Only the local player's movement is changed.
    /// </summary>
    internal static bool Active(PlayerMovement m) =>
        m != null && m.isLocalPlayer && Buffs.Has("g_allterrain");

    // The terrain layer the player is standing on this frame, if grounded
    private static bool TryLayer(PlayerMovement m, out TerrainLayer l)
    {
        l = default;
        if (layer == null || terrain == null || grounded == null) return false;
        // Airborne, or standing on no terrain, gives no layer.
        if (!grounded(m) || terrain(m) == TerrainType.None) return false;
        l = layer(m);
        return true;
    }

    // Rough and sand layers
    internal static bool OnRoughGround(PlayerMovement m)
    {
        if (m == null || !TryLayer(m, out var l)) return false;
        return l switch
        {
            TerrainLayer.Rough or
            TerrainLayer.Sand or
            TerrainLayer.RoughLush or
            TerrainLayer.RoughOld or
            TerrainLayer.GlobalSand or
            TerrainLayer.GlobalTrapSand => true,
            _ => false,
        };
    }

    private static TerrainLayerSettings OverrideSettings(PlayerMovement m)
    {
        if (!TryLayer(m, out var l)) return null;
        var table = TerrainManager.Settings?.LayerSettings;
        // A layer without settings counts as having no overrides.
        return table != null && table.TryGetValue(l, out var s) ? s : null;
    }

    // Extra ground speed while wading — 1 when All-Terrain doesn't apply or
    // while aiming or charging a swing; otherwise the ratio of default walking
    // speed to wading speed, never below 1
    internal static float WaterSpeedMult(PlayerMovement m)
    {
        if (!Active(m) || wading == null || !wading(m)) return 1f;
        var g = m.PlayerInfo != null ? m.PlayerInfo.AsGolfer : null;
        // Aiming or charging a swing keeps wading speed.
        if (g != null && (g.IsAimingSwing || g.IsChargingSwing)) return 1f;
        var s = GameManager.PlayerMovementSettings;
        // Guards against dividing by zero or a tiny wading speed.
        if (s == null || s.WadingInWaterSpeed <= 0.01f) return 1f;
        // For example, default speed 6 over wading speed 3 gives 2; a wading speed above the
        // default is clamped to 1.
        return UnityEngine.Mathf.Max(1f, s.DefaultMoveSpeed / s.WadingInWaterSpeed);
    }

    // Replace a terrain's overridden drag with the normal grounded drag
    [HarmonyPatch(typeof(PlayerMovement), "UpdatePhysicsParameters")]
    private static class DragPatch
    {
        private static void Postfix(PlayerMovement __instance)
        {
            // Runs after the game has set drag, so this value is the one used for this update.
            if (!Active(__instance) || drag == null) return;
            // Knocked-out or recovering players keep the game's drag.
            if (__instance.IsKnockedOutOrRecovering) return;
            // Only where the terrain under the player overrides drag
            var s = OverrideSettings(__instance);
            if (s != null && s.DoesOverridePlayerDrag)
                drag(__instance) = GameManager.PlayerMovementSettings.GroundedHorizontalDrag;
        }
    }

    // Diving: where the terrain overrides dive damping, use the normal
    // grounded dive damping instead
    [HarmonyPatch(typeof(PlayerMovement), "UpdateRigidbodyDamping")]
    private static class DiveDampingPatch
    {
        private static void Postfix(PlayerMovement __instance)
        {
            if (!Active(__instance)) return;
            if (__instance.IsKnockedOut) return;
            // Only applies while actually diving.
            if (diving == null || diving(__instance) != DivingState.Diving) return;
            var s = OverrideSettings(__instance);
            var rb = body == null ? null : body(__instance);
            if (rb == null || s == null || !s.DoesOverridePlayerDiveDamping) return;
            rb.linearDamping = GameManager.PlayerMovementSettings.DivingGroundLinearDamping;
        }
    }

    // Entering water keeps the velocity the player had just before
    [HarmonyPatch(typeof(PlayerMovement), "OnIsWadingInWaterChanged")]
    private static class WaterEntryPatch
    {
        /// <summary>
        /// Captured before the game's handler changes velocity; Harmony passes it to the Postfix.
        /// </summary>
        private static void Prefix(PlayerMovement __instance, out UnityEngine.Vector3 __state)
            => __state = __instance.Velocity;

        private static void Postfix(PlayerMovement __instance, bool isWading, UnityEngine.Vector3 __state)
        {
            // Only entering water is handled; leaving water keeps the game's result.
            if (!isWading || !Active(__instance) || setVelocity == null) return;
            // If the setter throws, the velocity the game set stays.
            try { setVelocity.Invoke(__instance, [__state]); }
            catch { }
        }
    }
}
