// Plain stand-in of the game's (Valheim's) characters: Character, Humanoid, Player,
// PlayerController, skills, status effects and hits. Written from the calls in src/; the methods
// that src/Patches.cs patches keep their names and parameter names, carry NoInlining and are
// called where the game would call them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType { Undefined = 0, EnemyHit = 1, PlayerHit = 2, Fall = 3 }
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal = 0, Resistant = 1, Weak = 2, Immune = 3 }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Chop and pickaxe only work on trees and rocks.
        public float GetTotalDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public float m_skillRaiseAmount = 1f;
    public bool m_blockable, m_dodgeable, m_ranged;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Unarmed = 11 }

    public Player m_player;
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public Skills(Player player) { m_player = player; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        // Adds the factor straight to the level, capped at 100; the game's skills gather the
        // factor toward the next level and rise one level at a time.
        m_levels[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + factor);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        float level;
        return m_levels.TryGetValue(skillType, out level) ? level : 0f;
    }

    public float GetSkillFactor(SkillType skillType) { return GetSkillLevel(skillType) / 100f; }
}

public class StatusEffect : ScriptableObject
{
    [System.Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1 }

    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    public int NameHash() { return name.GetStableHashCode(); }
}

public class SE_Stats : StatusEffect
{
    public EffectList m_tickEffect;
    public List<HitData.DamageModPair> m_mods;
    public float m_speedModifier, m_addMaxCarryWeight, m_fallDamageModifier, m_runStaminaDrainModifier, m_addArmor;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f;
    public Vector3 m_jumpModifier;
}

/// <summary>Keeps a character's status effects by the hash of their name.</summary>
public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) return have;
        // Keeps the very object it is given and gives it no timer, so m_ttl never ends an effect
        // here; the game adds a copy of the effect, which expires after its time.
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players = 0, ForestMonsters = 2 }

    public Faction m_faction = Faction.ForestMonsters;
    public GameObject m_visual;
    public Rigidbody m_body;
    public float m_health = 100f, m_maxHealth = 100f;
    public float m_walkSpeed = 4f, m_runSpeed = 7f, m_jumpForce = 8f;
    public Vector3 m_moveDir, m_lookDir = Vector3.forward, m_currentVel;
    public Vector3 m_pushForce;
    public bool m_run, m_pvp;
    public float m_maxAirAltitude, m_lastGroundTouch;
    public float m_staggerLimit = 10f, m_staggerDamage, m_staggerUntil = -1f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    protected bool m_groundContact = true;
    protected bool m_jumpRequest;
    protected SEMan m_seman = new SEMan();

    public virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        Transform visual = transform.Find("Visual");
        if (visual != null) m_visual = visual.gameObject;
        m_lookDir = transform.forward;
    }

    public void FixedUpdate() { UpdateMotion(Time.deltaTime); }

    /// <summary>Native movement: walking and jumping on the ground, falling in the air, landing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        Vector3 v = m_body.linearVelocity;
        float y = transform.position.y;
        // Here the ground is the plane at height 0, found from height and vertical speed alone;
        // the game finds the ground from colliders.
        bool ground = y <= 0.05f && v.y <= 0.1f;
        if (ground && !m_groundContact) Land(m_maxAirAltitude - y);
        m_groundContact = ground;
        if (ground)
        {
            m_lastGroundTouch = 0f;
            m_maxAirAltitude = y;
            Vector3 walk = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed) + m_pushForce;
            v = new Vector3(walk.x, 0f, walk.z);
            if (m_jumpRequest)
            {
                v.y = m_jumpForce;
                m_groundContact = false;
            }
        }
        else
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        }
        m_jumpRequest = false;
        m_pushForce *= Mathf.Max(0f, 1f - 5f * dt);
        m_body.linearVelocity = v;
        m_currentVel = v;
    }

    // A fall of more than 4 m hurts, a fall of 20 m takes 100 health.
    void Land(float height)
    {
        if (height <= 4f) return;
        float damage = Mathf.Clamp01((height - 4f) / 16f) * 100f;
        m_health = Mathf.Max(0f, m_health - damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        // The raw total comes off at once; in the game, damage also goes through resistances,
        // armor and blocking, none of which happens here.
        m_health = Mathf.Max(0f, m_health - total);
        if (IsDead()) return;
        ApplyPushback(hit);
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
    }

    // A push force of 10 gives 1 m/s, fading over a fifth of a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z).normalized;
        m_pushForce = flat * (pushForce / 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < m_staggerLimit) return false;
        m_staggerDamage = 0f;
        RPC_Stagger(0L, forceDirection);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + 0.6f;
    }

    public bool IsStaggering() { return Time.time < m_staggerUntil; }
    public bool IsDead() { return m_health <= 0f; }
    public virtual bool IsPlayer() { return false; }
    public bool IsPVPEnabled() { return m_pvp; }
    public bool IsOnGround() { return m_groundContact; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public SEMan GetSEMan() { return m_seman; }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth; }
    public void SetHealth(float health) { m_health = Mathf.Clamp(health, 0f, m_maxHealth); }

    public void SetMaxHealth(float health, bool flashBar)
    {
        m_maxHealth = health;
        if (m_health > health) m_health = health;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead()) m_health = Mathf.Min(m_maxHealth, m_health + hp);
    }
}

