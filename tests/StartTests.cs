/*
 * Scene adds collider materials and the positions and velocities of beast parts to Arena.State, so
 * a test can tell that an effect changed the scene. The test turns auto chaos on for 3 s and
 * compares the snapshots.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

public class StartTests
{
    /// <summary>The example's state line, plus what it leaves out: collider materials and where the parts are.</summary>
    internal static string Scene()
    {
        var text = new StringBuilder(Arena.State());
        // A collider with no material adds "-", so a material being put on or taken off still
        // changes the text.
        foreach (Collider c in Object.FindObjectsOfType<Collider>()) text.Append(c.sharedMaterial != null ? c.sharedMaterial.name : "-");
        foreach (Transform beast in Arena.Beasts)
            foreach (Rigidbody rb in beast.GetComponentsInChildren<Rigidbody>()) text.Append(rb.position).Append(rb.velocity);
        return text.ToString();
    }

    [Fact]
    public void AutoChaosInAMatchListsAnEffectOnTheHudAndChangesTheScene()
    {
        using (var h = new Harness())
        {
            string before = Scene();
            h.Press(KeyCode.F6);
            h.Run(3f);
            Assert.Contains(h.Texts, t => t.StartsWith("NEXT CHAOS IN "));
            // An active effect line ends with its remaining seconds and has three spaces after the
            // name.
            Assert.Contains(h.Texts, t => t.EndsWith("s") && t.Contains("   ") && !t.StartsWith("NEXT"));
            Assert.NotEqual(before, Scene());
        }
    }
}
