/*
 * Checks the camera settings menu scene that Scenes.Menu builds, advancing it one PlayerLoop.Frame
 * at a time. The first frame runs the menu's Start, key presses go in through Input.Press before a
 * frame, and slider values are set directly so that their onValueChanged handlers fire. xUnit
 * makes a new instance for each test, so each test gets a fresh menu and controller. Dispose
 * destroys both so that PlayerLoop's shared behaviour list holds neither of them for the next
 * test.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The menu scene as the example builds it, run by the frame loop.
/// </summary>
public class MenuTests : IDisposable
{
    readonly CameraSettingsMenu menu = Scenes.Menu();
    /// <summary>
    /// Takes the first active controller among all live behaviours, so it finds this test's
    /// controller only because earlier tests destroyed theirs.
    /// </summary>
    readonly SkaffaTPSController controller = MonoBehaviour.FindObjectOfType<SkaffaTPSController>();

    public void Dispose()
    {
        GameObject.Destroy(menu.gameObject);
        GameObject.Destroy(controller.gameObject);
    }

    string Label(string slider) => Scenes.Field<TMP_Text>(menu, slider + "Text").text;

    [Fact]
    public void Start_takes_the_values_from_the_controller_and_hides_the_panel()
    {
        PlayerLoop.Frame();
        Assert.Equal(controller.mouseSensitivity, Scenes.Field<Slider>(menu, "sensitivitySlider").value);
        Assert.Equal(controller.aimPositionSmooth, Scenes.Field<Slider>(menu, "aimSmoothingSlider").value);
        Assert.Equal("Mouse Sensitivity: 2.00", Label("sensitivity"));
        Assert.Equal("Lean Angle: 15°", Label("leanAngle"));
        Assert.False(menu.menuPanel.activeSelf);
    }

    [Fact]
    public void Without_a_controller_start_logs_it_and_does_nothing_more()
    {
        // Destroyed before the first frame, so the menu's Start finds no controller.
        GameObject.Destroy(controller.gameObject);
        var errors = new StringWriter();
        var console = Console.Error;
        // Debug.LogError writes to Console.Error, so the log is captured for this one frame and
        // the old writer is put back before the asserts.
        Console.SetError(errors);
        PlayerLoop.Frame();
        Console.SetError(console);
        Assert.Contains("[Settings] TPS Controller niet gevonden!", errors.ToString());
        // TMP_Text starts with null text, and nothing wrote it.
        Assert.Null(Label("sensitivity"));
        Assert.True(menu.menuPanel.activeSelf);
    }

    [Fact]
    public void Escape_opens_the_menu_and_escape_again_closes_it()
    {
        PlayerLoop.Frame();
        Input.Press(KeyCode.Escape);
        PlayerLoop.Frame();
        Assert.True(menu.menuPanel.activeSelf);
        Assert.Equal((0f, true, CursorLockMode.None), (Time.timeScale, Cursor.visible, Cursor.lockState));
        // A frame with no new press leaves the menu open, because Input clears pressed keys at the
        // end of every frame.
        PlayerLoop.Frame();
        Assert.True(menu.menuPanel.activeSelf);
        Input.Press(KeyCode.Escape);
        PlayerLoop.Frame();
        Assert.False(menu.menuPanel.activeSelf);
        Assert.Equal((1f, false, CursorLockMode.Locked), (Time.timeScale, Cursor.visible, Cursor.lockState));
    }

    [Theory]
    [InlineData("sensitivity", "mouseSensitivity", "Mouse Sensitivity: 3.25")]
    [InlineData("aimSensitivity", "aimSensitivity", "Aim Sensitivity: 3.25")]
    [InlineData("smoothing", "positionSmooth", "Camera Smoothing: 3.25")]
    [InlineData("aimSmoothing", "aimPositionSmooth", "Aim Smoothing: 3.25")]
    [InlineData("springForce", "springForce", "Spring Force: 3")]
    [InlineData("recoilAmount", "recoilAmount", "Recoil Amount: 3.25")]
    [InlineData("leanAngle", "leanAngle", "Lean Angle: 3°")]
    public void Moving_a_slider_sets_the_controller_and_rewrites_its_label(string slider, string setting, string label)
    {
        PlayerLoop.Frame();
        // 3.25 differs from every value Start copied in, so the setter fires the handler; Spring
        // Force and Lean Angle labels show 3, while the controller keeps 3.25.
        Scenes.Field<Slider>(menu, slider + "Slider").value = 3.25f;
        Assert.Equal(3.25f, (float)typeof(SkaffaTPSController).GetField(setting).GetValue(controller));
        Assert.Equal(label, Label(slider));
    }
}
