// Stand-in of the game's golfing (swing charge and release, the golf ball's flight, roll and rest), written from the plug-in's callers (not the real game).
using System;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class GolfSettings
{
    public float ChargeTimeForRegularFullCharge { get; set; } = 1.2f;
    public float MaxSwingFumbleSideSpin { get; set; } = 2f;
    // Width, height and reach of the box in front of a golfer that a swing hits.
    public Vector3 SwingHitBoxSize { get; set; } = new Vector3(1.6f, 1.6f, 1.6f);
    public float JumboBurgerGiantSwingHitBoxScale { get; set; } = 2f;

    public Vector3 GetLocalPlayerEffectiveSwingHitBoxSize()
    {
        var me = GameManager.LocalPlayerInfo;
        return me != null && me.IsInJumboBurgerGiantForm ? SwingHitBoxSize * JumboBurgerGiantSwingHitBoxScale : SwingHitBoxSize;
    }
}

public partial class GolfBallSettings
{
    public float Radius { get; set; } = 0.1f;
    public float LinearAirDragFactor { get; set; } = 0.0004f;
    public float GroundedLinearDamping { get; set; } = 1.2f;
    public float Bounciness { get; set; } = 0.4f;
    public float MinBounceSpeed { get; set; } = 2f;
    public float StationarySpeed { get; set; } = 0.15f;
    // A flying ball at least this fast knocks over a player it hits.
    public float ProjectileMinSpeed { get; set; } = 8f;
    public float OutOfBoundsHeight { get; set; } = -30f;
    public float HoleRadius { get; set; } = 0.3f;
}

public partial struct BallGroundData
{
    public TerrainType groundTerrainType;
    public TerrainLayer terrainDominantGlobalLayer;
}

// The power bar's flag: where on the bar the hole's distance lies.
public partial class SwingPowerBarUi : MonoBehaviour
{
    public float FlagNormalizedSwingSpeed { get; private set; }

    public void SetFlagIcon(float flagNormalizedSwingSpeed)
    {
        FlagNormalizedSwingSpeed = flagNormalizedSwingSpeed;
    }
}

public partial class PlayerGolfer : NetworkBehaviour
{
    double swingPowerTimestamp;

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public GolfBall OwnBall { get; internal set; }
    public bool IsAimingSwing { get; private set; }
    public bool IsChargingSwing { get; private set; }
    public float SwingNormalizedCharge { get; private set; }
    // Driver: the club's pitch in degrees; 0 is a putt.
    public float SwingPitch { get; set; } = 35f;
    // The player's part in the match is over (holed out or eliminated), as the course keeps it.
    public bool IsMatchResolved
    {
        get
        {
            ulong guid = PlayerInfo != null && PlayerInfo.PlayerId != null ? PlayerInfo.PlayerId.Guid : 0UL;
            foreach (var s in CourseManager.PlayerStates)
                if (s.playerGuid == guid) return s.holedOut || s.matchResolution != PlayerMatchResolution.None;
            return false;
        }
    }
    public int SwingCount { get; private set; }

    public bool IsAheadOfBall
    {
        get
        {
            var hole = GolfHoleManager.MainHole;
            if (OwnBall == null || hole == null) return false;
            Vector3 h = hole.transform.position;
            return Vector3.Distance(transform.position, h) < Vector3.Distance(OwnBall.transform.position, h);
        }
    }

    void OnEnable() => CourseManager.MatchStateChanged += OnMatchStateChanged;
    void OnDisable() => CourseManager.MatchStateChanged -= OnMatchStateChanged;

    // Each hole starts with the ball at its player's feet on the tee.
    void OnMatchStateChanged(MatchState previous, MatchState next)
    {
        if (next == MatchState.OverviewCountdown) ServerReturnBallToPlayer();
    }

    void Update() => OnBUpdate();

