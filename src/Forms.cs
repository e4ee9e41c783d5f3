using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    /// <summary>One attack of a form: its cost, damage and what it looks like.</summary>
    public class AttackDef
    {
        public string Name;

        // Cost and timing.
        public float Stamina = 10f;
        public float Cooldown = 1f;
        /// <summary>
        /// Seconds from the start of the attack until its damage is applied.
        /// </summary>
        public float HitDelay = 0.3f;

        // The size of what is hit.
        public float Range = 1.5f;
        /// <summary>
        /// The area hit is a sphere of this radius centred Range metres ahead.
        /// </summary>
        public float Radius = 2f;

        // What it does.
        public AttackKind Kind;
        public bool UseTaunt;        // it may use a taunt or idle attack of the borrowed creature
        public float Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Poison, Spirit;
        public float Push = 20f;
        public float Stagger = 1f;
        public float Spread;         // projectiles: spread in degrees
        public int Projectiles = 1;
        public float ProjectileSpeed = 25f;
        public float Noise = 20f;
        public float LeapUp;
        public float LeapForward;
        /// <summary>
        /// When false, area hits use tool tier 0.
        /// </summary>
        public bool ToolTier;        // the tool tier rises with the bosses defeated

        // Which borrowed attack (by item name) this one uses. If none matches,
        // another of the creature's attacks is used.
        public string[] Hints = new string[0];
        public string Note;
    }

    /// <summary>
    /// One shapeshifting form - the creature assumed when the player shifts to
    /// this race. Mechanically this defines the health, the armour, the speed,
    /// the stamina economy, the movement and the attacks. Visually it defines
    /// which creature is borrowed and how it is scaled.
    /// </summary>
    public class FormDef
    {
        // Identity and the view of it.
        public FormId Id;
        public RaceId Race;          // the race this form belongs to
        public string Name, Prefab, Icon, Blurb;

        // The shown values are the defaults; the form's own settings hold the
        // player's configured values and are what the game uses.
        public float DefScale = 1f, DefOffsetY, DefCamHeight, DefCamDistance;
        internal BepInEx.Configuration.ConfigEntry<float> CfgScale, CfgOffsetY, CfgCamHeight, CfgCamDistance;
        /// <summary>
        /// Configured scale is clamped to 0.02..5; offsets are not clamped.
        /// </summary>
        public float Scale { get { return CfgScale != null ? Mathf.Clamp(CfgScale.Value, 0.02f, 5f) : DefScale; } }
        public float OffsetY { get { return CfgOffsetY != null ? CfgOffsetY.Value : DefOffsetY; } }
        public float CamHeight { get { return CfgCamHeight != null ? CfgCamHeight.Value : DefCamHeight; } }
        public float CamDistance { get { return CfgCamDistance != null ? Mathf.Max(0f, CfgCamDistance.Value) : DefCamDistance; } }

        // Vitality.
        public float BaseHp, Armor;
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        public List<HitData.DamageModPair> Mods = new List<HitData.DamageModPair>();

        // Movement and jump.
        public float Speed, JumpUp, JumpForward, Carry;
        public bool CanJump = true, CanDodge = true;

        // Stamina economy.
        public float RunStaminaDrain;
        public float FallDamage;

        // Passive and power.
        public string PassiveName, PassiveText;
        /// <summary>
        /// AuraDamage is applied on each call of Combat.Aura; AuraRadius 0 disables it.
        /// </summary>
        public float Lifesteal, RegenPerSecond, AuraRadius, AuraDamage;
        /// <summary>
        /// Fire, Poison and Lightning are honoured; any other type deals frost.
        /// </summary>
        public HitData.DamageType AuraType = HitData.DamageType.Frost;
        public bool Immovable, Frenzy, Flying;

        // Flight, if the form can fly.
        public float FlySpeed = 10f, FlyFastSpeed = 18f, FlyVertical = 7f;
        public float FlyHoverStamina = 2f, FlyMoveStamina = 4f, FlyFastStamina = 9f, TakeoffStamina = 8f;

        // Attacks.
        public AttackDef Primary, Secondary;

        // Where projectiles leave the model (forward, up), relative to its scale.
        public Vector2 Mouth = new Vector2(1.2f, 1.6f);

        // Effects.
        public List<string> Features = new List<string>();
        public Color FxColor = Color.white, FxColor2 = Color.gray;
        public string[] PowerEffects = new string[0];
        public float Stride = 1.6f;

        /// <summary>
        /// A form with no unlock key is always unlocked.
        /// </summary>
        public bool IsUnlocked { get { return string.IsNullOrEmpty(UnlockKey) || Progression.HasKey(UnlockKey); } }
        public string UnlockKey, UnlockText;
    }
}
