/*
 * These tests set the player-only, grabbable and other options through the config, move the game's
 * LocalPlayer component between beasts, and look at which beasts an effect hits and how the props
 * are set up. Beast names are 1-based, so Beast 3 is Arena.Beasts[2]. Run lets a frame pass after
 * a component change, before the effect is picked.
 */
using System.Linq;
using Game;
using UnityEngine;
using Xunit;

/// <summary>Player-only targeting through GameLink, grabbable props through GrabSupport, and solids.</summary>
public class TargetingTests
{
    [Fact]
    public void PlayerOnlyEffectsHitTheBeastTheGameReports()
    {
        using (var h = new Harness("PlayerOnlyEffects = true"))
        {
            // The LocalPlayer marker moves from the first beast to the third.
            Object.Destroy(Arena.Beasts[0].GetComponent<LocalPlayer>());
            Arena.Beasts[2].gameObject.AddComponent<LocalPlayer>();
            h.Run(0.1f);
            h.Pick("Beasts", "On Fire");
            Assert.Contains("Local players reported by the game: 1, matched to beasts: 1 (Beast 3), beasts in scene: 4", h.Log);
            Assert.Contains("Fire: Beast 3 is burning", h.Log);
            // Only the reported player's beast catches fire.
            Assert.Equal(1, h.Count(" is burning"));
        }
    }

    [Fact]
    public void WithNoLocalPlayerReportedOneRememberedBeastIsHit()
    {
        using (var h = new Harness("PlayerOnlyEffects = true"))
        {
            Object.Destroy(Arena.Beasts[0].GetComponent<LocalPlayer>());
            h.Run(0.1f);
            h.Pick("Props", "Anvil Drop");
            Assert.Contains("Local players reported by the game: 0, matched to beasts: 0, beasts in scene: 4", h.Log);
            // No player is reported, so the anvil's x must match some beast's x.
            Vector3 first = Harness.Named("ChaosProp").Single().transform.position;
            h.Run(5f);
            h.ClickLabel("Anvil Drop");
            Vector3 second = Harness.Named("ChaosProp").Last().transform.position;
            // Dropping the anvil a second time, 5 s later, lands at the same x, so the same beast
            // is picked again.
            Assert.Equal(first.x, second.x, 1);
            Assert.Contains(Arena.Beasts, b => Mathf.Abs(b.position.x - first.x) < 0.05f);
        }
    }

    [Fact]
    public void WithPlayerOnlyOffEveryBeastIsHit()
    {
        using (var h = new Harness("PlayerOnlyEffects = false"))
        {
            h.Pick("Beasts", "On Fire");
            // With player-only off there is one fire light per beast, four in all, and the local
            // player is never looked up.
            Assert.Equal(4, Arena.Count("ChaosFireLight"));
            Assert.DoesNotContain("Local players reported", h.Log);
        }
    }

    [Fact]
    public void SpawnedPropsAreMadeGrabbableThroughTheGame()
    {
        using (var h = new Harness("GrabbableProps = true"))
        {
            h.Pick("Props", "Ball Pit");
            GameObject[] props = Harness.Named("ChaosProp");
            Assert.Equal(25, props.Length);
            foreach (GameObject p in props)
            {
                Grabbable grab = p.GetComponent<Grabbable>();
                Assert.True(p.activeSelf);
                // The Grabbable component of each prop points at that prop's own collider and
                // rigidbody.
                Assert.Same(p.GetComponent<Collider>(), grab.Collider);
                Assert.Same(p.GetComponent<Rigidbody>(), grab.Body);
            }
            Assert.Equal(1, h.Count("Spawned props are grabbable."));
        }
    }

    [Fact]
    public void PropsThatAreNotGrabbablePushTheBeastsTheyTouch()
    {
        using (var h = new Harness("GrabbableProps = false"))
        {
            h.Pick("Props", "Giant Beach Ball");
            GameObject ball = Harness.Named("ChaosProp").Single();
            Assert.Null(ball.GetComponent<Grabbable>());
            float fastest = 0f;
            // For 180 frames the test records the fastest beast part, to show that the ball pushed
            // someone.
            for (int i = 0; i < 180; i++)
            {
                h.Host.Frame();
                foreach (Transform b in Arena.Beasts)
                    foreach (Rigidbody rb in b.GetComponentsInChildren<Rigidbody>()) fastest = Mathf.Max(fastest, rb.velocity.magnitude);
            }
            Assert.True(fastest > 1.5f, "fastest beast part " + fastest);
            Assert.DoesNotContain("grabbable", h.Log);
        }
    }
}
