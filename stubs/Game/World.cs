// Plain stand-in of the game's (Valheim's) world as the game boots it: ZNetScene, ObjectDB,
// ZoneSystem, the camera, the pause menu, the console, the HUD, the input buttons, the ground and
// the local player. Missing art is a blank placeholder: each creature the forms borrow, its items,
// attacks and effects, the smoke prefabs, the item icons and the powers. Stand-in only, for the
// host: enemies, hits on the player and another client's copy of the player.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the placeholder prefabs once, under a root that DontDestroyOnLoad keeps, so each Boot
/// clears the scene yet reuses them. It then adds the managers, camera, input, a ground box from y
/// -100 to 0 whose top meets the player's feet, and the local player. The scene objects and players
/// are built inactive so fields such as the ZDO are set before Awake runs. The local player's
/// ZNetView then makes its own ZDO, and SpawnPeer hands that same ZDO to a second player, which is
/// a view but not its owner, so RPCs reach both.
/// </summary>
public static class World
{
    /// <summary>Where the game shows its messages and console lines.</summary>
    public static Action<string> Output = line => System.Console.WriteLine(line);

    public static readonly List<Character> Enemies = new List<Character>();
    public static Player Peer;

    static GameObject s_prefabRoot;
    static readonly List<GameObject> s_scenePrefabs = new List<GameObject>();
    static readonly List<GameObject> s_items = new List<GameObject>();
    static readonly List<StatusEffect> s_powers = new List<StatusEffect>();