    public void OnBUpdate()
    {
        if (IsChargingSwing) UpdateSwingNormalizedPower(false);
        if (isLocalPlayer) UpdateHoleDistanceEstimationForOwnBall();

        // Puts the power bar's flag at the share of full power that carries the own ball to the hole.
        void UpdateHoleDistanceEstimationForOwnBall()
        {
            var hole = GolfHoleManager.MainHole;
            var hittable = OwnBall != null && OwnBall.AsEntity != null ? OwnBall.AsEntity.AsHittable : null;
            var bar = Object.FindObjectOfType<SwingPowerBarUi>();
            if (hole == null || hittable == null || bar == null) return;
            SwingHittableSettings speeds = hittable.SwingSettings;
            bool putt = SwingPitch <= 0.01f;
            float min = 0f, max;
            if (PlayerInfo.Inventory != null && PlayerInfo.Inventory.GetEffectivelyEquippedItem(false) == ItemType.RocketDriver)
            {
                min = putt ? speeds.MinPowerRocketDriverPuttHitSpeed : speeds.MinPowerRocketDriverSwingHitSpeed;
                max = putt ? speeds.MaxPowerRocketDriverPuttHitSpeed : speeds.MaxPowerRocketDriverSwingHitSpeed;
            }
            else if (PlayerInfo.IsInJumboBurgerGiantForm)
            {
                min = putt ? speeds.MinPowerJumboBurgerGiantPuttHitSpeed : speeds.MinPowerJumboBurgerGiantSwingHitSpeed;
                max = putt ? speeds.MaxPowerJumboBurgerGiantPuttHitSpeed : speeds.MaxPowerJumboBurgerGiantSwingHitSpeed;
            }
            else max = putt ? speeds.MaxPowerPuttHitSpeed : speeds.MaxPowerSwingHitSpeed;
            Vector3 to = hole.transform.position - OwnBall.transform.position;
            float distance = new Vector3(to.x, 0f, to.z).magnitude;
            // A putt rolls out against the ground damping; a full swing flies a drag-free arc.
            float needed = putt
                ? distance * GameManager.GolfBallSettings.GroundedLinearDamping
                : Mathf.Sqrt(distance * -Physics.gravity.y / Mathf.Max(0.05f, Mathf.Sin(2f * SwingPitch * Mathf.Deg2Rad)));
            bar.SetFlagIcon(max > min ? Mathf.Clamp01((needed - min) / (max - min)) : 0f);
        }
    }

    // ---- Swinging (driver: StartAimingSwing, TryStartChargingSwing, ReleaseSwing) ----

    public void StartAimingSwing()
    {
        var movement = PlayerInfo.Movement;
        if (movement == null || !movement.IsKnockedOutOrRecovering) IsAimingSwing = true;
    }

    public void StopAimingSwing() { IsAimingSwing = false; IsChargingSwing = false; }

    public bool TryStartChargingSwing()
    {
        var movement = PlayerInfo.Movement;
        if (!IsAimingSwing || IsChargingSwing || (movement != null && movement.IsKnockedOutOrRecovering)) return false;
        IsChargingSwing = true;
        swingPowerTimestamp = Time.timeAsDouble;
        SwingNormalizedCharge = 0f;
        return true;
    }

    // The charge rises to full in the charge time and then falls back, and so on.
    public void UpdateSwingNormalizedPower(bool forSwingRelease)
    {
        float t = (float)(Time.timeAsDouble - swingPowerTimestamp) / Mathf.Max(0.01f, GameManager.GolfSettings.ChargeTimeForRegularFullCharge);
        t = Mathf.Repeat(Mathf.Max(0f, t), 2f);
        SwingNormalizedCharge = Mathf.Clamp01(t <= 1f ? t : 2f - t);
    }

    public bool ReleaseSwing()
    {
        if (!IsChargingSwing) return false;
        UpdateSwingNormalizedPower(true);
        IsChargingSwing = false;
        IsAimingSwing = false;
        SwingCount++;
        var inventory = PlayerInfo.Inventory;
        var swingType = inventory != null && inventory.GetEffectivelyEquippedItem(false) == ItemType.RocketDriver ? SwingType.RocketDriver : SwingType.Normal;
        var movement = PlayerInfo.Movement;
        // Walking during the swing fumbles it into side spin.
        float sideSpin = movement != null ? GameManager.GolfSettings.MaxSwingFumbleSideSpin * movement.RawMoveVectorMagnitude * (movement.MoveInput.x < 0f ? -1f : 1f) : 0f;
        bool hitAny = false;
        foreach (var hittable in HittablesInSwingBox())
        {
            hittable.HitWithGolfSwing(this, swingType, SwingNormalizedCharge, sideSpin);
            hitAny = true;
        }
        if (hitAny && swingType == SwingType.RocketDriver) inventory.DecrementUseFromSlotAt(inventory.EquippedItemIndex);
        return hitAny;
    }

