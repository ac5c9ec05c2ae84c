// Stand-in of the game's vehicles (golf carts: seats, settings and driving; road traffic), written from the
// plug-in's callers (not the real game).
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class GolfCartMovementSettings
{
    public float MaxForwardSpeed { get; set; } = 12f;
    public float MaxBackwardSpeed { get; set; } = 5f;
    public float MaxForwardAccelerationTorque { get; set; } = 1500f;
    public float MaxBackwardAccelerationTorque { get; set; } = 800f;
    public float MaxSteeringAngle { get; set; } = 30f;
    public float ActiveBrakeTorque { get; set; } = 3000f;
    public float NoForwardInputBrakeTorque { get; set; } = 400f;
    public float DefaultWheelDamping { get; set; } = 0.25f;
    public float ActiveForwardInputWheelDamping { get; set; } = 0.05f;
    public float JumpSpeed { get; set; } = 6f;
    public Vector3 LocalCenterOfMass { get; set; } = new Vector3(0f, 0.4f, 0f);
}

public partial class GolfCartInfo : NetworkBehaviour
{
    // Who sits in the cart; the one in seat 0 drives.
    public List<PlayerInfo> passengers = new List<PlayerInfo>();
    PlayerInfo owner;

    public GolfCartMovement Movement => GetComponent<GolfCartMovement>();
    // The driver, or else who brought the cart out.
    public PlayerInfo ResponsiblePlayer => TryGetDriver(out PlayerInfo driver) ? driver : owner;

    public bool TryGetDriver(out PlayerInfo driver)
    {
        foreach (var p in passengers)
        {
            if (p != null && p.ActiveGolfCartSeat.golfCart == this && p.ActiveGolfCartSeat.seat == 0) { driver = p; return true; }
        }
        driver = null;
        return false;
    }

    // A cart (the golf cart item) brought out at the position; its owner takes the wheel.
    public static GolfCartInfo ServerSpawn(Vector3 position, Quaternion rotation, PlayerInfo owner)
    {
        var go = new GameObject("GolfCart");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<Rigidbody>().mass = 300f;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(1.4f, 1f, 2.4f);
        go.AddComponent<Entity>();
        var cart = go.AddComponent<GolfCartInfo>();
        cart.owner = owner;
        go.AddComponent<GolfCartMovement>();
        if (owner != null) owner.EnterGolfCart(cart, 0);
        return cart;
    }
}

public partial class GolfCartMovement : NetworkBehaviour
{
    const float WheelRadius = 0.35f;
    const float Wheelbase = 1.8f;
    GolfCartMovementSettings settings;
    WheelCollider frontLeftWheelCollider, frontRightWheelCollider, rearLeftWheelCollider, rearRightWheelCollider;
    Rigidbody body;
    float appliedMotorTorque, brakeTorque, wheelDamping;

    // Driver: the driver's throttle (-1 reverse .. 1 forward) and steering (-1 left .. 1 right).
    public float ForwardInput { get; set; }
    public float SteeringInput { get; set; }

    public Entity AsEntity => GetComponent<Entity>();
    public GolfCartInfo GolfCartInfo => GetComponent<GolfCartInfo>();

    void Awake()
    {
        settings = GameManager.GolfCartMovementSettings ?? new GolfCartMovementSettings();
        body = GetComponent<Rigidbody>();
        if (body != null) body.centerOfMass = settings.LocalCenterOfMass;
        frontLeftWheelCollider = Wheel("FrontLeftWheel", new Vector3(-0.6f, -0.3f, 0.9f));
        frontRightWheelCollider = Wheel("FrontRightWheel", new Vector3(0.6f, -0.3f, 0.9f));
        rearLeftWheelCollider = Wheel("RearLeftWheel", new Vector3(-0.6f, -0.3f, -0.9f));
        rearRightWheelCollider = Wheel("RearRightWheel", new Vector3(0.6f, -0.3f, -0.9f));
    }

    WheelCollider Wheel(string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPosition;
        return go.AddComponent<WheelCollider>();
    }

