/*
 * Builds a creature model under a player and keeps it animated and voiced so the player shows as
 * that creature. Create clones the creature's visual under an inactive holder, strips its scripts
 * and physics, moves it onto a new root under the player, and caches the animator's parameter
 * types. Animate and TickSounds take a time step dt. Animate poses the root and feeds local
 * velocity and state flags into the animator. TickSounds plays footstep, jump, landing, idle, hurt
 * and flight-loop effects. A PuppetEvents component on the animator routes animation events back
 * into the puppet, and Destroy tears the root down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NotRaces
{
    internal class Puppet
    {
        /// <summary>
        /// Parameter hashes are written only when the controller declares that hash with the
        /// matching type, so a model missing one is left alone.
        /// </summary>
        private static readonly int s_forward = Animator.StringToHash("forward_speed");
        private static readonly int s_sideway = Animator.StringToHash("sideway_speed");
        private static readonly int s_turn    = Animator.StringToHash("turn_speed");
        private static readonly int s_onGround = Animator.StringToHash("onGround");
        private static readonly int s_inWater  = Animator.StringToHash("inWater");
        private static readonly int s_flying   = Animator.StringToHash("flying");
        private static readonly int s_encumbered = Animator.StringToHash("encumbered");
        private static readonly int s_footstep   = Animator.StringToHash("footstep");

        public GameObject Root;
        public GameObject Model;
        public Animator Anim;
        public FormDef Form;
        public CreatureInfo Info;

        /// <summary>
        /// Filled by CacheParams. An empty map means either no animator or parameters that could
        /// not be read, and Animate retries in that case.
        /// </summary>
        private readonly Dictionary<int, AnimatorControllerParameterType> m_params = new Dictionary<int, AnimatorControllerParameterType>();
        private readonly List<Transform> m_feet = new List<Transform>();
        /// <summary>
        /// Counts the retries Animate makes while the cache is empty; it stops at 30.
        /// </summary>
        private int m_paramTries;
        private Transform m_head;
        /// <summary>
        /// Strip compares these against the simple type name only, so any namespace matches.
        /// </summary>
        private static readonly HashSet<string> s_keepScripts = new HashSet<string> { "ZSFX", "LightFlicker" };

        private float m_lastStep;
        private float m_footCurve;
        private float m_distance;
        private float m_idleTimer;
        private float m_airTime;
        /// <summary>
        /// Starts true so the first tick can never count as a landing.
        /// </summary>
        private bool m_wasGrounded = true;
        /// <summary>
        /// -1 marks that no sample has been taken yet, so the first tick never plays a hit effect.
        /// </summary>
        private float m_lastHealth = -1f;
        private float m_lastHurt;
        private float m_speed;
        private bool m_inWater;
        private List<GameObject> m_flyLoop;
        private readonly List<GameObject> m_attachments = new List<GameObject>();
        /// <summary>
        /// fullPathHash of the animator state that spawned the attachments. UpdateAttachments
        /// removes them once neither the current nor the next state on layer 0 matches it.
        /// </summary>
        private int m_attachState;

        internal static Puppet Create(Player player, FormDef form)
        {
            // Returns null when headless, when an input is missing, or when the creature has no
            // visual.
            if (player == null || form == null || NotRacesPlugin.Headless) return null;
            var info = Creatures.Get(form.Id);
            if (info == null || info.Visual == null) return null;

            var holder = new GameObject("NotRaces_PuppetHolder");
            // The holder is inactive, so the clone is inactive in the hierarchy and its scripts
            // get no Awake or OnEnable before Strip removes them.
            holder.SetActive(false);
            GameObject model;
            try
            {
                model = Object.Instantiate(info.Visual, holder.transform, false);
                Strip(model);
            }
            catch (Exception e)
            {
                // On failure the holder and any partial clone are destroyed together.
                Util.LogOnce("puppet-" + form.Name, e);
                Object.Destroy(holder);
                return null;
            }
            var root = new GameObject("NotRaces_" + form.Name);
            root.transform.SetParent(player.transform, false);
            root.transform.localPosition = new Vector3(0f, form.OffsetY, 0f);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one * form.Scale;
            // worldPositionStays is false, so the model keeps its own local transform relative to
            // the scaled, offset root.
            model.transform.SetParent(root.transform, false);
            // Destroyed only after the model has moved out; otherwise the model would go with it.
            Object.Destroy(holder);
            // Switches the clone on if the source visual was itself saved inactive.
            if (!model.activeSelf) model.SetActive(true);

            var puppet = new Puppet { Root = root, Model = model, Form = form, Info = info };
            puppet.Anim = model.GetComponentInChildren<Animator>(true);
            foreach (Animator a in model.GetComponentsInChildren<Animator>(true))
            {
                a.applyRootMotion = false;
                a.logWarnings = false;
                // Only the main animator fires events, so the single PuppetEvents added below
                // receives each event once.
                a.fireEvents = a == puppet.Anim;
            }
            if (puppet.Anim != null)
            {
                // AlwaysAnimate keeps parameters updating and events firing even when the
                // renderers are off-screen.
                puppet.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                puppet.Anim.enabled = true;
                puppet.Anim.gameObject.AddComponent<PuppetEvents>().Owner = puppet;
                puppet.CacheParams();
            }
            // Names that do not resolve are skipped, so m_feet may be empty; Step then uses the
            // root position.
            foreach (string name in info.Feet)
            {
                Transform t = Utils.FindChild(model.transform, name);
                if (t != null) puppet.m_feet.Add(t);
            }
            // If neither name is found, HeadPos falls back to 1.5 units above the root.
            puppet.m_head = Utils.FindChild(model.transform, "Head") ?? Utils.FindChild(model.transform, "head");
            // The random head start of 0–4 s staggers idle sounds between puppets created
            // together.
            puppet.m_idleTimer = UnityEngine.Random.Range(0f, 4f);
            return puppet;
        }

        private static void Strip(GameObject model)
        {
            // Makes up to three passes, because a component that another one requires cannot be
            // removed first and needs a later pass. The loop stops early once only kept scripts
            // remain.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && !s_keepScripts.Contains(mb.GetType().Name))
                        try { Object.DestroyImmediate(mb); } catch { }
                // Joints go before rigidbodies because a joint requires a rigidbody.
                foreach (var j in model.GetComponentsInChildren<Joint>(true)) try { Object.DestroyImmediate(j); } catch { }
                foreach (var r in model.GetComponentsInChildren<Rigidbody>(true)) try { Object.DestroyImmediate(r); } catch { }
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) try { Object.DestroyImmediate(c); } catch { }
                // An AudioSource is kept only when its object also carries ZSFX, which is itself a
                // kept script.
                foreach (var s in model.GetComponentsInChildren<AudioSource>(true))
                    if (s.GetComponent<ZSFX>() == null) try { Object.DestroyImmediate(s); } catch { }
                // Only scripts are checked here, so leftover joints, bodies or colliders do not
                // force another pass.
                bool clean = true;
                foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && !s_keepScripts.Contains(mb.GetType().Name)) clean = false;
                if (clean) break;
            }
        }

        private void CacheParams()
        {
            m_params.Clear();
            if (Anim == null) return;
            try
            {
                // Duplicate hashes overwrite each other. An exception is logged once and can leave
                // the map partly or wholly empty, which Animate's retry covers.
                foreach (AnimatorControllerParameter p in Anim.parameters) m_params[p.nameHash] = p.type;
            }
            catch (Exception e) { Util.LogOnce("puppet-params", e); }
        }

        private bool HasFloat(int hash)
        {
            return m_params.TryGetValue(hash, out AnimatorControllerParameterType t) && t == AnimatorControllerParameterType.Float;
        }

        private void SetFloat(int hash, float value)
        {
            if (HasFloat(hash)) Anim.SetFloat(hash, value);
        }

        private void SetBool(int hash, bool value)
        {
            if (m_params.TryGetValue(hash, out AnimatorControllerParameterType t) && t == AnimatorControllerParameterType.Bool)
                Anim.SetBool(hash, value);
        }

        /// <summary>
        /// Returns true only when the named parameter exists and is a Trigger. A Bool or Float with
        /// the same name returns false and is not set.
        /// </summary>
        internal bool Trigger(string name)
        {
            if (Anim == null || string.IsNullOrEmpty(name)) return false;
            int hash = Animator.StringToHash(name);
            if (!m_params.TryGetValue(hash, out AnimatorControllerParameterType t)) return false;
            if (t == AnimatorControllerParameterType.Trigger) { Anim.SetTrigger(hash); return true; }
            return false;
        }

        internal void Animate(Transform player, Vector3 velocity, float turn, bool onGround, bool inWater, bool flying, float dt)
        {
            if (Root == null) return;
            // Offset and scale are reapplied on every call so changes to the form show up live.
            // Scale is rewritten only when it differs.
            Root.transform.localPosition = new Vector3(0f, Form.OffsetY, 0f);
            float s = Form.Scale;
            if (!Mathf.Approximately(Root.transform.localScale.x, s)) Root.transform.localScale = Vector3.one * s;

            Quaternion rot = Quaternion.identity;
            // Pitch comes from vertical speed over horizontal speed, with horizontal floored at 3
            // so hovering does not tip steeply. For example, velocity.y 3 with horiz 1 gives
            // atan2(3,3) = 45°, which becomes -45 and is clamped to -35. Roll for turn 0.8 is
            // -20°.
            if (flying)
            {
                Vector3 local = player.InverseTransformDirection(velocity);
                float horiz = new Vector2(local.x, local.z).magnitude;
                float pitch = Mathf.Clamp(-Mathf.Atan2(velocity.y, Mathf.Max(horiz, 3f)) * Mathf.Rad2Deg, -35f, 35f);
                float roll = Mathf.Clamp(-turn * 25f, -30f, 30f);
                rot = Quaternion.Euler(pitch, 0f, roll);
            }
            // Frame-rate-independent smoothing: dt 0.02 closes about 9.5% of the gap per call.
            // When not flying the target is identity, so the model levels out.
            Root.transform.localRotation = Quaternion.Slerp(Root.transform.localRotation, rot, 1f - Mathf.Exp(-5f * dt));

            if (Anim == null) return;
            if (m_params.Count == 0 && m_paramTries < 30) { m_paramTries++; CacheParams(); }
            // Local space of the player: z is forward speed and x is sideways speed.
            Vector3 vel = player.InverseTransformDirection(velocity);
            SetFloat(s_forward, vel.z);
            SetFloat(s_sideway, vel.x);
            SetFloat(s_turn, turn);
            SetBool(s_onGround, onGround);
            SetBool(s_inWater, inWater);
            SetBool(s_flying, flying);
            SetBool(s_encumbered, false);
        }

        private Vector3 HeadPos => m_head != null ? m_head.position : (Root.transform.position + Vector3.up * 1.5f);

        internal void TickSounds(Player player, Vector3 velocity, bool onGround, bool inWater, bool flying, float dt)
        {
            if (Root == null || Info == null) return;

            // Attachments are pruned even when beast sounds are off.
            UpdateAttachments();
            bool sounds = NotRacesPlugin.BeastSounds.Value;
            // Horizontal speed only. Step uses it to pick the motion type.
            m_speed = new Vector2(velocity.x, velocity.z).magnitude;
            m_inWater = inWater;

            // The loop starts once when flying with sounds on, and stops as soon as either
            // condition ends.
            if (sounds && flying && m_flyLoop == null)
                m_flyLoop = Fx.PlayLoop(Info.FlyLoop, Root.transform);
            else if ((!sounds || !flying) && m_flyLoop != null)
                StopFlyLoop();
            // With sounds off, only the grounded state keeps being tracked.
            if (!sounds) { m_wasGrounded = onGround; return; }

            if (onGround && !flying)
            {
                // A step plays when the footstep curve changes sign above 0.3 speed, e.g. 0.2 to
                // -0.1. Mathf.Sign(0) is 1, so reaching exactly zero counts as positive.
                if (HasFloat(s_footstep))
                {
                    float curve = Anim.GetFloat(s_footstep);
                    if (Mathf.Sign(curve) != Mathf.Sign(m_footCurve) && m_speed > 0.3f) Step(null, false);
                    m_footCurve = curve;
                }
                else if (!Info.HasStepEvents)
                {
                    // Distance-based fallback. Stride 1.2 at Scale 2 and DefScale 1 gives 2.4 m;
                    // at Scale 0.2 the factor is floored to 0.4, giving 0.48 m. The 0.05 floor
                    // avoids dividing by zero, and any overshoot is discarded on reset.
                    m_distance += m_speed * dt;
                    float stride = Info.Footless ? Info.FootlessDistance : Form.Stride * Mathf.Max(0.4f, Form.Scale / Mathf.Max(0.05f, Form.DefScale));
                    if (m_distance >= stride) { m_distance = 0f; Step(null, false); }
                }
            }
            if (!flying)
            {
                // Jump plays only on the tick that leaves the ground with upward speed above 2.5.
                if (m_wasGrounded && !onGround && velocity.y > 2.5f)
                    Fx.Play(Info.Jump, Root.transform.position, Root.transform.rotation, null, 1f, Fx.MaxLifetime);
                // Landing needs more than 0.45 s airborne. m_airTime is updated after this check,
                // so it still holds the time before touchdown.
                if (!m_wasGrounded && onGround && m_airTime > 0.45f)
                    Step(null, true);
            }
            m_airTime = onGround ? 0f : m_airTime + dt;
            m_wasGrounded = onGround;

            m_idleTimer += dt;
            // The interval is clamped to 6–30 s and the chance floored at 0.4, so IdleInterval 3
            // means a roll every 6 s.
            if (m_idleTimer >= Mathf.Clamp(Info.IdleInterval, 6f, 30f))
            {
                m_idleTimer = 0f;
                if (UnityEngine.Random.value < Mathf.Max(0.4f, Info.IdleChance))
                    Fx.Play(Info.Idle, HeadPos, Root.transform.rotation, Root.transform, 1f, Fx.MaxLifetime);
            }

            float health = player.GetHealth();
            // A hit needs a drop of more than 0.5 and 0.35 s since the last hit sound. Healing or
            // small drops only move the baseline.
            if (m_lastHealth >= 0f && health < m_lastHealth - 0.5f && Time.time - m_lastHurt > 0.35f)
            {
                m_lastHurt = Time.time;
                Fx.Play(Info.Hit, HeadPos, Root.transform.rotation, null, 1f, Fx.MaxLifetime);
            }
            m_lastHealth = health;
        }

        private Transform LowestFoot()
        {
            // Returns the resolved foot with the lowest world y, or null when none resolved.
            Transform best = null;
            foreach (Transform t in m_feet)
                if (t != null && (best == null || t.position.y < best.position.y)) best = t;
            return best;
        }

        private Transform FindFoot(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Transform t in m_feet)
                if (t != null && t.name == name) return t;
            // Searches the cached feet first, then the whole model.
            return Utils.FindChild(Model.transform, name);
        }

        private void Step(string footName, bool land)
        {
            // This 0.2 s debounce is shared by every step source: the curve, distance, landing and
            // animation events.
            if (Time.time - m_lastStep < 0.2f) return;
            m_lastStep = Time.time;

            Transform foot = FindFoot(footName) ?? LowestFoot();
            Vector3 pos = foot != null ? foot.position : Root.transform.position;
            // Landing wins, then water, then speed: 7 gives Run, 4 gives Jog, 2 gives Walk.
            FootStep.MotionType motion = land ? FootStep.MotionType.Land
                : m_inWater ? FootStep.MotionType.Swimming
                : m_speed > 6.5f ? FootStep.MotionType.Run
                : m_speed > 3f ? FootStep.MotionType.Jog
                : FootStep.MotionType.Walk;
            var se = BestStep(motion);
            // A landing with no Land entry borrows the Run effect.
            if (se == null && land) se = BestStep(FootStep.MotionType.Run);
            if (se == null || se.m_effectPrefabs == null) return;
            foreach (GameObject p in se.m_effectPrefabs)
                if (p != null) Fx.Spawn(p, pos, Quaternion.identity, null, 1f, Fx.MaxLifetime);
        }

        private FootStep.StepEffect BestStep(FootStep.MotionType motion)
        {
            // Ground is not sampled, so the mask is either water or a fixed set of ordinary ground
            // materials.
            FootStep.GroundMaterial g = m_inWater ? FootStep.GroundMaterial.Water : FootStep.GroundMaterial.Default | FootStep.GroundMaterial.Mud | FootStep.GroundMaterial.Grass | FootStep.GroundMaterial.GenericGround;
            FootStep.StepEffect fallback = null;
            foreach (FootStep.StepEffect e in Info.Steps)
            {
                // Flags are tested with &, so an entry listing several motions matches any of
                // them. The first entry matching both motion and material wins; otherwise the
                // first motion match is used.
                if (e == null || (e.m_motionType & motion) == 0) continue;
                if ((e.m_material & g) != 0) return e;
                if (fallback == null) fallback = e;
            }
            return fallback;
        }

        internal void OnFootStepEvent(AnimationEvent e)
        {
            if (!NotRacesPlugin.BeastSounds.Value || Root == null) return;
            // Animation footsteps are ignored while the puppet is airborne, as TickSounds last saw
            // it.
            if (!m_wasGrounded) return;
            string foot = e != null ? e.stringParameter : null;
            Step(foot, false);
        }

        internal void OnEffectEvent(AnimationEvent e)
        {
            if (Root == null || e == null || !NotRacesPlugin.BeastSounds.Value) return;
            var go = e.objectReferenceParameter as GameObject;
            if (go == null) return;
            // A missing or unknown bone name falls back to the model root. The effect is scaled by
            // Form.Scale.
            Transform spot = !string.IsNullOrEmpty(e.stringParameter) ? Utils.FindChild(Model.transform, e.stringParameter) : null;
            if (spot == null) spot = Model.transform;
            Fx.Spawn(go, spot.position, spot.rotation, null, Form.Scale, Fx.MaxLifetime);
        }

        internal void OnAttachEvent(AnimationEvent e)
        {
            if (Root == null || e == null) return;
            var go = e.objectReferenceParameter as GameObject;
            if (go == null || string.IsNullOrEmpty(e.stringParameter)) return;
            Transform spot = Utils.FindChild(Model.transform, e.stringParameter);
            if (spot == null) return;
            // Spawned at scale 1 and parented with a zeroed local transform, so it follows the
            // bone. Only the latest state hash is kept, so all attachments are cleared together.
            GameObject fx = Fx.Spawn(go, spot.position, spot.rotation, null, 1f, Fx.MaxLifetime);
            if (fx == null) return;
            fx.transform.SetParent(spot, false);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            m_attachments.Add(fx);
            m_attachState = e.animatorStateInfo.fullPathHash;
        }

        private void UpdateAttachments()
        {
            if (m_attachments.Count == 0 || Anim == null) return;
            if (Anim.GetCurrentAnimatorStateInfo(0).fullPathHash == m_attachState
                || Anim.GetNextAnimatorStateInfo(0).fullPathHash == m_attachState) return;
            foreach (GameObject go in m_attachments) if (go != null) Object.Destroy(go);
            m_attachments.Clear();
        }

        private void StopFlyLoop()
        {
            if (m_flyLoop == null) return;
            foreach (GameObject go in m_flyLoop) if (go != null) Object.Destroy(go);
            m_flyLoop = null;
        }

        internal void Destroy()
        {
            StopFlyLoop();
            // Attachments are children of model bones, so destroying Root removes them too.
            m_attachments.Clear();
            if (Root != null) Object.Destroy(Root);
            // Nulling Root makes later Animate, TickSounds and event calls return early, since
            // Object.Destroy is deferred.
            Root = null;
            Model = null;
            Anim = null;
        }
    }

    /// <summary>
    /// Animation events are dispatched by function name to this component on the animator's object.
    /// The three handled kinds are forwarded to Owner, and an exception is logged once per kind
    /// instead of escaping.
    /// </summary>
    internal class PuppetEvents : MonoBehaviour
    {
        internal Puppet Owner;

        public void FootStep(AnimationEvent e) { try { Owner?.OnFootStepEvent(e); } catch (Exception ex) { Util.LogOnce("event-footstep", ex); } }
        public void Effect(AnimationEvent e) { try { Owner?.OnEffectEvent(e); } catch (Exception ex) { Util.LogOnce("event-effect", ex); } }
        public void Attach(AnimationEvent e) { try { Owner?.OnAttachEvent(e); } catch (Exception ex) { Util.LogOnce("event-attach", ex); } }
        public void HideObject(string objectName) => Toggle(objectName, false);
        public void ShowObject(string objectName) => Toggle(objectName, true);
        /// <summary>
        /// Shows or hides a named child of the model; an unknown name does nothing.
        /// </summary>
        private void Toggle(string objectName, bool active)
        {
            if (Owner == null || Owner.Model == null || string.IsNullOrEmpty(objectName)) return;
            Transform t = Utils.FindChild(Owner.Model.transform, objectName);
            if (t != null) t.gameObject.SetActive(active);
        }
        /// <summary>
        /// These give the remaining event names a receiver that does nothing.
        /// </summary>
        public void Speed(float speedScale) { }
        public void Chain() { }
        public void ResetChain() { }
        public void Hit() { }
        public void OnAttackTrigger() { }
        public void Jump() { }
        public void Land() { }
        public void TakeOff() { }
        public void Stop(AnimationEvent e) { }
        public void DodgeMortal() { }
        public void TrailOn() { }
        public void TrailOff() { }
        public void GPower() { }
        public void Die() { }
        public void FreezeFrame(float delay) { }
    }
}