    static readonly string[] s_creatures = { "Fenring", "Wolf", "Ulv", "Fenring_Cultist", "Hatchling", "Asksvin", "Dragon", "Fader", "Troll", "Lox" };
    static readonly string[] s_icons =
    {
        "HelmetBronze", "TrophyFenring", "TrophyWolf", "TrophyUlv", "TrophyCultist", "TrophyHatchling", "TrophyAsksvin",
        "TrophyDragonQueen", "TrophyFader", "TrophyForestTroll", "TrophyLox"
    };
    static readonly string[] s_powerNames = { "GP_Moder", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Yagluth", "GP_Queen", "GP_Fader" };
    static readonly string[] s_smoke = { "vfx_odin_despawn", "vfx_spawn", "vfx_prespawn" };

    public static void Show(string line) { Output(line); }

    /// <summary>Loads the world anew: a fresh scene with the local player at the origin, facing +z.</summary>
    public static Player Boot()
    {
        Host.ClearScene();
        Enemies.Clear();
        Peer = null;
        Player.m_localPlayer = null;
        Terminal.m_cheat = false;
        EnvMan.s_night = false;
        if (s_prefabRoot == null) MakePrefabs();

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNetScene>().m_prefabs = s_scenePrefabs;
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items = s_items;
        db.m_StatusEffects = s_powers;
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Menu>();
        main.AddComponent<Hud>();
        main.AddComponent<Console>();
        main.SetActive(true);
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        ZInput.Initialize();

        GameObject ground = new GameObject("Ground");
        ground.layer = LayerMask.NameToLayer("terrain");
        Collider c = ground.AddComponent<Collider>();
        c.center = new Vector3(0f, -50f, 0f);
        c.size = new Vector3(10000f, 100f, 10000f);

        return MakePlayer(null, Vector3.zero);
    }

    static Player MakePlayer(ZDO zdo, Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = position;
        GameObject visual = Child(go, "Visual");
        Child(visual, "Body").AddComponent<Renderer>();
        Child(visual, "Hair").AddComponent<Renderer>();
        go.AddComponent<ZNetView>().m_zdo = zdo;
        go.AddComponent<Rigidbody>();
        Collider col = go.AddComponent<Collider>();
        col.center = new Vector3(0f, 0.9f, 0f);
        col.size = new Vector3(0.6f, 1.8f, 0.6f);
        Player player = go.AddComponent<Player>();
        if (zdo == null)
        {
            go.AddComponent<PlayerController>();
            Player.m_localPlayer = player;
        }
        go.SetActive(true);
        return player;
    }

    /// <summary>A hostile placeholder creature, distance metres in front of the player.</summary>
    public static Character SpawnEnemy(float distance)
    {
        Transform p = Player.m_localPlayer.transform;
        GameObject go = new GameObject("Enemy" + (Enemies.Count + 1));
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = p.position + p.forward * distance;
        go.transform.rotation = Quaternion.LookRotation(-p.forward);
        Collider col = go.AddComponent<Collider>();
        col.center = new Vector3(0f, 1f, 0f);
        col.size = new Vector3(1f, 2f, 1f);
        Character enemy = go.AddComponent<Character>();
        enemy.m_maxHealth = enemy.m_health = 200f;
        Enemies.Add(enemy);
        return enemy;
    }

    /// <summary>An enemy in front hits the local player with blunt damage and a push.</summary>
    public static void HitPlayer(float damage, float push)
    {
        Player p = Player.m_localPlayer;
        HitData hit = new HitData();
        hit.m_damage.m_blunt = damage;
        hit.m_pushForce = push;
        hit.m_dir = -p.transform.forward;
        hit.m_point = p.GetCenterPoint();
        hit.m_hitType = HitData.HitType.EnemyHit;
        if (Enemies.Count > 0) hit.SetAttacker(Enemies[0]);
        p.Damage(hit);
    }

    /// <summary>Another client's copy of the local player: a second view of its ZDO, not owner.</summary>
    public static Player SpawnPeer()
    {
        Peer = MakePlayer(Player.m_localPlayer.GetComponent<ZNetView>().GetZDO(), new Vector3(50f, 0f, 0f));
        Peer.name = "Player(peer)";
        return Peer;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // ---------------------------------------------------------------- placeholder art

    static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        return go;
    }

    static EffectList Effect(string name)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(name) } } };
    }

    static Sprite Icon()
    {
        return new Sprite { texture = new Texture2D(64, 64, TextureFormat.RGBA32, false), textureRect = new Rect(0f, 0f, 64f, 64f) };
    }

    static void MakePrefabs()
    {
        s_prefabRoot = new GameObject("_Prefabs");
        s_prefabRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_prefabRoot);

        foreach (string name in s_creatures) s_scenePrefabs.Add(Creature(name));
        foreach (string name in s_smoke) s_scenePrefabs.Add(Prefab(name));
        foreach (string name in s_icons)
        {
            GameObject item = Prefab(name);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon() };
            s_items.Add(item);
        }
        foreach (string name in s_powerNames)
        {
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name;
            se.m_startEffects = Effect("sfx_" + name.ToLowerInvariant());
            s_powers.Add(se);
        }
    }

    static GameObject Creature(string name)
    {
        string n = name.ToLowerInvariant();
        GameObject root = Prefab(name);
        root.layer = LayerMask.NameToLayer("character");

        GameObject visual = Child(root, "Visual");
        Animator anim = visual.AddComponent<Animator>();
        foreach (string f in new[] { "forward_speed", "sideway_speed", "turn_speed" }) anim.AddParameter(f, AnimatorControllerParameterType.Float);
        foreach (string b in new[] { "onGround", "inWater", "flying", "encumbered" }) anim.AddParameter(b, AnimatorControllerParameterType.Bool);
        anim.AddParameter("attack", AnimatorControllerParameterType.Trigger);
        anim.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = n + "_idle" } } };
        Child(visual, "Body").AddComponent<Renderer>();
        Child(visual, "Head");
        Transform footL = Child(visual, "foot_l").transform;
        Transform footR = Child(visual, "foot_r").transform;
        visual.AddComponent<Collider>();
        visual.AddComponent<Rigidbody>();
        GameObject sfx = Child(visual, "sfx");
        sfx.AddComponent<AudioSource>();
        sfx.AddComponent<ZSFX>();
        Child(visual, "glow").AddComponent<LightFlicker>();
        FootStep foot = visual.AddComponent<FootStep>();
        foot.m_feet = new[] { footL, footR };
        foot.m_effects.Add(new FootStep.StepEffect
        {
            m_name = "step",
            m_motionType = FootStep.MotionType.Walk | FootStep.MotionType.Jog | FootStep.MotionType.Run | FootStep.MotionType.Land,
            m_material = FootStep.GroundMaterial.Default,
            m_effectPrefabs = new[] { Prefab("sfx_" + n + "_step") }
        });

        GameObject projectile = Prefab(n + "_projectile_shot");
        projectile.AddComponent<Projectile>();
        Humanoid h = root.AddComponent<Humanoid>();
        h.m_defaultItems = new[]
        {
            Item(name + "_attack", new Attack { m_attackAnimation = "attack", m_startEffect = Effect("sfx_" + n + "_attack"), m_triggerEffect = Effect("fx_" + n + "_swing"), m_hitEffect = Effect("vfx_" + n + "_hit") }),
            Item(name + "_projectile", new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "attack", m_attackProjectile = projectile, m_startEffect = Effect("sfx_" + n + "_spit"), m_hitEffect = Effect("vfx_" + n + "_impact") })
        };
        h.m_hitEffects = Effect("sfx_" + n + "_hurt");
        h.m_jumpEffects = Effect("sfx_" + n + "_jump");
        BaseAI ai = root.AddComponent<BaseAI>();
        ai.m_alertedEffects = Effect("sfx_" + n + "_alert");
        ai.m_idleSound = Effect("sfx_" + n + "_idle");
        return root;
    }

    static GameObject Item(string name, Attack attack)
    {
        GameObject item = Prefab(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_attack = attack;
        return item;
    }
}
