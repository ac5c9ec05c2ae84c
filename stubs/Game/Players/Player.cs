// Stand-in of the game's player object (PlayerInfo and its small parts: id, shield, smoke, giant form, cart seat, looks), written from the plug-in's callers (not the real game).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;

public enum EquipmentType { Golfclub }

public partial class PlayerId
{
    public PlayerId(ulong guid, string playerName) { Guid = guid; PlayerName = playerName; }
    public ulong Guid { get; }
    public string PlayerName { get; set; }
    public string PlayerNameNoRichText => Regex.Replace(PlayerName ?? "", "<[^>]*>", "");
}

// Which cart and seat a player sits in; seat 0 drives.
public partial struct GolfCartSeat
{
    public GolfCartInfo golfCart;
    public int seat;
    public bool IsValid() => golfCart != null && seat >= 0;
}

public partial class PlayerNameTag : MonoBehaviour { }

public partial class PlayerSpectator : MonoBehaviour
{
    // Driver: set while the player watches instead of playing.
    public bool IsSpectating { get; set; }
}

public partial class PlayerAnimatorIo : MonoBehaviour
{
    public int JumpsBegun { get; private set; }
    public void BeginJump(JumpType jumpType) => JumpsBegun++;
}

public partial class Equipment : MonoBehaviour
{
    public EquipmentType type;
}

public partial class PlayerEquipmentHand : MonoBehaviour
{
    public Equipment GetEquipment(EquipmentType type) => GetComponentsInChildren<Equipment>(true).FirstOrDefault(e => e.type == type);
}

public partial class PlayerCosmeticsSwitcher : MonoBehaviour
{
    public SkinnedMeshRenderer bodyRenderer;
    public Transform headRoot;
    public PlayerEquipmentHand rightHand;
}

public partial class PlayerVfx : MonoBehaviour
{
    public PlayerInfo PlayerInfo => GetComponentInParent<PlayerInfo>();
}

public partial class PlayerMovementVfx : MonoBehaviour
{
    PlayerVfx playerVfx;
    float nextFootprintAt;
    public int FootprintsShown { get; private set; }

    void Awake() => playerVfx = GetComponent<PlayerVfx>();

    void Update()
    {
        if (Time.time < nextFootprintAt || !ShouldShowFootprint()) return;
        FootprintsShown++;
        nextFootprintAt = Time.time + 0.3f;
    }

    // Footprints of a walking, visible player.
    public bool ShouldShowFootprint()
    {
        var player = playerVfx != null ? playerVfx.PlayerInfo : null;
        var movement = player != null ? player.Movement : null;
        if (movement == null || !movement.IsGrounded || player.IsSmokeBombInvisibilityActive) return false;
        Vector3 v = movement.Velocity;
        return new Vector3(v.x, 0f, v.z).magnitude > 1f;
    }
}

public partial class LevelBoundsTracker : MonoBehaviour
{
    public bool LocalIsOnGreen => IsGreen(TerrainManager.GetDominantGlobalLayerAtPoint(transform.position));
    public bool AuthoritativeIsOnGreen { get; private set; }

    void Update() => AuthoritativeIsOnGreen = LocalIsOnGreen;

    static bool IsGreen(TerrainLayer layer) => layer == TerrainLayer.Green || layer == TerrainLayer.GreenOld || layer == TerrainLayer.GreenLush;
}

public partial class PlayerInfo : NetworkBehaviour
{
    public static Dictionary<ulong, PlayerInfo> playerInfoPerPlayerGuid = new Dictionary<ulong, PlayerInfo>();
    const float SmokeBombInvisibilityDuration = 8f;

    bool isElectromagnetShieldActive, isSmokeBombInvisibilityActive, isInJumboBurgerGiantForm;
    float electromagnetShieldActivatedAt, smokeBombActivatedAt, jumboBurgerGiantFormStartedAt;

    public PlayerId PlayerId { get; private set; }
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
    public Hittable AsHittable => GetComponent<Hittable>();
    public PlayerSpectator AsSpectator => GetComponent<PlayerSpectator>();
    public PlayerAnimatorIo AnimatorIo => GetComponent<PlayerAnimatorIo>();
    public LevelBoundsTracker LevelBoundsTracker => GetComponent<LevelBoundsTracker>();
    public PlayerNameTag NameTag => GetComponent<PlayerNameTag>();
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public GolfCartSeat ActiveGolfCartSeat { get; private set; }
    // Driver: the player holds the emote button.
    public bool WantsToPlayEmote { get; set; }
    public int HonkCount { get; private set; }

    public bool IsElectromagnetShieldActive => isElectromagnetShieldActive;
    public bool IsSmokeBombInvisibilityActive => isSmokeBombInvisibilityActive;
    public bool IsInJumboBurgerGiantForm => isInJumboBurgerGiantForm;

