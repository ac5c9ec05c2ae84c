// Stand-in of the game's items and what they leave in the world (item data and settings, item boxes, landmines,
// rockets, freeze bombs, thunderstorms), written from the plug-in's callers (not the real game).
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Item types with per-type data, fixed tuning numbers, and server-side objects that find their
/// targets by scanning FindObjectsOfType every frame. An item box gives a weighted random item to a
/// nearby player or cart driver. The weights are clamped at zero, and a zero total gives None. The
/// box then stays empty for respawnDelay seconds, and golfers ahead of their ball draw from the
/// second pool. Landmines, rockets, freeze bombs and lightning hit every Hittable in range through
/// HitWithItem. The first three set an exploded flag so each blasts once before being destroyed.
/// Most of these paths read GameManager's settings, so those must exist before any of these objects
/// updates.
/// </summary>
public enum ItemType
{
    None, Pistol, Coffee, Shield, SpringBoots, Airhorn, FreezeBomb, Landmine, Rocket, Smoke, ElephantGun, GolfCart,
    RocketDriver, FlashCamera, Thunderstorm, Railgun, Bullet, Chainsaw,
}

public enum LandmineArmType { WhenDestroyed }

public partial class ItemData
{
    public ItemType Type { get; set; }
    public int MaxUses { get; set; } = 1;
    public Sprite Icon { get; set; }
}

public partial class AllItemsData
{
    public readonly List<ItemData> items = new List<ItemData>();

    public bool TryGetItemData(ItemType itemType, out ItemData itemData)
    {
        itemData = items.Find(d => d.Type == itemType);
        return itemData != null;
    }

    public Sprite GetItemIcon(ItemType itemType) => TryGetItemData(itemType, out ItemData data) ? data.Icon : null;

    // Every item once; the landmine kit holds three mines.
    internal static AllItemsData CreateDefault()
    {
        var all = new AllItemsData();
        for (var t = ItemType.Pistol; t <= ItemType.Chainsaw; t++)
        {
            var icon = new Sprite { name = t + " icon", texture = new Texture2D(8, 8), textureRect = new Rect(0f, 0f, 8f, 8f) };
            all.items.Add(new ItemData { Type = t, MaxUses = t == ItemType.Landmine ? 3 : 1, Icon = icon });
        }
        return all;
    }
}

public partial class ItemSettings
{
    public float AirhornRange { get; set; } = 10f;
    public float CoffeeEffectDuration { get; set; } = 10f;
    public float DuelingPistolMaxInaccuracyAngle { get; set; } = 2f;
    public float DuelingPistolMaxShotDistance { get; set; } = 60f;
    public float ElectromagnetShieldDuration { get; set; } = 15f;
    public float ElectromagnetShieldExplosionRange { get; set; } = 6f;
    public float ElephantGunMaxInaccuracyAngle { get; set; } = 4f;
    public float FlashCameraHalfMaxYaw { get; set; } = 30f;
    public float FlashCameraMaxRange { get; set; } = 25f;
    public float FreezeBombFreezeDuration { get; set; } = 4f;
    public float JumboBurgerGiantFormDuration { get; set; } = 12f;
    public float LandmineExplosionRange { get; set; } = 5f;
    public float LandminePlantingArmDelay { get; set; } = 1.5f;
    public float LandmineTossingMinArmDelay { get; set; } = 0.5f;
    public float LandmineTossingMaxArmDelay { get; set; } = 1.5f;
    public float RocketExplosionRange { get; set; } = 5f;
    public float RocketMaxVelocityRotationPerSecond { get; set; } = 90f;
    public float SpringBootsJumpPeakLingerGravityFactor { get; set; } = 0.3f;
    public float SpringBootsJumpPeakLingerStartSpeed { get; set; } = 2f;
    public float SpringBootsJumpUpwardsSpeed { get; set; } = 14f;
    public float ThunderstormDuration { get; set; } = 30f;
    public float ThunderstormMinTimeBetweenLightningStrikes { get; set; } = 1.5f;
    public float ThunderstormMaxTimeBetweenLightningStrikes { get; set; } = 4f;
}