    // Half the body's height: the wheels hold its centre this far above the ground.
    float RideHeight => GetComponent<Collider>() is Collider box ? box.bounds.extents.y : 0.5f;

    // The nearest ground under the cart (not its own body) within the wheels' reach.
    bool GroundBelow(out RaycastHit ground)
    {
        ground = default;
        bool found = false;
        if (body == null) return false;
        foreach (var hit in Physics.RaycastAll(body.position, Vector3.down, RideHeight + 0.2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            if (hit.collider.GetComponentInParent<GolfCartMovement>() != this && (!found || hit.distance < ground.distance)) { ground = hit; found = true; }
        return found;
    }

    bool IsGrounded => GroundBelow(out _);

    // The wheels carry the cart at its ride height while it is on the ground.
    void FixedUpdate()
    {
        if (body == null || body.isKinematic || body.linearVelocity.y > 0f || !GroundBelow(out var ground)) return;
        body.position = new Vector3(body.position.x, ground.point.y + RideHeight, body.position.z);
        body.linearVelocity = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
    }

    void Update() { OnBUpdate(); }

    void OnBUpdate()
    {
        if (body == null) return;
        bool driven = GolfCartInfo != null && GolfCartInfo.TryGetDriver(out _);
        float throttle = driven ? Mathf.Clamp(ForwardInput, -1f, 1f) : 0f;
        float steering = driven ? Mathf.Clamp(SteeringInput, -1f, 1f) : 0f;
        float maxSpeedFactor = 1f;
        ApplyForwardInput();
        ApplySteering();
        Func<float> speedCap = () => settings.MaxForwardSpeed * maxSpeedFactor;
        Drive(speedCap);

        void ApplyForwardInput()
        {
            float forwardSpeed = Vector3.Dot(body.linearVelocity, transform.forward);
            bool against = (throttle < 0f && forwardSpeed > 0.5f) || (throttle > 0f && forwardSpeed < -0.5f);
            if (against)
            {
                SetAllWheelMotorTorque(0f);
                brakeTorque = settings.ActiveBrakeTorque;
            }
            else if (throttle > 0f)
            {
                SetAllWheelMotorTorque(forwardSpeed < settings.MaxForwardSpeed * maxSpeedFactor ? throttle * settings.MaxForwardAccelerationTorque : 0f);
                brakeTorque = 0f;
            }
            else if (throttle < 0f)
            {
                SetAllWheelMotorTorque(-forwardSpeed < settings.MaxBackwardSpeed * maxSpeedFactor ? throttle * settings.MaxBackwardAccelerationTorque : 0f);
                brakeTorque = 0f;
            }
            else
            {
                SetAllWheelMotorTorque(0f);
                brakeTorque = settings.NoForwardInputBrakeTorque;
            }
            wheelDamping = throttle != 0f ? settings.ActiveForwardInputWheelDamping : settings.DefaultWheelDamping;
        }

        void ApplySteering()
        {
            float angle = steering * settings.MaxSteeringAngle;
            frontLeftWheelCollider.steerAngle = angle;
            frontRightWheelCollider.steerAngle = angle;
        }
    }

    // The wheels on the ground push the cart along its heading; it turns along its front wheels like a bicycle.
    void Drive(Func<float> speedCap)
    {
        if (!IsGrounded) return;
        float dt = Time.deltaTime;
        Vector3 v = body.linearVelocity;
        float forwardSpeed = Vector3.Dot(v, transform.forward);
        float perTorque = 1f / (Mathf.Max(body.mass, 1f) * WheelRadius);
        forwardSpeed += appliedMotorTorque * perTorque * dt;
        forwardSpeed = Mathf.MoveTowards(forwardSpeed, 0f, brakeTorque * perTorque * dt);
        forwardSpeed *= 1f - Mathf.Clamp01(wheelDamping * dt);
        forwardSpeed = Mathf.Clamp(forwardSpeed, -settings.MaxBackwardSpeed, Mathf.Max(speedCap(), 0f));
        float steer = (frontLeftWheelCollider.steerAngle + frontRightWheelCollider.steerAngle) * 0.5f;
        float yawRate = forwardSpeed * Mathf.Tan(steer * Mathf.Deg2Rad) / Wheelbase * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, yawRate * dt, 0f) * transform.rotation;
        Vector3 heading = transform.forward;
        body.linearVelocity = new Vector3(heading.x * forwardSpeed, v.y, heading.z * forwardSpeed);
    }

    /// <summary>
    /// Only records the torque for Drive to use. The wheel colliders' motorTorque, brakeTorque and
    /// wheelDampingRate are never set, so Unity's wheel physics gives no drive or braking here.
    /// Drive moves the body itself, and the wheels only carry the steer angle it reads back.
    /// </summary>
    public void SetAllWheelMotorTorque(float motorTorque)
    {
        appliedMotorTorque = motorTorque;
    }

    // The cart hops (driver's jump), from the ground only.
    public bool TryTriggerJump()
    {
        if (!IsGrounded || GolfCartInfo == null || !GolfCartInfo.TryGetDriver(out _)) return false;
        Vector3 v = body.linearVelocity;
        body.linearVelocity = new Vector3(v.x, settings.JumpSpeed, v.z);
        return true;
    }
}

public partial class TrafficSettings
{
    public int VehicleSpeed { get; set; } = 12;
    public float VehicleSpacing { get; set; } = 25f;
    public float LaneLength { get; set; } = 120f;
}

// A road: vehicles drive along the spawner's forward direction at the traffic speed (km/h) and vanish at the lane's end.
public partial class TrafficSpawner : NetworkBehaviour
{
    readonly List<Rigidbody> vehicles = new List<Rigidbody>();

