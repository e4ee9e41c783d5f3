/*
 * Defines the playable races and the beast forms they can take, as fixed data. The Forms class
 * builds one FormDef per beast form in its static constructor and registers each in a dictionary
 * keyed by FormId. Races.All is a fixed array of RaceDef entries, and each entry lists the FormIds
 * of its forms, which Forms.Get resolves. BindConfig then walks the registered forms and creates
 * the per-form visual config entries, seeded from each form's Def values. Lookups by id return
 * null when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    /// <summary>A playable race.</summary>
    public class RaceDef
    {
        /// <summary>
        /// Races.Get compares this field to find a race, so two entries with the same Id would
        /// leave the later one unreachable.
        /// </summary>
        public RaceId Id;
        public string Name;
        public string Tagline;
        public string Icon;             // item whose icon marks this race in menus
        /// <summary>
        /// Speed, Carry and SkillGain default to 0 and act as additions. Werewolf's 0.1 appears in
        /// its gifts as +10% movement speed, and Human's 50 appears as +50 carry weight.
        /// </summary>
        public float Speed;
        public float Carry;             // extra carry weight ("Max carry weight")
        public float SkillGain;
        /// <summary>
        /// HealthRegen and StaminaRegen start at 1 rather than 0, so they act as factors.
        /// Trollkin's 1.5 is described as +50% health regeneration, and a race that never sets them
        /// keeps 1, the unchanged rate.
        /// </summary>
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        /// <summary>
        /// For example, Dragonborn sets -0.5, which its gifts list as -50% fall damage.
        /// </summary>
        public float FallDamage;        // negative = less fall damage
        /// <summary>
        /// Werewolf's -0.25 matches its "-25% stamina drain while running" gift. The Wolf form sets
        /// -1, which matches its "running costs no stamina" text.
        /// </summary>
        public float RunStaminaDrain;   // negative = less running stamina cost
        /// <summary>
        /// Races.All sets this only on Dragonborn. It is separate from that race's Frost entry in
        /// Mods.
        /// </summary>
        public bool ColdResistance;     // Dragonborn cold resistance
        /// <summary>
        /// Defaults to a zero-length array rather than null, so Human, which lists no forms, still
        /// has an array that can be iterated.
        /// </summary>
        public FormId[] Forms = new FormId[0];  // this race's beast forms
        // Typed resistances and weaknesses.
        public List<HitData.DamageModPair> Mods = new List<HitData.DamageModPair>();
        /// <summary>
        /// Gifts and Weakness are plain display text. Nothing in this file derives them from the
        /// numeric fields, so changing a value means changing its text by hand.
        /// </summary>
        public string[] Gifts = new string[0];
        public string[] Weakness = new string[0];
    }

    /// <summary>
    /// Two small constructors that keep the form and race tables below to a single line per
    /// modifier or colour.
    /// </summary>
    internal static class DefHelpers
    {
        /// <summary>
        /// Packs a damage type and its modifier into the pair type that every Mods list in this
        /// file holds.
        /// </summary>
        internal static HitData.DamageModPair Mod(HitData.DamageType type, HitData.DamageModifier mod)
        {
            return new HitData.DamageModPair { m_type = type, m_modifier = mod };
        }

        /// <summary>
        /// Alpha is fixed at 1, so every colour built here is fully opaque.
        /// </summary>
        internal static Color Rgb(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }
    }

    // ---------------- Beast forms ----------------
    public static class Forms
    {
        /// <summary>
        /// The one registry of beast forms, filled only by the static constructor through Add and
        /// keyed by each FormDef's Id.
        /// </summary>
        private static readonly Dictionary<FormId, FormDef> s_forms = new Dictionary<FormId, FormDef>();

        /// <summary>
        /// Exposes the dictionary's values directly. Dictionary enumeration order is unspecified,
        /// so callers should not rely on forms coming back in the order they were added.
        /// </summary>
        public static IEnumerable<FormDef> All { get { return s_forms.Values; } }

        /// <summary>
        /// Returns null for an id that no form registered, so callers that resolve RaceDef.Forms
        /// entries must handle a missing form.
        /// </summary>
        public static FormDef Get(FormId id)
        {
            FormDef f;
            return s_forms.TryGetValue(id, out f) ? f : null;
        }

        /// <summary>
        /// Runs once, before the first use of any Forms member, so Get, All and BindConfig always
        /// see every form below. Each block fills a fresh FormDef field by field: identity and
        /// race, stats, damage mods, passive, unlock, visuals, the two attacks and the feature
        /// lines. Each block ends with Add. A field that a block skips keeps FormDef's own default.
        /// </summary>
        static Forms()
        {
            // ---------------- Werewolf forms ----------------
            FormDef fenring = new FormDef();
            // Race links the form back to its owner. The matching RaceDef in Races.All must list
            // the same FormId in its Forms array, because nothing here checks that the two agree.
            fenring.Id = FormId.Fenring;
            fenring.Race = RaceId.Werewolf;
            fenring.Name = "Fenring";
            fenring.Prefab = "Fenring";
            fenring.Icon = "TrophyFenring";
            fenring.Blurb = "The true werewolf - a swift hunter of the mountain nights.";
            // BaseHp and Armor rise with the form's bulk across this file: Wolf has 15 HP and 2
            // armor, while Fader has 180 HP and 18 armor.
            fenring.BaseHp = 30f;
            fenring.Armor = 4f;
            // The 0.4 here corresponds to the "+40% movement speed" feature line below. The same
            // pairing holds for Wolf (0.6), Ulv (0.45), Cultist (0.3) and Asksvin (0.5).
            fenring.Speed = 0.4f;
            fenring.JumpUp = 0.5f;
            fenring.JumpForward = 0.3f;
            fenring.HealthRegen = 1.5f;
            fenring.StaminaRegen = 1.25f;
            fenring.FallDamage = -0.5f;
            // This modifier belongs to the form, not the race, which is why the feature text says
            // "while transformed".
            fenring.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Weak));
            fenring.PassiveName = "Bloodlust";
            fenring.PassiveText = "your claws heal you for 15% of the damage they deal";
            // This is the 15% in the passive text. For example, a Claw swipe landing its listed 22
            // slash would return 0.15 × 22 = 3.3 health.
            fenring.Lifesteal = 0.15f;
            fenring.FxColor = DefHelpers.Rgb(1f, 0.22f, 0.12f);
            fenring.FxColor2 = DefHelpers.Rgb(0.55f, 0.04f, 0.06f);
            fenring.PowerEffects = new[] { "GP_Eikthyr", "GP_Bonemass" };
            // DefScale, DefOffsetY, DefCamHeight and DefCamDistance are only defaults. BindConfig
            // turns them into config entries, whose saved values can differ.
            fenring.Stride = 1.5f;
            fenring.DefScale = 0.85f;
            fenring.DefCamHeight = 0.3f;
            fenring.DefCamDistance = 0.8f;
            // HitDelay is below Cooldown for every attack in this file, so the hit always lands
            // before the attack can be used again.
            fenring.Primary = new AttackDef
            {
                Name = "Claw swipe", Kind = AttackKind.Melee,
                Hints = new[] { "claw", "attack" },
                Slash = 22f, Stamina = 6f, Cooldown = 0.55f, HitDelay = 0.22f,
                Range = 1.4f, Radius = 1.7f,
                Push = 20f, Stagger = 1f, Noise = 15f
            };
            // A Leap attack carries LeapUp and LeapForward impulses. Its short Range of 0.6 paired
            // with the wider Radius of 2.6 gives a broad hit area near the landing point.
            fenring.Secondary = new AttackDef
            {
                Name = "Pounce", Kind = AttackKind.Leap,
                Hints = new[] { "jump", "leap", "pounce" },
                Slash = 34f, Stamina = 22f, Cooldown = 4.5f, HitDelay = 0.55f,
                Range = 0.6f, Radius = 2.6f,
                Push = 45f, Stagger = 2.5f,
                LeapUp = 6.5f, LeapForward = 11f,
                Noise = 25f, Note = "leap forward"
            };
            // Features are menu lines kept apart from the stats, so a changed stat needs its line
            // updated here too.
            fenring.Features.Add("+40% movement speed, higher jumps, faster healing");
            fenring.Features.Add("Weak to fire while transformed");
            Add(fenring);

            FormDef wolf = new FormDef();
            wolf.Id = FormId.Wolf;
            wolf.Race = RaceId.Werewolf;
            wolf.Name = "Wolf";
            wolf.Prefab = "Wolf";
            wolf.Icon = "TrophyWolf";
            wolf.Blurb = "Four paws, sharp ears - the shape for long hunts and long journeys.";
            wolf.BaseHp = 15f;
            wolf.Armor = 2f;
            wolf.Speed = 0.6f;
            wolf.JumpUp = 0.3f;
            wolf.JumpForward = 0.3f;
            wolf.StaminaRegen = 1.3f;
            wolf.FallDamage = -0.3f;
            // A value of -1 is the full offset behind the passive "running costs no stamina". The
            // race-level Werewolf value of -0.25 is the partial version.
            wolf.RunStaminaDrain = -1f;
            wolf.PassiveName = "Swift hunter";
            wolf.PassiveText = "running costs no stamina";
            wolf.FxColor = DefHelpers.Rgb(0.78f, 0.84f, 1f);
            wolf.FxColor2 = DefHelpers.Rgb(0.30f, 0.36f, 0.52f);
            wolf.PowerEffects = new[] { "GP_Eikthyr" };
            wolf.Stride = 1.2f;
            // Mouth is set for Wolf, Drake, Asksvin, Moder, Fader, Troll and Lox. Fenring, Ulv and
            // Cultist keep FormDef's default.
            wolf.Mouth = new Vector2(1.2f, 0.8f);
            wolf.DefScale = 0.9f;
            wolf.DefCamHeight = 0f;
            wolf.DefCamDistance = 0.5f;
            wolf.Primary = new AttackDef
            {
                Name = "Bite", Kind = AttackKind.Melee,
                Hints = new[] { "attack1", "bite", "attack" },
                Slash = 18f, Stamina = 5f, Cooldown = 0.5f, HitDelay = 0.2f,
                Range = 1.3f, Radius = 1.4f,
                Push = 15f, Stagger = 1f, Noise = 10f
            };
            wolf.Secondary = new AttackDef
            {
                Name = "Lunge", Kind = AttackKind.Leap,
                Hints = new[] { "attack3", "jump", "lunge", "attack2" },
                Pierce = 26f, Stamina = 18f, Cooldown = 4f, HitDelay = 0.45f,
                Range = 0.6f, Radius = 2f,
                Push = 30f, Stagger = 1.5f,
                LeapUp = 4.5f, LeapForward = 13f,
                Noise = 15f, Note = "long leap"
            };
            wolf.Features.Add("+60% movement speed - the fastest way across the land");
            wolf.Features.Add("Fragile: small health bonus");
            Add(wolf);

            FormDef ulv = new FormDef();
            ulv.Id = FormId.Ulv;
            ulv.Race = RaceId.Werewolf;
            ulv.Name = "Ulv";
            ulv.Prefab = "Ulv";
            ulv.Icon = "TrophyUlv";
            ulv.Blurb = "A spectral wolf-beast from the frozen caves.";
            ulv.BaseHp = 40f;
            ulv.Armor = 6f;
            ulv.Speed = 0.45f;
            ulv.JumpUp = 0.4f;
            ulv.JumpForward = 0.3f;
            ulv.HealthRegen = 1.5f;
            ulv.StaminaRegen = 1.25f;
            ulv.FallDamage = -0.5f;
            ulv.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            ulv.PassiveName = "Frenzy";
            ulv.PassiveText = "every hit makes your next attacks faster (up to 3 stacks)";
            // Only Ulv sets Frenzy. The "up to 3 stacks" limit in the text is not stored in any
            // field here.
            ulv.Frenzy = true;
            // Ulv, Cultist, Asksvin, Moder and Fader carry an UnlockKey and an UnlockText.
            // Fenring, Wolf, Drake, Troll and Lox set neither in this constructor.
            ulv.UnlockKey = "defeated_bonemass";
            ulv.UnlockText = "Defeat Bonemass to unlock";
            ulv.FxColor = DefHelpers.Rgb(0.40f, 1f, 0.85f);
            ulv.FxColor2 = DefHelpers.Rgb(0.10f, 0.35f, 0.42f);
            ulv.PowerEffects = new[] { "GP_Bonemass", "GP_Eikthyr" };
            ulv.Stride = 1.5f;
            ulv.DefScale = 0.85f;
            ulv.DefCamHeight = 0.3f;
            ulv.DefCamDistance = 0.8f;
            ulv.Primary = new AttackDef
            {
                Name = "Rend", Kind = AttackKind.Melee,
                Hints = new[] { "claw", "slash", "attack" },
                Slash = 26f, Stamina = 7f, Cooldown = 0.6f, HitDelay = 0.25f,
                Range = 1.4f, Radius = 1.8f,
                Push = 25f, Stagger = 1.2f, Noise = 15f
            };
            // Ulv's howl is the only attack here with UseTaunt. As a Stomp with Range 0 and Radius
            // 6, it is centred on the player, and its large Stagger of 6 fits the "staggers every
            // enemy" note.
            ulv.Secondary = new AttackDef
            {
                Name = "Dread howl", Kind = AttackKind.Stomp,
                Hints = new[] { "howl", "taunt", "scream", "roar" },
                UseTaunt = true,
                Slash = 8f, Stamina = 20f, Cooldown = 8f, HitDelay = 0.4f,
                Range = 0f, Radius = 6f,
                Push = 40f, Stagger = 6f,
                Noise = 50f, Note = "staggers every enemy around you"
            };
            ulv.Features.Add("+45% movement speed and resistant to frost");
            Add(ulv);

            FormDef cultist = new FormDef();
            cultist.Id = FormId.Cultist;
            cultist.Race = RaceId.Werewolf;
            cultist.Name = "Cultist";
            cultist.Prefab = "Fenring_Cultist";
            cultist.Icon = "TrophyCultist";
            cultist.Blurb = "A fire-touched Fenring shaman of the mountain cults.";
            cultist.BaseHp = 45f;
            cultist.Armor = 6f;
            cultist.Speed = 0.3f;
            cultist.JumpUp = 0.4f;
            cultist.HealthRegen = 1.5f;
            cultist.FallDamage = -0.5f;
            cultist.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Resistant));
            cultist.PassiveName = "Burning claws";
            cultist.PassiveText = "your claws set enemies on fire";
            // Cultist and Moder share the key "defeated_dragon", so a single condition gates both
            // forms.
            cultist.UnlockKey = "defeated_dragon";
            cultist.UnlockText = "Defeat Moder to unlock";
            cultist.FxColor = DefHelpers.Rgb(1f, 0.55f, 0.12f);
            cultist.FxColor2 = DefHelpers.Rgb(0.6f, 0.1f, 0.02f);
            cultist.PowerEffects = new[] { "GP_Yagluth", "GP_Eikthyr" };
            cultist.Stride = 1.5f;
            cultist.DefScale = 0.85f;
            cultist.DefCamHeight = 0.3f;
            cultist.DefCamDistance = 0.8f;
            cultist.Primary = new AttackDef
            {
                Name = "Burning claw", Kind = AttackKind.Melee,
                Hints = new[] { "claw", "attack" },
                Slash = 20f, Fire = 12f, Stamina = 7f, Cooldown = 0.6f, HitDelay = 0.25f,
                Range = 1.4f, Radius = 1.8f,
                Push = 20f, Stagger = 1f, Noise = 15f
            };
            // Projectile attacks set a count, a Spread and a ProjectileSpeed, and leave Range and
            // Radius unset. Here three projectiles go out per use.
            cultist.Secondary = new AttackDef
            {
                Name = "Flame spit", Kind = AttackKind.Projectile,
                Hints = new[] { "fire", "flame", "ball", "spit", "projectile" },
                Fire = 28f, Stamina = 22f, Cooldown = 4f, HitDelay = 0.35f,
                Projectiles = 3, Spread = 7f, ProjectileSpeed = 22f,
                Push = 10f, Noise = 25f
            };
            cultist.Features.Add("Resistant to fire, +30% movement speed");
            Add(cultist);

            // ---------------- Dragonborn forms ----------------
            FormDef drake = new FormDef();
            drake.Id = FormId.Drake;
            drake.Race = RaceId.Dragonborn;
            drake.Name = "Drake";
            drake.Prefab = "Hatchling";
            drake.Icon = "TrophyHatchling";
            drake.Blurb = "A frost drake - light, fast and made for the sky.";
            drake.BaseHp = 20f;
            drake.Armor = 2f;
            // Drake sets FallDamage to -1, matching "no fall damage", and leaves Speed and the
            // jump fields unset.
            drake.FallDamage = -1f;
            drake.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Immune));
            drake.PassiveName = "Frost aura";
            drake.PassiveText = "enemies within 5 m are chilled and slowed";
            drake.AuraRadius = 5f;
            drake.AuraDamage = 4f;
            drake.AuraType = HitData.DamageType.Frost;
            // Only Drake and Moder fly. Both keep their stamina costs ordered hover < move < fast:
            // Drake uses 1.5/3/7 and Moder uses 2/4/8. Takeoff costs 6 for Drake and 10 for Moder.
            drake.Flying = true;
            drake.FlySpeed = 10f;
            drake.FlyFastSpeed = 18f;
            drake.FlyVertical = 7f;
            drake.FlyHoverStamina = 1.5f;
            drake.FlyMoveStamina = 3f;
            drake.FlyFastStamina = 7f;
            drake.TakeoffStamina = 6f;
            drake.Mouth = new Vector2(1.6f, 1.2f);
            drake.FxColor = DefHelpers.Rgb(0.55f, 0.88f, 1f);
            drake.FxColor2 = DefHelpers.Rgb(0.9f, 0.98f, 1f);
            drake.PowerEffects = new[] { "GP_Moder" };
            drake.Stride = 1.2f;
            drake.DefScale = 0.75f;
            // Drake and Moder are the only forms to set DefOffsetY, with 0.9 and 0 respectively.
            // Moder's 0 is written out explicitly.
            drake.DefOffsetY = 0.9f;
            drake.DefCamHeight = 0.6f;
            drake.DefCamDistance = 2f;
            drake.Primary = new AttackDef
            {
                Name = "Frost spit", Kind = AttackKind.Projectile,
                Hints = new[] { "spit", "cold", "frost", "attack" },
                Frost = 16f, Pierce = 6f, Stamina = 7f, Cooldown = 0.65f, HitDelay = 0.2f,
                Projectiles = 1, ProjectileSpeed = 30f,
                Push = 10f, Noise = 15f
            };
            drake.Secondary = new AttackDef
            {
                Name = "Ice volley", Kind = AttackKind.Projectile,
                Hints = new[] { "spit", "cold", "frost", "attack" },
                Frost = 11f, Pierce = 4f, Stamina = 24f, Cooldown = 6f, HitDelay = 0.3f,
                Projectiles = 5, Spread = 9f, ProjectileSpeed = 28f,
                Push = 10f, Noise = 25f
            };
            drake.Features.Add("Fly! Jump, then press Jump again in the air to take off");
            drake.Features.Add("Jump / Crouch = up / down, Run = fast flight (uses stamina)");
            drake.Features.Add("Immune to frost, no fall damage");
            Add(drake);

            FormDef asksvin = new FormDef();
            asksvin.Id = FormId.Asksvin;
            asksvin.Race = RaceId.Dragonborn;
            asksvin.Name = "Asksvin";
            asksvin.Prefab = "Asksvin";
            asksvin.Icon = "TrophyAsksvin";
            asksvin.Blurb = "A wingless fire lizard of the Ashlands - kin of the dragons.";
            asksvin.BaseHp = 35f;
            asksvin.Armor = 6f;
            asksvin.Speed = 0.5f;
            asksvin.JumpUp = 0.3f;
            asksvin.JumpForward = 0.3f;
            asksvin.StaminaRegen = 1.2f;
            asksvin.FallDamage = -0.5f;
            asksvin.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Immune));
            asksvin.PassiveName = "Ash scales";
            asksvin.PassiveText = "you are immune to fire";
            asksvin.UnlockKey = "defeated_gdking";
            asksvin.UnlockText = "Defeat The Elder to unlock";
            asksvin.FxColor = DefHelpers.Rgb(1f, 0.45f, 0.15f);
            asksvin.FxColor2 = DefHelpers.Rgb(0.35f, 0.12f, 0.05f);
            asksvin.PowerEffects = new[] { "GP_Fader", "GP_Moder" };
            asksvin.Stride = 1.6f;
            asksvin.Mouth = new Vector2(1.8f, 1.2f);
            asksvin.DefScale = 0.8f;
            asksvin.DefCamHeight = 0.3f;
            asksvin.DefCamDistance = 1.2f;
            asksvin.Primary = new AttackDef
            {
                Name = "Bite", Kind = AttackKind.Melee,
                Hints = new[] { "bite", "attack" },
                Pierce = 26f, Stamina = 7f, Cooldown = 0.6f, HitDelay = 0.25f,
                Range = 1.8f, Radius = 1.7f,
                Push = 25f, Stagger = 1.2f, Noise = 15f
            };
            asksvin.Secondary = new AttackDef
            {
                Name = "Tail lash", Kind = AttackKind.Stomp,
                Hints = new[] { "tail", "sweep", "swipe", "attack" },
                Blunt = 24f, Stamina = 18f, Cooldown = 4f, HitDelay = 0.4f,
                Range = 0f, Radius = 3.4f,
                Push = 65f, Stagger = 2f,
                Noise = 20f, Note = "hits all around you"
            };
            asksvin.Features.Add("+50% movement speed - a fast runner");
            Add(asksvin);

            FormDef moder = new FormDef();
            moder.Id = FormId.Moder;
            moder.Race = RaceId.Dragonborn;
            moder.Name = "Moder";
            moder.Prefab = "Dragon";
            moder.Icon = "TrophyDragonQueen";
            moder.Blurb = "The mother of dragons lives on in your blood.";
            moder.BaseHp = 100f;
            moder.Armor = 10f;
            // A negative Speed makes the form slower. Moder, Fader (-0.15), Troll and Lox (-0.05)
            // all sit below the unchanged pace.
            moder.Speed = -0.1f;
            moder.FallDamage = -1f;
            moder.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Immune));
            moder.PassiveName = "Winter's breath";
            moder.PassiveText = "enemies within 8 m are chilled and slowed";
            moder.AuraRadius = 8f;
            moder.AuraDamage = 8f;
            moder.AuraType = HitData.DamageType.Frost;
            moder.Flying = true;
            moder.FlySpeed = 9f;
            moder.FlyFastSpeed = 15f;
            moder.FlyVertical = 6f;
            moder.FlyHoverStamina = 2f;
            moder.FlyMoveStamina = 4f;
            moder.FlyFastStamina = 8f;
            moder.TakeoffStamina = 10f;
            // Moder, Fader, Troll and Lox set CanDodge to false. Among these, Lox is the only form
            // that also turns off jumping.
            moder.CanDodge = false;
            moder.Mouth = new Vector2(3f, 1.6f);
            moder.UnlockKey = "defeated_dragon";
            moder.UnlockText = "Defeat Moder to unlock";
            moder.FxColor = DefHelpers.Rgb(0.7f, 0.95f, 1f);
            moder.FxColor2 = DefHelpers.Rgb(0.35f, 0.6f, 1f);
            moder.PowerEffects = new[] { "GP_Moder" };
            moder.Stride = 2.6f;
            moder.DefScale = 0.2f;
            moder.DefOffsetY = 0f;
            moder.DefCamHeight = 2f;
            moder.DefCamDistance = 6f;
            moder.Primary = new AttackDef
            {
                Name = "Ice barrage", Kind = AttackKind.Projectile,
                Hints = new[] { "spit", "shotgun", "cold", "ice" },
                Frost = 24f, Pierce = 8f, Stamina = 12f, Cooldown = 1.1f, HitDelay = 0.3f,
                Projectiles = 3, Spread = 5f, ProjectileSpeed = 32f,
                Push = 15f, Noise = 25f
            };
            // The largest volley in the file. If all 10 projectiles hit one target, it takes 10 ×
            // (22 frost + 6 pierce) = 280 before modifiers.
            moder.Secondary = new AttackDef
            {
                Name = "Frost storm", Kind = AttackKind.Projectile,
                Hints = new[] { "breath", "spit", "shotgun", "cold" },
                Frost = 22f, Pierce = 6f, Stamina = 35f, Cooldown = 9f, HitDelay = 0.5f,
                Projectiles = 10, Spread = 16f, ProjectileSpeed = 30f,
                Push = 20f, Noise = 40f
            };
            moder.Features.Add("Flies like the Drake, but bigger, tougher and deadlier");
            moder.Features.Add("Immune to frost, no fall damage");
            Add(moder);

            FormDef fader = new FormDef();
            fader.Id = FormId.Fader;
            fader.Race = RaceId.Dragonborn;
            fader.Name = "Fader";
            fader.Prefab = "Fader";
            fader.Icon = "TrophyFader";
            fader.Blurb = "The fallen fire dragon of the Ashlands - a walking volcano.";
            fader.BaseHp = 180f;
            fader.Armor = 18f;
            fader.Speed = -0.15f;
            fader.Carry = 100f;
            fader.HealthRegen = 1.3f;
            fader.FallDamage = -1f;
            fader.CanDodge = false;
            // Fader is the only form with two Mods entries: fire Immune and frost Weak. Its
            // immunity also offsets the Dragonborn race's fire weakness, as that race's Weakness
            // text notes.
            fader.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Immune));
            fader.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Weak));
            fader.PassiveName = "Inferno aura";
            fader.PassiveText = "enemies within 6 m burn";
            fader.AuraRadius = 6f;
            fader.AuraDamage = 6f;
            fader.AuraType = HitData.DamageType.Fire;
            fader.UnlockKey = "defeated_fader";
            fader.UnlockText = "Defeat Fader to unlock";
            fader.Mouth = new Vector2(3.2f, 2.2f);
            fader.FxColor = DefHelpers.Rgb(1f, 0.38f, 0.06f);
            fader.FxColor2 = DefHelpers.Rgb(1f, 0.82f, 0.25f);
            fader.PowerEffects = new[] { "GP_Fader", "GP_Yagluth" };
            fader.Stride = 3f;
            fader.DefScale = 0.18f;
            fader.DefCamHeight = 2.5f;
            fader.DefCamDistance = 7f;
            // ToolTier, together with Chop and Pickaxe, appears only on Fader's Claw slam and
            // Troll's Smash. Troll's feature line ties this to felling trees and breaking rock.
            fader.Primary = new AttackDef
            {
                Name = "Claw slam", Kind = AttackKind.Melee,
                Hints = new[] { "claw", "slam", "stomp", "attack" },
                Blunt = 40f, Fire = 20f, Chop = 30f, Pickaxe = 30f, ToolTier = true,
                Stamina = 16f, Cooldown = 1.2f, HitDelay = 0.5f,
                Range = 3f, Radius = 3.2f,
                Push = 70f, Stagger = 2.5f, Noise = 35f
            };
            fader.Secondary = new AttackDef
            {
                Name = "Fire breath", Kind = AttackKind.Projectile,
                Hints = new[] { "breath", "flame", "fire", "meteor", "spit" },
                Fire = 34f, Stamina = 30f, Cooldown = 6f, HitDelay = 0.45f,
                Projectiles = 6, Spread = 12f, ProjectileSpeed = 26f,
                Push = 20f, Noise = 40f
            };
            fader.Features.Add("A grounded titan: huge health and armor, immune to fire");
            fader.Features.Add("Slow and weak to frost");
            Add(fader);

            // ---------------- Trollkin form ----------------
            FormDef troll = new FormDef();
            troll.Id = FormId.Troll;
            troll.Race = RaceId.Trollkin;
            troll.Name = "Troll";
            troll.Prefab = "Troll";
            troll.Icon = "TrophyForestTroll";
            troll.Blurb = "Big, blue and very angry.";
            troll.BaseHp = 100f;
            troll.Armor = 10f;
            troll.Speed = -0.1f;
            // A negative JumpUp lowers the jump. Troll is the only form with a negative value
            // here.
            troll.JumpUp = -0.3f;
            troll.Carry = 200f;
            troll.HealthRegen = 1.5f;
            troll.CanDodge = false;
            troll.PassiveName = "Troll regeneration";
            troll.PassiveText = "heals 2% of your max health every second";
            // Stored as a fraction of max health per second. With 100 max health this gives 0.02 ×
            // 100 = 2 health each second, as the passive text describes.
            troll.RegenPerSecond = 0.02f;
            troll.Mouth = new Vector2(1.2f, 2.4f);
            troll.FxColor = DefHelpers.Rgb(0.45f, 0.95f, 0.4f);
            troll.FxColor2 = DefHelpers.Rgb(0.2f, 0.5f, 0.85f);
            troll.PowerEffects = new[] { "GP_TheElder" };
            troll.Stride = 2.2f;
            troll.DefScale = 0.5f;
            troll.DefCamHeight = 1.2f;
            troll.DefCamDistance = 2.5f;
            troll.Primary = new AttackDef
            {
                Name = "Smash", Kind = AttackKind.Melee,
                Hints = new[] { "groundslam", "slam", "punch", "attack" },
                Blunt = 30f, Chop = 40f, Pickaxe = 40f, ToolTier = true,
                Stamina = 15f, Cooldown = 1.3f, HitDelay = 0.55f,
                Range = 2f, Radius = 2.6f,
                Push = 60f, Stagger = 2f, Noise = 30f
            };
            troll.Secondary = new AttackDef
            {
                Name = "Boulder throw", Kind = AttackKind.Projectile,
                Hints = new[] { "throw", "rock" },
                Blunt = 45f, Stamina = 20f, Cooldown = 5f, HitDelay = 0.6f,
                Projectiles = 1, ProjectileSpeed = 25f,
                Push = 50f, Stagger = 2f, Noise = 25f
            };
            troll.Features.Add("Lots of extra health and armor, +200 carry weight");
            troll.Features.Add("Smash fells trees and breaks rocks and ore");
            troll.Features.Add("A bit slower, cannot roll");
            Add(troll);

            // ---------------- Loxkin form ----------------
            FormDef lox = new FormDef();
            lox.Id = FormId.Lox;
            lox.Race = RaceId.Loxkin;
            lox.Name = "Lox";
            lox.Prefab = "Lox";
            lox.Icon = "TrophyLox";
            lox.Blurb = "A walking mountain of fur.";
            lox.BaseHp = 120f;
            lox.Armor = 14f;
            lox.Speed = -0.05f;
            lox.Carry = 400f;
            lox.HealthRegen = 1.3f;
            // Lox is the only form that disables jumping, which matches its "Cannot jump or roll"
            // line.
            lox.CanJump = false;
            lox.CanDodge = false;
            lox.Mods.Add(DefHelpers.Mod(HitData.DamageType.Blunt, HitData.DamageModifier.Resistant));
            lox.PassiveName = "Immovable";
            lox.PassiveText = "nothing can stagger you or knock you back";
            // Immovable is the flag behind "nothing can stagger you or knock you back". Only Lox
            // sets it.
            lox.Immovable = true;
            lox.Mouth = new Vector2(2f, 1.6f);
            lox.FxColor = DefHelpers.Rgb(1f, 0.75f, 0.32f);
            lox.FxColor2 = DefHelpers.Rgb(0.65f, 0.4f, 0.2f);
            lox.PowerEffects = new[] { "GP_TheElder", "GP_Bonemass" };
            lox.Stride = 2f;
            lox.DefScale = 0.6f;
            lox.DefCamHeight = 0.8f;
            lox.DefCamDistance = 2.5f;
            lox.Primary = new AttackDef
            {
                Name = "Headbutt", Kind = AttackKind.Melee,
                Hints = new[] { "bite", "attack" },
                Blunt = 30f, Stamina = 10f, Cooldown = 0.9f, HitDelay = 0.35f,
                Range = 2f, Radius = 1.8f,
                Push = 50f, Stagger = 1.5f, Noise = 20f
            };
            // This Stomp sets no Range, so it keeps AttackDef's default, whereas the other Stomps
            // write 0 out explicitly.
            lox.Secondary = new AttackDef
            {
                Name = "Stomp", Kind = AttackKind.Stomp,
                Hints = new[] { "stomp" },
                Blunt = 26f, Stamina = 25f, Cooldown = 6f, HitDelay = 0.5f,
                Radius = 4.2f,
                Push = 90f, Stagger = 3f, Noise = 35f, Note = "hits all around you"
            };
            lox.Features.Add("Huge health pool, resistant to blunt damage");
            lox.Features.Add("+400 carry weight - haul ore like a true beast of burden");
            lox.Features.Add("Cannot jump or roll");
            Add(lox);
        }

        /// <summary>
        /// Uses the indexer rather than Dictionary.Add, so a second form with the same Id silently
        /// replaces the first instead of throwing.
        /// </summary>
        private static void Add(FormDef f)
        {
            s_forms[f.Id] = f;
        }

        /// <summary>
        /// Every registered form gets four float entries in its own section. The Def values serve
        /// as defaults, and a value already saved in the config file takes precedence over them.
        /// The section name comes from the form's Name, so two forms sharing a Name would share
        /// entries; every Name in this file is distinct.
        /// </summary>
        internal static void BindConfig(BepInEx.Configuration.ConfigFile cfg)
        {
            foreach (FormDef f in s_forms.Values)
            {
                // For example, Fenring's section is named "4 - Visuals - Fenring".
                string s = "4 - Visuals - " + f.Name;
                f.CfgScale = cfg.Bind(s, "Model scale", f.DefScale, "Size of the beast model.");
                f.CfgOffsetY = cfg.Bind(s, "Model height offset", f.DefOffsetY, "Moves the beast model up or down (meters).");
                f.CfgCamHeight = cfg.Bind(s, "Camera height", f.DefCamHeight, "Extra camera height while in this form (meters).");
                f.CfgCamDistance = cfg.Bind(s, "Camera distance", f.DefCamDistance, "Extra camera distance while in this form (meters).");
            }
        }
    }

    /// <summary>
    /// Get matches on each entry's Id, so it finds a race wherever that race sits in the array.
    /// </summary>
    public static class Races
    {
        // In RaceId order (Get finds a race by Id): Human, Werewolf, Dragonborn, Trollkin, Loxkin.
        public static readonly RaceDef[] All =
        {
            new RaceDef
            {
                // Mods = { ... } in the entries below uses a collection initializer. It adds to
                // the list created by RaceDef's field initializer rather than replacing it. Human
                // sets no Mods and no Forms, so both stay empty.
                Id = RaceId.Human,
                Name = "Human",
                Tagline = "No beast in your blood - just stubborn Viking spirit.",
                Icon = "HelmetBronze",
                SkillGain = 0.2f,
                StaminaRegen = 1.15f,
                Carry = 50f,
                Gifts = new[] { "+20% faster skill gain", "+15% stamina regeneration", "+50 carry weight" },
                Weakness = new[] { "None" }
            },
            new RaceDef
            {
                Id = RaceId.Werewolf,
                Name = "Werewolf",
                Tagline = "Wolf blood runs in your veins. When the moon rises, so do you.",
                Icon = "TrophyFenring",
                Forms = new[] { FormId.Fenring, FormId.Wolf, FormId.Ulv, FormId.Cultist },
                Speed = 0.1f,
                RunStaminaDrain = -0.25f,
                Mods = { DefHelpers.Mod(HitData.DamageType.Spirit, HitData.DamageModifier.Weak) },
                Gifts = new[] { "+10% movement speed", "-25% stamina drain while running", "Moon-blessed: beast forms deal +25% damage at night" },
                Weakness = new[] { "Weak to spirit damage (silver)" }
            },
            new RaceDef
            {
                Id = RaceId.Dragonborn,
                Name = "Dragonborn",
                Tagline = "Dragon fire and dragon frost sleep beneath your skin.",
                Icon = "TrophyHatchling",
                Forms = new[] { FormId.Drake, FormId.Asksvin, FormId.Moder, FormId.Fader },
                FallDamage = -0.5f,
                ColdResistance = true,
                Mods = { DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant), DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Weak) },
                Gifts = new[] { "Resistant to frost - the cold cannot freeze you", "-50% fall damage" },
                Weakness = new[] { "Weak to fire (the Asksvin and Fader forms are immune)" }
            },
            new RaceDef
            {
                Id = RaceId.Trollkin,
                Name = "Trollkin",
                Tagline = "Big, thick-skinned and always hungry.",
                Icon = "TrophyForestTroll",
                Forms = new[] { FormId.Troll },
                HealthRegen = 1.5f,
                Carry = 75f,
                Mods = { DefHelpers.Mod(HitData.DamageType.Pierce, HitData.DamageModifier.Weak) },
                Gifts = new[] { "+50% health regeneration", "+75 carry weight" },
                Weakness = new[] { "Weak to pierce damage (arrows, spears)" }
            },
            new RaceDef
            {
                Id = RaceId.Loxkin,
                Name = "Loxkin",
                Tagline = "Born on the Plains. Slow to anger, impossible to stop.",
                Icon = "TrophyLox",
                Forms = new[] { FormId.Lox },
                Carry = 150f,
                StaminaRegen = 1.1f,
                Mods = { DefHelpers.Mod(HitData.DamageType.Poison, HitData.DamageModifier.Weak) },
                Gifts = new[] { "+150 carry weight", "+10% stamina regeneration" },
                Weakness = new[] { "Weak to poison" }
            }
        };

        /// <summary>
        /// A linear scan over the five entries. It returns the first race whose Id matches, or null
        /// when none does.
        /// </summary>
        public static RaceDef Get(RaceId id)
        {
            foreach (RaceDef r in All)
                if (r.Id == id) return r;
            return null;
        }
    }
}