public partial class ItemSpawnerSettings
{
    public struct WeightedItem
    {
        public ItemType item;
        public float weight;
        public WeightedItem(ItemType item, float weight) { this.item = item; this.weight = weight; }
    }

    public List<WeightedItem> itemPool = new List<WeightedItem>();
    // Players far ahead of their ball draw from this pool instead (items that get them back to it).
    public List<WeightedItem> aheadOfBallItemPool = new List<WeightedItem>();
    bool hasAheadOfBallItemPool;

    public ItemSpawnerSettings()
    {
        for (var t = ItemType.Pistol; t <= ItemType.Railgun; t++) itemPool.Add(new WeightedItem(t, 1f));
        foreach (var t in new[] { ItemType.Coffee, ItemType.SpringBoots, ItemType.GolfCart, ItemType.Airhorn })
            aheadOfBallItemPool.Add(new WeightedItem(t, 1f));
        hasAheadOfBallItemPool = aheadOfBallItemPool.Count > 0;
    }

    public ItemType GetRandomItemFor(PlayerInfo player)
    {
        bool ahead = hasAheadOfBallItemPool && player != null && player.AsGolfer != null && player.AsGolfer.IsAheadOfBall;
        List<WeightedItem> pool = ahead ? aheadOfBallItemPool : itemPool;
        float total = 0f;
        foreach (var w in pool) total += Mathf.Max(0f, w.weight);
        if (total <= 0f) return ItemType.None;
        float roll = Random.Range(0f, total);
        foreach (var w in pool)
        {
            roll -= Mathf.Max(0f, w.weight);
            if (roll < 0f) return w.item;
        }
        return pool[pool.Count - 1].item;
    }
}

// An item box: a player (or a cart's driver) passing through it gets a random item; it comes back after a while.
public partial class ItemSpawner : NetworkBehaviour
{
    const float PickUpRadius = 1.5f;
    public float respawnDelay = 10f;
    float respawnAt = -1f;
    public int PickUpSoundsPlayed { get; private set; }

    public bool HasItemBox => respawnAt < 0f;

    void Update() { OnBUpdate(); }

    void OnBUpdate()
    {
        if (!isServer) return;
        if (respawnAt >= 0f)
        {
            if (Time.time < respawnAt) return;
            respawnAt = -1f;
        }
        foreach (var cart in FindObjectsOfType<GolfCartInfo>())
        {
            if (Near(cart.transform.position) && TryGiveItemToGolfCart(cart)) { respawnAt = Time.time + respawnDelay; return; }
        }
        foreach (var player in FindObjectsOfType<PlayerInfo>())
        {
            if (player.ActiveGolfCartSeat.IsValid() || !Near(player.transform.position)) continue;
            if (player.Inventory != null && TryGiveItemToPlayer(player.Inventory)) { respawnAt = Time.time + respawnDelay; return; }
        }

        bool TryGiveItemToPlayer(PlayerInventory playerInventory)
        {
            ItemType item = GameManager.ItemSpawnerSettings.GetRandomItemFor(playerInventory.PlayerInfo);
            if (item == ItemType.None) return false;
            int uses = GameManager.AllItems.TryGetItemData(item, out ItemData data) ? data.MaxUses : 1;
            if (!playerInventory.ServerTryAddItem(item, uses)) return false;
            RpcPlayPickUpSound(playerInventory.connectionToClient);
            return true;
        }

        bool TryGiveItemToGolfCart(GolfCartInfo golfCart)
        {
            return golfCart.TryGetDriver(out PlayerInfo driver) && driver.Inventory != null && TryGiveItemToPlayer(driver.Inventory);
        }
    }

    bool Near(Vector3 position) => Vector3.Distance(position, transform.position) <= PickUpRadius;

    void RpcPlayPickUpSound(NetworkConnectionToClient target) { UserCode_RpcPlayPickUpSound__NetworkConnectionToClient(target); }

