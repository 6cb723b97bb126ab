// Stand-in for the game's people: health, movement that walks toward a destination, an avatar
// with a small skeleton, an inventory, a schedule, the responses to being attacked, and the roles
// a person can have (townsperson, police, staff, dealer, supplier, cartel).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.PlayerScripts;
using GameStandIn;

namespace Il2CppScheduleOne.NPCs
{
    public static class NPCManager
    {
        public static List<NPC> NPCRegistry = new();
    }

    public class NPC : MonoBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public bool IsInVehicle;
        public NPCEnterableBuilding CurrentBuilding;
        public bool isVisible { get; private set; } = true;

        public NPCHealth Health => GetComponent<NPCHealth>();
        public NPCMovement Movement => GetComponent<NPCMovement>();
        public NPCBehaviour Behaviour => GetComponent<NPCBehaviour>();
        public NPCInventory Inventory => GetComponent<NPCInventory>();
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public Avatar Avatar => GetComponentInChildren<Avatar>(true);
        public bool IsConscious => Health != null && !Health.IsDead && !Health.IsKnockedOut;
        public bool isInBuilding => CurrentBuilding != null;
        public float Scale => transform.localScale.x;
        public void SetScale(float s) { transform.localScale = Vector3.one * s; }

        public void SetVisible(bool visible, bool network = false) { isVisible = visible; }

        public void ExitBuilding(NPCEnterableBuilding b)
        {
            if (b != null && b.Doors.Length > 0) Movement.Warp(b.Doors[0].AccessPoint.position);
            CurrentBuilding = null;
            SetVisible(true);
        }

        /// <summary>
        /// This stub only prints a line and ignores duration, where the game shows the text in the
        /// world above the NPC for that long.
        /// </summary>
        public void ShowWorldSpaceDialogue(string text, float duration) { Out.Line($"{FirstName}: \"{text}\""); }

