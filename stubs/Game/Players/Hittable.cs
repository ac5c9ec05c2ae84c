// Stand-in of the game's hit model (Entity, Hittable and their settings), written from the plug-in's callers (not the real game).
using System.Collections;
using Mirror;
using UnityEngine;

public enum SwingType { Normal, RocketDriver }

// What a GameObject in the match is: a player, a golf ball or a golf cart.
public partial class Entity : MonoBehaviour
{
    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public Hittable AsHittable => GetComponent<Hittable>();
    public GolfCartInfo AsGolfCart => GetComponent<GolfCartInfo>();
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public bool IsPlayer => PlayerInfo != null;
    public bool IsGolfBall => GetComponent<GolfBall>() != null;
    public bool IsGolfCart => AsGolfCart != null;
}

public partial class WindHittableSettings
{
    public bool IsAffectedByWind { get; set; } = true;
    public float WindFactor { get; set; } = 1f;
    public float CrossWindFactor { get; set; } = 0.6f;
}

public partial class SwingHittableSettings
{
    public float MaxPowerSwingHitSpeed { get; set; } = 40f;
    public float MaxPowerPuttHitSpeed { get; set; } = 12f;
    public float MinPowerJumboBurgerGiantSwingHitSpeed { get; set; } = 20f;
    public float MaxPowerJumboBurgerGiantSwingHitSpeed { get; set; } = 60f;
    public float MinPowerJumboBurgerGiantPuttHitSpeed { get; set; } = 4f;
    public float MaxPowerJumboBurgerGiantPuttHitSpeed { get; set; } = 18f;
    public float MinPowerRocketDriverSwingHitSpeed { get; set; } = 30f;
    public float MaxPowerRocketDriverSwingHitSpeed { get; set; } = 70f;
    public float MinPowerRocketDriverPuttHitSpeed { get; set; } = 6f;
    public float MaxPowerRocketDriverPuttHitSpeed { get; set; } = 20f;
    // Sideways speed per unit of side spin, per second of flight.
    public float SideSpinCurve { get; set; } = 4f;
}

public partial class HittableSettings
{
    public WindHittableSettings Wind { get; set; } = new WindHittableSettings();
    public SwingHittableSettings Swing { get; set; } = new SwingHittableSettings();
    // A full-strength hit pushes this fast, sideways and upwards.
    public float KnockbackSpeed { get; set; } = 12f;
    public float KnockbackUpwardSpeed { get; set; } = 5f;
    public float DefaultKnockbackReduction { get; set; } = 0f;
    public float VehicleKnockbackReduction { get; set; } = 0.2f;
    // Hits weaker than this push without knocking out.
    public float KnockoutMinStrength { get; set; } = 0.25f;
}

public partial class Hittable : NetworkBehaviour
{
    internal HittableSettings settings = new HittableSettings();
    internal bool isFrozen;
    internal PlayerInventory frozenBy;

    public Entity AsEntity => GetComponent<Entity>();
    public SwingHittableSettings SwingSettings => settings.Swing;

    // ---- Swings ----

    public void HitWithGolfSwing(PlayerGolfer hitter, SwingType swingType, float power, float sideSpin)
    {
        HitWithGolfSwingInternal(hitter, swingType, power, sideSpin);
    }

    public void HitWithGolfSwingInternal(PlayerGolfer hitter, SwingType swingType, float power, float sideSpin)
    {
        if (hitter == null) return;
        Vector3 direction = hitter.GetSwingDirection();
        GolfBall ball = GetComponent<GolfBall>();
        if (ball != null)
        {
            bool putt = hitter.SwingPitch <= 0.01f;
            bool giant = hitter.PlayerInfo != null && hitter.PlayerInfo.IsInJumboBurgerGiantForm;
            ball.InformHitBySwing(hitter, direction * SwingHitSpeed(swingType, putt, giant, power), sideSpin);
            return;
        }
        if (AsEntity == null || !AsEntity.IsPlayer || BlockedByShield(hitter.PlayerInfo)) return;
        HitPlayer(direction, power, KnockoutType.PowershotHit, hitter.PlayerInfo, true);
        if (swingType == SwingType.RocketDriver) HitWithRocketDriverSwingPostHitSpinInternal(hitter);
    }

    // Ball speed of a swing: full power gives the max speed of the kind of swing.
    float SwingHitSpeed(SwingType swingType, bool putt, bool giant, float power)
    {
        var s = settings.Swing;
        if (swingType == SwingType.RocketDriver)
            return putt ? Mathf.Lerp(s.MinPowerRocketDriverPuttHitSpeed, s.MaxPowerRocketDriverPuttHitSpeed, power)
                        : Mathf.Lerp(s.MinPowerRocketDriverSwingHitSpeed, s.MaxPowerRocketDriverSwingHitSpeed, power);
        if (giant)
            return putt ? Mathf.Lerp(s.MinPowerJumboBurgerGiantPuttHitSpeed, s.MaxPowerJumboBurgerGiantPuttHitSpeed, power)
                        : Mathf.Lerp(s.MinPowerJumboBurgerGiantSwingHitSpeed, s.MaxPowerJumboBurgerGiantSwingHitSpeed, power);
        return (putt ? s.MaxPowerPuttHitSpeed : s.MaxPowerSwingHitSpeed) * power;
    }