    public void UserCode_RpcPlayPickUpSound__NetworkConnectionToClient(NetworkConnectionToClient target) { PickUpSoundsPlayed++; }
}

// Shared by the blasts below: every hittable within the radius is hit by the item, pushed away from the centre.
internal static class Blast
{
    internal static void HitAround(Vector3 center, float radius, ItemType item, ItemUseId itemUseId, PlayerInventory user)
    {
        foreach (var hittable in Object.FindObjectsOfType<Hittable>())
        {
            Transform t = hittable.transform;
            float distance = Vector3.Distance(t.position, center);
            if (distance > radius) continue;
            hittable.HitWithItem(item, itemUseId, Vector3.zero, (t.position - center).normalized, t.InverseTransformPoint(center), distance, user,
                false, false, true, NetworkTime.time, 0UL);
        }
    }
}

public partial class Landmine : NetworkBehaviour
{
    const float TriggerRadius = 1.2f;
    PlayerInventory owner;
    ItemUseId itemUseId;
    LandmineArmType armType;
    Vector3 velocity;
    bool isPlanted;
    bool exploded;
    float armDelay;
    float armAt = float.PositiveInfinity;

    public PlayerInventory Owner => owner;
    public LandmineArmType ArmType => armType;
    public bool IsPlanted => isPlanted;
    public bool IsArmed => isPlanted && Time.time >= armAt;
    public float ExplosionRadius { get; private set; }

    // A mine set down arms after the planting delay; a tossed one lands first and arms after a random tossing delay.
    public void ServerInitialize(PlayerInventory owner, Vector3 velocity, Vector3 angularVelocity, LandmineArmType armType, ItemUseId itemUseId)
    {
        this.owner = owner;
        this.velocity = velocity;
        this.armType = armType;
        this.itemUseId = itemUseId;
        ItemSettings settings = GameManager.ItemSettings;
        bool planted = velocity.sqrMagnitude < 0.01f;
        float delay = planted ? settings.LandminePlantingArmDelay
            : Random.Range(settings.LandmineTossingMinArmDelay, settings.LandmineTossingMaxArmDelay);
        armDelay = delay;
        armAt = planted ? Time.time + delay : float.PositiveInfinity;
        isPlanted = planted;
    }

    void Update()
    {
        if (!isServer || exploded) return;
        if (!isPlanted)
        {
            float dt = Time.deltaTime;
            velocity += Physics.gravity * dt;
            if (Physics.Raycast(transform.position, velocity, out RaycastHit ground, velocity.magnitude * dt + 0.05f))
            {
                transform.position = ground.point;
                isPlanted = true;
                armAt = Time.time + armDelay;
            }
            else transform.position += velocity * dt;
            return;
        }
        foreach (var entity in FindObjectsOfType<Entity>())
        {
            if (Vector3.Distance(entity.transform.position, transform.position) > TriggerRadius) continue;
            if (CanExplodeOnCollisionWith(entity)) { ServerExplode(); return; }
        }
    }

    public bool CanExplodeOnCollisionWith(Entity hitEntity) =>
        IsArmed && !exploded && hitEntity != null && (hitEntity.IsPlayer || hitEntity.IsGolfCart);

    public void ServerExplode()
    {
        if (exploded) return;
        exploded = true;
        Blast.HitAround(transform.position, GameManager.ItemSettings.LandmineExplosionRange, ItemType.Landmine, itemUseId, owner);
        OnExploded();
        Destroy(gameObject);
    }

    // The blast as every client shows it.
    public void OnExploded()
    {
        ExplosionRadius = GameManager.ItemSettings.LandmineExplosionRange;
    }
}

public partial class Rocket : NetworkBehaviour
{
    const float Speed = 30f;
    const float Lifetime = 4f;
    const float HitRadius = 1.5f;
    PlayerInfo launcher;
    ItemUseId itemUseId;
    Vector3 velocity;
    float age;
    bool exploded;

