/*
 * Turns a player into a beast form and runs everything that form does: the morph key, attacks,
 * flight, passives, max health and camera. The copy on the local player does the gameplay work. It
 * publishes the form id and the flying and hidden flags to the player's ZDO. Every client's copy
 * reads those keys in SyncVisual, builds a Puppet creature model and switches off the player
 * model's renderers. An attack spends stamina and sets cooldowns, then broadcasts an RPC so every
 * client plays the animation and effects. It also queues a PendingHit, which ProcessPending
 * resolves locally after the attack's HitDelay. FlightFixedUpdate and SafeFallFixedUpdate are
 * per-physics-step entry points that drive the rigidbody while flying or falling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    public class NotRacesPlayer : MonoBehaviour
    {
        /// <summary>
        /// RPC name registered in Awake and invoked in TryAttack; the two uses must stay identical
        /// or remote clients never see attack effects.
        /// </summary>
        private const string RpcAttack = "NotRaces_Attack";

        /// <summary>
        /// Set each frame by whichever instance belongs to Player.m_localPlayer, and cleared in
        /// OnDestroy by that same instance.
        /// </summary>
        internal static NotRacesPlayer Local;
        private ZNetView m_nview;
        /// <summary>
        /// The first SyncVisual that finds a form different from the shown one plays no morph
        /// effect, so a player already transformed when first seen just appears in beast form.
        /// </summary>
        private bool m_firstSync = true;

        /// <summary>
        /// Hashed ZDO keys. The form is stored as an int with 0 meaning none; flying and hidden are
        /// bools. Only the owner writes them, through SetZdoInt and SetZdoBool, while every client
        /// reads them.
        /// </summary>
        internal static readonly int ZForm = "notraces_form".GetStableHashCode();
        internal static readonly int ZFly = "notraces_fly".GetStableHashCode();
        internal static readonly int ZHidden = "notraces_hidden".GetStableHashCode();

        internal Player Player { get; private set; }
        internal FormId Form { get; private set; }
        /// <summary>
        /// Form's BaseHp times Progression.HealthScale of the defeated-boss count, computed in
        /// Morph and reset to 0 in Revert.
        /// </summary>
        internal float HpBonus { get; private set; }
        internal bool IsFlying => m_flying;

        // ---------------------------------------------------------------- puppet visual

        private FormId m_shownForm;
        /// <summary>
        /// Creature model shown for m_shownForm on this client; null while untransformed or when
        /// Puppet.Create returned nothing.
        /// </summary>
        private Puppet m_puppet;
        /// <summary>
        /// Only renderers this component switched off are recorded, so ShowPlayerModel re-enables
        /// exactly those and leaves renderers that were already off alone.
        /// </summary>
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        /// <summary>
        /// Shared scratch list to avoid allocating on every scan; it is cleared before and after
        /// each use in HidePlayerModel.
        /// </summary>
        private static readonly List<Renderer> s_tmpRenderers = new List<Renderer>();
        /// <summary>
        /// Time left until AnimatePuppet does a full renderer rescan of the player model again
        /// (every 0.25 s).
        /// </summary>
        private float m_rescanTimer;
        private Vector3 m_lastPos;
        /// <summary>
        /// Smoothed world velocity and turn rate fed to Puppet.Animate; reset whenever a new puppet
        /// is created.
        /// </summary>
        private Vector3 m_vel;
        private float m_lastYaw;
        private float m_turn;
        private float m_passiveFxTimer;
        private bool m_puppetHidden;
        /// <summary>
        /// Attack requests read every LocalUpdate while transformed; primary wins when both are
        /// set, and both are cleared on every morph and revert.
        /// </summary>
        internal bool WantPrimary;
        internal bool WantSecondary;

        // ---------------------------------------------------------------- local state

        private bool m_flying;
        /// <summary>
        /// True once flight stamina ran out; flight then continues as a forced descent until
        /// StopFlying.
        /// </summary>
        private bool m_gliding;
        /// <summary>
        /// Set by Revert when leaving a flying form in the air; SafeFallFixedUpdate then caps the
        /// fall speed until the player lands.
        /// </summary>
        private bool m_safeFall;
        /// <summary>
        /// Takeoff time, used to block automatic landing during the first 0.7 s of flight.
        /// </summary>
        private float m_flyStart;
        /// <summary>
        /// Smoothed flight velocity written straight to the rigidbody each physics step.
        /// </summary>
        private Vector3 m_flightVel;
        /// <summary>
        /// Seconds since leaving the ground; takeoff needs more than 0.12 s so the jump that leaves
        /// the ground does not also start flight.
        /// </summary>
        private float m_airTime;

        /// <summary>
        /// Per-attack cooldowns, index 0 primary and 1 secondary, counted down in LocalUpdate.
        /// </summary>
        private readonly float[] m_cooldown = new float[2];
        /// <summary>
        /// Shared lockout between any two attacks, so a fresh morph or quick alternation cannot
        /// fire both at once.
        /// </summary>
        private float m_globalCooldown;
        private float m_passiveTimer;
        private float m_regenTimer;
        private float m_auraTimer;
        private float m_effectCheckTimer;
        /// <summary>
        /// The first unlock check runs 3 s after this component starts; later checks run every 5 s.
        /// </summary>
        private float m_unlockTimer = 3f;
        /// <summary>
        /// Last attached state written to ZHidden, so the ZDO is written only when that state
        /// changes.
        /// </summary>
        private bool m_hiddenSent;

        /// <summary>
        /// Tap versus hold on the morph key: a release before HoldTime toggles the form, while
        /// holding for HoldTime cycles forms once.
        /// </summary>
        private bool m_keyHeld;
        private bool m_keyHandled;
        private float m_keyTime;
        private const float HoldTime = 0.35f;

        /// <summary>
        /// Frenzy stacks from 0 to 3, added by hits in OnHitCreatures and reset when m_frenzyTimer
        /// runs out 3 s after the last hit.
        /// </summary>
        private int m_frenzy;
        private float m_frenzyTimer;

        /// <summary>
        /// Camera amounts added by ApplyCamera plus the old max distance, kept so RestoreCamera can
        /// undo exactly its own change.
        /// </summary>
        private float m_camMaxApplied;
        private float m_camDistApplied;
        private float m_camOriginalMax;

        /// <summary>
        /// An attack waiting for its hit moment. It is stamped with the form that made it, so it is
        /// dropped if the form changes first.
        /// </summary>
        private struct PendingHit
        {
            public float Time;
            public int Index;
            public FormId Form;
        }

        private readonly List<PendingHit> m_pending = new List<PendingHit>();
        /// <summary>
        /// Died skips removing the form's status effect and recomputing max health; only Manual
        /// prints a message.
        /// </summary>
        private enum RevertReason { Manual, Expired, Attached, Died, Silent }

        // ---------------------------------------------------------------- lifecycle

        private void Awake()
        {
            // The RPC handler is registered here, once per instance, before any client can invoke
            // it.
            Player = GetComponent<Player>();
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null)
            {
                m_nview.Register<int>(RpcAttack, RPC_Attack);
            }
            m_lastPos = transform.position;
            m_lastYaw = transform.eulerAngles.y;
        }

        /// <summary>
        /// Guard used by Update, RPC_Attack and the ZDO setters: the player, network view and ZDO
        /// must all exist.
        /// </summary>
        private bool Valid => Player != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
        private bool IsLocal => Player != null && Player == Player.m_localPlayer;

        /// <summary>
        /// Gameplay runs only on the local player's instance, while visual sync runs on every
        /// client. Each part has its own try/catch, so an exception in one does not stop the other.
        /// </summary>
        private void Update()
        {
            if (!Valid)
            {
                return;
            }
            if (IsLocal)
            {
                Local = this;
                try { LocalUpdate(Time.deltaTime); }
                catch (System.Exception e) { Util.LogOnce("local-update", e); }
            }
            try { SyncVisual(); }
            catch (System.Exception e) { Util.LogOnce("sync-visual", e); }
        }

        /// <summary>
        /// Runs after every Update of the frame, so the puppet is posed from this frame's final
        /// position and rotation.
        /// </summary>
        private void LateUpdate()
        {
            if (m_puppet == null || Player == null)
            {
                return;
            }
            try { AnimatePuppet(Time.deltaTime); }
            catch (System.Exception e) { Util.LogOnce("animate-puppet", e); }
        }

        /// <summary>
        /// Only the local instance touched the camera, so only it restores the camera; the puppet
        /// is destroyed on every client.
        /// </summary>
        private void OnDestroy()
        {
            if (Local == this)
            {
                RestoreCamera();
                Local = null;
            }
            if (m_puppet != null)
            {
                m_puppet.Destroy();
                m_puppet = null;
            }
        }

        /// <summary>
        /// No input while the race menu is open or the player is missing; an exception from
        /// TakeInput also counts as no input.
        /// </summary>
        internal bool InputAllowed()
        {
            if (RaceMenu.IsOpen || Player == null)
            {
                return false;
            }
            try { return Player.TakeInput(); }
            catch { return false; }
        }

        /// <summary>
        /// The race passive is re-checked once per second while alive. Then cooldowns tick, the
        /// morph key and unlocks are handled and frenzy decays. Untransformed players stop after
        /// draining the pending queue. A transformed player whose form is unknown or who has died
        /// is reverted with Died before anything else runs.
        /// </summary>
        private void LocalUpdate(float dt)
        {
            RaceId race = RaceStore.GetRace(Player);

            m_passiveTimer -= dt;
            if (m_passiveTimer <= 0f)
            {
                m_passiveTimer = 1f;
                if (!Player.IsDead())
                {
                    StatusEffects.EnsurePassive(Player, race);
                }
            }

            for (int i = 0; i < m_cooldown.Length; i++)
            {
                if (m_cooldown[i] > 0f) { m_cooldown[i] -= dt; }
            }
            if (m_globalCooldown > 0f) { m_globalCooldown -= dt; }

            bool input = InputAllowed();

            MorphKey(race, input, dt);
            CheckUnlocks(race, dt);

            if (m_frenzyTimer > 0f)
            {
                m_frenzyTimer -= dt;
                if (m_frenzyTimer <= 0f)
                {
                    m_frenzy = 0;
                }
            }

            if (Form == FormId.None)
            {
                ProcessPending();
                return;
            }
            FormDef form = Forms.Get(Form);
            if (form == null || Player.IsDead())
            {
                Revert(RevertReason.Died);
                return;
            }

            // Attaching hides the puppet on every client through ZHidden and ends active flight;
            // detaching shows the puppet again.
            bool attached = Player.IsAttached();
            if (attached != m_hiddenSent)
            {
                m_hiddenSent = attached;
                SetZdoBool(ZHidden, attached);
                if (attached && m_flying)
                {
                    StopFlying();
                }
            }

            SyncFormEffect(form, dt);
            Passives(form, dt);

            // No attacks while attached or in placement mode.
            if (input && !attached && !Player.InPlaceMode())
            {
                if (WantPrimary)
                {
                    TryAttack(0, form);
                }
                else if (WantSecondary)
                {
                    TryAttack(1, form);
                }
            }

            // Takeoff is a second jump press in mid-air. For example, if the player jumps and
            // presses jump again 0.2 s later, m_airTime is above 0.12 and TryTakeoff runs. Any
            // frame on the ground resets the counter.
            if (form.Flying && !m_flying && !attached)
            {
                m_airTime = Player.IsOnGround() ? 0f : m_airTime + dt;
                if (input && m_airTime > 0.12f)
                {
                    if (Util.ButtonDown("Jump") || Util.ButtonDown("JoyJump") || Util.KeyDown(KeyCode.Space))
                    {
                        TryTakeoff(form);
                    }
                }
            }
            ProcessPending();
        }

        // ---------------------------------------------------------------- input

        private void MorphKey(RaceId race, bool input, float dt)
        {
            // Losing input cancels a hold with no action. Holding for 0.5 s calls CycleForm once
            // at 0.35 s, and the release then does nothing because m_keyHandled is set. A 0.2 s
            // tap calls ToggleMorph on release.
            KeyCode key = NotRacesPlugin.MorphKey.Value;
            if (!input)
            {
                m_keyHeld = false;
                return;
            }
            if (Util.KeyDown(key))
            {
                m_keyHeld = true;
                m_keyHandled = false;
                m_keyTime = 0f;
                return;
            }
            if (!m_keyHeld)
            {
                return;
            }
            if (Util.Key(key))
            {
                m_keyTime += dt;
                if (!m_keyHandled && m_keyTime >= HoldTime)
                {
                    m_keyHandled = true;
                    CycleForm(race);
                }
                return;
            }
            m_keyHeld = false;
            if (!m_keyHandled)
            {
                ToggleMorph(race);
            }
        }

        /// <summary>
        /// Races without forms fall through to ToggleMorph for its messages. If no other unlocked
        /// form exists, the player is told the first locked form's unlock text. Otherwise the next
        /// form becomes the preference. A transformed player switches to it at once; an
        /// untransformed player is only told about it.
        /// </summary>
        private void CycleForm(RaceId race)
        {
            RaceDef r = Races.Get(race);
            if (r == null || r.Forms.Length == 0)
            {
                ToggleMorph(race);
                return;
            }
            // While untransformed, cycling starts from the stored active form rather than from
            // None.
            FormId current = Form != FormId.None ? Form : RaceStore.GetActiveForm(Player, r);
            FormId next = RaceStore.NextUnlockedForm(r, current);
            if (next == current || next == FormId.None)
            {
                FormDef locked = null;
                foreach (FormId id in r.Forms)
                {
                    FormDef candidate = Forms.Get(id);
                    if (candidate != null && !candidate.IsUnlocked)
                    {
                        locked = candidate;
                        break;
                    }
                }
                Util.Message(Player, locked != null
                    ? "No other form yet - " + locked.Name + ": " + locked.UnlockText + "."
                    : "You have only one beast form.", false);
                return;
            }
            // The preference is saved before the attached and placement check, so the choice
            // persists even when the live swap is skipped.
            RaceStore.SetPreferredForm(Player, next);
            FormDef f = Forms.Get(next);
            if (Form != FormId.None)
            {
                if (Player.IsAttached() || Player.InPlaceMode())
                {
                    return;
                }
                // Silent revert then Morph: each step reapplies max health at the current health
                // fraction, so the player keeps the same percentage across the swap.
                Revert(RevertReason.Silent);
                Morph(f);
            }
            else
            {
                Util.Message(Player, "Beast form: " + f.Name + " - tap " + Util.KeyName(NotRacesPlugin.MorphKey.Value) + " to transform.", false);
            }
        }

        /// <summary>
        /// Locked or unknown forms are ignored. The form is swapped live only when the player is in
        /// a different form, not attached and alive; otherwise the new preference is just
        /// announced.
        /// </summary>
        internal void SelectForm(FormId id)
        {
            FormDef f = Forms.Get(id);
            if (f == null || !f.IsUnlocked)
            {
                return;
            }
            RaceStore.SetPreferredForm(Player, id);
            if (Form != FormId.None && Form != id && !Player.IsAttached() && !Player.IsDead())
            {
                Revert(RevertReason.Silent);
                Morph(f);
                return;
            }
            Util.Message(Player, "Your beast form is now the " + f.Name + ".", false);
        }

        /// <summary>
        /// Throttled to every 5 s. Only races with at least two forms are checked, and only forms
        /// with an unlock key that are now unlocked. A message is shown for each form where
        /// RaceStore.MarkSeen returns true.
        /// </summary>
        private void CheckUnlocks(RaceId race, float dt)
        {
            m_unlockTimer -= dt;
            if (m_unlockTimer > 0f)
            {
                return;
            }
            m_unlockTimer = 5f;
            RaceDef r = Races.Get(race);
            if (r == null || r.Forms.Length < 2)
            {
                return;
            }
            foreach (FormId id in r.Forms)
            {
                FormDef f = Forms.Get(id);
                if (f == null || string.IsNullOrEmpty(f.UnlockKey) || !f.IsUnlocked)
                {
                    continue;
                }
                if (RaceStore.MarkSeen(Player, id))
                {
                    Util.Message(Player, "New beast form unlocked: " + f.Name + "! Hold " + Util.KeyName(NotRacesPlugin.MorphKey.Value) + " to switch forms.", true);
                }
            }
        }

        /// <summary>
        /// Reverts if transformed. Otherwise it checks in turn: race chosen, race has forms, player
        /// able to transform, form known and unlocked. Each failed check shows its own message,
        /// except an unknown form, which returns with no message.
        /// </summary>
        private void ToggleMorph(RaceId race)
        {
            if (Form != FormId.None)
            {
                Revert(RevertReason.Manual);
                return;
            }
            RaceDef r = Races.Get(race);
            if (r == null)
            {
                Util.Message(Player, "Choose your bloodline first - press " + Util.KeyName(NotRacesPlugin.MenuKey.Value), true);
                return;
            }
            if (r.Forms.Length == 0)
            {
                Util.Message(Player, "Humans have no beast form - but they learn faster than anyone.", false);
                return;
            }
            if (Player.IsDead() || Player.IsAttached() || Player.InCutscene() || Player.IsTeleporting() || Player.InPlaceMode())
            {
                Util.Message(Player, "You cannot transform right now.", false);
                return;
            }
            FormDef form = Forms.Get(RaceStore.GetActiveForm(Player, r));
            if (form == null)
            {
                return;
            }
            if (!form.IsUnlocked)
            {
                Util.Message(Player, form.UnlockText ?? "This form is still locked.", false);
                return;
            }
            Morph(form);
        }

        // ---------------------------------------------------------------- morph

        private void Morph(FormDef form)
        {
            // The health fraction is read before anything changes so ApplyMaxHealth can keep it.
            // For example, 30 of 60 HP gives 0.5, and with a new maximum of 100 the player ends at
            // 50.
            float pct = HealthPercent();
            int bosses = Progression.Bosses();
            Form = form.Id;
            HpBonus = form.BaseHp * Progression.HealthScale(bosses);
            // Cooldowns are cleared but a 0.4 s global lockout applies, so a held attack request
            // cannot fire on the morph frame itself.
            m_cooldown[0] = m_cooldown[1] = 0f;
            m_globalCooldown = 0.4f;
            m_pending.Clear();
            m_flying = false;
            m_gliding = false;
            // Pending safe-fall protection survives the morph only while still airborne.
            m_safeFall = m_safeFall && !Player.IsOnGround();
            // Status-effect checks and regen first run after 1 s and the aura after 0.5 s.
            m_effectCheckTimer = 1f;
            m_regenTimer = 1f;
            m_auraTimer = 0.5f;
            m_frenzy = 0;
            m_frenzyTimer = 0f;
            // Cleared so the next attached state is published fresh for the new form.
            m_hiddenSent = false;
            WantPrimary = WantSecondary = false;

            StatusEffects.AddForm(Player, form, bosses);
            // Publishing the form id makes every client rebuild its puppet in SyncVisual; fly and
            // hidden start false.
            SetZdoInt(ZForm, (int)form.Id);
            SetZdoBool(ZFly, false);
            SetZdoBool(ZHidden, false);

            ApplyMaxHealth(pct);
            ApplyCamera(form);
            Util.Message(Player, "You become a " + form.Name + "!", true);
        }

        /// <summary>
        /// Health fraction, airborne state and flight state are captured before any field is
        /// cleared, because the later steps need them.
        /// </summary>
        private void Revert(RevertReason reason)
        {
            FormDef old = Forms.Get(Form);
            FormId oldId = Form;
            float pct = HealthPercent();
            bool drop = !Player.IsOnGround();
            bool wasFlying = m_flying || m_gliding;
            if (m_flying)
            {
                StopFlying();
            }
            m_gliding = false;
            Form = FormId.None;
            HpBonus = 0f;
            m_pending.Clear();
            WantPrimary = WantSecondary = false;

            // A dead player keeps the form's status effect and max health here. Every revert still
            // clears the ZDO keys, frenzy and camera.
            if (reason != RevertReason.Died)
            {
                // Leaving a flying form while airborne or in flight turns on safe fall, so the
                // player does not drop at full speed.
                if (old != null && old.Flying && (wasFlying || drop))
                {
                    m_safeFall = true;
                }
                StatusEffects.RemoveForm(Player, oldId);
                ApplyMaxHealth(pct);
            }
            SetZdoInt(ZForm, 0);
            SetZdoBool(ZFly, false);
            SetZdoBool(ZHidden, false);
            m_hiddenSent = false;
            m_frenzy = 0;
            RestoreCamera();
            if (reason == RevertReason.Manual)
            {
                Util.Message(Player, "You return to your normal shape.", false);
            }
        }

        /// <summary>
        /// Reverts any form silently, then replaces every status effect with the new race's
        /// passive. The passive timer is reset so the next periodic re-check comes 1 s later.
        /// </summary>
        internal void ChangeRace(RaceId race)
        {
            if (Form != FormId.None)
            {
                Revert(RevertReason.Silent);
            }
            StatusEffects.RemoveAll(Player);
            RaceStore.SetRace(Player, race);
            StatusEffects.EnsurePassive(Player, race);
            m_passiveTimer = 1f;

            RaceDef r = Races.Get(race);
            if (r == null)
            {
                Util.Message(Player, "Your bloodline has been forgotten.", true);
                return;
            }
            if (r.Forms.Length == 0)
            {
                Util.Message(Player, "You stay proudly Human.", true);
                return;
            }
            Util.Message(Player, "The " + r.Name + " bloodline awakens in you!", true);
            Util.Message(Player, "Press " + Util.KeyName(NotRacesPlugin.MorphKey.Value) + " to transform.", false);
        }

        // ---------------------------------------------------------------- max health

        private float HealthPercent()
        {
            // Returns current over max health clamped to 0..1, or 1 when max is zero or the read
            // throws.
            try
            {
                float max = Player.GetMaxHealth();
                return max > 0f ? Mathf.Clamp01(Player.GetHealth() / max) : 1f;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Sets max health to the food total and health to pct of it, clamped to at least 1. For
        /// example, pct 0.5 with 80 food HP gives 40, and pct 0 gives 1. Nothing changes when dead
        /// or when the food total is not positive.
        /// </summary>
        private void ApplyMaxHealth(float pct)
        {
            try
            {
                if (Player.IsDead())
                {
                    return;
                }
                Player.GetTotalFoodValue(out float hp, out _, out _);
                if (hp <= 0f)
                {
                    return;
                }
                Player.SetMaxHealth(hp, true);
                Player.SetHealth(Mathf.Clamp(pct * hp, 1f, hp));
            }
            catch (System.Exception e) { Util.LogOnce("maxhealth", e); }
        }

        /// <summary>
        /// Once per second, re-adds the form's status effect if it is no longer on the player.
        /// </summary>
        private void SyncFormEffect(FormDef form, float dt)
        {
            m_effectCheckTimer -= dt;
            if (m_effectCheckTimer > 0f)
            {
                return;
            }
            m_effectCheckTimer = 1f;
            if (StatusEffects.GetForm(Player, form.Id) == null)
            {
                StatusEffects.AddForm(Player, form, Progression.Bosses());
            }
        }

        // ---------------------------------------------------------------- passives

        private void Passives(FormDef form, float dt)
        {
            // RegenPerSecond is a fraction of max health applied once per second. For example, max
            // 200 at 0.02 heals 4 HP per tick, only while below max. The aura fires every 1.5 s
            // unless attached.
            if (form.RegenPerSecond > 0f)
            {
                m_regenTimer -= dt;
                if (m_regenTimer <= 0f)
                {
                    m_regenTimer = 1f;
                    float max = Player.GetMaxHealth();
                    if (Player.GetHealth() < max)
                    {
                        Player.Heal(max * form.RegenPerSecond, false);
                    }
                }
            }
            if (form.AuraRadius > 0f)
            {
                m_auraTimer -= dt;
                if (m_auraTimer <= 0f)
                {
                    m_auraTimer = 1.5f;
                    if (!Player.IsAttached())
                    {
                        Combat.Aura(Player, form);
                    }
                }
            }
        }

        /// <summary>
        /// Each damaging hit in a frenzy form adds a stack (capped at 3) and restarts the 3 s
        /// timer; the pulse grows from 10 to 14 to 18 particles. Lifesteal heals damage times
        /// Lifesteal, capped at 20% of max health. For example, 50 damage at 0.1 heals 5. Heals
        /// under 0.5 or at full health are skipped.
        /// </summary>
        internal void OnHitCreatures(float damage)
        {
            FormDef form = Forms.Get(Form);
            if (form == null || damage <= 0f)
            {
                return;
            }
            if (form.Frenzy)
            {
                m_frenzy = Mathf.Min(3, m_frenzy + 1);
                m_frenzyTimer = 3f;
                MorphFx.Pulse(transform.position + Vector3.up * 1.2f, form.FxColor, form.FxColor2, 0.4f, 6 + 4 * m_frenzy, true);
            }
            if (form.Lifesteal > 0f)
            {
                float max = Player.GetMaxHealth();
                float heal = Mathf.Min(damage * form.Lifesteal, max * 0.2f);
                if (heal >= 0.5f && Player.GetHealth() < max)
                {
                    Player.Heal(heal, true);
                    MorphFx.Pulse(transform.position + Vector3.up * 1.2f, form.FxColor, form.FxColor2, 0.5f, 18, true);
                }
            }
        }

        // ---------------------------------------------------------------- attacks

        private void TryAttack(int index, FormDef form)
        {
            // Blocked by either cooldown, swimming or stagger, and for leaps by being off the
            // ground.
            AttackDef def = index == 0 ? form.Primary : form.Secondary;
            if (def == null || m_cooldown[index] > 0f || m_globalCooldown > 0f)
            {
                return;
            }
            if (Player.IsSwimming() || Player.IsStaggering())
            {
                return;
            }
            if (def.Kind == AttackKind.Leap && !Player.IsOnGround())
            {
                return;
            }
            // Too little stamina flashes the bar and puts a 0.3 s cooldown on that slot, so a held
            // request does not retry every frame.
            if (!Player.HaveStamina(def.Stamina))
            {
                try
                {
                    if (Hud.instance != null)
                    {
                        Hud.instance.StaminaBarEmptyFlash();
                    }
                }
                catch { }
                m_cooldown[index] = 0.3f;
                return;
            }

            Player.UseStamina(def.Stamina);
            // Each frenzy stack cuts cooldowns by 15%. At 3 stacks boost is 0.55, so a 2 s
            // cooldown becomes 1.1 s and the global lockout becomes min(0.35, 2) times 0.55, about
            // 0.19 s.
            float boost = form.Frenzy ? 1f - 0.15f * m_frenzy : 1f;
            m_cooldown[index] = def.Cooldown * boost;
            m_globalCooldown = Mathf.Min(HoldTime, def.Cooldown) * boost;

            if (def.Kind == AttackKind.Leap)
            {
                Vector3 vel = transform.forward * def.LeapForward + Vector3.up * def.LeapUp;
                // The altitude record is reset to the current height just before the leap impulse.
                Player.m_maxAirAltitude = transform.position.y;
                Player.ForceJump(vel, false);
            }

            // The RPC reaches every client, this one included, for animation and effects only.
            // Damage comes from the local pending hit.
            m_nview.InvokeRPC(ZNetView.Everybody, RpcAttack, index);
            m_pending.Add(new PendingHit { Time = Time.time + def.HitDelay, Index = index, Form = Form });
            Player.AddNoise(def.Noise);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Every due entry is removed. It is
        /// executed only if its form still matches the current one, and any exception is logged
        /// under a key built from the form and index.
        /// </summary>
        private void ProcessPending()
        {
            for (int i = m_pending.Count - 1; i >= 0; i--)
            {
                PendingHit p = m_pending[i];
                if (Time.time < p.Time)
                {
                    continue;
                }
                m_pending.RemoveAt(i);
                if (p.Form != Form)
                {
                    continue;
                }
                FormDef form = Forms.Get(p.Form);
                AttackDef def = form == null ? null : p.Index == 0 ? form.Primary : form.Secondary;
                try { Combat.Execute(this, Player, form, def, p.Index); }
                catch (System.Exception e) { Util.LogOnce("attack-" + p.Form + p.Index, e); }
            }
        }

        // ---------------------------------------------------------------- effects sync

        private void RPC_Attack(long sender, int index)
        {
            // Runs on every client except headless ones. The form is read from the ZDO because
            // remote copies never set Form locally.
            if (!Valid || NotRacesPlugin.Headless)
            {
                return;
            }
            FormId form = (FormId)m_nview.GetZDO().GetInt(ZForm, 0);
            FormDef d = Forms.Get(form);
            if (d == null)
            {
                return;
            }
            AttackDef def = index == 0 ? d.Primary : d.Secondary;
            if (def == null)
            {
                return;
            }
            CreatureInfo info = Creatures.Get(form);
            CreatureAttack ca = info != null ? info.GetAttack(index) : null;

            // Animation names are tried in order: the creature's picked animation, its attack
            // animation, that name with "0", and finally a generic "attack".
            if (m_puppet != null)
            {
                bool done = false;
                if (ca != null && ca.Attack != null)
                {
                    done = m_puppet.Trigger(ca.PickAnimation())
                        || m_puppet.Trigger(ca.Attack.m_attackAnimation)
                        || m_puppet.Trigger(ca.Attack.m_attackAnimation + "0");
                }
                if (!done)
                {
                    m_puppet.Trigger("attack");
                }
            }

            if (ca == null)
            {
                return;
            }
            float scale = d.Scale;
            Vector3 at = transform.position + Vector3.up * 1f;
            if (ca.Attack != null)
            {
                Fx.Play(ca.Attack.m_startEffect, at, transform.rotation, transform, scale, Fx.MaxLifetime);
            }
            if (ca.Item != null && ca.Item.m_shared != null)
            {
                Fx.Play(ca.Item.m_shared.m_startEffect, at, transform.rotation, transform, scale, Fx.MaxLifetime);
            }
            // Trigger effects are delayed by the same HitDelay as the local PendingHit, so the
            // visuals line up with when damage is applied.
            StartCoroutine(TriggerEffectsLater(ca, def.HitDelay, scale));
        }

        private System.Collections.IEnumerator TriggerEffectsLater(CreatureAttack ca, float delay, float scale)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, delay));
            // this == null uses Unity's destroyed-object check, so the coroutine stops if the
            // component was destroyed during the wait.
            if (ca == null || this == null)
            {
                yield break;
            }
            Vector3 at = transform.position + transform.forward * 1f + Vector3.up * 1f;
            if (ca.Attack != null)
            {
                Fx.Play(ca.Attack.m_triggerEffect, at, transform.rotation, transform, scale, Fx.MaxLifetime);
            }
            if (ca.Item != null && ca.Item.m_shared != null)
            {
                Fx.Play(ca.Item.m_shared.m_triggerEffect, at, transform.rotation, transform, scale, Fx.MaxLifetime);
            }
        }

        // ---------------------------------------------------------------- flight

        private void TryTakeoff(FormDef form)
        {
            // Takeoff costs TakeoffStamina times the configured multiplier; for example, 20 at 1.5
            // costs 30. Swimming, being attached and being encumbered all block it.
            if (Player.InLiquidSwimDepth() || Player.IsAttached())
            {
                return;
            }
            if (Player.IsEncumbered())
            {
                Util.Message(Player, "You are too heavy to fly!", false);
                return;
            }
            float cost = form.TakeoffStamina * NotRacesPlugin.FlightStaminaMultiplier.Value;
            if (!Player.HaveStamina(cost))
            {
                try
                {
                    if (Hud.instance != null)
                    {
                        Hud.instance.StaminaBarEmptyFlash();
                    }
                }
                catch { }
                return;
            }
            Player.UseStamina(cost);
            m_flying = true;
            m_gliding = false;
            m_safeFall = false;
            m_flyStart = Time.time;
            // Current horizontal momentum is kept, but vertical speed is raised to at least 5 so
            // the takeoff always lifts.
            Vector3 vel = Player.m_body != null ? Player.m_body.linearVelocity : Vector3.zero;
            vel.y = Mathf.Max(vel.y, 5f);
            m_flightVel = vel;
            SetZdoBool(ZFly, true);
        }

        /// <summary>
        /// Gravity is turned back on because FlightFixedUpdate switches it off every physics step.
        /// The altitude record is reset to the current height, and the flag is published for other
        /// clients.
        /// </summary>
        private void StopFlying()
        {
            if (!m_flying)
            {
                return;
            }
            m_flying = false;
            m_gliding = false;
            if (Player.m_body != null)
            {
                Player.m_body.useGravity = true;
            }
            Player.m_maxAirAltitude = transform.position.y;
            SetZdoBool(ZFly, false);
        }

        private bool GroundBelow(float distance)
        {
            // The ray starts 0.3 above the feet and is 0.3 + distance long, so it finds ground
            // within distance below the feet, ignoring triggers.
            return Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.3f + distance, Combat.GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns true whenever it drove the body this step, including the step it lands. It
        /// returns false when not flying, or after ending flight because of death, attaching, deep
        /// water, debug fly, teleporting or a missing body or form.
        /// </summary>
        internal bool FlightFixedUpdate(float dt)
        {
            if (!m_flying)
            {
                return false;
            }
            Player p = Player;
            Rigidbody body = p.m_body;
            FormDef form = Forms.Get(Form);
            if (body == null || form == null || !form.Flying || p.IsDead() || p.IsAttached()
                || p.InLiquidSwimDepth() || p.IsDebugFlying() || p.IsTeleporting())
            {
                StopFlying();
                return false;
            }

            bool input = InputAllowed();
            bool ascend = input && (Util.Button("Jump") || Util.Button("JoyJump") || Util.Key(KeyCode.Space));
            bool sink = input && (Util.Button("Crouch") || Util.Button("JoyCrouch") || Util.Key(KeyCode.LeftControl));
            bool fast = input && p.m_run;

            // The look direction may pitch up or down, while flat is its horizontal heading,
            // falling back to the transform's forward when the look is vertical or unset.
            Vector3 look = p.m_lookDir.sqrMagnitude > 0.001f ? p.m_lookDir.normalized : transform.forward;
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            if (flat.sqrMagnitude < 0.001f) { flat = transform.forward; }
            flat.Normalize();

            // The forward part of the move input follows the full look direction and the sideways
            // part stays horizontal. For example, looking 30 degrees up with full forward input
            // gives desired equal to look, which climbs at 0.5.
            Vector3 move = input ? p.m_moveDir : Vector3.zero;
            move.y = 0f;
            float along = Vector3.Dot(move, flat);
            Vector3 cross = move - flat * along;
            Vector3 desired = look * along + cross;
            // Clamped to length 1 so diagonal input is no faster than straight input.
            if (desired.sqrMagnitude > 1f) { desired.Normalize(); }
            float vert = (ascend ? 1f : 0f) - (sink ? 1f : 0f);

            Vector3 target;
            if (!m_gliding)
            {
                float speed = fast ? form.FlyFastSpeed : form.FlySpeed;
                target = desired * speed + Vector3.up * (vert * form.FlyVertical);
                // Stamina is charged per second at the move or fast rate when moving or climbing,
                // otherwise at the hover rate, scaled by the multiplier and dt. Running short
                // switches to gliding for the rest of the flight.
                float cost = (desired.sqrMagnitude > 0.01f || vert > 0f) ? (fast ? form.FlyFastStamina : form.FlyMoveStamina) : form.FlyHoverStamina;
                cost *= NotRacesPlugin.FlightStaminaMultiplier.Value * dt;
                if (cost > 0f)
                {
                    if (p.HaveStamina(cost))
                    {
                        p.UseStamina(cost);
                    }
                    else
                    {
                        m_gliding = true;
                        Util.Message(p, "Your wings are exhausted - gliding down!", false);
                    }
                }
            }
            else
            {
                // Gliding moves at 70% of FlySpeed and descends at 3.5 m/s, or 7 m/s while holding
                // sink.
                Vector3 glide = desired;
                glide.y = 0f;
                target = glide * (form.FlySpeed * 0.7f);
                target.y = sink ? -7f : -3.5f;
            }

            // Frame-rate-independent smoothing toward the target at rate 3.5: about 63% of a
            // change is covered in 0.29 s, or about 0.068 of the gap per step at dt 0.02.
            m_flightVel = Vector3.Lerp(m_flightVel, target, 1f - Mathf.Exp(-3.5f * dt));
            body.useGravity = false;
            body.linearVelocity = m_flightVel;
            body.angularVelocity = Vector3.zero;
            // The body turns toward the flat heading at no more than 240 degrees per second.
            body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(flat), 240f * dt);

            // The player's own velocity, altitude record and ground-touch timer are updated to
            // match the flight.
            p.m_currentVel = m_flightVel;
            p.m_maxAirAltitude = transform.position.y;
            p.m_lastGroundTouch += dt;
            try { p.UpdateEyeRotation(); } catch { }

            // Automatic landing happens after 0.7 s of flight, when not climbing, moving up no
            // faster than 0.5 m/s and within 0.45 of ground. Any upward velocity is cut on
            // touchdown.
            if (Time.time - m_flyStart > 0.7f && vert <= 0f && m_flightVel.y <= 0.5f && GroundBelow(0.45f))
            {
                StopFlying();
                Vector3 landing = body.linearVelocity;
                landing.y = Mathf.Min(landing.y, 0f);
                body.linearVelocity = landing;
            }
            return true;
        }

        /// <summary>
        /// While active, the altitude record follows the current height and downward speed is
        /// capped at 5 m/s. It ends on ground, in deep water, on death or when attached.
        /// </summary>
        internal void SafeFallFixedUpdate()
        {
            if (!m_safeFall || m_flying)
            {
                return;
            }
            Player p = Player;
            if (p.IsOnGround() || p.InLiquidSwimDepth() || p.IsDead() || p.IsAttached())
            {
                m_safeFall = false;
                return;
            }
            p.m_maxAirAltitude = transform.position.y;
            Rigidbody body = p.m_body;
            if (body != null)
            {
                Vector3 v = body.linearVelocity;
                if (v.y < -5f)
                {
                    v.y = -5f;
                    body.linearVelocity = v;
                }
            }
        }

        // ---------------------------------------------------------------- camera

        private void ApplyCamera(FormDef form)
        {
            // Restores first so repeated morphs never stack. For example, max 6 with CamDistance 4
            // gives max 10, and a distance of 8 becomes min(12, 10) = 10, so m_camDistApplied is
            // 2.
            RestoreCamera();
            GameCamera cam = GameCamera.instance;
            if (cam == null || form.CamDistance <= 0f)
            {
                return;
            }
            m_camOriginalMax = cam.m_maxDistance;
            cam.m_maxDistance = cam.m_maxDistance + form.CamDistance;
            m_camMaxApplied = form.CamDistance;
            float before = cam.m_distance;
            cam.m_distance = Mathf.Min(cam.m_distance + form.CamDistance, cam.m_maxDistance);
            m_camDistApplied = cam.m_distance - before;
        }

        /// <summary>
        /// The max distance is put back only if it still equals the value set by ApplyCamera,
        /// within 0.01. The added distance is removed and the result clamped to the camera's
        /// current range.
        /// </summary>
        private void RestoreCamera()
        {
            GameCamera cam = GameCamera.instance;
            if (cam != null && (m_camMaxApplied != 0f || m_camDistApplied != 0f))
            {
                if (Mathf.Abs(cam.m_maxDistance - (m_camOriginalMax + m_camMaxApplied)) < 0.01f)
                {
                    cam.m_maxDistance = m_camOriginalMax;
                }
                cam.m_distance = Mathf.Clamp(cam.m_distance - m_camDistApplied, cam.m_minDistance, cam.m_maxDistance);
            }
            m_camMaxApplied = 0f;
            m_camDistApplied = 0f;
        }

        // ---------------------------------------------------------------- ZDO sync (visual)

        private FormId ReadForm()
        {
            // Ids with no form definition read as None, so an unknown value never builds a puppet.
            ZDO zdo = m_nview.GetZDO();
            int v = zdo != null ? zdo.GetInt(ZForm, 0) : 0;
            return Forms.Get((FormId)v) == null ? FormId.None : (FormId)v;
        }

        private bool ReadFlying()
        {
            // The local player uses its live flag instead of the ZDO copy.
            if (IsLocal)
            {
                return m_flying;
            }
            ZDO zdo = m_nview.GetZDO();
            return zdo != null && zdo.GetBool(ZFly, false);
        }

        private bool ReadHidden()
        {
            ZDO zdo = m_nview.GetZDO();
            return zdo != null && zdo.GetBool(ZHidden, false);
        }

        /// <summary>
        /// Acts only when the published hidden flag changes: a hidden puppet goes inactive and the
        /// player model is shown again, and the reverse on unhide.
        /// </summary>
        private void SyncHidden()
        {
            if (m_puppet == null || m_puppet.Root == null)
            {
                return;
            }
            bool hidden = ReadHidden();
            if (hidden == m_puppetHidden)
            {
                return;
            }
            m_puppetHidden = hidden;
            m_puppet.Root.SetActive(!hidden);
            if (hidden)
            {
                ShowPlayerModel();
            }
            else
            {
                HidePlayerModel();
            }
        }

        private void SyncVisual()
        {
            // Headless instances never build visuals.
            if (NotRacesPlugin.Headless)
            {
                return;
            }
            FormId desired = ReadForm();
            if (desired == m_shownForm)
            {
                m_firstSync = false;
                SyncHidden();
                return;
            }
            // Any form change rebuilds from scratch: the old puppet is destroyed, the player model
            // restored, and a new puppet created. The player model is hidden only if Puppet.Create
            // succeeded. Morph in and out effects are skipped on the first sync.
            bool withFx = !m_firstSync;
            m_firstSync = false;

            FormDef oldDef = Forms.Get(m_shownForm);
            if (m_puppet != null)
            {
                m_puppet.Destroy();
                m_puppet = null;
            }
            ShowPlayerModel();
            m_shownForm = desired;
            m_puppetHidden = false;

            if (desired == FormId.None)
            {
                if (withFx)
                {
                    Fx.MorphOut(transform, oldDef);
                }
                return;
            }

            FormDef def = Forms.Get(desired);
            m_puppet = Puppet.Create(Player, def);
            if (m_puppet != null)
            {
                HidePlayerModel();
                m_lastPos = transform.position;
                m_lastYaw = transform.eulerAngles.y;
                m_vel = Vector3.zero;
                m_turn = 0f;
                m_passiveFxTimer = 1f;
                SyncHidden();
            }
            if (withFx)
            {
                Fx.MorphIn(transform, def);
            }
        }

        // ---------------------------------------------------------------- player model swap

        private void HidePlayerModel()
        {
            // Scans every renderer under the player visual, inactive ones included, skipping those
            // inside the puppet root. Renderers already forced off and not yet recorded are left
            // untouched, so ShowPlayerModel never turns on something that was off before. Calling
            // it again is harmless: recorded renderers are just forced off once more.
            GameObject visual = Player.m_visual;
            if (visual == null)
            {
                return;
            }
            s_tmpRenderers.Clear();
            visual.GetComponentsInChildren(true, s_tmpRenderers);
            Transform puppetRoot = m_puppet != null && m_puppet.Root != null ? m_puppet.Root.transform : null;
            foreach (Renderer r in s_tmpRenderers)
            {
                if (r == null || (puppetRoot != null && r.transform.IsChildOf(puppetRoot)))
                {
                    continue;
                }
                if (!m_hidden.Contains(r))
                {
                    if (r.forceRenderingOff)
                    {
                        continue;
                    }
                    m_hidden.Add(r);
                }
                r.forceRenderingOff = true;
            }
            s_tmpRenderers.Clear();
        }

        private void ShowPlayerModel()
        {
            foreach (Renderer r in m_hidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            m_hidden.Clear();
        }

        // ---------------------------------------------------------------- puppet animation

        private void AnimatePuppet(float dt)
        {
            if (dt <= 0f || m_puppetHidden)
            {
                return;
            }
            // A full rescan every 0.25 s catches renderers added to the model since the last scan.
            // In between, recorded renderers are kept forced off and destroyed ones are dropped.
            m_rescanTimer -= dt;
            if (m_rescanTimer <= 0f)
            {
                m_rescanTimer = 0.25f;
                HidePlayerModel();
            }
            else
            {
                for (int i = m_hidden.Count - 1; i >= 0; i--)
                {
                    Renderer r = m_hidden[i];
                    if (r == null)
                    {
                        m_hidden.RemoveAt(i);
                    }
                    else if (!r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                    }
                }
            }

            Vector3 pos = transform.position;
            // Velocity comes from position change per frame. Speeds above 40 m/s (1600 squared)
            // are treated as a jump in position and the previous velocity is kept instead.
            Vector3 speed = (pos - m_lastPos) / dt;
            m_lastPos = pos;
            if (speed.sqrMagnitude > 1600f)
            {
                speed = m_vel;
            }
            m_vel = Vector3.Lerp(m_vel, speed, 1f - Mathf.Exp(-12f * dt));

            float yaw = transform.eulerAngles.y;
            // Turn rate is normalised so 120 degrees per second maps to 1, clamped to -1..1 and
            // smoothed at rate 8.
            float yawSpeed = Mathf.DeltaAngle(m_lastYaw, yaw) / dt;
            m_lastYaw = yaw;
            m_turn = Mathf.Lerp(m_turn, Mathf.Clamp(yawSpeed / 120f, -1f, 1f), 1f - Mathf.Exp(-8f * dt));

            bool flying = ReadFlying();
            // The ray starts 0.25 above the feet and is 0.6 long, so ground within 0.35 below
            // counts. Flying always counts as not grounded.
            bool onGround = !flying
                && Physics.Raycast(pos + Vector3.up * 0.25f, Vector3.down, 0.6f, Combat.GroundMask, QueryTriggerInteraction.Ignore);
            bool swimming = false;
            try
            {
                // Counts as swimming when liquid is more than 1 m above the position; a failed
                // liquid query leaves it false.
                swimming = Floating.GetLiquidLevel(pos, 1f, LiquidType.All) > pos.y + 1f;
            }
            catch { }

            m_puppet.Animate(transform, m_vel, m_turn, onGround, swimming, flying, dt);
            m_puppet.TickSounds(Player, m_vel, onGround, swimming, flying, dt);
            PassiveVisuals(dt);
        }

        /// <summary>
        /// Aura forms pulse every 1.5 s with a radius of 0.6 times AuraRadius and take precedence.
        /// Regen forms check every 2.5 s and pulse only when at least 0.5 HP below max. Other forms
        /// recheck every 5 s.
        /// </summary>
        private void PassiveVisuals(float dt)
        {
            FormDef form = m_puppet != null ? m_puppet.Form : null;
            if (form == null)
            {
                return;
            }
            m_passiveFxTimer -= dt;
            if (m_passiveFxTimer > 0f)
            {
                return;
            }
            if (form.AuraRadius > 0f)
            {
                m_passiveFxTimer = 1.5f;
                MorphFx.Pulse(transform.position + Vector3.up * 0.3f, form.FxColor, form.FxColor2, form.AuraRadius * 0.6f, 26, false);
                return;
            }
            if (form.RegenPerSecond > 0f)
            {
                m_passiveFxTimer = 2.5f;
                if (Player.GetHealth() < Player.GetMaxHealth() - 0.5f)
                {
                    MorphFx.Pulse(transform.position + Vector3.up * 0.4f, form.FxColor, Color.white, 0.8f, 14, true);
                }
            }
            else
            {
                m_passiveFxTimer = 5f;
            }
        }

        // ---------------------------------------------------------------- zdo helpers

        private void SetZdoInt(int hash, int value)
        {
            // Writes only when valid and owned by this client; other copies of the component only
            // read the keys.
            if (!Valid || !m_nview.IsOwner()) { return; }
            m_nview.GetZDO().Set(hash, value, false);
        }

        private void SetZdoBool(int hash, bool value)
        {
            if (!Valid || !m_nview.IsOwner()) { return; }
            m_nview.GetZDO().Set(hash, value);
        }
    }
}