    System.Collections.Generic.List<Hittable> HittablesInSwingBox()
    {
        var settings = GameManager.GolfSettings;
        Vector3 box = isLocalPlayer ? settings.GetLocalPlayerEffectiveSwingHitBoxSize()
            : PlayerInfo.IsInJumboBurgerGiantForm ? settings.SwingHitBoxSize * settings.JumboBurgerGiantSwingHitBoxScale : settings.SwingHitBoxSize;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        var found = new System.Collections.Generic.List<Hittable>();
        foreach (var h in Object.FindObjectsOfType<Hittable>())
        {
            if (h.gameObject == gameObject) continue;
            Vector3 d = h.transform.position - transform.position;
            float along = Vector3.Dot(d, forward), side = Vector3.Dot(d, right);
            if (along >= 0f && along <= box.z && Mathf.Abs(side) <= box.x * 0.5f && Mathf.Abs(d.y) <= box.y * 0.5f) found.Add(h);
        }
        return found;
    }

    // Forward, raised by the swing pitch.
    public Vector3 GetSwingDirection()
    {
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        float pitch = SwingPitch * Mathf.Deg2Rad;
        return forward * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
    }

    public void ServerReturnBallToPlayer()
    {
        if (OwnBall == null) return;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        OwnBall.Respawn(transform.position + forward * 0.8f + Vector3.down * 0.35f);
    }
}

public partial class GolfBall : NetworkBehaviour
{
    public static event Action LocalPlayerBallIsStationaryChanged;

    float sideSpin;
    float lastVerticalSpeed;
    float groundIgnoredUntil;
    Vector3 lastRestPosition;

    public PlayerGolfer Owner { get; internal set; }
    public Entity AsEntity => GetComponent<Entity>();
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public SphereCollider Collider => GetComponent<SphereCollider>();
    public BallGroundData GroundData { get; private set; }
    public bool IsGrounded { get; private set; }
    public bool IsStationary { get; private set; } = true;
    // Hidden once it has dropped into the hole.
    public bool IsHidden { get; private set; }
    public double LastRespawnTimestamp { get; private set; }
    static GolfBallSettings Settings => GameManager.GolfBallSettings;

    void Awake() => lastRestPosition = transform.position;

    void FixedUpdate() => OnFixedBUpdate();

    public void OnFixedBUpdate()
    {
        var body = Rigidbody;
        if (body == null || body.isKinematic) return;
        UpdateGrounded();
        if (!IsGrounded)
        {
            AsEntity.AsHittable.ApplyAirDamping();
            Vector3 v = body.linearVelocity;
            Vector3 side = Vector3.Cross(Vector3.up, new Vector3(v.x, 0f, v.z).normalized);
            body.linearVelocity = v + side * (sideSpin * AsEntity.AsHittable.SwingSettings.SideSpinCurve * Time.fixedDeltaTime);
        }
        ApplyLinearDamping();
        var hittable = AsEntity.AsHittable;
        if (hittable != null && hittable.isFrozen) body.linearVelocity = Vector3.zero;
        UpdateStationary();
        lastVerticalSpeed = body.linearVelocity.y;
        if (transform.position.y < Settings.OutOfBoundsHeight || (IsGrounded && GroundData.terrainDominantGlobalLayer == TerrainLayer.Water)) ServerReturnToBounds();
        else CheckHoled();
    }

