/*
 * Each test opens a fresh arena through the Harness, turns one effect on from the menu with Pick,
 * and checks the Unity state it changes: gravity, time, velocities, materials, mass, spawned
 * objects, camera, light or audio. Clicking the same label again while the menu is still open
 * turns the effect off, and the test then checks that the value is back. Run and Host.Frame move
 * game time forward between the checks. Parts gives the rigidbodies of one beast, and the tests
 * take element 0 as a sample part.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>One effect of each category started from the menu, its change and its restore, then the rules they rest on.</summary>
public class EffectTests
{
    /// <summary>
    /// Takes the rigidbodies of the child objects of the beast at that index in Arena.Beasts; the
    /// index is 0-based.
    /// </summary>
    static Rigidbody[] Parts(int beast) { return Arena.Beasts[beast].GetComponentsInChildren<Rigidbody>(); }

    [Fact]
    public void GravityWavesSwingGravityOverTimeAndStopRestoresIt()
    {
        using (var h = new Harness())
        {
            h.Pick("Gravity", "Gravity Waves");
            float first = Physics.gravity.y;
            h.Run(1.5f);
            // With precision 1 the two values are rounded to one decimal before the comparison, so
            // gravity has to move by at least about 0.1 in 1.5 s.
            Assert.NotEqual(first, Physics.gravity.y, 1);
            // This follows the same sine of unscaled time the effect uses, with amplitude 0.9 ×
            // 9.81, so the value is about ±8.83 at its peaks.
            Assert.Equal(-9.81f * Mathf.Sin(Time.unscaledTime * 1.2f) * 0.9f, Physics.gravity.y, 1);
            h.ClickLabel("Gravity Waves");
            // Stopping gives back exactly (0, -9.81, 0), whatever value the wave had reached.
            Assert.Equal(new Vector3(0f, -9.81f, 0f), Physics.gravity);
        }
    }

    [Fact]
    public void AGravityEffectReplacingAnotherScalesTheGamesOwnGravity()
    {
        using (var h = new Harness())
        {
            h.Pick("Gravity", "Moon Gravity");
            // Moon Gravity is 0.2 × -9.81 = -1.962.
            Assert.Equal(-1.962f, Physics.gravity.y, 3);
            h.ClickLabel("Heavy Gravity");
            // -29.43 is 3 × -9.81, which is the game's own gravity scaled; 3 × the moon value
            // would give -5.886.
            Assert.Equal(-29.43f, Physics.gravity.y, 2);
            // An active effect is listed on the HUD as its name followed by three spaces, so Moon
            // Gravity no longer being listed shows it was replaced.
            Assert.DoesNotContain(h.Texts, t => t.StartsWith("Moon Gravity   "));
            h.ClickLabel("Heavy Gravity");
            Assert.Equal(-9.81f, Physics.gravity.y, 3);
        }
    }

    [Fact]
    public void SlowMotionSlowsGameTimeAndStopRestoresIt()
    {
        using (var h = new Harness())
        {
            h.Pick("Time", "Slow Motion");
            float start = Time.time;
            h.Run(1f);
            // One second of run moves game time by about 0.4 s, which points to a time scale of
            // 0.4.
            Assert.Equal(0.4f, Time.time - start, 1);
            h.ClickLabel("Slow Motion");
            Assert.Equal(1f, Time.timeScale);
        }
    }

    [Fact]
    public void LaunchEveryonePushesEveryBodyUp()
    {
        using (var h = new Harness())
        {
            h.Pick("Physics", "Launch Everyone");
            // Every rigidbody of every beast must have its upward velocity between 10 and 12 just
            // after the pick.
            Assert.All(Arena.Beasts.SelectMany(b => b.GetComponentsInChildren<Rigidbody>()), rb => Assert.InRange(rb.velocity.y, 10f, 12f));
            h.Run(0.2f);
            // After 0.2 s the first part of beast 0 must be above 1.5 m.
            Assert.True(Parts(0)[0].position.y > 1.5f);
        }
    }

    [Fact]
    public void BouncyWorldSwapsColliderMaterialsAndStopPutsTheOriginalsBack()
    {
        using (var h = new Harness())
        {
            Collider ground = Harness.Named("Ground").Single().GetComponent<Collider>();
            // The test gives the floor its own material so it can check later that the same object
            // comes back.
            var own = new PhysicMaterial { name = "Arena Floor" };
            ground.sharedMaterial = own;
            h.Pick("World", "Bouncy World");
            Assert.Equal(1f, ground.sharedMaterial.bounciness);
            // The beast colliders get a material that combines bounce with Maximum, so the
            // bounciest of two touching colliders wins.
            Assert.Equal(PhysicMaterialCombine.Maximum, Parts(0)[0].GetComponent<Collider>().sharedMaterial.bounceCombine);
            h.ClickLabel("Bouncy World");
            Assert.Same(own, ground.sharedMaterial);
            // The beast collider had no material before the effect, so restoring it leaves null.
            Assert.Null(Parts(0)[0].GetComponent<Collider>().sharedMaterial);
        }
    }

    [Fact]
    public void LeadBeastsMakeBeastsHeavyAndStopRestoresTheirMass()
    {
        using (var h = new Harness())
        {
            h.Pick("Beasts", "Lead Beasts");
            // Beast 3's part goes from its usual 3 to 15, five times as heavy.
            Assert.Equal(15f, Parts(3)[0].mass, 3);
            h.ClickLabel("Lead Beasts");
            Assert.Equal(3f, Parts(3)[0].mass, 3);
        }
    }

    [Fact]
    public void OnFireBurnsSpreadsToATouchingBeastThatGoesOutAndStopPutsItAllOut()
    {
        using (var h = new Harness())
        {
            h.Pick("Beasts", "On Fire");
            // The log line gives the fire's parts; the counts of ChaosFlame and ChaosSmoke objects
            // below must match it.
            Assert.Contains("Fire: Beast 1 is burning (16 flames, 5 smoke, sound on).", h.Log);
            Assert.Equal(16, Harness.Named("ChaosFlame").Length);
            Assert.Equal(5, Harness.Named("ChaosSmoke").Length);
            GameObject first = Harness.Named("ChaosFireLight").Single();
            AudioSource crackle = first.GetComponent<AudioSource>();
            Assert.True(crackle.isPlaying);
            Assert.Equal(3f, crackle.clip.length, 2);

            // Frames run until the fire spreads to Beast 2, with at most 600 frames so the test
            // cannot hang.
            for (int i = 0; i < 600 && !h.Log.Contains("Fire: Beast 2 is burning"); i++) h.Host.Frame();
            GameObject spread = Harness.Named("ChaosFireLight").Single(g => g != first);
            h.Run(8.2f);
            // The == operator is used because Unity's own == reports a destroyed object as null;
            // after 8.2 s the spread fire has gone out while the first one still burns.
            Assert.True(spread == null);
            Assert.True(first != null);

            h.ClickLabel("On Fire");
            Assert.Empty(Harness.Named("ChaosFlame"));
            Assert.Empty(Harness.Named("ChaosSmoke"));
            Assert.Empty(Harness.Named("ChaosFireLight"));
        }
    }

    [Fact]
    public void BallPitPropsLiveTheirLifetimeAndClearAllRemovesThem()
    {
        using (var h = new Harness())
        {
            h.Pick("Props", "Ball Pit");
            // Ball Pit spawns 25 props; they are still there at 24 s and gone by 25.5 s, which
            // puts their lifetime in between.
            Assert.Equal(25, Arena.Count("ChaosProp"));
            h.Run(24f);
            Assert.Equal(25, Arena.Count("ChaosProp"));
            h.Run(1.5f);
            Assert.Equal(0, Arena.Count("ChaosProp"));
            // The Props tab is still open, so Pillar Fall is clicked directly and spawns 8 props.
            h.ClickLabel("Pillar Fall");
            Assert.Equal(8, Arena.Count("ChaosProp"));
            h.ClickLabel("CLEAR ALL");
            Assert.Equal(0, Arena.Count("ChaosProp"));
        }
    }

    [Fact]
    public void NoMoreThan160SpawnedPropsStayAndTheOldestGoFirst()
    {
        using (var h = new Harness())
        {
            h.Pick("Props", "Ball Pit");
            // Named lists objects oldest first, so this is the first ball spawned.
            GameObject oldest = Harness.Named("ChaosProp").First();
            // Each second click starts it again: seven starts of 25 balls.
            for (int i = 0; i < 12; i++) h.ClickLabel("Ball Pit");
            // Seven starts of 25 make 175 props; the cap keeps 160, so 15 of them, the oldest
            // ones, are removed.
            Assert.Equal(160, Arena.Count("ChaosProp"));
            Assert.True(oldest == null);
        }
    }

    [Fact]
    public void BotsChaseTheBeastsAndGoWhenStopped()
    {
        // With player-only off, the bots may chase any beast.
        using (var h = new Harness("PlayerOnlyEffects = false"))
        {
            h.Pick("Props", "Bot Swarm");
            GameObject[] bots = Harness.Named("ChaosProp");
            Assert.Equal(8, bots.Length);
            // Gives the horizontal distance from a bot to its nearest beast, with height left out.
            float Gap(GameObject bot)
            {
                Vector3 p = bot.transform.position;
                return Arena.Beasts.Min(b => new Vector3(b.position.x - p.x, 0f, b.position.z - p.z).magnitude);
            }
            float[] before = bots.Select(Gap).ToArray();
            // At least one bot must start more than 1.5 m away, or the check below would prove
            // nothing.
            Assert.Contains(before, g => g > 1.5f);
            h.Run(0.25f);
            // A bot spawned 10 m from one beast may land right beside another, which it then keeps to.
            for (int i = 0; i < bots.Length; i++) Assert.True(Gap(bots[i]) < before[i] - 0.5f || before[i] < 1.5f, "bot " + i + " did not close in");
            h.ClickLabel("Bot Swarm");
            Assert.Equal(0, Arena.Count("ChaosProp"));
        }
    }

    [Fact]
    public void DutchAngleRollsTheCameraAndStopResetsTheProjection()
    {
        using (var h = new Harness())
        {
            // The projection matrix is kept before the effect so the reset can be compared with it
            // exactly.
            Matrix4x4 own = Arena.Camera.projectionMatrix;
            h.Pick("Camera", "Dutch Angle");
            // Element 0 of FovAndRoll is compared with field-of-view values in other tests; here
            // element 1 must read 25 after Dutch Angle.
            Assert.Equal(25f, Arena.FovAndRoll()[1], 1);
            h.ClickLabel("Dutch Angle");
            Assert.Equal(own, Arena.Camera.projectionMatrix);
        }
    }

    [Fact]
    public void SunsetTintsTheLightsAndStopRestoresThem()
    {
        using (var h = new Harness())
        {
            Color own = Arena.Sun.color;
            h.Pick("Visual", "Sunset");
            // Sunset sets the sun to this exact color.
            Assert.Equal(new Color(1f, 0.55f, 0.25f), Arena.Sun.color);
            h.ClickLabel("Sunset");
            Assert.Equal(own, Arena.Sun.color);
            // Intensity is checked against the fixed value 1.2, not against a value saved before
            // the effect.
            Assert.Equal(1.2f, Arena.Sun.intensity);
        }
    }

    [Fact]
    public void DeepVoicesLowerThePitchAndSilenceMutesUntilStopped()
    {
        using (var h = new Harness())
        {
            h.Pick("Audio", "Deep Voices");
            // Three seconds give the music pitch time to settle at 0.6.
            h.Run(3f);
            Assert.Equal(0.6f, Arena.Music.pitch, 2);
            h.ClickLabel("Silence");
            // Once Silence has started, the music pitch reads 1 again and the listener volume is
            // 0.
            Assert.Equal(1f, Arena.Music.pitch);
            Assert.Equal(0f, AudioListener.volume);
            h.ClickLabel("Silence");
            Assert.Equal(1f, AudioListener.volume);
        }
    }
}