    public float NormalizedJumboBurgerGiantFormRemainingTime =>
        isInJumboBurgerGiantForm ? Mathf.Clamp01(1f - (Time.time - jumboBurgerGiantFormStartedAt) / GameManager.ItemSettings.JumboBurgerGiantFormDuration) : 0f;

    void Update()
    {
        LocalPlayerUpdateIsElectromagnetShieldActive();
        if (isSmokeBombInvisibilityActive && Time.time - smokeBombActivatedAt >= SmokeBombInvisibilityDuration) LocalPlayerCancelSmokeBombInvisibility();
        if (ActiveGolfCartSeat.golfCart is not null && ActiveGolfCartSeat.golfCart == null) ExitGolfCart();
    }

    void OnDestroy()
    {
        if (PlayerId != null && playerInfoPerPlayerGuid.TryGetValue(PlayerId.Guid, out var p) && ReferenceEquals(p, this))
            playerInfoPerPlayerGuid.Remove(PlayerId.Guid);
    }

    // ---- Electromagnet shield ----

    public void LocalPlayerActivateElectromagnetShield(ItemUseId itemUseId)
    {
        isElectromagnetShieldActive = true;
        electromagnetShieldActivatedAt = Time.time;
    }

    public void LocalPlayerUpdateIsElectromagnetShieldActive()
    {
        if (isElectromagnetShieldActive && !ShouldBeActive()) LocalPlayerCancelElectromagnetShield(false);

        bool ShouldBeActive() => Time.time - electromagnetShieldActivatedAt < GameManager.ItemSettings.ElectromagnetShieldDuration;
    }

    public void LocalPlayerCancelElectromagnetShield(bool explode)
    {
        if (!isElectromagnetShieldActive) return;
        isElectromagnetShieldActive = false;
        if (explode) ExplodeElectromagnetShield();

        void ExplodeElectromagnetShield() => PushAwayOthers(GameManager.ItemSettings.ElectromagnetShieldExplosionRange);
    }

    // A hit on the shield is stopped and blows the others near the player away.
    public void PlayElectromagnetShieldHitInternal(PlayerInfo hitBy)
    {
        PlayExplosion();

        void PlayExplosion() => PushAwayOthers(GameManager.ItemSettings.ElectromagnetShieldExplosionRange);
    }

    void PushAwayOthers(float range)
    {
        foreach (var p in playerInfoPerPlayerGuid.Values.ToArray())
        {
            if (p == null || p == this || p.AsHittable == null) continue;
            Vector3 d = p.transform.position - transform.position;
            if (d.magnitude <= range) p.AsHittable.HitPlayer(d, 0.8f, null, this, true);
        }
    }

    // ---- Smoke bomb ----

    public void LocalPlayerActivateSmokeBomb(ItemUseId itemUseId)
    {
        isSmokeBombInvisibilityActive = true;
        smokeBombActivatedAt = Time.time;
    }

    public void LocalPlayerCancelSmokeBombInvisibility()
    {
        isSmokeBombInvisibilityActive = false;
    }

    // ---- Giant form ----

    public void LocalPlayerActivateJumboBurgerGiantForm()
    {
        if (!isInJumboBurgerGiantForm) StartCoroutine(LocalPlayerActivateJumboBurgerGiantFormRoutine());
    }

    IEnumerator LocalPlayerActivateJumboBurgerGiantFormRoutine()
    {
        isInJumboBurgerGiantForm = true;
        jumboBurgerGiantFormStartedAt = Time.time;
        transform.localScale = Vector3.one * 2f;
        while (Time.time - jumboBurgerGiantFormStartedAt < GameManager.ItemSettings.JumboBurgerGiantFormDuration) yield return null;
        isInJumboBurgerGiantForm = false;
        transform.localScale = Vector3.one;
    }

    // ---- Carts and camera ----

    public void HonkGolfCart()
    {
        if (ActiveGolfCartSeat.IsValid()) HonkCount++;
    }

    // Driver: sits the player in a cart (seat 0 drives).
    public void EnterGolfCart(GolfCartInfo cart, int seat)
    {
        if (cart == null || ActiveGolfCartSeat.IsValid()) return;
        ActiveGolfCartSeat = new GolfCartSeat { golfCart = cart, seat = seat };
        if (!cart.passengers.Contains(this)) cart.passengers.Add(this);
        Movement?.InformEnteredGolfCart();
    }

    public void ExitGolfCart()
    {
        var cart = ActiveGolfCartSeat.golfCart;
        if (cart is null) return;
        ActiveGolfCartSeat = default;
        if (cart != null) cart.passengers.Remove(this);
        Movement?.InformExitedGolfCart();
    }

    // On the server: a flash camera caught this player; a claim past the camera's range is refused.
    public void ServerInformPlayerOfFlashCameraHit(NetworkConnectionToClient sender, float distance)
    {
        if (distance > GameManager.ItemSettings.FlashCameraMaxRange) return;
        var user = playerInfoPerPlayerGuid.Values.FirstOrDefault(p => p != null && sender != null && p.connectionToClient == sender);
        Movement?.TryKnockOut(Hittable.KnockoutFor(ItemType.FlashCamera), user);
    }

