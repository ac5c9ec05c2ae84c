// Stand-in of the game's player movement (walking, jumping, diving, knockouts, speed boosts), written from the plug-in's callers (not the real game).
using Mirror;
using UnityEngine;

public enum DivingState { None, Diving, Grounded, GettingUp }
public enum JumpType { SPRING_BOOTS_JUMP }

public partial class PlayerMovementSettings
{
    public float DefaultMoveSpeed { get; set; } = 6f;
    public float WadingInWaterSpeed { get; set; } = 3f;
    public float AirMoveSpeed { get; set; } = 5f;
    public float SpeedBoostFactor { get; set; } = 1.5f;
    public float GroundedHorizontalDrag { get; set; } = 10f;
    public float AirHorizontalDrag { get; set; } = 2f;
    // Drag on ground whose terrain layer overrides the player's drag (e.g. sand).
    public float OverriddenGroundHorizontalDrag { get; set; } = 20f;
    public float JumpSpeed { get; set; } = 6f;
    public float DiveHorizontalSpeed { get; set; } = 9f;
    public float DiveUpwardSpeed { get; set; } = 3f;
    public float DivingGroundLinearDamping { get; set; } = 2f;
    public float DiveStopSpeed { get; set; } = 0.5f;
    public float DiveMinGroundTimeToGetUp { get; set; } = 0.6f;
    public float DiveMaxGroundTime { get; set; } = 3f;
    public float DiveGetUpDuration { get; set; } = 0.8f;
    public float KnockoutDuration { get; set; } = 3f;
    public float KnockoutRecoveryDuration { get; set; } = 1f;
    public float TurnSpeed { get; set; } = 720f;
    // A cart or a traffic vehicle faster than this knocks a player out.
    public float VehicleKnockoutMinSpeed { get; set; } = 4f;
    public float GroundCheckDistance { get; set; } = 0.65f;
}

public partial class PlayerMovement : NetworkBehaviour
{
    bool isWadingInWater;
    bool isGrounded;
    float horizontalDrag;
    TerrainType groundTerrainType;
    TerrainLayer groundTerrainDominantGlobalLayer;
    DivingState divingState;
    Rigidbody rigidbody;
    float timeUntilKnockoutRecovery;
    float targetYaw;
    float yaw;
    bool isKnockedOut;
    float recoveryRemaining;
    float speedBoostRemainingTime;
    bool isInSpringBootsJump;
    bool inGolfCart;
    float moveSpeed;
    float groundIgnoredUntil;

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    static PlayerMovementSettings Settings => GameManager.PlayerMovementSettings;

    // Driver: the wanted walking direction in world space (x, z), length up to 1.
    public Vector2 MoveInput { get; set; }
    // Driver: how often the knockout-blocked effect was played.
    public int KnockoutBlockedEffectCount { get; private set; }

    public Vector3 Velocity { get => rigidbody.linearVelocity; private set => rigidbody.linearVelocity = value; }
    public float Yaw { get => yaw; private set { yaw = value; transform.rotation = Quaternion.Euler(0f, value, 0f); } }
    public DivingState DivingState => divingState;
    public double DivingStateTimestamp { get; private set; }
    public bool IsGrounded => isGrounded;
    public bool IsInSpringBootsJump => isInSpringBootsJump;
    public bool IsKnockedOut => isKnockedOut;
    public bool IsKnockedOutOrRecovering => isKnockedOut || recoveryRemaining > 0f;
    public float RawMoveVectorMagnitude => Mathf.Min(1f, MoveInput.magnitude);
    public float SpeedBoostRemainingTime => speedBoostRemainingTime;
    public float MoveSpeed => moveSpeed;
    // Height of the body's centre above the ground it stands on.
    const float StandingHeight = 0.5f;

