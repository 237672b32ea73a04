using UnityEngine;

/// <summary>
/// Third-person camera controller: the settings that the camera settings menu tunes
/// </summary>
public class SkaffaTPSController : MonoBehaviour
{
    /// <summary>
    /// The menu's sliders write these; sensitivitySlider sets mouseSensitivity, and smoothingSlider
    /// sets positionSmooth.
    /// </summary>
    [Header("Camera Settings")]
    public float mouseSensitivity = 2f;
    public float aimSensitivity = 1f;
    public float positionSmooth = 10f;
    public float aimPositionSmooth = 20f;
    public float springForce = 100f;
    public float recoilAmount = 0.5f;
    public float leanAngle = 15f;
}
