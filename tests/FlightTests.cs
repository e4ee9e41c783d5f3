/*
 * Checks Dragonborn flight, and Loxkin resistance to push and stagger, through pressed and held
 * keys and simulated time. Flying is read from the player's ZDO flag NotRacesPlayer.ZFly and from
 * NotRacesPlayer.Local. Drake transforms with G and waits out the change; Airborne then jumps,
 * spends 0.3 s in the air and presses Space again to take off. The tests cover takeoff limits,
 * climb and flight speed, landing grace, exhausted gliding, falls after leaving the form, and
 * flight ending when attached or dead.
 */
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class FlightTests
    {
        static bool Flying(Player p) { return p.GetComponent<ZNetView>().GetZDO().GetBool(NotRacesPlayer.ZFly); }

        static Player Drake()
        {
            Player p = Game.WithRace("Dragonborn");
            Game.Press(KeyCode.G);
            Game.Wait(0.5f);
            return p;
        }

        static Player Airborne()
        {
            Player p = Drake();
            Game.Press(KeyCode.Space);
            Game.Wait(0.3f);
            Game.Press(KeyCode.Space);
            return p;
        }

        [Fact]
        public void J8_JumpThenJumpAgainInTheAir_TakesOffAndFlies()
        {
            Player p = Airborne();
            Assert.True(Flying(p));
            Assert.True(NotRacesPlayer.Local.IsFlying);
            Assert.Equal(44f, p.m_stamina, 0);

            float height = p.transform.position.y;
            Game.Hold(KeyCode.Space, 1f);
            // Holding Space for a second climbs more than 3 m.
            Assert.True(p.transform.position.y > height + 3f);

            Input.SetKey(KeyCode.W, true);
            Game.Wait(2f);
            Input.SetKey(KeyCode.W, false);
            Vector3 v = p.m_body.linearVelocity;
            // Two seconds of W reach the flight speed of 10 m/s across the ground, with gravity
            // off while flying.
            Assert.Equal(10f, new Vector2(v.x, v.z).magnitude, 0);
            Assert.False(p.m_body.useGravity);
        }

        [Fact]
        public void TooHeavy_DoesNotTakeOff()
        {
            Player p = Drake();
            p.m_encumbered = true;
            Game.Press(KeyCode.Space);
            Game.Wait(0.3f);
            Game.Press(KeyCode.Space);
            Assert.False(Flying(p));
            Assert.True(Game.Said("You are too heavy to fly!"));
        }

        [Fact]
        public void Takeoff_NeedsMoreThanATenthOfASecondInTheAir()
        {
            Player p = Drake();
            Game.Press(KeyCode.Space);
            // Pressed twice with no time between, the jump has not been in the air for 0.1 s, so
            // there is no takeoff.
            Game.Press(KeyCode.Space);
            Assert.False(Flying(p));
        }

        [Fact]
        public void Landing_IsIgnoredForSevenTenthsOfASecondAfterTakeoff()
        {
            Player p = Airborne();
            // Control descends; put at 0.2 m, the player reaches the ground 0.6 s after takeoff,
            // still inside the 0.7 s grace, so only the further 0.2 s ends flight and gives
            // gravity back.
            Input.SetKey(KeyCode.LeftControl, true);
            Game.Wait(0.3f);
            p.transform.position = new Vector3(0f, 0.2f, 0f);
            Game.Wait(0.3f);
            Assert.Equal(0f, p.transform.position.y, 2);
            Assert.True(Flying(p));
            Game.Wait(0.2f);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.False(Flying(p));
            Assert.True(p.m_body.useGravity);
        }

        [Fact]
        public void Glide_IsOneWayUntilLanding()
        {
            Player p = Airborne();
            Game.Hold(KeyCode.Space, 1.5f);
            // Near-empty stamina exhausts the wings and starts the glide.
            p.m_stamina = 0.01f;
            Game.Frames(2);
            Assert.True(Game.Said("Your wings are exhausted - gliding down!"));

            p.m_stamina = 50f;
            Input.SetKey(KeyCode.Space, true);
            Game.Wait(1.5f);
            Input.SetKey(KeyCode.Space, false);
            // Restored stamina and held Space do not climb again: the player still sinks at 3.5
            // m/s.
            Assert.Equal(-3.5f, p.m_body.linearVelocity.y, 1);
        }

        [Fact]
        public void LeavingAFlyingFormInMidAir_FallsSafely_OnTheGroundItDoesNot()
        {
            Player p = Airborne();
            Game.Hold(KeyCode.Space, 2f);
            Assert.True(p.transform.position.y > 10f);

            Game.Press(KeyCode.G);
            float fastest = 0f;
            // Frames run until landing, at most 300, keeping the fastest downward speed seen.
            for (int i = 0; i < 300 && !p.IsOnGround(); i++)
            {
                Game.Frames(1);
                fastest = Mathf.Min(fastest, p.m_body.linearVelocity.y);
            }
            Assert.True(p.IsOnGround());
            // Capped at 5 m/s in each step; one physics step of gravity comes on top.
            Assert.True(fastest >= -5.2f);
            // Health stays at 25, so the landing did no harm.
            Assert.Equal(25f, p.GetHealth());

            // Turned back on the ground: a later fall is the game's own, with its damage.
            Game.Press(KeyCode.G);
            Game.Wait(0.5f);
            // This time the form is left on the ground, so the forced 20 m/s jump falls as normal
            // and costs health.
            Game.Press(KeyCode.G);
            p.ForceJump(Vector3.up * 20f);
            Game.Wait(4.5f);
            Assert.True(p.IsOnGround());
            Assert.True(p.GetHealth() < 25f);
        }

        [Fact]
        public void Flight_EndsWhenAttachedOrDead()
        {
            Player p = Airborne();
            p.m_attached = true;
            Game.Frames(2);
            Assert.False(Flying(p));
            Assert.True(p.m_body.useGravity);

            p = Airborne();
            // Zero health ends flight and drops the form back to None.
            p.m_health = 0f;
            Game.Frames(2);
            Assert.False(Flying(p));
            Assert.Equal(FormId.None, NotRacesPlayer.Local.Form);
        }

        [Fact]
        public void J9_LoxIsNotPushedOrStaggered_OtherFormsAndPeopleAre()
        {
            Player p = Game.WithRace("Loxkin");
            Game.Press(KeyCode.G);
            World.HitPlayer(10f, 50f);
            // In Lox form HitPlayer(10, 50) leaves health at 75 and neither pushes nor staggers.
            Assert.Equal(75f, p.GetHealth(), 2);
            Assert.Equal(Vector3.zero, p.m_pushForce);
            Assert.False(p.IsStaggering());

            Game.Press(KeyCode.G);
            World.HitPlayer(10f, 50f);
            // Out of form the same hit pushes with force 5 and staggers.
            Assert.Equal(5f, p.m_pushForce.magnitude, 2);
            Assert.True(p.IsStaggering());

            p = Game.WithRace("Trollkin");
            Game.Press(KeyCode.G);
            World.HitPlayer(10f, 50f);
            // The Trollkin form gets no such protection.
            Assert.True(p.m_pushForce.magnitude > 0f);
            Assert.True(p.IsStaggering());
        }
    }
}
