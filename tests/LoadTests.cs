/*
 * The Harness writes these config entries into a fresh file, loads the mod with it, and the tests
 * check the log, the saved file and the HUD. The tests cover keys given by name, the interval
 * floor, the menu scene words and blank entries in the disabled list.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadReadsTheConfigDropsDisabledEffectsAndSavesEveryEntry()
    {
        using (var h = new Harness("EffectInterval = 1", "KeyToggle = \"F7\"", "DisabledEffects = \"Moon Gravity, Silence\""))
        {
            Assert.Contains("Chaos Mod 3.3.3 loaded with 57 effects. F7 = chaos on/off", h.Log);
            string[] saved = File.ReadAllLines(h.ConfigPath).Where(l => l.Contains(" = ")).ToArray();
            // Only two entries were given, yet 18 are saved, so every setting is written back.
            Assert.Equal(18, saved.Length);
            Assert.Contains("KeyToggle = \"F7\"", saved);
            Assert.Contains("DisabledEffects = \"Moon Gravity, Silence\"", saved);
            Assert.True(h.Shows("Chaos mod is OFF. F7 = auto chaos, F5 = pick effects."));
        }
    }

    [Fact]
    public void AnIntervalBelowThreeSecondsIsClampedToThree()
    {
        using (var h = new Harness("EffectInterval = 1"))
        {
            // F6 turns chaos on, and the countdown shows 3 s instead of the configured 1.
            h.Press(KeyCode.F6);
            Assert.Contains("NEXT CHAOS IN 3s", h.Texts);
            h.Run(1.5f);
            // One effect starts at once; the next one comes after 3 s, between 1.5 and 3.1 s of
            // run.
            Assert.Equal(1, h.Count("Chaos: "));
            h.Run(1.6f);
            Assert.Equal(2, h.Count("Chaos: "));
        }
    }

    [Fact]
    public void AnUnknownKeyNameFallsBackToTheDefaultKey()
    {
        using (var h = new Harness("KeyToggle = \"NoSuchKey\"", "KeyMenu = \"f8\""))
        {
            // The unknown name falls back to F6, and the lowercase "f8" is still read as F8.
            Assert.Contains("F6 = chaos on/off, F3 = chaos now, F9 = clear, F4 = bars, F8 = manual menu.", h.Log);
            h.Press(KeyCode.F6);
            Assert.Contains("Chaos mod ON", h.Log);
        }
    }

    [Fact]
    public void MenuSceneWordsReplaceTheBuiltInList()
    {
        // The words are trimmed and read without regard to case, so " ARENA " marks the scene "
        // Arena " as a menu.
        using (var h = Harness.InScene(" Arena ", "MenuSceneWords = \" ARENA , pit\""))
            Assert.Contains("Scene ' Arena ' -> MENU (chaos paused)", h.Log);
        // The word list replaces the built-in one, so MainMenu counts as a match.
        using (var h = Harness.InScene("MainMenu", "MenuSceneWords = \"arena\""))
            Assert.Contains("Scene 'MainMenu' -> MATCH (chaos can run)", h.Log);
    }

    [Fact]
    public void BlankDisabledEntriesAreIgnored()
    {
        // The effect count matches the test where the same two names were given alone, so the
        // blank entries disabled nothing.
        using (var h = new Harness("DisabledEffects = \" , Moon Gravity,,  ,Silence, \""))
            Assert.Contains("loaded with 57 effects", h.Log);
    }
}