    void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        // Unity's gravity is turned off for the player; ApplyGravity adds Physics.gravity itself
        // in each FixedUpdate, scaled near the peak of a spring-boots jump, and zeroes falling
        // speed while grounded instead.
        if (rigidbody != null) rigidbody.useGravity = false;
        yaw = targetYaw = YawOf(transform.rotation);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        speedBoostRemainingTime = Mathf.Max(0f, speedBoostRemainingTime - dt);
        if (isKnockedOut)
        {
            timeUntilKnockoutRecovery -= dt;
            if (timeUntilKnockoutRecovery <= 0f) SetKnockOutState(false);
        }
        else if (recoveryRemaining > 0f) recoveryRemaining = Mathf.Max(0f, recoveryRemaining - dt);
        UpdateDivingState();
        if (MoveInput.sqrMagnitude > 0.0001f && !IsKnockedOutOrRecovering && divingState == DivingState.None)
            targetYaw = Mathf.Atan2(MoveInput.x, MoveInput.y) * Mathf.Rad2Deg;
        float delta = Mathf.Repeat(targetYaw - yaw + 180f, 360f) - 180f;
        if (Mathf.Abs(delta) > 0.01f) Yaw = yaw + Mathf.Clamp(delta, -Settings.TurnSpeed * dt, Settings.TurnSpeed * dt);
        var seat = PlayerInfo.ActiveGolfCartSeat;
        if (inGolfCart && seat.IsValid()) transform.position = seat.golfCart.transform.position + Vector3.up * 0.8f;
    }

    void FixedUpdate()
    {
        if (inGolfCart || rigidbody == null || rigidbody.isKinematic) return;
        UpdateGrounded();
        UpdatePhysicsParameters();
        UpdateRigidbodyDamping();
        UpdateMovementSpeed();
        ApplyMovement();
        ApplyGravity();
    }

    // ---- Ground ----

    void UpdateGrounded()
    {
        bool was = isGrounded;
        RaycastHit ground = default;
        bool found = false;
        if (Time.time >= groundIgnoredUntil && Velocity.y <= 0.5f)
            foreach (var hit in Physics.RaycastAll(transform.position, Vector3.down, Settings.GroundCheckDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<PlayerMovement>() != this && (!found || hit.distance < ground.distance)) { ground = hit; found = true; }
        isGrounded = found;
        if (found && Velocity.y <= 0f) transform.position = new Vector3(transform.position.x, ground.point.y + StandingHeight, transform.position.z);
        groundTerrainType = found ? TerrainTypeOf(ground.collider) : TerrainType.None;
        groundTerrainDominantGlobalLayer = found ? TerrainManager.GetDominantGlobalLayerAtPoint(ground.point) : default;
        bool wading = found && groundTerrainDominantGlobalLayer == TerrainLayer.Water;
        if (wading != isWadingInWater)
        {
            isWadingInWater = wading;
            OnIsWadingInWaterChanged(!wading, wading);
        }
        if (!was && isGrounded)
        {
            Vector3 v = Velocity;
            if (v.y < 0f) Velocity = new Vector3(v.x, 0f, v.z);
            if (isInSpringBootsJump) SetIsInSpringBootsJump(false, true);
        }
    }

    // Ground that belongs to the course's boundary walls reports as such.
    static TerrainType TerrainTypeOf(Collider c) =>
        c.gameObject.name.Contains("BoundaryWall") ? TerrainType.BoundaryWall : TerrainType.Terrain;

    static float YawOf(Quaternion rotation)
    {
        Vector3 f = rotation * Vector3.forward;
        return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
    }

    public void Unground(bool forJump)
    {
        isGrounded = false;
        groundIgnoredUntil = Time.time + (forJump ? 0.2f : 0.1f);
    }

    public void OnIsWadingInWaterChanged(bool wasWading, bool isWading)
    {
        // Stepping into water takes most of the speed away.
        if (isWading) { Vector3 v = Velocity; Velocity = new Vector3(v.x * 0.35f, v.y, v.z * 0.35f); }
    }

    public void UpdatePhysicsParameters()
    {
        horizontalDrag = isGrounded ? Settings.GroundedHorizontalDrag : Settings.AirHorizontalDrag;
        var layers = isGrounded && groundTerrainType != TerrainType.None ? TerrainManager.Settings?.LayerSettings : null;
        if (layers != null && layers.TryGetValue(groundTerrainDominantGlobalLayer, out var s) && s != null && s.DoesOverridePlayerDrag)
            horizontalDrag = Settings.OverriddenGroundHorizontalDrag;
    }

    public void UpdateRigidbodyDamping()
    {
        rigidbody.linearDamping = isGrounded && (divingState == DivingState.Diving || isKnockedOut) ? Settings.DivingGroundLinearDamping : 0f;
    }

    // ---- Walking ----

    public void UpdateMovementSpeed()
    {
        moveSpeed = isGrounded ? GetTargetSpeedOnGround() : GetTargetSpeedInAir();

        float GetTargetSpeedOnGround()
        {
            if (!CanControl()) return 0f;
            float speed = isWadingInWater ? Settings.WadingInWaterSpeed : Settings.DefaultMoveSpeed;
            return speedBoostRemainingTime > 0f ? speed * Settings.SpeedBoostFactor : speed;
        }

        float GetTargetSpeedInAir()
        {
            if (!CanControl()) return 0f;
            return speedBoostRemainingTime > 0f ? Settings.AirMoveSpeed * Settings.SpeedBoostFactor : Settings.AirMoveSpeed;
        }
    }

    bool CanControl()
    {
        var hittable = PlayerInfo.AsHittable;
        return !IsKnockedOutOrRecovering && divingState == DivingState.None && !inGolfCart && (hittable == null || !hittable.isFrozen);
    }

    // Horizontal speed is pulled towards the wanted walking speed by the drag; a dive or knockout keeps its momentum.
    void ApplyMovement()
    {
        Vector3 v = Velocity;
        var hittable = PlayerInfo.AsHittable;
        if (hittable != null && hittable.isFrozen) { Velocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f); return; }
        if (divingState != DivingState.None || isKnockedOut) return;
        Vector3 wanted = new Vector3(MoveInput.x, 0f, MoveInput.y);
        if (wanted.sqrMagnitude > 1f) wanted = wanted.normalized;
        wanted = wanted * moveSpeed;
        Vector3 h = new Vector3(v.x, 0f, v.z);
        h += (wanted - h) * Mathf.Clamp01(horizontalDrag * Time.fixedDeltaTime);
        Velocity = new Vector3(h.x, v.y, h.z);
    }

    public void ApplyGravity()
    {
        Vector3 v = Velocity;
        float factor = 1f;
        if (isInSpringBootsJump && Mathf.Abs(v.y) < GameManager.ItemSettings.SpringBootsJumpPeakLingerStartSpeed)
            factor = GameManager.ItemSettings.SpringBootsJumpPeakLingerGravityFactor;
        if (isGrounded && v.y <= 0f) { Velocity = new Vector3(v.x, 0f, v.z); return; }
        Velocity = v + Physics.gravity * (factor * Time.fixedDeltaTime);
    }

    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity)
    {
        transform.position = position;
        Yaw = targetYaw = YawOf(rotation);
        if (!keepVelocity) Velocity = Vector3.zero;
        Unground(false);
    }

    internal void ApplyKnockback(Vector3 knockback)
    {
        if (inGolfCart || rigidbody == null) return;
        Velocity = new Vector3(knockback.x, Mathf.Max(knockback.y, 0f), knockback.z);
        if (knockback.y > 0f) Unground(false);
    }

    // ---- Jumping ----

    public bool TryTriggerJump()
    {
        if (!isGrounded || !CanControl()) return false;
        TriggerJumpInternal();
        return true;
    }

    public void TriggerJumpInternal()
    {
        var inventory = PlayerInfo.Inventory;
        bool spring = inventory != null && inventory.GetEffectivelyEquippedItem(false) == ItemType.SpringBoots;
        Vector3 v = Velocity;
        if (spring)
        {
            v.y = GameManager.ItemSettings.SpringBootsJumpUpwardsSpeed;
            SetIsInSpringBootsJump(true, false);
            PlayerInfo.AnimatorIo?.BeginJump(JumpType.SPRING_BOOTS_JUMP);
            inventory.DecrementUseFromSlotAt(inventory.EquippedItemIndex);
        }
        else v.y = Settings.JumpSpeed;
        Unground(true);
        Velocity = v;
    }

    public void SetIsInSpringBootsJump(bool isInJump, bool fromLanding)
    {
        isInSpringBootsJump = isInJump;
    }

    // ---- Diving ----

    public bool TryDive() => TryDiveInternal();

    public bool TryDiveInternal()
    {
        if (!CanControl()) return false;
        ApplyRegularDive();
        return true;

        void ApplyRegularDive()
        {
            SetDivingState(DivingState.Diving);
            Vector3 forward = transform.forward;
            forward.y = 0f;
            forward.Normalize();
            float up = Mathf.Max(Velocity.y, 0f) + Settings.DiveUpwardSpeed;
            Velocity = forward * Settings.DiveHorizontalSpeed + Vector3.up * up;
            Unground(true);
        }
    }

    public void SetDivingState(DivingState state)
    {
        divingState = state;
        DivingStateTimestamp = Time.timeAsDouble;
    }

    // A dive slides to a stop on the belly, lies there until the player moves (or a while), then gets up.
    public void UpdateDivingState()
    {
        double since = Time.timeAsDouble - DivingStateTimestamp;
        switch (divingState)
        {
            case DivingState.Diving:
                Vector3 v = Velocity;
                if (isGrounded && since > 0.2 && new Vector3(v.x, 0f, v.z).magnitude < Settings.DiveStopSpeed) SetDivingState(DivingState.Grounded);
                break;
            case DivingState.Grounded:
                if (ShouldStartGettingUp()) SetDivingState(DivingState.GettingUp);
                break;
            case DivingState.GettingUp:
                if (since >= Settings.DiveGetUpDuration) SetDivingState(DivingState.None);
                break;
        }

        bool ShouldStartGettingUp()
        {
            double lying = Time.timeAsDouble - DivingStateTimestamp;
            if (lying >= Settings.DiveMaxGroundTime) return true;
            return lying >= Settings.DiveMinGroundTimeToGetUp && (RawMoveVectorMagnitude > 0.1f || PlayerInfo.WantsToPlayEmote);
        }
    }

    // ---- Knockouts ----

    public bool TryKnockOut(KnockoutType knockoutType, PlayerInfo responsiblePlayer = null)
    {
        if (IsKnockedOutOrRecovering || PlayerInfo.IsElectromagnetShieldActive) return false;
        SetKnockOutState(true);
        CourseManager.InformPlayerKnockedOutInternal(this, responsiblePlayer, knockoutType, out _);
        return true;
    }

    public void SetKnockOutState(bool knockedOut)
    {
        if (knockedOut)
        {
            isKnockedOut = true;
            recoveryRemaining = 0f;
            timeUntilKnockoutRecovery = Settings.KnockoutDuration;
            if (divingState != DivingState.None) SetDivingState(DivingState.None);
            if (isInSpringBootsJump) SetIsInSpringBootsJump(false, false);
        }
        else
        {
            isKnockedOut = false;
            timeUntilKnockoutRecovery = 0f;
            recoveryRemaining = Settings.KnockoutRecoveryDuration;
        }
    }

    public void PlayKnockoutBlockedEffectForAllClients(KnockoutType knockoutType)
    {
        KnockoutBlockedEffectCount++;
    }

    // ---- Speed boosts ----

    public void AddSpeedBoost(float duration)
    {
        AddSpeedBoostAtEndOfFrame(duration);

        void AddSpeedBoostAtEndOfFrame(float boostDuration)
        {
            speedBoostRemainingTime = Mathf.Max(speedBoostRemainingTime, boostDuration);
        }
    }

    public void InformDrankCoffee()
    {
        AddSpeedBoost(GameManager.ItemSettings.CoffeeEffectDuration);
    }

    // ---- Carts ----

    public void InformEnteredGolfCart()
    {
        inGolfCart = true;
        Velocity = Vector3.zero;
        rigidbody.isKinematic = true;
        if (divingState != DivingState.None) SetDivingState(DivingState.None);
    }

    public void InformExitedGolfCart()
    {
        inGolfCart = false;
        rigidbody.isKinematic = false;
        Unground(false);
    }

    // ---- Collisions ----

    void OnCollisionEnter(Collision collision)
    {
        Entity hitEntity = collision.collider != null ? collision.collider.GetComponentInParent<Entity>() : null;
        if (hitEntity != null && hitEntity.PlayerInfo != PlayerInfo)
        {
            if (divingState == DivingState.Diving && hitEntity.AsHittable != null && !hitEntity.IsGolfCart)
                hitEntity.AsHittable.CmdHitWithDive(Velocity, this);
            HandlePotentiallyKnockingOutCollision();
        }
        OnCollisionStay(collision);

        // A golf cart driving into the player fast enough knocks him over.
        void HandlePotentiallyKnockingOutCollision()
        {
            if (!hitEntity.IsGolfCart || hitEntity.Rigidbody == null) return;
            Vector3 cartVelocity = hitEntity.Rigidbody.linearVelocity;
            float speed = cartVelocity.magnitude;
            if (speed < Settings.VehicleKnockoutMinSpeed || PlayerInfo.AsHittable == null) return;
            var cart = hitEntity.AsGolfCart;
            if (cart != null && PlayerInfo.ActiveGolfCartSeat.golfCart == cart) return;
            PlayerInfo.AsHittable.HitPlayer(cartVelocity, Mathf.Clamp(speed / Settings.VehicleKnockoutMinSpeed * 0.5f, 0.5f, 2f),
                KnockoutType.PowershotHit, cart != null ? cart.ResponsiblePlayer : null, false);
        }
    }

    void OnCollisionStay(Collision collision)
    {
        if (collision.collider == null || collision.collider.GetComponentInParent<Entity>() != null) return;
        Rigidbody vehicle = collision.rigidbody;
        if (vehicle != null && vehicle.linearVelocity.magnitude >= Settings.VehicleKnockoutMinSpeed) HandleTrafficCollision(vehicle);

        // Traffic (a moving body that is no entity of the match) runs the player over.
        void HandleTrafficCollision(Rigidbody trafficBody)
        {
            if (PlayerInfo.AsHittable == null) return;
            Vector3 v = trafficBody.linearVelocity;
            PlayerInfo.AsHittable.HitPlayer(v, Mathf.Clamp(v.magnitude / Settings.VehicleKnockoutMinSpeed * 0.5f, 0.5f, 2f), KnockoutType.PowershotHit, null, false);
        }
    }
}
