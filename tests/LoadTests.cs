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
            Assert.Equal(18, saved.Length);
            Assert.Contains("KeyToggle = \"F7\"", saved);
            Assert.Contains("DisabledEffects = \"Moon Gravity, Silence\"", saved);
        }
    }
}
