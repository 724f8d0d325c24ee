/*
 * Exposes application defaults and toggles as bindable view-model properties, each a thin
 * pass-through to a private setting object built from a key constant. Getters read straight from
 * the setting object. Setters write to it first, then call RaisePropertyChanged for themselves and
 * for any property derived from the same state, so bound views re-read it. Toggles pair a bool
 * with an "On"/"Off" status string, and choice settings pair a selected value with a list of
 * options. Nullable properties turn null input into a fixed fallback before storing it, and the
 * two startup connection flags are linked.
 */
using System.Collections.Generic;
using System.Linq;
using DorleLix.Core.CoreSettings;
using DorleLix.Modules.Shared.Components.Camera;
using DorleLix.Modules.Shared.Components.GalvoDevice;
using DorleLix.Modules.Shared.Components.StartupChoiceSettings;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using DorleLix.Modules.Shared.Management;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.Utilities.Misc.AppWindow.Constants;
using DynamicData;
using Avalonia.Controls;

namespace DorleLix.Modules.Galvo.Pages.Settings;

public partial class SettingsViewModel : AbstractModuleBaseViewModel
{
    /// <summary>
    /// Each setting object is created once per view model from its key constant and holds the state
    /// the properties below read and write; the two speed limits share a type but use different
    /// keys, so the cutting and outline limits stay independent.
    /// </summary>
    private readonly SpeedLimitSetting _speedLimitSetting = new(Constants.SpeedLimitKeyString);
    private readonly SpeedLimitSetting _speedLimitOutlineSetting = new(Constants.SpeedLimitOutlineKeyString);
    private readonly LineAdjustmentSetting _lineAdjustmentDistance = new(Constants.LineAdjustmentDistanceKeyString);
    private readonly OverscanningSetting _overscanningDistance = new(Constants.OverscanningDistanceKeyString);
    private readonly DynamicAccelerationSetting _dynamicAccelerationSetting = new(Constants.DynamicAccelerationValueKeyName);
    private readonly RotaryAxisSetting _rotaryAxisSetting = new(Constants.RotaryAxisEnableKeyName);
    private readonly AppThemeSettings _appThemeSettings = new(Constants.AppThemeKeyString);
    private readonly AppStartWindowState _appStartWindowState = new(Constants.AppStartWindowStateName);
    private readonly GCodeMode _gcodeDefaultMode = new(Constants.GcodeDefaultMode);
    private readonly DefaultNumericSettings _powerSetting = new(Constants.DefaultPowerKeyName);
    private readonly DefaultNumericSettings _velocitySetting = new(Constants.DefaultVelocityKeyName);
    private readonly DefaultNumericSettings _passesSetting = new(Constants.DefaultPassesKeyName);
    private readonly FillingTypeSetting _fillingTypeSetting = new(Constants.FillingTypeKeyString);
    private readonly DefaultNumericSettings _thresholdSetting = new(Constants.DefaultThreshValueKeyName);
    private readonly DefaultNumericSettings _fillingResolutionSetting = new(Constants.FillingResKeyName);
    private readonly DefaultNumericSettings _fillingLineSpacingSetting = new(Constants.FillingLineSpacingKeyName);
    private readonly DefaultNumericSettings _fillingAngle1Setting = new(Constants.FillingAngle1KeyName);
    private readonly DefaultNumericSettings _fillingAngle2Setting = new(Constants.FillingAngle2KeyName);
    /// <summary>
    /// Built without a key; only its IsCrossHatchActive flag is read, by DefaultFillingAngle2Deg,
    /// while the angle value itself is written to _fillingAngle2Setting.
    /// </summary>
    private readonly DefaultFillingAngle2Setting _fillingAngle2SettingSvg = new();
    private readonly CrossHatchMode _crossHatchModeSetting = new(Constants.CrossHatchKeyName);
    private readonly GalvoAutoconnectOnStartupSetting _galvoConnectionOnStartupSetting = new(Constants.GalvoAutoconnectOnStartupSetting);
    /// <summary>
    /// Same type as _galvoGenerateOnlySelectedObjects below, told apart only by the key passed in.
    /// </summary>
    private readonly BooleanGalvoSettings _galvoAutoScanOnStartupSetting = new(Constants.GalvoAutoScanOnStartup);
    private readonly ObjectHighlightSetting _objectHighlightSetting = new();
    private readonly BooleanGalvoSettings _galvoGenerateOnlySelectedObjects = new(Constants.GalvoGenerateOnlySelectedObjects);

