/*
 * The tests start in a menu or match scene, switch scenes with Token, and drive auto chaos, chaos
 * now (F3) and clear all (F9) with keys. Counting "Chaos: " lines in the log gives the number of
 * effects started. Arena.State gives a snapshot of the game values taken before chaos, and it must
 * match again after turning off or clearing. MaxActiveEffects is set low in one test to check
 * which effect is stopped first.
 */
using UnityEngine;
using Xunit;

/// <summary>Scene changes, automatic chaos, chaos now and clear all.</summary>
public class ScheduleTests
{
    [Fact]
    public void AMenuScenePausesChaosUntilAMatchBegins()
    {
        using (var h = Harness.InScene("MainMenu", "EffectInterval = 5", "FirstEffectDelaySeconds = 2"))
        {
            Assert.Contains("Scene 'MainMenu' -> MENU (chaos paused)", h.Log);
            h.Press(KeyCode.F6);
            Assert.True(h.Shows("CHAOS MOD ON  v3.3.3  (starts when a match begins)"));
            Assert.Contains("CHAOS ON - waiting for a match", h.Texts);
            h.Press(KeyCode.F3);
            Assert.True(h.Shows("Chaos waits for a match"));
            h.Run(10f);
            Assert.Equal(0, h.Count("Chaos: "));
            h.Token("scene:Arena");
            Assert.Contains("Scene 'Arena' -> MATCH (chaos can run)", h.Log);
            // With a first delay of 2 s after the match begins, nothing has started at 1.5 s and
            // one effect has started at 2.5 s.
            h.Run(1.5f);
            Assert.Equal(0, h.Count("Chaos: "));
            h.Run(1f);
            Assert.Equal(1, h.Count("Chaos: "));
        }
    }

    [Fact]
    public void LoadingASceneClearsEveryEffect()
    {
        using (var h = new Harness())
        {
            h.Pick("Gravity", "Heavy Gravity");
            h.Pick("Time", "Slow Motion");
            Assert.Equal(-29.43f, Physics.gravity.y, 2);
            // Loading a new scene stops both effects: gravity and time scale go back to normal and
            // the HUD list is empty.
            h.Token("scene:Arena 2");
            Assert.Equal(-9.81f, Physics.gravity.y, 2);
            Assert.Equal(1f, Time.timeScale);
            Assert.DoesNotContain(h.Texts, t => t.StartsWith("Slow Motion   "));
        }
    }

    [Fact]
    public void AutoChaosStartsAnEffectAtOnceThenOneEveryInterval()
    {
        using (var h = new Harness("EffectInterval = 5", "EffectDuration = 60", "MaxActiveEffects = 12"))
        {
            h.Press(KeyCode.F6);
            // Turning auto chaos on starts one effect at once; the next one follows the 5 s
            // interval.
            Assert.Equal(1, h.Count("Chaos: "));
            h.Run(4.5f);
            Assert.Equal(1, h.Count("Chaos: "));
            h.Run(1f);
            Assert.Equal(2, h.Count("Chaos: "));
        }
    }

    [Fact]
    public void MaxActiveEffectsStopsTheOldestFirst()
    {
        using (var h = new Harness("MaxActiveEffects = 2"))
        {
            h.Pick("Time", "Slow Motion");
            h.Pick("Camera", "Wide Angle");
            Assert.Equal(0.4f, Time.timeScale, 3);
            // The third pick goes over the limit of 2, so Slow Motion, the oldest, stops while
            // Wide Angle and Silence stay.
            h.Pick("Audio", "Silence");
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(110f, Arena.FovAndRoll()[0], 1);
            Assert.Equal(0f, AudioListener.volume);
        }
    }

    [Fact]
    public void F6OffClearsEveryEffectAndPutsValuesBack()
    {
        using (var h = new Harness("EffectInterval = 3", "MaxActiveEffects = 12"))
        {
            string before = Arena.State();
            h.Press(KeyCode.F6);
            h.Run(20f);
            // One effect starts at once and then one every 3 s, which gives at least 7 in 20 s.
            Assert.True(h.Count("Chaos: ") >= 7);
            h.Press(KeyCode.F6);
            Assert.Contains("Chaos mod OFF", h.Log);
            Assert.True(h.Shows("CHAOS MOD OFF"));
            Assert.Equal(before, Arena.State());
        }
    }

    [Fact]
    public void ChaosNowStartsAReadyEffectAndClearAllPutsEverythingBack()
    {
        using (var h = new Harness())
        {
            string before = Arena.State();
            h.Press(KeyCode.F6);
            h.Press(KeyCode.F3);
            h.Press(KeyCode.F3);
            // The effect auto chaos starts plus the two from F3 make three.
            Assert.Equal(3, h.Count("Chaos: "));
            h.Run(2f);
            h.Press(KeyCode.F9);
            Assert.True(h.Shows("ALL EFFECTS CLEARED"));
            Assert.Equal(before, Arena.State());
            Assert.DoesNotContain(h.Texts, t => t.Contains("   "));
        }
    }

    [Fact]
    public void ChaosNowWithAutoChaosAndTheMenuOffOnlyHints()
    {
        using (var h = new Harness())
        {
            h.Pick("Gravity", "Moon Gravity");
            // Pick left the menu open; F5 closes it, so neither auto chaos nor the menu is on.
            h.Press(KeyCode.F5);
            h.Press(KeyCode.F3);
            Assert.True(h.Shows("Press F6 for auto chaos or F5 for the menu"));
            Assert.Equal(1, h.Count("Chaos: "));
        }
    }
}