        public AvatarEquippable SetEquippable_Return(string assetPath)
        {
            var av = Avatar;
            if (av == null) return null;
            av.CurrentEquippable = string.IsNullOrEmpty(assetPath) ? null : AvatarEquippable.For(assetPath);
            return av.CurrentEquippable;
        }
    }

    public class NPCHealth : MonoBehaviour
    {
        public float Health = 100f;
        public float MaxHealth = 100f;
        public bool IsDead, IsKnockedOut;
        public bool _canRevive = true;

        public void Revive() { IsDead = IsKnockedOut = false; Health = MaxHealth; }
        public void RestoreHealth() { Health = MaxHealth; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead || IsKnockedOut) return;
            Health -= damage;
            if (Health > 0f) return;
            Health = 0f;
            if (isLethal) IsDead = true; else IsKnockedOut = true;
            GetComponent<NPCMovement>()?.Stop();
            GetComponent<NPCBehaviour>()?.CombatBehaviour?.Disable();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyAttackedByPlayer(Player player)
        {
            GetComponentInChildren<NPCResponses>(true)?.RespondToFirstNonLethalAttack(player);
        }
    }

    public class NPCSpeedController
    {
        public float Multiplier = 1f;
        public void SetSpeedMultiplier(float m) { Multiplier = m; }
    }

    public class NPCMovement : MonoBehaviour
    {
        /// <summary>Walking pace in metres per second, before the speed multiplier.</summary>
        public const float WalkSpeed = 1.4f;
        public readonly NPCSpeedController SpeedController = new();
        private Vector3? _goal;

        /// <summary>
        /// The stub keeps one goal, and Step walks straight at it with height flattened to zero and
        /// no path around buildings, where the game's NPCs follow a navigation path.
        /// </summary>
        public void SetDestination(Vector3 p) { _goal = p; }
        public void Stop() { _goal = null; }
        public void Warp(Vector3 p) { transform.position = p; _goal = null; }
        public void FacePoint(Vector3 p, float lerpTime = 0.5f)
        {
            Vector3 d = p - transform.position; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(d);
        }

        /// <summary>One frame of walking toward the destination; the engine stand-in calls it.</summary>
        public void Step(float dt)
        {
            if (_goal == null || !GetComponent<NPC>().IsConscious) return;
            if (MoveToward(_goal.Value, WalkSpeed * SpeedController.Multiplier * dt)) _goal = null;
        }

        /// <summary>Moves at most `step` metres toward a point; true once there.</summary>
        public bool MoveToward(Vector3 to, float step)
        {
            Vector3 d = to - transform.position; d.y = 0f;
            FacePoint(to);
            if (d.magnitude <= step) { transform.position = new Vector3(to.x, 0f, to.z); return true; }
            transform.position += d.normalized * step;
            return false;
        }
    }

    public class NPCInventory : MonoBehaviour
    {
        public readonly List<ItemInstance> Items = new();
        public float Cash;
        public bool CanItemFit(ItemInstance item) => Items.Count < 5;
        public void InsertItem(ItemInstance item, bool network = true) { Items.Add(item); }
        public void AddRandomCashInstance() { Cash += Random.Range(2, 11) * 10; }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class NPCBehaviour : MonoBehaviour
    {
        public Combat.CombatBehaviour CombatBehaviour => GetComponent<Combat.CombatBehaviour>();
    }

    /// <summary>A person's daily routine: off while someone else steers them.</summary>
    public class NPCScheduleManager : MonoBehaviour
    {
        public bool ScheduleEnabled = true;
        /// <summary>Where their routine keeps them.</summary>
        public Vector3 Home;
        public void EnableSchedule() { ScheduleEnabled = true; }
        public void DisableSchedule() { ScheduleEnabled = false; }
        public void EnforceState(bool initial = false)
        {
            if (ScheduleEnabled) GetComponentInParent<NPC>()?.Movement.SetDestination(Home);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Responses
{
    public class NPCResponses : MonoBehaviour
    {
        /// <summary>A townsperson runs from whoever hit them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void RespondToFirstNonLethalAttack(Player player)
        {
            var npc = GetComponentInParent<NPC>();
            if (npc == null || player == null || !npc.IsConscious) return;
            Vector3 away = npc.transform.position - player.transform.position; away.y = 0f;
            npc.Movement.SetDestination(npc.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 25f);
            Out.Line($"[game] {npc.FirstName} runs from you.");
        }
    }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>Fights one target: closes in, then hits it once a second while in reach (2 m bare
    /// handed or with a melee weapon, 25 m with a gun, which may miss).</summary>
    public class CombatBehaviour : MonoBehaviour
    {
        public bool Active { get; private set; }
        public bool Enabled { get; private set; }
        public int GiveUpAfterSuccessfulHits = 3;
        public float GiveUpRange = 20f;
        public float DefaultSearchTime = 5f;
        public float DefaultMovementSpeed = 0.5f;
        public string Weapon { get; private set; }
        public NetworkObject Target { get; private set; }
        private int _hits;
        private float _nextHit;

        public void SetWeapon(string path) { Weapon = path; GetComponent<NPCs.NPC>()?.SetEquippable_Return(path); }
        public void ClearWeapon() { Weapon = null; GetComponent<NPCs.NPC>()?.SetEquippable_Return(null); }
        public void SetTargetAndEnable_Server(NetworkObject target) { Target = target; _hits = 0; Active = Enabled = target != null; }
        public void Disable() { Active = Enabled = false; Target = null; }

        /// <summary>One frame of the fight; the engine stand-in calls it.</summary>
        public void Step(float dt)
        {
            if (!Active) return;
            var me = GetComponent<NPCs.NPC>();
            if (Target == null || !me.IsConscious || !Standing(Target.gameObject)) { Disable(); return; }
            Vector3 d = Target.transform.position - transform.position; d.y = 0f;
            float dist = d.magnitude;
            if (dist > GiveUpRange) { Disable(); return; }
            var gun = me.Avatar?.CurrentEquippable as AvatarFramework.Equipping.AvatarRangedWeapon;
            if (dist > (gun != null ? 25f : 2f))
            {
                me.Movement.MoveToward(Target.transform.position, NPCs.NPCMovement.WalkSpeed * 1.6f * me.Movement.SpeedController.Multiplier * dt);
                return;
            }
            me.Movement.FacePoint(Target.transform.position);
            if (Time.time < _nextHit) return;
            _nextHit = Time.time + 1f;
            // A gun hits less often the farther the target is.
            if (gun != null && Random.value > Mathf.Lerp(gun.HitChance_MinRange, gun.HitChance_MaxRange, dist / 25f)) return;
            bool taser = Weapon != null && Weapon.Contains("Taser");
            float damage = gun != null ? gun.Damage : taser ? 25f : Weapon == null ? 8f : 12f;
            var npc = Target.GetComponent<NPCs.NPC>();
            if (npc != null) npc.Health.TakeDamage(damage, !taser);
            else Target.GetComponent<Player>()?.Health.TakeDamage(damage, true, true);
            if (++_hits >= GiveUpAfterSuccessfulHits) Disable();
        }

        private static bool Standing(GameObject g)
        {
            var npc = g.GetComponent<NPCs.NPC>();
            if (npc != null) return npc.IsConscious;
            var p = g.GetComponent<Player>();
            return p != null && p.Health.IsAlive;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class AvatarAppearance
    {
        public Color _appliedSkinColor = new Color(0.87f, 0.7f, 0.58f);
        public void SetSkinColor(Color c) { _appliedSkinColor = c; }
    }

    public class Avatar : MonoBehaviour
    {
        public readonly AvatarAppearance Appearance = new();
        public Transform HipBone, LeftShoulder;
        public AvatarEquippable CurrentEquippable;
    }

    public class AvatarEquippable : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public string AssetPath;
        internal static AvatarEquippable For(string path) =>
            path.Contains("M1911") || path.Contains("Revolver") || path.Contains("Shotgun")
                ? new Equipping.AvatarRangedWeapon { AssetPath = path, Damage = path.Contains("Shotgun") ? 40f : 25f }
                : new AvatarEquippable { AssetPath = path };
        public override string ToString() => AssetPath.Substring(AssetPath.LastIndexOf('/') + 1);
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarRangedWeapon : AvatarEquippable
    {
        public float HitChance_MinRange = 0.8f, HitChance_MaxRange = 0.4f, Damage = 25f;
        public bool CanShootWhileMoving, RepositionAfterHit;
    }
}