    #region Speed limit
    /// <summary>
    /// Besides its own change, the setter re-notifies the status text and MaxCuttingSpeed, so bound
    /// views refresh both after the toggle.
    /// </summary>
    public bool IsLimitCuttingSpeed
    {
        get => _speedLimitSetting.IsActive;
        set
        {
            _speedLimitSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(LimitCuttingSpeedStatus));
            RaisePropertyChanged(nameof(MaxCuttingSpeed));
        }
    }
    /// <summary>
    /// Derived only from IsActive; the setter ignores its value and just re-raises the
    /// notification, so assigning "Off" while the limit is active still reads back "On".
    /// </summary>
    public string? LimitCuttingSpeedStatus
    {
        get => _speedLimitSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }

    /// <summary>
    /// A null entry is passed to SetMaxSpeed as 0.
    /// </summary>
    public int? MaxCuttingSpeed //max cutting speed of galvo
    {
        get => _speedLimitSetting.MaxSpeed;
        set
        {
            _speedLimitSetting.SetMaxSpeed(value ?? 0);
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Mirrors the cutting-speed pair but works on the outline object, so toggling here leaves
    /// IsLimitCuttingSpeed untouched.
    /// </summary>
    public bool IsLimitOutlineSpeed
    {
        get => _speedLimitOutlineSetting.IsActive;
        set
        {
            _speedLimitOutlineSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(LimitOutlineSpeedStatus));
            RaisePropertyChanged(nameof(MaxOutlineSpeed));
        }
    }
    public string? LimitOutlineSpeedStatus
    {
        get => _speedLimitOutlineSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }

    public int? MaxOutlineSpeed
    {
        get => _speedLimitOutlineSetting.MaxSpeed;
        set
        {
            _speedLimitOutlineSetting.SetMaxSpeed(value ?? 0);
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Line adjustment
    public bool IsLimitLineAdjustment
    {
        get => _lineAdjustmentDistance.IsActive;
        set
        {
            _lineAdjustmentDistance.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(LimitLineAdjustmentsStatus));
            RaisePropertyChanged(nameof(LineAdjustment));
        }
    }
    public string? LimitLineAdjustmentsStatus
    {
        get => _lineAdjustmentDistance.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }

    /// <summary>
    /// Null becomes 0f before it is stored in LineModifierDistance.
    /// </summary>
    public float? LineAdjustment
    {
        get => _lineAdjustmentDistance.LineModifierDistance;
        set
        {
            _lineAdjustmentDistance.LineModifierDistance = value ?? 0f;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Overscanning
    public bool IsOverscanningEnabled
    {
        get => _overscanningDistance.IsActive;
        set
        {
            _overscanningDistance.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(UseOverscanningStatus));
            RaisePropertyChanged(nameof(OverscanningValue));
        }
    }
    public string? UseOverscanningStatus
    {
        get => _overscanningDistance.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }

    /// <summary>
    /// Uses the same LineModifierDistance member name as line adjustment, but on the overscanning
    /// object; null is stored as 0.
    /// </summary>
    public float? OverscanningValue
    {
        get => _overscanningDistance.LineModifierDistance;
        set
        {
            _overscanningDistance.LineModifierDistance = value ?? 0;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Dynamic acceleration (TCP) compensation
    /// <summary>
    /// No numeric value goes with this toggle, so only the status text is re-notified along with
    /// the flag itself.
    /// </summary>
    public bool IsDynamicAccelerationEnabled
    {
        get => _dynamicAccelerationSetting.IsActive;
        set
        {
            _dynamicAccelerationSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(AccelerationStatus));
        }
    }
    public string? AccelerationStatus
    {
        get => _dynamicAccelerationSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }
    #endregion

    #region Axis
    public bool IsRotaryAxisEnabled
    {
        get => _rotaryAxisSetting.IsActive;
        set
        {
            _rotaryAxisSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(AxisStatus));
        }
    }
    public string? AxisStatus
    {
        get => _rotaryAxisSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }
    #endregion

    #region App theme
    /// <summary>
    /// Fixed two-entry choice list; PreferredTheme stores whatever string it is given without
    /// checking it against this list.
    /// </summary>
    public List<string> AppThemeList { get; set; } = new() { "Light", "Dark" };

    public string? PreferredTheme
    {
        get => _appThemeSettings.PreferredTheme;
        set
        {
            _appThemeSettings.PreferredTheme = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region App start state
    /// <summary>
    /// Offers Normal, Minimized and Maximized as the choices for the start window state.
    /// </summary>
    public List<WindowState> WindowStateList { get; set; } = new List<WindowState> { WindowState.Normal, WindowState.Minimized, WindowState.Maximized };

    public WindowState AppWindowState
    {
        get => _appStartWindowState.WindowState;
        set
        {
            _appStartWindowState.WindowState = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Startup generated option choice
    /// <summary>
    /// Get-only with no initializer, so only a constructor can assign it; the same holds for
    /// Updates, Tutorial and MachineFeatures.
    /// </summary>
    public StartupChoiceSettingsViewModel StartupChoiceSettings { get; }
    #endregion

    #region Updates
    public UpdatesViewModel Updates { get; }
    #endregion

    #region Tutorial
    public TutorialViewModel Tutorial { get; }
    #endregion

    #region Gcode default mode
    /// <summary>
    /// ToList builds a new list from GCodeMode.Values() when the view model is created, so the
    /// choices are fixed for its lifetime unless the list is replaced.
    /// </summary>
    public List<GcodeMode> GcodeModeList { get; set; } = GCodeMode.Values().ToList();

    public GcodeMode? SelectedGcodeMode
    {
        get => _gcodeDefaultMode.Mode;
        set
        {
            // A null selection falls back to GcodeMode.Default.
            _gcodeDefaultMode.Mode = value ?? GcodeMode.Default; 
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Default Cutting Settings
    public float? DefaultPower
    {
        get => _powerSetting.Value;
        set
        {
            // Null stores 0 here, and likewise for velocity and passes.
            _powerSetting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }

    public int? DefaultVelocity
    {
        get => _velocitySetting.Value;
        set
        {
            _velocitySetting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }

    public int? DefaultPasses
    {
        get => _passesSetting.Value;
        set
        {
            _passesSetting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Default Raster Settings

    public List<RasterMode> FillingTypeList { get; set; } = RasterMode.Values().ToList();

    public RasterMode? SelectedFillingType
    {
        get => _fillingTypeSetting.FillingMode;
        set
        {
            // Clearing the selection stores RasterMode.None.
            _fillingTypeSetting.FillingMode = value ?? RasterMode.None;
            RaisePropertyChanged();
        }
    }

    public int? DefaultThreshold //max value of galvo
    {
        get => _thresholdSetting.Value;
        set
        {
            // Unlike the other numeric defaults, null here stores GalvoSettings.MaxDotTimeInµs
            // rather than 0.
            _thresholdSetting.Value = value ?? GalvoSettings.MaxDotTimeInµs;
            RaisePropertyChanged();
        }
    }
    public List<RasterResolution> FillingResolutionList { get; set; } = RasterResolution.Values().ToList();

    public RasterResolution? SelectedFillingResolution
    {
        get => _fillingResolutionSetting.Resolution;
        set
        {
            // A null resolution falls back to RasterResolution.Medium.
            _fillingResolutionSetting.Resolution = value ?? RasterResolution.Medium;
            RaisePropertyChanged();
        }
    }

    public float? DefaultFillingLineSpacingMm
    {
        get => _fillingLineSpacingSetting.Value;
        set
        {
            _fillingLineSpacingSetting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Backs the first hatch angle; the second angle is exposed separately as
    /// DefaultFillingAngle2Deg.
    /// </summary>
    public float? DefaultFillingAngleDeg
    {
        get => _fillingAngle1Setting.Value;
        set
        {
            _fillingAngle1Setting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }

    public MachineFeatures MachineFeatures { get; }

    /// <summary>
    /// Toggling also raises a change for IsFillingAngle2Active besides the status text.
    /// </summary>
    public bool IsCrossHatchEnabledByDefault
    {
        get => _crossHatchModeSetting.IsActive;
        set
        {
            _crossHatchModeSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(CrossHatchDefaultStatus));
            RaisePropertyChanged(nameof(IsFillingAngle2Active));
        }
    }

    public string? CrossHatchDefaultStatus
    {
        get => _crossHatchModeSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }
    #endregion

    #region Default SVG Settings
    public float? DefaultFillingAngle2Deg
    {
        // The cross-hatch flag comes from _fillingAngle2SettingSvg, not from
        // _crossHatchModeSetting; while that flag is off the getter returns 0 whatever is stored,
        // so a stored 45 reads back as 0, yet the setter always writes the angle regardless of the
        // flag.
        get => _fillingAngle2SettingSvg.IsCrossHatchActive ? _fillingAngle2Setting.Value : 0;
        set
        {
            _fillingAngle2Setting.Value = value ?? 0;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Galvo connection on app start parameters
    public bool ReestablishGalvoConnectionOnStartup
    {
        get => _galvoConnectionOnStartupSetting.IsActive;
        set
        {
            _galvoConnectionOnStartupSetting.IsActive = value;

            // Turning reconnection off also forces auto-scan off through its property, which
            // raises its own notification; turning it on leaves auto-scan as it was.
            if (!value)
            {
                AutoScanForMachinesOnStartup = false;
            }

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Can be set true on its own even while reconnection is off; only the reconnection setter
    /// clears it.
    /// </summary>
    public bool AutoScanForMachinesOnStartup
    {
        get => _galvoAutoScanOnStartupSetting.IsActive;
        set
        {
            _galvoAutoScanOnStartupSetting.IsActive = value;
            RaisePropertyChanged();
        }
    }
    #endregion

    #region Camera mode settings

    public bool IsObjectHighlightEnabled
    {
        get => _objectHighlightSetting.IsActive;
        set
        {
            _objectHighlightSetting.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(ObjectHighlightStatus));
        }
    }

    public string? ObjectHighlightStatus
    {
        get => _objectHighlightSetting.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }

    /// <summary>
    /// Follows the object-highlight pattern: a stored flag plus its derived On/Off text, both
    /// re-notified on change.
    /// </summary>
    public bool IsGenerateOnlySelectedObjects
    {
        get => _galvoGenerateOnlySelectedObjects.IsActive;
        set
        {
            _galvoGenerateOnlySelectedObjects.IsActive = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(GenerateOnlySelectedObjectsStatus));
        }
    }

    public string? GenerateOnlySelectedObjectsStatus
    {
        get => _galvoGenerateOnlySelectedObjects.IsActive ? "On" : "Off";
        set => RaisePropertyChanged();
    }
    #endregion
}