    public void HitWithRocketDriverSwingPostHitSpinInternal(PlayerGolfer hitter)
    {
        var body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body != null) body.angularVelocity = Vector3.up * 20f;
        if (AsEntity != null && AsEntity.IsPlayer) ApplyKnockback(ApplyDefaultKnockbackReduction(Vector3.up * settings.KnockbackUpwardSpeed));
    }

    // A flying ball hitting a player.
    public void HitWithSwingProjectile(PlayerGolfer responsiblePlayer, Vector3 velocity) => HitWithSwingProjectileInternal(responsiblePlayer, velocity);

    public void HitWithSwingProjectileInternal(PlayerGolfer responsiblePlayer, Vector3 velocity)
    {
        PlayerInfo attacker = responsiblePlayer != null ? responsiblePlayer.PlayerInfo : null;
        if (AsEntity == null || !AsEntity.IsPlayer || BlockedByShield(attacker)) return;
        float strength = Mathf.Clamp01(velocity.magnitude / settings.Swing.MaxPowerSwingHitSpeed * 2f);
        HitPlayer(velocity, strength, KnockoutType.PowershotHit, attacker, true);
    }

    // ---- Dives ----

    public void CmdHitWithDive(Vector3 direction, PlayerMovement hitter) =>
        UserCode_CmdHitWithDive__Vector3__PlayerMovement__NetworkConnectionToClient(direction, hitter, hitter != null ? hitter.connectionToClient : null);

    public void UserCode_CmdHitWithDive__Vector3__PlayerMovement__NetworkConnectionToClient(Vector3 direction, PlayerMovement hitter, NetworkConnectionToClient sender)
    {
        HitWithDiveInternal(direction, hitter);
    }

    public void HitWithDiveInternal(Vector3 direction, PlayerMovement hitter)
    {
        PlayerInfo attacker = hitter != null ? hitter.PlayerInfo : null;
        GolfBall ball = GetComponent<GolfBall>();
        if (ball != null) { ball.Rigidbody.linearVelocity += ApplyDefaultKnockbackReduction(direction.normalized * settings.KnockbackSpeed * 0.5f); return; }
        if (AsEntity == null || !AsEntity.IsPlayer || BlockedByShield(attacker)) return;
        HitPlayer(direction, 0.6f, KnockoutType.Dizziness, attacker, true);
    }

    // ---- Items ----

    public void HitWithItem(ItemType itemType, ItemUseId itemUseId, Vector3 localHitPoint, Vector3 direction, Vector3 localOrigin,
        float distance, PlayerInventory itemUser, bool isReflected, bool canBeReflected, bool isExplosion, double timestamp, ulong reflectorNetId)
    {
        UserCode_CmdHitWithItem__ItemType__ItemUseId__Vector3__Vector3__Vector3__Single__PlayerInventory__Boolean__Boolean__Boolean__Double__UInt64__NetworkConnectionToClient(
            itemType, itemUseId, localHitPoint, direction, localOrigin, distance, itemUser, isReflected, canBeReflected, isExplosion, timestamp, reflectorNetId,
            itemUser != null ? itemUser.connectionToClient : null);
    }

    public void UserCode_CmdHitWithItem__ItemType__ItemUseId__Vector3__Vector3__Vector3__Single__PlayerInventory__Boolean__Boolean__Boolean__Double__UInt64__NetworkConnectionToClient(
        ItemType itemType, ItemUseId itemUseId, Vector3 localHitPoint, Vector3 direction, Vector3 localOrigin, float distance,
        PlayerInventory itemUser, bool isReflected, bool canBeReflected, bool isExplosion, double timestamp, ulong reflectorNetId, NetworkConnectionToClient sender)
    {
        HitWithItemInternal(itemType, itemUseId, itemUser, direction, distance, isExplosion);
    }

    public void HitWithItemInternal(ItemType itemType, ItemUseId itemUseId, PlayerInventory itemUser, Vector3 direction, float distance, bool isExplosion)
    {
        if (itemType == ItemType.FreezeBomb)
        {
            StartCoroutine(ServerFreeze());
            return;
        }
        PlayerInfo attacker = itemUser != null ? itemUser.PlayerInfo : null;
        float strength = ItemHitStrength(itemType);
        GolfBall ball = GetComponent<GolfBall>();
        if (ball != null) { ball.Rigidbody.linearVelocity += ApplyDefaultKnockbackReduction(direction.normalized * settings.KnockbackSpeed * strength); return; }
        if (AsEntity == null || !AsEntity.IsPlayer || BlockedByShield(attacker)) return;
        HitPlayer(direction, strength, KnockoutFor(itemType), attacker, true);

        // Frozen in place for the freeze bomb's duration.
        IEnumerator ServerFreeze()
        {
            isFrozen = true;
            frozenBy = itemUser;
            float until = Time.time + GameManager.ItemSettings.FreezeBombFreezeDuration;
            while (Time.time < until && frozenBy == itemUser) yield return null;
            if (frozenBy == itemUser) isFrozen = false;
        }
    }

    static float ItemHitStrength(ItemType t) => t switch
    {
        ItemType.ElephantGun => 1.8f,
        ItemType.Rocket or ItemType.Landmine or ItemType.Thunderstorm or ItemType.Railgun => 1.4f,
        ItemType.Airhorn => 0.7f,
        _ => 1f,
    };

    // An item's knockout is the knockout type of the same name (Thunderstorm, Railgun); other items knock out like a power shot.
    internal static KnockoutType KnockoutFor(ItemType t) =>
        System.Enum.TryParse(t.ToString(), out KnockoutType k) ? k : KnockoutType.PowershotHit;

    public void HitWithRocketLauncherBackBlast(Vector3 direction, PlayerInventory rocketLauncherUser) =>
        HitWithRocketLauncherBackBlastInternal(direction, rocketLauncherUser);

    public void HitWithRocketLauncherBackBlastInternal(Vector3 direction, PlayerInventory rocketLauncherUser)
    {
        if (AsEntity == null || !AsEntity.IsPlayer) return;
        // The back blast pushes without knocking out.
        HitPlayer(direction, 0.6f, null, rocketLauncherUser != null ? rocketLauncherUser.PlayerInfo : null, true);
    }

    // ---- Knockback ----

    // Pushes a player along the hit's direction and knocks him out if the hit is strong enough.
    internal void HitPlayer(Vector3 direction, float strength, KnockoutType? knockout, PlayerInfo attacker, bool defaultReduction)
    {
        Vector3 flat = new Vector3(direction.x, 0f, direction.z);
        flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : -transform.forward;
        Vector3 knockback = (flat * settings.KnockbackSpeed + Vector3.up * settings.KnockbackUpwardSpeed) * strength;
        knockback = defaultReduction ? ApplyDefaultKnockbackReduction(knockback) : ApplyVehicleHitKnockbackReduction(knockback);
        ApplyKnockback(knockback);
        var movement = AsEntity.PlayerInfo.Movement;
        if (knockout.HasValue && strength >= settings.KnockoutMinStrength && movement != null)
            movement.TryKnockOut(knockout.Value, attacker);
    }

    public Vector3 ApplyDefaultKnockbackReduction(Vector3 knockback)
    {
        float reduction = settings.DefaultKnockbackReduction;
        var player = AsEntity != null ? AsEntity.PlayerInfo : null;
        if (player != null && player.IsInJumboBurgerGiantForm) reduction = 1f - (1f - reduction) * 0.5f;
        return knockback * Mathf.Clamp01(1f - reduction);
    }

    public Vector3 ApplyVehicleHitKnockbackReduction(Vector3 knockback)
    {
        return knockback * Mathf.Clamp01(1f - settings.VehicleKnockbackReduction);
    }

    internal void ApplyKnockback(Vector3 knockback)
    {
        var player = AsEntity != null ? AsEntity.PlayerInfo : null;
        if (player != null && player.Movement != null) { player.Movement.ApplyKnockback(knockback); return; }
        var body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body != null && !body.isKinematic) body.linearVelocity += knockback;
    }

    bool BlockedByShield(PlayerInfo attacker)
    {
        var victim = AsEntity != null ? AsEntity.PlayerInfo : null;
        if (victim == null || !victim.IsElectromagnetShieldActive || victim == attacker) return false;
        victim.PlayElectromagnetShieldHitInternal(attacker);
        return true;
    }

    // ---- Flight ----

    // Drag through air that moves with the wind; the wind along the flight and across it count by their own factors.
    public void ApplyAirDamping()
    {
        var body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body == null || body.isKinematic) return;
        Vector3 v = body.linearVelocity;
        WindHittableSettings wind = settings.Wind;
        Vector3 w = wind.IsAffectedByWind ? WindManager.Wind : Vector3.zero;
        Vector3 along = Vector3.Project(w, v);
        Vector3 air = along * wind.WindFactor + (w - along) * wind.CrossWindFactor;
        Vector3 rel = v - air;
        float alpha = Mathf.Clamp01(GameManager.GolfBallSettings.LinearAirDragFactor * rel.sqrMagnitude * Time.fixedDeltaTime);
        body.linearVelocity = v - rel * alpha;
    }
}
