// Stand-in of the game's player inventory and item uses (guns, airhorn, camera, consumables), written from the plug-in's callers (not the real game).
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;
    // Told apart from other slots holding the same item.
    public uint serial;

    public InventorySlot(ItemType itemType, int remainingUses, uint serial)
    {
        this.itemType = itemType;
        this.remainingUses = remainingUses;
        this.serial = serial;
    }

    // One hash per use: the slot, its item and the uses it had before the use.
    public ulong GetUsageValidationHash(int remainingUses) =>
        ((ulong)serial << 32) | ((ulong)(byte)itemType << 24) | (uint)(remainingUses & 0xFFFFFF);
}

public partial struct ItemUseId
{
    public ulong playerGuid;
    public int useIndex;
    public ItemType itemType;
    public bool isFree;

    public ItemUseId(ulong playerGuid, int useIndex, ItemType itemType, bool isFree)
    {
        this.playerGuid = playerGuid;
        this.useIndex = useIndex;
        this.itemType = itemType;
        this.isFree = isFree;
    }
}

public partial class PlayerInventory : NetworkBehaviour
{
    public const int SlotCount = 3;
    const float ElephantGunRange = 80f, RailgunRange = 100f, ChainsawRange = 2.5f, ThrowDistance = 6f;
    static uint lastSerial;

    public SyncList<InventorySlot> slots = new SyncList<InventorySlot>();
    readonly HashSet<ulong> consumedUses = new HashSet<ulong>();
    int nextUseIndex;

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    // The setter is the driver's way of picking a slot.
    public int EquippedItemIndex { get; set; }
    // Driver: who the local player's airhorn / flash camera would reach right now.
    public List<PlayerInfo> AirhornTargets { get; } = new List<PlayerInfo>();
    public List<PlayerInfo> FlashCameraTargets { get; } = new List<PlayerInfo>();

    void Awake()
    {
        while (slots.Count < SlotCount) slots.Add(default);
    }

    void Update() => OnBUpdate();