    void UpdateGrounded()
    {
        bool was = IsGrounded;
        RaycastHit ground = default;
        bool found = false;
        if (Time.time >= groundIgnoredUntil)
            foreach (var hit in Physics.RaycastAll(transform.position, Vector3.down, Settings.Radius + 0.06f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (hit.collider.gameObject != gameObject && hit.collider.GetComponentInParent<PlayerInfo>() == null && (!found || hit.distance < ground.distance)) { ground = hit; found = true; }
        IsGrounded = found;
        GroundData = new BallGroundData
        {
            groundTerrainType = !found ? TerrainType.None : ground.collider.gameObject.name.Contains("BoundaryWall") ? TerrainType.BoundaryWall : TerrainType.Terrain,
            terrainDominantGlobalLayer = found ? TerrainManager.GetDominantGlobalLayerAtPoint(ground.point) : default,
        };
        // Resting on the ground, not sunk into it.
        Vector3 velocity = Rigidbody.linearVelocity;
        if (found && velocity.y <= 0f)
        {
            transform.position = new Vector3(transform.position.x, ground.point.y + Settings.Radius, transform.position.z);
            Rigidbody.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
        }
        if (found && !was)
        {
            sideSpin = 0f;
            // Landing fast bounces back up: the ball touches the ground in this step and leaves it in the next.
            Vector3 v = Rigidbody.linearVelocity;
            if (lastVerticalSpeed < -Settings.MinBounceSpeed)
            {
                Rigidbody.linearVelocity = new Vector3(v.x, -lastVerticalSpeed * Settings.Bounciness, v.z);
                groundIgnoredUntil = Time.time + 0.05f;
            }
        }
    }

    public void ApplyLinearDamping()
    {
        Rigidbody.linearDamping = GetDamping();

        float GetDamping() => IsGrounded ? Settings.GroundedLinearDamping : 0f;
    }

    void UpdateStationary()
    {
        var body = Rigidbody;
        bool still = IsGrounded && body.linearVelocity.magnitude < Settings.StationarySpeed;
        if (still) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; lastRestPosition = transform.position; }
        if (still == IsStationary) return;
        IsStationary = still;
        if (Owner != null && Owner.isLocalPlayer) LocalPlayerBallIsStationaryChanged?.Invoke();
    }

    void CheckHoled()
    {
        var hole = GolfHoleManager.MainHole;
        if (IsHidden || hole == null || Rigidbody.linearVelocity.magnitude > 4f) return;
        Vector3 d = transform.position - hole.transform.position;
        if (new Vector3(d.x, 0f, d.z).magnitude > Settings.HoleRadius || Mathf.Abs(d.y) > 0.5f) return;
        IsHidden = true;
        Rigidbody.linearVelocity = Vector3.zero;
        Rigidbody.isKinematic = true;
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = false;
        if (Owner != null) CourseManager.InformPlayerHoledOut(Owner);
    }

    internal void InformHitBySwing(PlayerGolfer hitter, Vector3 velocity, float spin)
    {
        if (IsHidden) return;
        if (hitter != null && hitter == Owner) CourseManager.InformPlayerStroke(hitter);
        Rigidbody.linearVelocity = velocity;
        sideSpin = spin;
        IsGrounded = false;
        groundIgnoredUntil = Time.time + 0.1f;
        if (IsStationary)
        {
            IsStationary = false;
            if (Owner != null && Owner.isLocalPlayer) LocalPlayerBallIsStationaryChanged?.Invoke();
        }
    }

    // Back to where it last lay still, with a penalty stroke for the owner.
    public void ServerReturnToBounds()
    {
        Respawn(lastRestPosition);
        if (Owner != null) CourseManager.AddPenaltyStroke(Owner);
    }

    // Driver as well: puts the ball at rest at a point (e.g. on the tee).
    public void Respawn(Vector3 position)
    {
        transform.position = position;
        lastRestPosition = position;
        IsHidden = false;
        Rigidbody.isKinematic = false;
        Rigidbody.linearVelocity = Vector3.zero;
        Rigidbody.angularVelocity = Vector3.zero;
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = true;
        LastRespawnTimestamp = NetworkTime.time;
    }

    // A flying ball knocks over the players it hits.
    void OnCollisionEnter(Collision collision)
    {
        var entity = collision.collider != null ? collision.collider.GetComponentInParent<Entity>() : null;
        if (entity == null || !entity.IsPlayer || entity.AsHittable == null || IsGrounded) return;
        Vector3 v = Rigidbody.linearVelocity;
        if (v.magnitude < Settings.ProjectileMinSpeed || (Owner != null && entity.PlayerInfo == Owner.PlayerInfo)) return;
        entity.AsHittable.HitWithSwingProjectile(Owner, v);
    }
}
