/*
 * Binds a pause menu of sliders to tuning fields on a SkaffaTPSController. At start each slider is
 * loaded from the controller, and each slider callback writes its value back to the controller and
 * rewrites its label. Escape toggles the panel, pausing game time and freeing the cursor while the
 * panel is open.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CameraSettingsMenu : MonoBehaviour
{
    public GameObject menuPanel;
    public SkaffaTPSController tpsController;
    
    [Header("Sliders")]
    public Slider sensitivitySlider;
    public Slider aimSensitivitySlider;
    public Slider smoothingSlider;
    public Slider aimSmoothingSlider;
    public Slider springForceSlider;
    public Slider recoilAmountSlider;
    public Slider leanAngleSlider;
    
    [Header("Text Fields")]
    public TMP_Text sensitivityText;
    public TMP_Text aimSensitivityText;
    public TMP_Text smoothingText;
    public TMP_Text aimSmoothingText;
    public TMP_Text springForceText;
    public TMP_Text recoilAmountText;
    public TMP_Text leanAngleText;

    void Start()
    {
        // With no controller assigned in the Inspector, the first one found in the scene is used.
        // If none exists, Start returns before the sliders are loaded and before the panel is
        // hidden.
        if (tpsController == null)
        {
            tpsController = FindObjectOfType<SkaffaTPSController>();
            if (tpsController == null)
            {
                Debug.LogError("[Settings] TPS Controller niet gevonden!");
                return;
            }
        }

        InitializeSliders();
        menuPanel.SetActive(false);
    }

    void InitializeSliders()
    {
        // Assigning Slider.value clamps it to the slider's range and fires onValueChanged if it
        // changed. UpdateAllTexts then pushes every slider value, clamped ones included, back into
        // the controller.
        sensitivitySlider.value = tpsController.mouseSensitivity;
        aimSensitivitySlider.value = tpsController.aimSensitivity;
        smoothingSlider.value = tpsController.positionSmooth;
        aimSmoothingSlider.value = tpsController.aimPositionSmooth;
        springForceSlider.value = tpsController.springForce;
        recoilAmountSlider.value = tpsController.recoilAmount;
        leanAngleSlider.value = tpsController.leanAngle;
        UpdateAllTexts();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleMenu();
        }
    }

    public void ToggleMenu()
    {
        menuPanel.SetActive(!menuPanel.activeSelf);
        // A timeScale of 0 freezes deltaTime-driven and physics updates, but Update still runs, so
        // Escape can close the menu again.
        Time.timeScale = menuPanel.activeSelf ? 0f : 1f;
        
        if (menuPanel.activeSelf)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    public void OnSensitivityChanged(float value)
    {
        tpsController.mouseSensitivity = value;
        // F2 keeps two decimals, so 1.5 shows "Mouse Sensitivity: 1.50".
        sensitivityText.text = $"Mouse Sensitivity: {value:F2}";
    }
    
    public void OnAimSensitivityChanged(float value)
    {
        tpsController.aimSensitivity = value;
        aimSensitivityText.text = $"Aim Sensitivity: {value:F2}";
    }
    
    public void OnSmoothingChanged(float value)
    {
        tpsController.positionSmooth = value;
        smoothingText.text = $"Camera Smoothing: {value:F2}";
    }
    
    public void OnAimSmoothingChanged(float value)
    {
        tpsController.aimPositionSmooth = value;
        aimSmoothingText.text = $"Aim Smoothing: {value:F2}";
    }
    
    public void OnSpringForceChanged(float value)
    {
        tpsController.springForce = value;
        // F0 rounds to a whole number, so 12.6 shows "Spring Force: 13".
        springForceText.text = $"Spring Force: {value:F0}";
    }
    
    public void OnRecoilAmountChanged(float value)
    {
        tpsController.recoilAmount = value;
        recoilAmountText.text = $"Recoil Amount: {value:F2}";
    }
    
    public void OnLeanAngleChanged(float value)
    {
        tpsController.leanAngle = value;
        leanAngleText.text = $"Lean Angle: {value:F0}°";
    }
    
    void UpdateAllTexts()
    {
        // Calling each change handler with its slider's value sets both the controller field and
        // the label in one pass.
        OnSensitivityChanged(sensitivitySlider.value);
        OnAimSensitivityChanged(aimSensitivitySlider.value);
        OnSmoothingChanged(smoothingSlider.value);
        OnAimSmoothingChanged(aimSmoothingSlider.value);
        OnSpringForceChanged(springForceSlider.value);
        OnRecoilAmountChanged(recoilAmountSlider.value);
        OnLeanAngleChanged(leanAngleSlider.value);
    }
}
