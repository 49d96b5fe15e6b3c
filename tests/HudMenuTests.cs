/*
 * The HUD and the manual menu are driven with key presses and with mouse clicks made by the
 * Harness, and the tests read back the labels drawn on the last repaint. Label finds a drawn label
 * by its text and skips its shadow, and its Rect gives a spot to click or a place to compare. F6
 * turns chaos on so the bars and the countdown appear, F4 hides and shows the bars, and F5 opens
 * the menu. Some tests hand raw events to Host.Frame to see whether the menu uses them.
 */
using UnityEngine;
using Xunit;

/// <summary>The HUD bars and messages, and the manual menu by keys and by mouse.</summary>
public class HudMenuTests
{
    [Fact]
    public void F4HidesAndShowsTheBars()
    {
        using (var h = new Harness())
        {
            // Chaos has to be on before the countdown bar is drawn.
            h.Press(KeyCode.F6);
            Assert.Contains(h.Texts, t => t.StartsWith("NEXT CHAOS IN "));
            h.Press(KeyCode.F4);
            Assert.DoesNotContain(h.Texts, t => t.StartsWith("NEXT CHAOS IN "));
            h.Press(KeyCode.F4);
            Assert.Contains(h.Texts, t => t.StartsWith("NEXT CHAOS IN "));
        }
    }

    /// <summary>
    /// The second case shows that the corner name is read regardless of case and of spaces around
    /// it.
    /// </summary>
    [Theory]
    [InlineData("BottomRight", 1634f, 1012f)]
    [InlineData(" topleft ", 22f, 16f)]
    public void HudCornerPlacesTheBars(string corner, float x, float y)
    {
        using (var h = new Harness("HudCorner = \"" + corner + "\""))
        {
            h.Press(KeyCode.F6);
            // Taking a label with red above zero skips its black shadow copy.
            Rect countdown = StandIn.Labels.Find(l => l.Text.StartsWith("NEXT CHAOS IN ") && l.Color.r > 0f).Rect;
            Assert.Equal(x, countdown.x, 1);
            Assert.Equal(y, countdown.y, 1);
        }
    }

    [Fact]
    public void StatusTextFadesOut()
    {
        using (var h = new Harness())
        {
            h.Press(KeyCode.F6);
            // The status text starts fully opaque, is partly faded at 2.2 s and is gone by 2.7 s.
            Assert.Equal(1f, h.Label("CHAOS MOD ON   v3.3.3").Value.Color.a, 2);
            h.Run(2.2f);
            float a = h.Label("CHAOS MOD ON   v3.3.3").Value.Color.a;
            Assert.InRange(a, 0.1f, 0.9f);
            h.Run(0.5f);
            Assert.Null(h.Label("CHAOS MOD ON   v3.3.3"));
        }
    }

    [Fact]
    public void WithTheLegacyInputApiWorkingAHotkeyActsOncePerPress()
    {
        // The flag is static and shared, so the finally block sets it back; tests run one at a
        // time because of the assembly attribute.
        Input.LegacyEnabled = true;
        try
        {
            using (var h = new Harness())
            {
                h.Press(KeyCode.F6, KeyCode.F5);
                // If F6 acted twice, chaos would have been turned off again and the log would hold
                // "Chaos mod OFF".
                Assert.Equal(0, h.Count("Chaos mod OFF"));
                Assert.NotNull(h.Label("CHAOS MENU"));
            }
        }
        finally { Input.LegacyEnabled = false; }
    }

    [Fact]
    public void MenuKeysChangeTabsAndToggleTheSelectedEffect()
    {
        using (var h = new Harness())
        {
            h.Press(KeyCode.F5);
            Assert.NotNull(h.Label("CHAOS MENU"));
            // Right moves to the next tab, Down selects its second item and Return starts it; that
            // item is Bullet Time, with a time scale of 0.15.
            h.Press(KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.Return);
            Assert.Equal(0.15f, Time.timeScale, 3);
            h.Press(KeyCode.Return);
            Assert.True(h.Shows("Bullet Time stopped"));
            Assert.Equal(1f, Time.timeScale);
            h.Press(KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.Return);
            Assert.Contains(h.Texts, t => t.StartsWith("Stutter Time   "));
            h.Press(KeyCode.LeftArrow, KeyCode.LeftArrow);
            Assert.NotNull(h.Label("Prop Rain"));
            h.Press(KeyCode.Escape);
            Assert.Null(h.Label("CHAOS MENU"));
        }
    }

    [Fact]
    public void TheMouseWorksOnTabsItemsButtonsTheTitleAndTheCloseBox()
    {
        using (var h = new Harness())
        {
            h.Pick("Camera", "Wide Angle");
            Assert.Equal(110f, Arena.FovAndRoll()[0], 1);
            h.ClickLabel("Wide Angle");
            Assert.Equal(60f, Arena.FovAndRoll()[0], 1);

            Rect title = h.Label("CHAOS MENU").Value.Rect;
            // The drag presses on the title and moves the mouse by (50, 55), and the menu must
            // move by the same amount.
            h.Host.Mouse(new Vector2(title.x + 100f, title.y + 5f), new Vector2(title.x + 150f, title.y + 60f));
            Assert.Equal(title.x + 50f, h.Label("CHAOS MENU").Value.Rect.x, 1);
            Assert.Equal(title.y + 55f, h.Label("CHAOS MENU").Value.Rect.y, 1);

            h.ClickLabel("RANDOM ONE");
            // Two effect starts are logged: Wide Angle and the random one.
            Assert.Equal(2, h.Count("Chaos: "));
            Assert.Contains(h.Texts, t => t.Contains("   "));
            h.ClickLabel("CLEAR ALL");
            Assert.True(h.Shows("ALL EFFECTS CLEARED"));
            Assert.DoesNotContain(h.Texts, t => t.Contains("   "));
            h.ClickLabel("AUTO: OFF");
            Assert.NotNull(h.Label("AUTO: ON"));
            Assert.Contains("Chaos mod ON", h.Log);
            h.ClickLabel("X");
            Assert.Null(h.Label("CHAOS MENU"));
        }
    }

    [Fact]
    public void AClickOutsideTheMenuPassesThrough()
    {
        using (var h = new Harness())
        {
            h.Press(KeyCode.F5);
            var outside = new Event { type = EventType.MouseDown, mousePosition = new Vector2(100f, 100f) };
            var inside = new Event { type = EventType.MouseDown, mousePosition = new Vector2(1200f, 500f) };
            // The click outside the menu keeps its MouseDown type, while the click inside is
            // marked Used.
            h.Host.Frame(outside, inside);
            Assert.Equal(EventType.MouseDown, outside.type);
            Assert.Equal(EventType.Used, inside.type);
            Assert.NotNull(h.Label("CHAOS MENU"));
        }
    }
}