    public void OnBUpdate()
    {
        // Used-up slots are emptied a frame after their last use.
        for (int i = 0; i < slots.Count; i++)
            if (slots[i].itemType != ItemType.None && slots[i].remainingUses <= 0) RemoveItemAt(i, false, false);
        if (!isLocalPlayer) return;
        AirhornTargets.Clear();
        FlashCameraTargets.Clear();
        ItemType equipped = GetEffectivelyEquippedItem(false);
        if (equipped == ItemType.Airhorn) LocalPlayerUpdateAirhornTargetIndicators();
        if (equipped == ItemType.FlashCamera) LocalPlayerUpdateFlashCameraTargetIndicators();

        void LocalPlayerUpdateAirhornTargetIndicators()
        {
            float range = GameManager.ItemSettings.AirhornRange;
            foreach (var p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (p != null && p != PlayerInfo && Vector3.Distance(p.transform.position, transform.position) <= range) AirhornTargets.Add(p);
        }

        void LocalPlayerUpdateFlashCameraTargetIndicators()
        {
            float range = GameManager.ItemSettings.FlashCameraMaxRange;
            foreach (var p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (p != null && p != PlayerInfo && p.AsHittable != null && CanHitWithFlashCamera(p.AsHittable, range, out _)) FlashCameraTargets.Add(p);
        }
    }

    // ---- Slots ----

    public ItemType GetEffectivelyEquippedItem(bool includeUsedUp)
    {
        if (EquippedItemIndex < 0 || EquippedItemIndex >= slots.Count) return ItemType.None;
        var slot = slots[EquippedItemIndex];
        return includeUsedUp || slot.remainingUses > 0 ? slot.itemType : ItemType.None;
    }

    public bool ServerTryAddItem(ItemType itemToAdd, int remainingUses)
    {
        if (itemToAdd == ItemType.None) return false;
        if (remainingUses <= 0)
            remainingUses = GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(itemToAdd, out var data) && data != null ? Mathf.Max(1, data.MaxUses) : 1;
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i].itemType != ItemType.None) continue;
            slots[i] = new InventorySlot(itemToAdd, remainingUses, ++lastSerial);
            return true;
        }
        return false;
    }

    public void RemoveItemAt(int index, bool playEffects, bool informOwner)
    {
        if (index >= 0 && index < slots.Count) slots[index] = default;
    }

    public void DecrementUseFromSlotAt(int index)
    {
        if (index < 0 || index >= slots.Count || slots[index].itemType == ItemType.None) return;
        var slot = slots[index];
        slot.remainingUses--;
        slots[index] = slot;
    }

    public bool ServerValidateAndConsumeItemUse(ulong itemUseHash) => consumedUses.Add(itemUseHash);

    public void ServerReturnItemUse(ulong itemUseHash) => consumedUses.Remove(itemUseHash);

    // ---- Using the equipped item ----

    public bool TryUseItem()
    {
        int index = EquippedItemIndex;
        if (index < 0 || index >= slots.Count) return false;
        InventorySlot slot = slots[index];
        // Spring boots go off with a jump, the rocket driver with a swing, bullets are the pistol's ammunition.
        if (slot.itemType == ItemType.None || slot.remainingUses <= 0 || slot.itemType == ItemType.SpringBoots
            || slot.itemType == ItemType.RocketDriver || slot.itemType == ItemType.Bullet) return false;
        var movement = PlayerInfo.Movement;
        if (movement != null && movement.IsKnockedOutOrRecovering) return false;
        if (!ServerValidateAndConsumeItemUse(slot.GetUsageValidationHash(slot.remainingUses))) return false;
        var useId = new ItemUseId(PlayerInfo.PlayerId != null ? PlayerInfo.PlayerId.Guid : 0UL, nextUseIndex++, slot.itemType, false);
        UseItem(slot.itemType, useId);
        DecrementUseFromSlotAt(index);
        return true;
    }

    void UseItem(ItemType item, ItemUseId useId)
    {
        Vector3 ahead = transform.position + Flat(transform.forward) * ThrowDistance;
        switch (item)
        {
            case ItemType.Pistol: StartCoroutine(ShootDuelingPistolRoutine(useId)); break;
            case ItemType.ElephantGun: StartCoroutine(ShootElephantGunRoutine(useId)); break;
            case ItemType.Rocket: StartCoroutine(ShootRocketLauncherRoutine(useId)); break;
            case ItemType.Railgun: StartCoroutine(ChargeAndShootRailgunRoutine(useId)); break;
            case ItemType.Airhorn: StartCoroutine(BlowAirhornRoutine(useId)); break;
            case ItemType.FlashCamera: StartCoroutine(UseFlashCameraRoutine(useId)); break;
            case ItemType.Coffee: PlayerInfo.Movement.InformDrankCoffee(); break;
            case ItemType.Shield: PlayerInfo.LocalPlayerActivateElectromagnetShield(useId); break;
            case ItemType.Smoke: PlayerInfo.LocalPlayerActivateSmokeBomb(useId); break;
            case ItemType.Landmine:
                CourseManager.ServerSpawnLandmine(transform.position + Flat(transform.forward) - Vector3.up * 0.4f, transform.rotation,
                    Vector3.zero, Vector3.zero, LandmineArmType.WhenDestroyed, useId, this);
                break;
            case ItemType.GolfCart: GolfCartInfo.ServerSpawn(transform.position + Flat(transform.forward) * 2.5f + Vector3.up * 0.2f, transform.rotation, PlayerInfo); break;
            case ItemType.Thunderstorm: ThunderstormManager.ServerCreateThunderstorm(ahead, this, useId); break;
            case ItemType.FreezeBomb: FreezeBomb.ServerThrow(this, transform.position + Flat(transform.forward) * 0.8f + Vector3.up * 0.5f, Flat(transform.forward) * 8f + Vector3.up * 4f, useId); break;
            case ItemType.Chainsaw: ExplodeAt(transform.position + Flat(transform.forward), ChainsawRange, ItemType.Chainsaw, useId); break;
        }
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

    // Direction rotated by a random angle up to maxAngle, sideways and (half as much) up or down.
    Vector3 Inaccurate(float maxAngle) =>
        transform.rotation * (Quaternion.Euler(Random.Range(-maxAngle, maxAngle) * 0.5f, Random.Range(-maxAngle, maxAngle), 0f) * Vector3.forward);

    // Every hit along the ray, nearest first, without the shooter's own colliders.
    List<RaycastHit> HitsAlong(Ray ray, float range)
    {
        var hits = new List<RaycastHit>();
        foreach (var h in Physics.RaycastAll(ray.origin, ray.direction, range, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            if (h.collider.GetComponentInParent<PlayerInventory>() != this) hits.Add(h);
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    void HitAlong(Ray ray, RaycastHit hit, ItemType item, ItemUseId useId, bool explosion)
    {
        var hittable = hit.collider.GetComponentInParent<Hittable>();
        if (hittable == null) return;
        Transform t = hittable.transform;
        hittable.HitWithItem(item, useId, t.InverseTransformPoint(hit.point), ray.direction, t.InverseTransformPoint(ray.origin),
            hit.distance, this, false, true, explosion, NetworkTime.time, 0UL);
    }

    // The first thing along the ray is hit; a wall stops the shot.
    void ShootRay(Ray ray, float range, ItemType item, ItemUseId useId)
    {
        var hits = HitsAlong(ray, range);
        if (hits.Count > 0) HitAlong(ray, hits[0], item, useId, false);
    }

    // Every hittable but the user within the radius is hit, pushed away from the centre.
    void ExplodeAt(Vector3 center, float radius, ItemType item, ItemUseId useId)
    {
        foreach (var hittable in Object.FindObjectsOfType<Hittable>())
        {
            if (hittable.GetComponent<PlayerInventory>() == this) continue;
            Vector3 at = hittable.transform.position;
            float d = Vector3.Distance(at, center);
            if (d > radius) continue;
            Transform t = hittable.transform;
            hittable.HitWithItem(item, useId, Vector3.zero, (at - center).normalized, t.InverseTransformPoint(center), d, this,
                false, false, true, NetworkTime.time, 0UL);
        }
    }

    IEnumerator ShootDuelingPistolRoutine(ItemUseId itemUseId)
    {
        yield return new WaitForSeconds(0.1f);
        Shoot(itemUseId);

        void Shoot(ItemUseId useId)
        {
            PlayerInfo.LocalPlayerCancelSmokeBombInvisibility();
            Vector3 direction = Inaccurate(GameManager.ItemSettings.DuelingPistolMaxInaccuracyAngle);
            Ray ray = new Ray(transform.position, direction);
            ShootRay(ray, GameManager.ItemSettings.DuelingPistolMaxShotDistance, ItemType.Pistol, useId);
        }
    }

    IEnumerator ShootElephantGunRoutine(ItemUseId itemUseId)
    {
        yield return new WaitForSeconds(0.3f);
        Shoot(itemUseId);

        void Shoot(ItemUseId useId)
        {
            PlayerInfo.LocalPlayerCancelSmokeBombInvisibility();
            Vector3 direction = Inaccurate(GameManager.ItemSettings.ElephantGunMaxInaccuracyAngle);
            ShootRay(new Ray(transform.position, direction), ElephantGunRange, ItemType.ElephantGun, useId);
        }
    }

    IEnumerator ShootRocketLauncherRoutine(ItemUseId itemUseId)
    {
        yield return new WaitForSeconds(0.2f);
        Shoot(itemUseId);

        // The rocket flies off ahead; its back blast pushes the shooter back.
        void Shoot(ItemUseId useId)
        {
            PlayerInfo.LocalPlayerCancelSmokeBombInvisibility();
            Vector3 forward = transform.forward;
            if (PlayerInfo.AsHittable != null) PlayerInfo.AsHittable.HitWithRocketLauncherBackBlast(-forward, this);
            Rocket.ServerLaunch(PlayerInfo, transform.position + forward, forward, useId);
        }
    }

    IEnumerator ChargeAndShootRailgunRoutine(ItemUseId itemUseId)
    {
        yield return new WaitForSeconds(0.5f);
        Shoot(itemUseId);

        // The rail goes through everything in its way.
        void Shoot(ItemUseId useId)
        {
            PlayerInfo.LocalPlayerCancelSmokeBombInvisibility();
            var ray = new Ray(transform.position, transform.forward);
            foreach (var hit in HitsAlong(ray, RailgunRange)) HitAlong(ray, hit, ItemType.Railgun, useId, false);
        }
    }

    IEnumerator BlowAirhornRoutine(ItemUseId itemUseId)
    {
        yield return null;
        BlowAirhorn(itemUseId);

        void BlowAirhorn(ItemUseId useId)
        {
            ExplodeAt(transform.position, GameManager.ItemSettings.AirhornRange, ItemType.Airhorn, useId);
        }
    }

    IEnumerator UseFlashCameraRoutine(ItemUseId itemUseId)
    {
        yield return null;
        UseCamera(itemUseId);

        // Every player in front within range is caught; the server is told who and how far.
        void UseCamera(ItemUseId useId)
        {
            float range = GameManager.ItemSettings.FlashCameraMaxRange;
            var caught = new List<Hittable>();
            var distances = new List<float>();
            foreach (var p in PlayerInfo.playerInfoPerPlayerGuid.Values)
            {
                if (p == null || p == PlayerInfo || p.AsHittable == null || !CanHitWithFlashCamera(p.AsHittable, range, out float d)) continue;
                caught.Add(p.AsHittable);
                distances.Add(d);
            }
            CmdInformUsedFlashCamera(caught.ToArray(), distances.ToArray(), (ulong)useId.useIndex);
        }
    }

    // On the server: each caught player is told, with the camera user's connection as the sender.
    public void CmdInformUsedFlashCamera(Hittable[] hitHittables, float[] hitHittableDistances, ulong itemUseHash)
    {
        for (int i = 0; i < hitHittables.Length; i++)
        {
            var victim = hitHittables[i] != null && hitHittables[i].AsEntity != null ? hitHittables[i].AsEntity.PlayerInfo : null;
            if (victim != null) victim.ServerInformPlayerOfFlashCameraHit(connectionToClient, hitHittableDistances[i]);
        }
    }

    public bool CanHitWithFlashCamera(Hittable target, float maxRange, out float distance)
    {
        Vector3 to = target.transform.position - transform.position;
        distance = to.magnitude;
        if (distance > maxRange) return false;
        return Vector3.Angle(Flat(transform.forward), Flat(to)) <= GameManager.ItemSettings.FlashCameraHalfMaxYaw;
    }
}
