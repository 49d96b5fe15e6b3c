/*
 * The guard is checked by setting runaway and NaN values on beast parts and running frames. The
 * warning checks use an empty scene, and each test counts log lines to show that its message
 * appears only once.
 */
using UnityEngine;
using Xunit;

/// <summary>The physics guard and the warnings for effects that find or change nothing, each logged once.</summary>
public class SafetyTests
{
    [Fact]
    public void ThePhysicsGuardCapsRunawayBodiesAndWarnsOnce()
    {
        using (var h = new Harness())
        {
            h.Pick("Gravity", "Moon Gravity");
            Rigidbody[] parts = Arena.Beasts[1].GetComponentsInChildren<Rigidbody>();
            // These are three faults: too much speed, too much spin and a NaN velocity.
            parts[0].velocity = new Vector3(0f, 0f, 300f);
            parts[1].angularVelocity = new Vector3(0f, 100f, 0f);
            parts[2].velocity = new Vector3(float.NaN, 0f, 0f);
            h.Run(0.1f);
            // Speed 300 is brought down to between 40 and 45, spin 100 to between 30 and 40, and
            // the NaN velocity is set to zero.
            Assert.InRange(parts[0].velocity.magnitude, 40f, 45f);
            Assert.InRange(parts[1].angularVelocity.magnitude, 30f, 40f);
            Assert.Equal(Vector3.zero, parts[2].velocity);
            parts[0].velocity = new Vector3(0f, 0f, 300f);
            h.Run(0.1f);
            Assert.InRange(parts[0].velocity.magnitude, 40f, 45f);
            // The second runaway is capped as well, but the warning is logged only once.
            Assert.Equal(1, h.Count("Physics guard capped"));
        }
    }

    [Fact]
    public void EffectsThatFindOrChangeNothingAreReportedOnce()
    {
        using (var h = new Harness())
        {
            // With no scene builder, the loaded scene has no beasts for effects to find.
            h.Host.LoadScene("Empty Field", null);
            h.Pick("Physics", "Launch Everyone");
            Assert.Contains("Effect 'Launch Everyone' changed nothing (no matching objects found).", h.Log);
            Assert.True(h.Shows("Launch Everyone: nothing to affect right now"));
            h.Pick("Physics", "Constant Wind");
            h.Run(6f);
            // The warning shows up within 6 s and is still logged just once after 12 s.
            Assert.Equal(1, h.Count("Effect 'Constant Wind' is running but changes nothing."));
            h.Run(6f);
            Assert.Equal(1, h.Count("Effect 'Constant Wind' is running but changes nothing."));
        }
    }
}