    // ---- Driver: spawning ----

    // Driver: builds a player as the game spawns one (body, hit model, movement, inventory, golfer, looks) with a golf ball at its feet.
    public static PlayerInfo StandInSpawn(string name, ulong guid, bool isLocal, Vector3 position = default)
    {
        if (!Physics.Raycast(position + Vector3.up * 2f, Vector3.down, 200f))
        {
            // Nothing to stand on: a flat ground with its top at height 0.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.localScale = new Vector3(2000f, 1f, 2000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            position.y = Mathf.Max(position.y, 0.5f);
        }
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>().radius = 0.5f;
        go.AddComponent<Entity>();
        go.AddComponent<Hittable>();
        var info = go.AddComponent<PlayerInfo>();
        info.PlayerId = new PlayerId(guid, name);
        go.AddComponent<PlayerMovement>();
        go.AddComponent<PlayerInventory>();
        var golfer = go.AddComponent<PlayerGolfer>();
        go.AddComponent<PlayerSpectator>();
        go.AddComponent<PlayerAnimatorIo>();
        go.AddComponent<LevelBoundsTracker>();
        go.AddComponent<PlayerNameTag>();
        go.AddComponent<PlayerVfx>();
        go.AddComponent<PlayerMovementVfx>();

        var looks = new GameObject("Cosmetics");
        looks.transform.SetParent(go.transform, false);
        var cosmetics = looks.AddComponent<PlayerCosmeticsSwitcher>();
        cosmetics.bodyRenderer = looks.AddComponent<SkinnedMeshRenderer>();
        var head = new GameObject("Head");
        head.transform.SetParent(looks.transform, false);
        head.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        cosmetics.headRoot = head.transform;
        // The body's skeleton (bones named as a humanoid rig names them), posed by its animator every frame.
        looks.AddComponent<Animator>().isHuman = true;
        Transform Bone(string boneName, Transform parent, float x, float y)
        {
            var bone = new GameObject(boneName).transform;
            bone.SetParent(parent, false);
            bone.localPosition = new Vector3(x, y, 0f);
            return bone;
        }
        var bones = new List<Transform> { Bone("Hips", looks.transform, 0f, 0f) };
        bones.Add(Bone("Spine", bones[0], 0f, 0.3f));
        bones.Add(Bone("Head", bones[1], 0f, 0.45f));
        foreach (float side in new[] { -1f, 1f })
        {
            string s = side < 0f ? "Left" : "Right";
            bones.Add(Bone(s + "Shoulder", bones[1], 0.1f * side, 0.35f));
            bones.Add(Bone(s + "Arm", bones[bones.Count - 1], 0.12f * side, 0f));
            bones.Add(Bone(s + "ForeArm", bones[bones.Count - 1], 0.25f * side, 0f));
            bones.Add(Bone(s + "UpLeg", bones[0], 0.1f * side, -0.05f));
            bones.Add(Bone(s + "Leg", bones[bones.Count - 1], 0f, -0.2f));
            bones.Add(Bone(s + "Foot", bones[bones.Count - 1], 0f, -0.22f));
        }
        cosmetics.bodyRenderer.bones = bones.ToArray();
        var hand = new GameObject("RightHand");
        hand.transform.SetParent(looks.transform, false);
        hand.transform.localPosition = new Vector3(0.4f, 0.2f, 0f);
        cosmetics.rightHand = hand.AddComponent<PlayerEquipmentHand>();
        var club = new GameObject("Golfclub");
        club.transform.SetParent(hand.transform, false);
        club.AddComponent<Equipment>().type = EquipmentType.Golfclub;

        var connection = new NetworkConnectionToClient();
        foreach (var behaviour in go.GetComponents<NetworkBehaviour>())
        {
            behaviour.isLocalPlayer = isLocal;
            behaviour.netId = info.netId;
            behaviour.connectionToClient = connection;
        }
        playerInfoPerPlayerGuid[guid] = info;
        if (isLocal && Object.FindObjectOfType<SwingPowerBarUi>() == null) new GameObject("SwingPowerBar").AddComponent<SwingPowerBarUi>();

        golfer.OwnBall = GolfBall.StandInSpawn(golfer);
        golfer.ServerReturnBallToPlayer();
        return info;
    }
}

public partial class GolfBall
{
    // Driver: a ball for a golfer (sphere body, hit model that feels the wind).
    public static GolfBall StandInSpawn(PlayerGolfer owner)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = (owner != null ? owner.name : "Loose") + " Ball";
        go.GetComponent<SphereCollider>().radius = GameManager.GolfBallSettings.Radius;
        go.AddComponent<Rigidbody>();
        go.AddComponent<Entity>();
        go.AddComponent<Hittable>();
        var ball = go.AddComponent<GolfBall>();
        ball.Owner = owner;
        return ball;
    }
}