    /// <summary>
    /// This OnStartServer hides, and does not override, Mirror's virtual
    /// NetworkBehaviour.OnStartServer, so Mirror's own server-start call does not reach it. Start
    /// runs it once, and only when this object is on the server.
    /// </summary>
    void Start() { if (isServer) OnStartServer(); }

    public void OnStartServer()
    {
        TrafficSettings settings = GameManager.TrafficSettings;
        // The lane starts full, one vehicle every spacing; then a new one comes each time the last has moved on a spacing.
        for (float d = settings.VehicleSpacing; d < settings.LaneLength && settings.VehicleSpeed > 0; d += settings.VehicleSpacing) Spawn(d);
        StartCoroutine(SpawnRoutine());
    }

    IEnumerator SpawnRoutine()
    {
        while (true)
        {
            Spawn(0f);
            TrafficSettings settings = GameManager.TrafficSettings;
            yield return new WaitForSeconds(settings.VehicleSpacing / Mathf.Max(1f, settings.VehicleSpeed / 3.6f));
        }
    }

    void Spawn(float along)
    {
        var go = new GameObject("Vehicle");
        go.transform.SetParent(transform, false);
        go.transform.position = transform.position + transform.forward * along;
        go.transform.rotation = transform.rotation;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(2f, 1.5f, 4f);
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        vehicles.Add(body);
    }

    void Update() { OnBUpdate(); }

    void OnBUpdate()
    {
        float speed = GameManager.TrafficSettings.VehicleSpeed / 3.6f;
        float laneLength = GameManager.TrafficSettings.LaneLength;
        for (int i = vehicles.Count - 1; i >= 0; i--)
        {
            Rigidbody body = vehicles[i];
            if (body == null) { vehicles.RemoveAt(i); continue; }
            // A kinematic body is not moved by its velocity, so the next line steps the position
            // by hand. The velocity is still set because PlayerMovement.OnCollisionStay reads
            // collision.rigidbody.linearVelocity to decide whether the player is run over.
            body.linearVelocity = transform.forward * speed;
            body.position += transform.forward * (speed * Time.deltaTime);
            if (Vector3.Dot(body.position - transform.position, transform.forward) < laneLength) continue;
            vehicles.RemoveAt(i);
            Destroy(body.gameObject);
        }
    }
}