    public PlayerInfo Networklauncher { get => launcher; set => launcher = value; }
    public float ExplosionRadius { get; private set; }

    public static Rocket ServerLaunch(PlayerInfo launcher, Vector3 position, Vector3 direction, ItemUseId itemUseId)
    {
        var go = new GameObject("Rocket");
        go.transform.position = position;
        var rocket = go.AddComponent<Rocket>();
        rocket.launcher = launcher;
        rocket.itemUseId = itemUseId;
        rocket.velocity = direction.normalized * Speed;
        return rocket;
    }

    void FixedUpdate() { OnFixedBUpdate(); }

    void OnFixedBUpdate()
    {
        if (!isServer || exploded) return;
        age += Time.deltaTime;
        ApplyHoming();
        Vector3 step = velocity * Time.deltaTime;
        if (Physics.Raycast(transform.position, step, out RaycastHit hit, step.magnitude) || age >= Lifetime)
        {
            ServerExplode(hit.collider != null ? hit.point : transform.position);
            return;
        }
        transform.position += step;
        PlayerInfo target = NearestTarget(HitRadius);
        if (target != null) ServerExplode(transform.position);

        // Turns the flight towards the nearest other player, at most the settings' turn rate.
        void ApplyHoming()
        {
            PlayerInfo homingTarget = NearestTarget(40f);
            if (homingTarget == null) return;
            Vector3 to = homingTarget.transform.position - transform.position;
            Vector3 axis = Vector3.Cross(velocity, to);
            if (axis.sqrMagnitude < 1e-8f) return;
            float maxTurn = GameManager.ItemSettings.RocketMaxVelocityRotationPerSecond * Time.deltaTime;
            velocity = Quaternion.AngleAxis(Mathf.Min(Vector3.Angle(velocity, to), maxTurn), axis.normalized) * velocity;
        }
    }