public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public EffectList m_adrenalinePopEffects = new EffectList();
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_baseHP = 25f, m_baseStamina = 50f;
    public float m_stamina, m_maxStamina;
    public float m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    public bool m_crouch, m_blocking;
    public bool m_attached, m_placeMode, m_teleporting, m_inCutscene, m_inIntro;
    public bool m_encumbered, m_swimming, m_debugFly;
    public float m_noiseRange;
    public Quaternion m_eyeRotation = Quaternion.identity;
    float m_staminaRegenTimer;
    Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = new Skills(this);
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        m_maxHealth = m_health = hp;
        m_maxStamina = m_stamina = stamina;
    }

    public void Update()
    {
        m_staminaRegenTimer -= Time.deltaTime;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
    }

    // Base values only: the stand-in has no food.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return NoWindowOpen(); }

    // Neither the player nor its controller takes input while a game window is open.
    internal static bool NoWindowOpen()
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_crouch = crouch;
        m_blocking = blockHold;
        if (jump) m_jumpRequest = true;
        // A native attack, bare-handed: it trains the Unarmed skill.
        if (attack || secondaryAttack) RaiseSkill(Skills.SkillType.Unarmed, 1f);
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }
    public float GetSkillFactor(Skills.SkillType skill) { return m_skills.GetSkillFactor(skill); }
    public float GetSkillLevel(Skills.SkillType skill) { return m_skills.GetSkillLevel(skill); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Shown through World.Show rather than on the game's message HUD.
        World.Show("[" + type + "] " + msg);
    }

    public override bool IsPlayer() { return true; }
    public bool IsAttached() { return m_attached; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InCutscene() { return m_inCutscene; }
    public bool InIntro() { return m_inIntro; }
    public bool IsEncumbered() { return m_encumbered; }
    public bool IsSwimming() { return m_swimming; }
    public bool InLiquidSwimDepth() { return m_swimming; }
    public bool IsDebugFlying() { return m_debugFly; }
    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void ForceJump(Vector3 force, bool useStamina = true)
    {
        if (m_body == null) return;
        m_body.linearVelocity = force;
        m_groundContact = false;
    }

    public void AddNoise(float range) { m_noiseRange = Mathf.Max(m_noiseRange, range); }
    public Vector3 GetLookDir() { return m_lookDir; }
    public Vector3 GetAimDir(Vector3 fromPoint) { return m_lookDir; }
    public void UpdateEyeRotation() { m_eyeRotation = Quaternion.LookRotation(m_lookDir); }
}

/// <summary>Turns the keys into the player's controls every physics step.</summary>
public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() { m_character = GetComponent<Player>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_character == null) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Transform t = m_character.transform;
        Vector3 move = t.forward * (Axis("Forward") - Axis("Backward")) + t.right * (Axis("Right") - Axis("Left"));
        m_character.SetControls(move.normalized,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
    }

    static float Axis(string button) { return ZInput.GetButton(button) ? 1f : 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return Player.NoWindowOpen(); }
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 10f;
    public float m_idleSoundChance = 0.5f;

    /// <summary>
    /// Here any two different factions are enemies; the game's rule also weighs other cases, such
    /// as two players of the same faction who both have PvP on.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) { return a.m_faction != b.m_faction; }
}

public class FootStep : MonoBehaviour
{
    [System.Flags]
    public enum MotionType { Jog = 1, Run = 2, Swimming = 16, Land = 32, Walk = 64 }

    [System.Flags]
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Mud = 32, Grass = 64, GenericGround = 128 }

    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType;
        public GroundMaterial m_material;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    public Transform[] m_feet = new Transform[0];
    public bool m_footlessFootsteps;
    public float m_footlessTriggerDistance = 1f;
}
