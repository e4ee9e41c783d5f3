/*
 * Builds particle bursts and a fading point light at runtime from one generated material and
 * texture, so the effects need no game particle prefab. Glow lazily picks the first shader in
 * s_shaders that exists. If none exists, or creation throws, s_failed stops further attempts, and
 * Transformation and Pulse then return early. MakeSystem sets up a non-looping ParticleSystem that
 * fires a single burst at time zero. Transformation puts three such systems and a Light driven by
 * FadeLight under one root, which is destroyed after 3 seconds. Pulse emits one system under its
 * own object, which is destroyed after 2 seconds.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace NotRaces
{
    // Particle effects drawn by the mod itself. Built from scratch so they do not depend on
    // any game particle prefab existing. Everything has a strict lifetime and is removed on
    // its own, without touching any game object.
    internal static class MorphFx
    {
        // Particle shaders, tried in order.
        private static readonly string[] s_shaders =
        {
            "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive",
            "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default",
        };

        /// <summary>
        /// Shared by every system through sharedMaterial. HideAndDontSave keeps it hidden and out
        /// of unused-asset cleanup.
        /// </summary>
        private static Material s_glow;
        private static Texture2D s_dot;
        /// <summary>
        /// Latches failure so the shader search and warning happen only once.
        /// </summary>
        private static bool s_failed;

        private static Material Glow
        {
            get
            {
                // Once s_failed is set this returns whatever s_glow holds, possibly null, without
                // retrying.
                if (s_glow != null || s_failed)
                    return s_glow;
                try
                {
                    Shader shader = null;
                    foreach (string name in s_shaders)
                    {
                        shader = Shader.Find(name);
                        if (shader != null)
                            break;
                    }
                    if (shader == null)
                    {
                        s_failed = true;
                        Util.WarnOnce("noshader", "No particle shader found - transformation particles are disabled.");
                        return null;
                    }
                    s_glow = new Material(shader);
                    s_glow.name = "NotRaces_Glow";
                    s_glow.hideFlags = HideFlags.HideAndDontSave;
                    s_glow.mainTexture = Dot;
                    // The tint is set only when the shader has that property, so fallbacks such as
                    // Sprites/Default are left untouched.
                    if (s_glow.HasProperty("_TintColor"))
                        s_glow.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                }
                catch (Exception e)
                {
                    // An exception after the material was created leaves s_glow assigned but
                    // partly configured.
                    s_failed = true;
                    Util.LogOnce("glow-material", e);
                }
                return s_glow;
            }
        }

        // A soft white round dot, tinted per effect.
        private static Texture2D Dot
        {
            get
            {
                if (s_dot != null)
                    return s_dot;
                // Fills a 64×64 texture with a radial alpha falloff, in white so that particle
                // start colors supply the tint.
                const int n = 64;
                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                tex.name = "NotRaces_Dot";
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Clamp;
                s_dot = tex;
                Color[] pixels = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Maps pixel centers to -1..1. Pixel 0 gives -0.984 and pixel 31 gives
                        // -0.016, so the center falls between pixels 31 and 32.
                        float dx = (x + 0.5f) / n * 2f - 1f;
                        float dy = (y + 0.5f) / n * 2f - 1f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Alpha is 1 at the center and 0 at distance 1. The corners lie outside
                        // the circle and stay fully transparent.
                        float a = Mathf.Clamp01(1f - d);
                        // Smoothstep softens the edge. An alpha of 0.25 becomes 0.156 while 0.5
                        // stays 0.5.
                        a = a * a * (3f - 2f * a);
                        pixels[y * n + x] = new Color(1f, 1f, 1f, a);
                    }
                s_dot.SetPixels(pixels);
                // Apply uploads the pixels to the GPU; without it the texture stays blank.
                s_dot.Apply();
                return s_dot;
            }
        }

        /// <summary>
        /// Life, speed and size are (min, max) ranges. Start colors are picked between a and b, and
        /// all count particles come out in one burst at time zero.
        /// </summary>
        private static ParticleSystem MakeSystem(Transform parent, string name, int count,
            Vector2 life, Vector2 speed, Vector2 size, Color a, Color b, float gravity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity allows duration to be set only on a stopped system, so the new component is
            // stopped and cleared before main is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = gravity;
            // World simulation keeps emitted particles where they were born even if the root
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The cap is 8 above the burst size, so the burst is never cut short.
            main.maxParticles = count + 8;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // The burst count is cast to short. Current callers pass at most 110.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // The white color keys leave the start color unchanged, while alpha holds near full
            // until 35% of the lifetime and then fades to zero.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.35f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each particle shrinks from full size to 15% over its lifetime.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Glow;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // The transformation: sparks bursting outward, a ring spreading from the feet, a
        // swirling vortex, and a bright flash that fades.
        internal static void Transformation(Vector3 pos, Color color, Color color2, float scale, bool small)
        {
            // Glow is checked first, so no objects are created when no shader exists.
            if (NotRacesPlugin.Headless || Glow == null)
                return;
            try
            {
                GameObject root = new GameObject("NotRaces_TransformFx");
                root.transform.position = pos;
                // k scales the particle counts. With small, that gives 60 sparks, 49 ring
                // particles and 38 vortex particles after truncation, instead of 110, 90 and 70.
                float k = small ? 0.55f : 1f;
                // Sparks bursting outward and falling.
                ParticleSystem sparks = MakeSystem(root.transform, "sparks", (int)(110f * k),
                    new Vector2(0.5f, 1.2f), new Vector2(3f * scale, 10f * scale),
                    new Vector2(0.12f * scale, 0.38f * scale), color, color2, -0.1f);
                ParticleSystem.ShapeModule shp = sparks.shape;
                shp.enabled = true;
                shp.shapeType = ParticleSystemShapeType.Sphere;
                shp.radius = 0.6f * scale;
                // The ring spreading out at the feet, in the second color.
                ParticleSystem ring = MakeSystem(root.transform, "ring", (int)(90f * k),
                    new Vector2(0.45f, 0.7f), new Vector2(9f * scale, 12f * scale),
                    new Vector2(0.3f * scale, 0.55f * scale), color2, color, 0f);
                // The ring sits 0.85 below the root. MorphIn places the root 1 unit above the
                // player, so the ring lands about 0.15 above the player's position.
                ring.transform.localPosition = new Vector3(0f, -0.85f, 0f);
                ParticleSystem.ShapeModule rsh = ring.shape;
                rsh.enabled = true;
                rsh.shapeType = ParticleSystemShapeType.Circle;
                rsh.radius = 0.4f * scale;
                rsh.radiusThickness = 0f;
                // A 90° turn about X lays the circle flat on the ground plane.
                rsh.rotation = new Vector3(90f, 0f, 0f);
                // The vortex: orbiting motes with a slow spin.
                ParticleSystem vortex = MakeSystem(root.transform, "swirl", (int)(70f * k),
                    new Vector2(0.9f, 1.6f), new Vector2(0f, 0.5f),
                    new Vector2(0.15f * scale, 0.3f * scale), color, Color.white, 0f);
                vortex.transform.localPosition = new Vector3(0f, -0.9f, 0f);
                ParticleSystem.ShapeModule vsh = vortex.shape;
                vsh.enabled = true;
                vsh.shapeType = ParticleSystemShapeType.Circle;
                vsh.radius = 1.1f * scale;
                vsh.radiusThickness = 0f;
                vsh.rotation = new Vector3(90f, 0f, 0f);
                ParticleSystem.VelocityOverLifetimeModule vel = vortex.velocityOverLifetime;
                vel.enabled = true;
                // Orbital speed around the local Y axis spins the motes around the root's
                // vertical, and the negative radial speed draws them inward.
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.x = new ParticleSystem.MinMaxCurve(0f);
                vel.y = new ParticleSystem.MinMaxCurve(0f);
                vel.z = new ParticleSystem.MinMaxCurve(0f);
                vel.orbitalY = new ParticleSystem.MinMaxCurve(4f);
                vel.radial = new ParticleSystem.MinMaxCurve(-0.4f);
                ParticleSystem.MainModule vmain = vortex.main;
                // This overrides the gravity of 0 that MakeSystem set, so the motes drift upward.
                vmain.gravityModifier = -0.35f;
                sparks.Play();
                ring.Play();
                vortex.Play();
                // A flash of light that fades.
                GameObject lg = new GameObject("flash");
                lg.transform.SetParent(root.transform, false);
                Light lt = lg.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.color = color;
                // The range grows with scale. A full transformation at scale 1.95 lights a 19.5
                // radius.
                lt.range = (small ? 6f : 10f) * scale;
                lt.intensity = small ? 3f : 6f;
                lt.shadows = LightShadows.None;
                // FadeLight reads the intensity in Awake, which runs during AddComponent, so the
                // intensity must already be set.
                lg.AddComponent<FadeLight>();
                // Destroying the root removes the particle systems and the light together. The
                // longest particle lifetime is 1.6 seconds, so every particle has expired before
                // then.
                UnityEngine.Object.Destroy(root, 3f);
            }
            catch (Exception e)
            {
                Util.LogOnce("transform-fx", e);
            }
        }

        // The aura of an active form: a short burst of motes in the given colors. Turn it off
        // with the passive effects option.
        internal static void Pulse(Vector3 pos, Color color, Color color2, float radius, int count, bool rising)
        {
            // Gated by the passive effects option, and by Glow, as in Transformation.
            if (NotRacesPlugin.Headless || !NotRacesPlugin.PassiveEffects.Value || Glow == null)
                return;
            try
            {
                GameObject go = new GameObject("NotRaces_PassiveFx");
                go.transform.position = pos;
                ParticleSystem ps = MakeSystem(go.transform, "pulse", count,
                    rising ? new Vector2(0.8f, 1.3f) : new Vector2(0.5f, 0.9f),
                    rising ? new Vector2(0.2f, 0.8f) : new Vector2(radius * 1.2f, radius * 1.8f),
                    new Vector2(0.08f, 0.22f), color, color2, rising ? -0.25f : 0f);
                ParticleSystem.ShapeModule shp = ps.shape;
                shp.enabled = true;
                shp.shapeType = ParticleSystemShapeType.Circle;
                // In rising mode the disc radius is at least 0.4, and radiusThickness 1 fills it.
                // The other mode emits from the edge of a circle of radius 0.3.
                shp.radius = rising ? Mathf.Max(0.4f, radius) : 0.3f;
                shp.radiusThickness = rising ? 1f : 0f;
                shp.rotation = new Vector3(90f, 0f, 0f);
                ps.Play();
                UnityEngine.Object.Destroy(go, 2f);
            }
            catch (Exception e)
            {
                Util.LogOnce("pulse-fx", e);
            }
        }
    }

    // Fades a flash light out and removes it.
    internal class FadeLight : MonoBehaviour
    {
        private Light m_light;
        private float m_start;
        private float m_time;

        private void Awake()
        {
            m_light = GetComponent<Light>();
            // The starting intensity is captured once. A missing Light leaves m_light null and
            // Update does nothing.
            m_start = m_light != null ? m_light.intensity : 0f;
        }

        private void Update()
        {
            if (m_light == null)
                return;
            m_time += Time.deltaTime;
            // Fades over 0.7 seconds on a quadratic curve. At 0.35 seconds t is 0.5, so intensity
            // 6 becomes 4.5. Lerp clamps t, so intensity stays at 0 afterwards.
            float t = m_time / 0.7f;
            m_light.intensity = Mathf.Lerp(m_start, 0f, t * t);
            // The light is only disabled here. Its object is removed when the Transformation root
            // is destroyed.
            if (t >= 1f)
                m_light.enabled = false;
        }
    }
}