    PlayerInfo NearestTarget(float range)
    {
        PlayerInfo best = null;
        float bestDistance = range;
        foreach (var p in FindObjectsOfType<PlayerInfo>())
        {
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (p != launcher && d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public void ServerExplode(Vector3 worldPosition)
    {
        if (exploded) return;
        exploded = true;
        Blast.HitAround(worldPosition, GameManager.ItemSettings.RocketExplosionRange, ItemType.Rocket, itemUseId,
            launcher != null ? launcher.Inventory : null);
        OnExploded(worldPosition);
        Destroy(gameObject);
    }

    public void OnExploded(Vector3 worldPosition)
    {
        transform.position = worldPosition;
        ExplosionRadius = GameManager.ItemSettings.RocketExplosionRange;
    }
}

// A thrown freeze bomb: it flies until it lands, then freezes everyone around.
public partial class FreezeBomb : NetworkBehaviour
{
    const float ExplosionRange = 5f;
    PlayerInventory owner;
    ItemUseId itemUseId;
    Vector3 velocity;
    bool exploded;

    public static FreezeBomb ServerThrow(PlayerInventory owner, Vector3 position, Vector3 velocity, ItemUseId itemUseId)
    {
        var go = new GameObject("FreezeBomb");
        go.transform.position = position;
        var bomb = go.AddComponent<FreezeBomb>();
        bomb.owner = owner;
        bomb.velocity = velocity;
        bomb.itemUseId = itemUseId;
        return bomb;
    }

    void FixedUpdate()
    {
        if (!isServer || exploded) return;
        velocity += Physics.gravity * Time.deltaTime;
        Vector3 step = velocity * Time.deltaTime;
        if (Physics.Raycast(transform.position, step, out RaycastHit ground, step.magnitude)) ServerExplode(ground.point);
        else transform.position += step;
    }

    public void ServerExplode(Vector3 worldPosition)
    {
        if (exploded) return;
        exploded = true;
        foreach (var hittable in FindObjectsOfType<Hittable>())
        {
            if (owner != null && hittable.gameObject == owner.gameObject) continue;
            Transform t = hittable.transform;
            float distance = Vector3.Distance(t.position, worldPosition);
            if (distance > ExplosionRange) continue;
            hittable.HitWithItem(ItemType.FreezeBomb, itemUseId, Vector3.zero, (t.position - worldPosition).normalized,
                t.InverseTransformPoint(worldPosition), distance, owner, false, false, true, NetworkTime.time, 0UL);
        }
        Destroy(gameObject);
    }
}

public partial class ThunderstormManager : NetworkBehaviour
{
    const float StrikeRadius = 3f;

    public static void ServerCreateThunderstorm(Vector3 position, PlayerInventory owner, ItemUseId itemUseId)
    {
        var go = new GameObject("Thunderstorm");
        go.transform.position = position;
        var storm = go.AddComponent<Thunderstorm>();
        storm.Networkowner = owner;
        storm.ServerInitialize(itemUseId);
    }

    // A bolt at the position: it hits every hittable standing within a few metres of it (and the one it aimed at).
    public static void ServerCreateLightningStrike(Vector3 position, Hittable aimedAt, PlayerInventory owner, ItemUseId itemUseId)
    {
        foreach (var hittable in Object.FindObjectsOfType<Hittable>())
        {
            Transform t = hittable.transform;
            Vector3 away = t.position - position;
            away.y = 0f;
            if (hittable != aimedAt && away.magnitude > StrikeRadius) continue;
            hittable.HitWithItem(ItemType.Thunderstorm, itemUseId, Vector3.zero, away.normalized, t.InverseTransformPoint(position),
                away.magnitude, owner, false, false, true, NetworkTime.time, 0UL);
        }
    }
}

// A storm cloud: it strikes lightning near the players under it at random intervals until its time is up.
public partial class Thunderstorm : NetworkBehaviour
{
    const float Radius = 15f;
    PlayerInventory owner;
    ItemUseId itemUseId;
    float age;
    float timeUntilNextLightningStrike;

    public PlayerInventory Networkowner { get => owner; set => owner = value; }
    public int Strikes { get; private set; }
    public float RemainingTimeAtLastStrike { get; private set; }

    internal void ServerInitialize(ItemUseId itemUseId)
    {
        this.itemUseId = itemUseId;
        RandomizeTimeUntilNextLightningStrike();
    }

    void Update() { OnBUpdate(); }

    void OnBUpdate()
    {
        if (isServer) ServerUpdate();

        void ServerUpdate()
        {
            age += Time.deltaTime;
            if (age >= GameManager.ItemSettings.ThunderstormDuration)
            {
                Destroy(gameObject);
                return;
            }
            timeUntilNextLightningStrike -= Time.deltaTime;
            if (timeUntilNextLightningStrike > 0f) return;
            ThunderstormManager.ServerCreateLightningStrike(StrikePoint(), null, owner, itemUseId);
            InformLightningStruck();
            RandomizeTimeUntilNextLightningStrike();
        }
    }

    // At a random other player under the cloud, else somewhere random under it.
    Vector3 StrikePoint()
    {
        var under = new List<PlayerInfo>();
        foreach (var p in FindObjectsOfType<PlayerInfo>())
        {
            Vector3 d = p.transform.position - transform.position;
            d.y = 0f;
            if (d.magnitude <= Radius && (owner == null || p != owner.PlayerInfo)) under.Add(p);
        }
        if (under.Count > 0) return under[Random.Range(0, under.Count)].transform.position;
        return transform.position + new Vector3(Random.Range(-Radius, Radius), 0f, Random.Range(-Radius, Radius));
    }

    public void InformLightningStruck()
    {
        Strikes++;
        RemainingTimeAtLastStrike = Mathf.Max(0f, GameManager.ItemSettings.ThunderstormDuration - age);
    }

    public void RandomizeTimeUntilNextLightningStrike()
    {
        ItemSettings settings = GameManager.ItemSettings;
        timeUntilNextLightningStrike = Random.Range(settings.ThunderstormMinTimeBetweenLightningStrikes, settings.ThunderstormMaxTimeBetweenLightningStrikes);
    }
}
