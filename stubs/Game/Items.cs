// Plain stand-in of the game's (Valheim's) items, attacks, effects, projectiles, buildings, network
// views and prefab databases. Written from the calls in src/: each keeps what it is given.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the game's item, effect, projectile and network data as plain fields; the few methods act
/// at once inside this one process, with no network, physics or damage rules behind them.
/// </summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach, m_randomRotation, m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class Attack
{
    public enum AttackType { Horizontal = 0, Vertical = 1, Projectile = 2, None = 3, Area = 4, TriggerProjectile = 5 }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();

        /// <summary>
        /// Gives the first icon, or null when the list is empty; the game's item picks the icon for
        /// its variant instead.
        /// </summary>
        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public ItemData m_itemData = new ItemData();
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>Keeps what it is set up with; it does not fly.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public Character m_owner;
    public Vector3 m_vel;
    public float m_hitNoise;
    public HitData m_damage;
    public ItemDrop.ItemData m_weapon, m_ammo;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_damage = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    // The nearest object, from the collider up, that can be damaged.
    public static GameObject FindHitObject(Collider collider)
    {
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<IDestructible>() != null) return t.gameObject;
        return collider.gameObject;
    }
}

public class Aoe : MonoBehaviour { }
public class SpawnAbility : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class Piece : MonoBehaviour { }

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 400f;

    public void Damage(HitData hit)
    {
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe);
    }
}

public class ZDO
{
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    internal ZNetView m_creator;
    internal readonly List<ZNetView> m_views = new List<ZNetView>();

    public int GetInt(int hash, int defaultValue = 0)
    {
        object v;
        return m_values.TryGetValue(hash, out v) && v is int i ? i : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        object v;
        return m_values.TryGetValue(hash, out v) && v is bool b ? b : defaultValue;
    }

    public void Set(int hash, int value, bool okForNotOwner = false) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
}

/// <summary>
/// One view of a ZDO. The view that made the ZDO is its owner; another client's copy is a second
/// view of the same ZDO. RPCs to everybody reach every view of the ZDO.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    internal ZDO m_zdo;
    Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();

    void Awake()
    {
        if (m_zdo == null) m_zdo = new ZDO { m_creator = this };
        m_zdo.m_views.Add(this);
    }

    void OnDestroy()
    {
        if (m_zdo != null) m_zdo.m_views.Remove(this);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.m_creator == this; }
    public void Register<T>(string name, Action<long, T> f) { m_rpcs[name] = f; }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        object[] args = new object[parameters.Length + 1];
        // Every handler gets 0 as its sender and the target is ignored, so the call runs at once
        // on each live view of this ZDO in this process; the game routes it over the network to
        // the chosen peers and passes the sender's peer id.
        args[0] = 0L;
        parameters.CopyTo(args, 1);
        foreach (ZNetView view in m_zdo.m_views.ToArray())
        {
            Delegate handler;
            if (view && view.m_rpcs.TryGetValue(method, out handler)) handler.DynamicInvoke(args);
        }
    }

    public void Destroy() { UnityEngine.Object.Destroy(gameObject); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name == name) return p;
        return null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject i in m_items)
            if (i != null && i.name == name) return i;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake() { instance = this; }

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public static class StringExtensionMethods
{
    // FNV-1a: a fixed, deterministic string hash.
    public static int GetStableHashCode(this string str)
    {
        // The numbers differ from the game's own GetStableHashCode, so a hash made here will not
        // match one the game computes.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}

public static class Utils
{
    // Depth first, the transform itself included.
    public static Transform FindChild(Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name == name) return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindChild(parent.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }
}

public enum LiquidType { Water = 0, Tar = 1, All = 10 }

public static class Floating
{
    // The stand-in world has no water.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) { return -10000f; }
}
