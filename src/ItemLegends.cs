/*
 * Adds buff effects to the game's items through Harmony patches that share static state. Local
 * effects run from patched game methods and from LocalTick: pogo bounces, the phantom dash, Dead
 * Eye aim, longer shields and the pistol reload lock. On the host, HostTick polls each player's
 * published buff stack counts at most every quarter second and hands out items when a count rises.
 * The pistol shot prefix sets InShot and its finalizer clears it, and the aim code only bends the
 * ray in between. A pogo bounce needs OnSpringLanding to arm pendingBounce before the spring-jump
 * postfix calls AfterLanding.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// Holds every effect's state in static fields, so ResetCourse and ResetHole are what clear it
    /// between courses and holes.
    /// </summary>
    internal static class ItemLegends
    {
        // -----------------------------------------------------------------
        // Pistol reload: the pistol can't be used until ReloadUntil
        // -----------------------------------------------------------------

        public static float ReloadUntil = -100f;

        // -----------------------------------------------------------------
        // Pogo Boots: up to five more bounces after a spring jump
        // -----------------------------------------------------------------

        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");
        /// <summary>
        /// These handles are invoked with ?.Invoke, so a member that reflection could not find is
        /// skipped silently instead of throwing.
        /// </summary>
        private static readonly MethodInfo setInJump = AccessTools.Method(typeof(PlayerMovement), "SetIsInSpringBootsJump");
        private static readonly MethodInfo unground = AccessTools.Method(typeof(PlayerMovement), "Unground", new Type[] { typeof(bool) });

        /// <summary>
        /// Bounces still allowed in the current pogo chain, reloaded by OnSpringTakeOff and counted
        /// down per landing.
        /// </summary>
        private static int bouncesLeft;
        /// <summary>
        /// Armed by OnSpringLanding and consumed by AfterLanding, so the bounce is applied after
        /// the game has finished its own landing handling.
        /// </summary>
        private static bool pendingBounce;

        public static void OnSpringTakeOff()
        {
            // Without the buff the chain is zeroed, so a later landing cannot bounce from a stale
            // count.
            bouncesLeft = Buffs.Has("g_pogo") ? 5 : 0;
        }

        // Any other launch drops the chain.
        public static void StopBouncing()
        {
            bouncesLeft = 0;
        }

        /// <summary>
        /// Every landing with the buff sets off the soft blast, even one that ends the chain. For
        /// example, a takeoff sets 5, five landings each arm a bounce, and the sixth finds 0 and
        /// stops.
        /// </summary>
        public static void OnSpringLanding(PlayerMovement mv)
        {
            if (!Buffs.Has("g_pogo"))
            {
                bouncesLeft = 0;
                return;
            }

            Fx.LocalBlast(mv.transform.position, 4.5f, soft: true, "pogo");

            // A knocked-out, recovering or diving player ends the whole chain, not just this one
            // bounce.
            bool okToBounce = bouncesLeft > 0
                && !mv.IsKnockedOutOrRecovering
                && mv.DivingState == DivingState.None;
            if (!okToBounce)
            {
                bouncesLeft = 0;
                return;
            }

            bouncesLeft--;
            pendingBounce = true;
        }

        /// <summary>
        /// Runs from the postfix after the game leaves the spring jump on landing, and puts the
        /// player straight back into it while keeping horizontal speed.
        /// </summary>
        public static void AfterLanding(PlayerMovement mv)
        {
            if (!pendingBounce)
            {
                return;
            }
            // Cleared before the game methods are invoked, so a second postfix call in the same
            // landing finds nothing armed.
            pendingBounce = false;

            try
            {
                Vector3 lift = mv.Velocity;
                // Bounce height is 85% of a normal spring jump, so if SpringBootsJumpUpwardsSpeed
                // were 10 the bounce would leave at 8.5 upward.
                lift.y = GameManager.ItemSettings.SpringBootsJumpUpwardsSpeed * 0.85f;
                unground?.Invoke(mv, new object[] { false });
                // Passes isInJump true and fromLanding false, which the postfix ignores, so this
                // call does not loop back into AfterLanding.
                setInJump?.Invoke(mv, new object[] { true, false });
                setVelocity?.Invoke(mv, new object[] { lift });

                try
                {
                    // An animation failure is swallowed here so it cannot undo a bounce whose
                    // movement is already set.
                    mv.PlayerInfo?.AnimatorIo?.BeginJump(JumpType.SPRING_BOOTS_JUMP);
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Pogo Boots bounce failed: " + e.Message);
                // Any failure in the movement calls ends the chain, so a broken bounce is not
                // retried on later landings.
                bouncesLeft = 0;
            }
        }

        // -----------------------------------------------------------------
        // Phantom Step: while invisible, a short dash forward
        // -----------------------------------------------------------------

        public static bool TryPhantomStep(PlayerMovement mv)
        {
            PlayerInfo me = mv != null ? mv.PlayerInfo : null;
            // Needs the buff, active smoke-bomb invisibility and the "phantomstep" gate from
            // Fx.Ready with a 2-second argument. A false return means nothing moved.
            if (me == null || !Buffs.Has("p_step") || !me.IsSmokeBombInvisibilityActive || !Fx.Ready("phantomstep", me, null, 2f))
            {
                return false;
            }
            try
            {
                Vector3 forward = mv.transform.forward;
                forward.y = 0f;
                // Looking almost straight up or down leaves a horizontal part shorter than 0.1,
                // too small to give a direction, so no dash happens.
                if (forward.sqrMagnitude < 0.01f)
                {
                    return false;
                }
                forward.Normalize();
                Vector3 from = Fx.Pos(me);
                // Rays start one unit above the player's position so low ground bumps don't cut
                // the dash short.
                Vector3 eye = from + Vector3.up * 1f;
                float reach = 15f;

                // Stops short of the first thing in the way that isn't us.
                foreach (RaycastHit hit in Physics.RaycastAll(eye, forward, 15f, -1, QueryTriggerInteraction.Ignore))
                {
                    // RaycastAll returns hits in no set order, so every hit is checked and the
                    // nearest one wins through Min. The player's own colliders are skipped.
                    if (hit.collider == null || hit.collider.GetComponentInParent<PlayerInfo>() == me)
                    {
                        continue;
                    }
                    // Keeps 0.8 back from an obstacle. A wall at 6 gives a dash of 5.2, while a
                    // wall at 1.5 gives 0.7, which the next check rejects.
                    reach = Mathf.Min(reach, hit.distance - 0.8f);
                }
                if (reach < 1f)
                {
                    return false;
                }

                Vector3 to = from + forward * reach;
                // Casts down from 3 above the landing spot over 8 units, so ground up to 5 below
                // is found. With no ground hit the dash keeps the starting height.
                if (Physics.Raycast(to + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 8f, -1, QueryTriggerInteraction.Ignore)
                    && ground.collider.GetComponentInParent<PlayerInfo>() != me)
                {
                    to.y = ground.point.y + 0.05f;
                }

                Rigidbody body = me.Rigidbody;
                if (body != null)
                {
                    // Both the rigidbody and the transform are moved so that physics and rendering
                    // agree on the new position at once.
                    body.position = to;
                }
                me.transform.position = to;
                Focus.Say("Phantom Step");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Phantom Step: " + e.Message);
                return false;
            }
        }

        // -----------------------------------------------------------------
        // Dead Eye: the pistol aims at whoever the cursor is nearest
        // -----------------------------------------------------------------

        // Set by the patch on PlayerInventory.ShootDuelingPistolRoutine.Shoot.
        internal static bool InShot;
        /// <summary>
        /// Set by the shot prefix together with InShot.
        /// </summary>
        internal static bool ShotWasInvisible;
        internal static bool ShotWasFree;

        /// <summary>
        /// Public entry used by PistolHitPatch for each player a pistol shot hits.
        /// </summary>
        public static void OnPistolHitPublic(PlayerInfo target)
        {
            OnPistolHit(target);
        }

        private static void OnPistolHit(PlayerInfo target)
        {
        }

        /// <summary>
        /// Stands in for a Ray constructor called on an existing local: the ray's address, origin
        /// and direction are already on the stack, so the ref parameter takes the address.
        /// </summary>
        public static void InitRay(ref Ray ray, Vector3 origin, Vector3 direction)
        {
            ray = new Ray(origin, DeadEyeAim(origin, direction));
        }

        /// <summary>
        /// Stands in for a newobj Ray constructor with the same two arguments, returning the ray
        /// for the code that follows.
        /// </summary>
        public static Ray MakeRay(Vector3 origin, Vector3 direction)
        {
            return new Ray(origin, DeadEyeAim(origin, direction));
        }

        /// <summary>
        /// Returns dir unchanged unless a shot is underway with the buff. Otherwise it aims from
        /// the muzzle origin at the chest point of the player whose bearing from the camera is
        /// smallest, within 25 degrees. For example, with players at 10 and 20 degrees and both in
        /// clear view, the 10-degree one wins.
        /// </summary>
        private static Vector3 DeadEyeAim(Vector3 origin, Vector3 dir)
        {
            if (!InShot || !Buffs.Has("d_deadeye"))
            {
                return dir;
            }
            PlayerInfo me = Fx.Me;
            Camera cam = GameManager.Camera;
            if (me == null || cam == null)
            {
                return dir;
            }

            float maxRange = GameManager.ItemSettings.DuelingPistolMaxShotDistance;
            int mask = GameManager.LayerSettings.GunHittablesMask;
            PlayerInfo best = null;
            float bestAngle = 25f;
            Vector3 bestPoint = Vector3.zero;

            foreach (PlayerInfo p in Fx.Players())
            {
                if (p == null || p == me)
                {
                    continue;
                }
                // Aims one unit above the player's position rather than at their feet.
                Vector3 point = Fx.Pos(p) + Vector3.up * 1f;
                float dist = Vector3.Distance(origin, point);
                // Players beyond the pistol's max shot distance, or closer than 0.5, are not
                // candidates.
                if (dist > maxRange || dist < 0.5f)
                {
                    continue;
                }
                // The angle is measured from the camera's view, not from the muzzle, so the choice
                // follows the cursor.
                float angle = Vector3.Angle(cam.transform.forward, point - cam.transform.position);
                if (angle > bestAngle)
                {
                    continue;
                }
                // Needs a clear line, or you'd just shoot other people's things.
                if (Physics.Raycast(origin, (point - origin).normalized, out RaycastHit hit, dist + 1f, mask, QueryTriggerInteraction.Ignore))
                {
                    PlayerInfo struck = hit.collider != null ? hit.collider.GetComponentInParent<PlayerInfo>() : null;
                    if (struck != p)
                    {
                        continue;
                    }
                }
                best = p;
                bestAngle = angle;
                bestPoint = point;
            }

            if (best == null)
            {
                return dir;
            }
            return (bestPoint - origin).normalized;
        }

        // -----------------------------------------------------------------
        // Shields: longer, and evergreen on the short grass
        // -----------------------------------------------------------------

        private static bool evergreen;
        /// <summary>
        /// Count of packed lunches earned.
        /// </summary>
        public static int Lunches;

        public static float ShieldDuration(float v)
        {
            // While Evergreen holds, a shield lasts at least 30: 10 becomes 30, and 45 stays 45.
            return evergreen ? Mathf.Max(v, 30f) : v;
        }

        public static void OnRealShield()
        {
            PlayerInfo me = Fx.Me;
            if (me == null)
            {
                return;
            }
            // Evergreen is decided once, when the shield goes up, and LocalTick can only turn it
            // off afterwards.
            evergreen = Buffs.Has("z_evergreen") && Focus.MeOnShortGrass;
            if (evergreen)
            {
                Focus.Say("Evergreen: the shield holds while you stay on the short grass");
            }

            if (Buffs.Has("a_lunchbox"))
            {
                Lunches++;
                // Gives a 4-second window in which LocalTick won't prune FreeSlots, so slots that
                // are still empty are not dropped before the lunch fills them.
                IgnorePickupsUntil = Time.time + 4f;
                try
                {
                    PlayerInventory inv = me.Inventory;
                    for (int i = 0; i < inv.slots.Count; i++)
                    {
                        // Records slots that are empty or hold the shield as the slots the lunch
                        // may fill.
                        if (inv.slots[i].itemType == ItemType.None || inv.slots[i].itemType == ItemType.Shield)
                        {
                            FreeSlots.Add(i);
                        }
                    }
                }
                catch
                {
                }
                // Publishes the local buff state, including the new lunch count, to the other
                // players.
                BuffSync.PublishLocal();
                Focus.Say("Packed Lunch!");
            }
        }

        // -----------------------------------------------------------------
        // Packed lunch: refills land in slots that were empty
        // -----------------------------------------------------------------

        public static readonly HashSet<int> FreeSlots = new HashSet<int>();
        /// <summary>
        /// Time before which LocalTick leaves FreeSlots alone; starting at -100 means no window is
        /// open.
        /// </summary>
        public static float IgnorePickupsUntil = -100f;

        /// <summary>
        /// Tells whether a slot index was marked free by a packed lunch.
        /// </summary>
        public static bool IsFreeSlot(int index)
        {
            return FreeSlots.Contains(index);
        }

        // Ticks Lowrider, ends Evergreen off the short grass and drops
        // free slots that have been emptied.
        public static void LocalTick()
        {
            try
            {
                // Lowrider errors are logged and contained, so the shield and slot upkeep below
                // still runs.
                Lowrider.Tick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Lowrider: " + e.Message);
            }
            PlayerInfo me = Fx.Me;
            if (me == null)
            {
                return;
            }
            // Evergreen ends when the shield drops or the player leaves the short grass. The
            // message shows only in the second case, while the shield is still up.
            if (evergreen && (!me.IsElectromagnetShieldActive || !Focus.MeOnShortGrass))
            {
                if (me.IsElectromagnetShieldActive)
                {
                    Focus.Say("Evergreen: off the short grass");
                }
                evergreen = false;
            }

            if (FreeSlots.Count > 0 && Time.time > IgnorePickupsUntil)
            {
                try
                {
                    PlayerInventory inv = me.Inventory;
                    // Drops indices outside the inventory and slots that are empty again, so a
                    // slot stays tracked only while it holds what the lunch put there.
                    FreeSlots.RemoveWhere(i => i < 0 || i >= inv.slots.Count || inv.slots[i].itemType == ItemType.None);
                }
                catch
                {
                }
            }
        }

        // Set while a packed lunch is being handed out.
        public static bool Packing;

        /// <summary>
        /// Runs after a box gives an item and may add more. Nothing is added when cards are off,
        /// during the host cart race, outside Classes mode, or for a player without an id.
        /// </summary>
        public static void AfterBoxGive(PlayerInventory inv)
        {
            PlayerInfo p = inv != null ? inv.PlayerInfo : null;
            if (p == null || p.PlayerId == null || Minigames.CardsOff || Minigames.HostCartRace || Settings.Active.Mode != GameMode.Classes)
            {
                return;
            }
            ulong id = p.PlayerId.Guid;
            int extra = 0;

            int plates = BuffSync.StacksFor(p, PlateKey);
            platesUsed.TryGetValue(id, out int used);
            // Each plate stack is worth one extra item on one box. With 2 plates, the first two
            // boxes add one each and the third adds none.
            if (plates > used)
            {
                extra++;
                platesUsed[id] = used + 1;
            }

            int driveThru = BuffSync.StacksFor(p, "c_drivethru");
            // Drive-thru adds one item per stack, but only while the player is in a cart.
            if (driveThru > 0 && Local.InCart(p))
            {
                extra += driveThru;
            }
            if (extra <= 0)
            {
                return;
            }

            List<(ItemType, float)> table = ItemOdds.TableFor(p);
            for (int i = 0; i < extra; i++)
            {
                ItemType t = ItemOdds.Pick(table);
                bool ok;
                try
                {
                    ok = inv.ServerTryAddItem(t, MaxUses(t));
                }
                catch
                {
                    ok = false;
                }
                if (!ok)
                {
                    // The first failed add ends the extras, since later ones would meet the same
                    // refusal.
                    break;
                }
                Plugin.Log.LogInfo("[HoleBuffs] Extra item for " + p.PlayerId.PlayerNameNoRichText + ": " + ItemOdds.Pretty(t) + ".");
            }
        }

        public static void OnHostKnockout(PlayerInfo responsible)
        {
            if (responsible == null || responsible.Inventory == null || BuffSync.StacksFor(responsible, "d_quota") <= 0)
            {
                return;
            }
            // At most one reward every 30 seconds per player. It is three Landmines or a Rocket
            // Launcher, with even odds.
            if (!Fx.Ready("quota", responsible, null, 30f))
            {
                return;
            }
            // Even odds: three Landmines, or a Rocket with its full uses.
            bool mine = UnityEngine.Random.value < 0.5f;
            try
            {
                responsible.Inventory.ServerTryAddItem(
                    mine ? ItemType.Landmine : ItemType.Rocket,
                    mine ? 3 : MaxUses(ItemType.Rocket));
            }
            catch
            {
            }
        }

        // -----------------------------------------------------------------
        // Host side
        // -----------------------------------------------------------------

        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        /// <summary>
        /// Plates already spent per player, keyed by player guid and cleared only per course.
        /// </summary>
        private static readonly Dictionary<ulong, int> platesUsed = new Dictionary<ulong, int>();
        /// <summary>
        /// Uses unscaled time, so the quarter-second throttle still runs when time scale changes.
        /// </summary>
        private static float nextHost;

        public static int FreeShots;

        public const string FreeKey = "fx_free";
        public const string LunchKey = "fx_lunch";
        public const string PlateKey = "fx_plate";
        public const string TrialKey = "fx_trial";
        public const string BeltKey = "fx_belt";

        // Earned and counted over a course.
        public static int PlatesEarned;
        public static int Trials;
        public static int BeltItems;

        public static void HostTick()
        {
            // Only the host hands out these items, and it does so at most four times a second.
            if (!Settings.IsHost || Minigames.CardsOff || Time.unscaledTime < nextHost)
            {
                return;
            }
            nextHost = Time.unscaledTime + 0.25f;

            foreach (PlayerInfo p in Fx.Players())
            {
                if (p == null || p.PlayerId == null || p.Inventory == null)
                {
                    continue;
                }
                ulong id = p.PlayerId.Guid;

                // Hidden Hand: a pistol back for each new free shot.
                int free = Changed(id + FreeKey, BuffSync.StacksFor(p, FreeKey));
                for (int i = 0; i < free; i++)
                {
                    GivePistolBack(p);
                }

                // A packed lunch for each new one published.
                if (Changed(id + LunchKey, BuffSync.StacksFor(p, LunchKey)) > 0)
                {
                    PackLunch(p);
                }

                // Belt items: a random item for each new stack.
                int belt = Changed(id + BeltKey, BuffSync.StacksFor(p, BeltKey));
                for (int i = 0; i < belt; i++)
                {
                    ItemType t = ItemOdds.Pick(ItemOdds.TableFor(p));
                    try
                    {
                        // Landmines come with three uses, other items with their full uses.
                        p.Inventory.ServerTryAddItem(t, t == ItemType.Landmine ? 3 : MaxUses(t));
                    }
                    catch
                    {
                    }
                }

                // A Trial: the nearest other player in range is struck.
                if (Changed(id + TrialKey, BuffSync.StacksFor(p, TrialKey)) > 0)
                {
                    // The nearest other player within 25 is struck. With nobody in range the Trial
                    // is used up anyway, because Changed has already stored the new count.
                    PlayerInfo target = Fx.Nearest(Fx.Pos(p), 25f, p);
                    if (target != null)
                    {
                        Fx.StrikePlayer(target, p);
                    }
                }
            }
        }

        public static void ResetCourse()
        {
            // A full course reset also clears the seen baselines, so every count is treated as a
            // first sighting again.
            Lowrider.Reset();
            seen.Clear();
            platesUsed.Clear();
            PlatesEarned = 0;
            Trials = 0;
            BeltItems = 0;
            FreeShots = 0;
            Lunches = 0;
            FreeSlots.Clear();
            bouncesLeft = 0;
            evergreen = false;
        }

        /// <summary>
        /// A hole reset keeps the counters and baselines and clears only what belongs to the
        /// current hole.
        /// </summary>
        public static void ResetHole()
        {
            FreeSlots.Clear();
            bouncesLeft = 0;
            evergreen = false;
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static int Changed(string key, int now)
        {
            // A first sighting only records a baseline and returns 0. A fall lowers the baseline
            // and also returns 0. For example, 2 then 3 then 1 then 2 returns 0, 1, 0, 1.
            bool had = seen.TryGetValue(key, out int then);
            seen[key] = now;
            return (had && now > then) ? now - then : 0;
        }
        /// <summary>
        /// A slot counts only if it holds the item with uses left. An error while scanning reads as
        /// not having it.
        /// </summary>
        private static bool HasItem(PlayerInventory inv, ItemType t)
        {
            try
            {
                foreach (InventorySlot s in inv.slots)
                {
                    if (s.itemType == t && s.remainingUses > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
        public static int UsesOf(ItemType t)
        {
            return MaxUses(t);
        }

        /// <summary>
        /// Never below 1, and 1 whenever the item data can't be read.
        /// </summary>
        private static int MaxUses(ItemType t)
        {
            try
            {
                if (GameManager.AllItems.TryGetItemData(t, out ItemData d) && d != null)
                {
                    return Math.Max(1, d.MaxUses);
                }
            }
            catch
            {
            }
            return 1;
        }

        private static void GivePistolBack(PlayerInfo p)
        {
            // A pistol already held with uses left blocks the grant, so a player never gets a
            // second one this way.
            if (HasItem(p.Inventory, ItemType.Pistol))
            {
                return;
            }
            try
            {
                if (p.Inventory.ServerTryAddItem(ItemType.Pistol, 1))
                {
                    Plugin.Log.LogInfo("[HoleBuffs] Hidden Hand: " + p.PlayerId.PlayerNameNoRichText + " keeps their pistol.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Hidden Hand: " + e.Message);
            }
        }

        private static void PackLunch(PlayerInfo p)
        {
            // Packing lets TripleMinePatch give lunch landmines three uses. The finally clears it
            // even if packing throws.
            Packing = true;
            try
            {
                PackLunchInner(p);
            }
            finally
            {
                Packing = false;
            }
        }

        private static void PackLunchInner(PlayerInfo p)
        {
            // The shield itself stays out of the lunch.
            List<(ItemType, float)> pool = ItemOdds.TableFor(p)
                .Where(t => t.Item1 != ItemType.Shield)
                .ToList();
            // If the shield was the only entry in the player's table there is nothing to pack.
            if (pool.Count == 0)
            {
                return;
            }

            int given = 0;
            // At most eight items; the loop ends early once the inventory refuses an item.
            for (int i = 0; i < 8; i++)
            {
                ItemType t = ItemOdds.Pick(pool);
                bool ok;
                try
                {
                    ok = p.Inventory.ServerTryAddItem(t, MaxUses(t));
                }
                catch
                {
                    ok = false;
                }
                if (!ok)
                {
                    break;  // no more room
                }
                given++;
            }
            Plugin.Log.LogInfo(string.Format("[HoleBuffs] Packed Lunch: {0} got {1} items.",
                p.PlayerId.PlayerNameNoRichText, given));
        }
    }

    /// <summary>
    /// Patches the Shoot local function inside ShootDuelingPistolRoutine, which is found by name.
    /// </summary>
    [HarmonyPatch]
    internal static class PistolShotPatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerInventory), "<ShootDuelingPistolRoutine>g__Shoot");
        }

        private static bool Prepare()
        {
            // If the method can't be found, Harmony skips this whole patch.
            return TargetMethod() != null;
        }

        private static void Prefix(PlayerInventory __instance)
        {
            // Only the local player's shots mark InShot, so aim bending and hit handling never run
            // for other players' pistols.
            if (!__instance.isLocalPlayer)
            {
                return;
            }
            ItemLegends.InShot = true;
            ItemLegends.ShotWasFree = false;
            try
            {
                ItemLegends.ShotWasInvisible = __instance.PlayerInfo != null && __instance.PlayerInfo.IsSmokeBombInvisibilityActive;
            }
            catch
            {
                ItemLegends.ShotWasInvisible = false;
            }
        }

        /// <summary>
        /// As a finalizer it runs even when Shoot throws, so InShot can't be left set after a
        /// failed shot.
        /// </summary>
        private static void Finalizer()
        {
            ItemLegends.InShot = false;
        }

        /// <summary>
        /// Only the first two-argument Ray constructor is swapped. A call form becomes InitRay and
        /// a newobj form becomes MakeRay, each taking the arguments already pushed, so the rest of
        /// the method runs unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo init = AccessTools.Method(typeof(ItemLegends), "InitRay");
            MethodInfo make = AccessTools.Method(typeof(ItemLegends), "MakeRay");
            bool done = false;

            foreach (CodeInstruction ci in code)
            {
                if (!done && ci.operand is ConstructorInfo ctor
                    && ctor.DeclaringType == typeof(Ray) && ctor.GetParameters().Length == 2)
                {
                    if (ci.opcode == OpCodes.Call)
                    {
                        ci.opcode = OpCodes.Call;
                        ci.operand = init;
                        done = true;
                    }
                    else if (ci.opcode == OpCodes.Newobj)
                    {
                        ci.opcode = OpCodes.Call;
                        ci.operand = make;
                        done = true;
                    }
                }
                yield return ci;
            }

            if (!done)
            {
                // Without the swap the pistol still fires, just without Dead Eye aiming.
                Plugin.Log.LogWarning("[HoleBuffs] Dead Eye: couldn't find the pistol's aim ray.");
            }
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItem")]
    internal static class PistolHitPatch
    {
        private static void Prefix(Hittable __instance, ItemType itemType, PlayerInventory itemUser)
        {
            // Acts only on the local player's pistol hits landing during a marked shot.
            if (!ItemLegends.InShot || itemType != ItemType.Pistol || itemUser == null || !itemUser.isLocalPlayer)
            {
                return;
            }
            try
            {
                Entity entity = __instance.AsEntity;
                if (entity != null && entity.IsPlayer)
                {
                    ItemLegends.OnPistolHitPublic(entity.PlayerInfo);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "TryUseItem")]
    internal static class PistolReloadPatch
    {
        /// <summary>
        /// Time after which the next reload message may show.
        /// </summary>
        private static float nextToast;

        private static bool Prefix(PlayerInventory __instance, ref bool __result)
        {
            // Blocks use only for the local player before ReloadUntil, whose starting -100 never
            // blocks.
            if (!__instance.isLocalPlayer || Time.time >= ItemLegends.ReloadUntil)
            {
                return true;
            }
            // Only while the pistol is what's actually out.
            try
            {
                int at = __instance.EquippedItemIndex;
                if (at < 0 || at >= __instance.slots.Count || __instance.slots[at].itemType != ItemType.Pistol)
                {
                    // Any other item, or an index outside the slots, goes ahead normally.
                    return true;
                }
            }
            catch
            {
                return true;
            }
            // The message shows at most once a second, for example "Reloading... 2.3s" when 2.34
            // seconds remain.
            if (Time.time > nextToast)
            {
                nextToast = Time.time + 1f;
                Focus.Say(string.Format("Reloading... {0:0.0}s", ItemLegends.ReloadUntil - Time.time));
            }
            // Returning false skips the game's TryUseItem, and the result reports that no item was
            // used.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "SetIsInSpringBootsJump")]
    internal static class PogoAfterLandingPatch
    {
        private static void Postfix(PlayerMovement __instance, bool isInJump, bool fromLanding)
        {
            // Fires only on the local player's landing, when the game clears the spring jump
            // because of that landing.
            if (!isInJump && fromLanding && __instance.isLocalPlayer)
            {
                ItemLegends.AfterLanding(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerTryAddItem")]
    internal static class TripleMinePatch
    {
        // Mine kits from a box or a packed lunch come with three uses.
        private static void Prefix(ItemType itemToAdd, ref int remainingUses)
        {
            // Raises landmine uses to 3 while a box or lunch is giving items, and never lowers a
            // higher count.
            if (itemToAdd == ItemType.Landmine && (Minigames.InBoxGive || ItemLegends.Packing) && remainingUses < 3)
            {
                remainingUses = 3;
            }
        }
    }

    [HarmonyPatch(typeof(GolfCartMovement), "Awake")]
    internal static class CartStabilityPatch
    {
        // Lowers the cart's center of mass by the stability dial (at most 2),
        // never below the share of its height that Tuner keeps.
        public static Vector3 Lower(Vector3 com)
        {
            // The stability dial is clamped to 0..2 and capped so the center can't fall below the
            // fraction of its height that Tuner keeps. For example, with dial 3, y 1.5 and a
            // fraction of 0.4, the cap is 0.9, so y becomes 0.6.
            return com - Vector3.up * Mathf.Min(
                Mathf.Clamp(Minigames.CartStability, 0f, 2f),
                Mathf.Max(0f, com.y) * (1f - Tuner.V("ComMinFraction")));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(GolfCartMovementSettings), "LocalCenterOfMass");
            MethodInfo lower = AccessTools.Method(typeof(CartStabilityPatch), "Lower");
            bool done = false;
            foreach (CodeInstruction ci in code)
            {
                yield return ci;
                // The call is placed right after the first LocalCenterOfMass read, so Lower takes
                // that vector off the stack and returns its own.
                if (!done && getter != null && ci.operand is MethodInfo m && m == getter)
                {
                    // Leaves the tweaked value where the getter left the original.
                    yield return new CodeInstruction(OpCodes.Call, lower);
                    done = true;
                }
            }
            if (!done)
            {
                // Without the call, carts keep their normal center of mass.
                Plugin.Log.LogWarning("[HoleBuffs] Cart stability: couldn't find the cart's center of mass.");
            }
        }
    }
}
