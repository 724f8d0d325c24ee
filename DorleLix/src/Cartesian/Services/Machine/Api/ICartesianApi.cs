/*
 * Declares the Cartesian machine's command set on top of IFirmwareApi: jogging, homing, SD card
 * file handling, rotary axis, cooler, mist and aim laser settings. Only the SD upload, execution,
 * firing and motor lock calls return tasks; the rest return nothing.
 */
using System;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Services.Machine.Api;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

/// <summary>
/// The Cartesian (GRBL) machine's commands that pages, tests and services send.
/// </summary>
public interface ICartesianApi : IFirmwareApi
{
    Task Fire();
    string? LastSendError { get; }
    Task<bool> SD_SendGcode(string fileName, string filePath, IProgress<int>? progress = null, string? svgPath = null);
    Task SD_ExecuteGcode(string fileName);
    void SD_ShowFiles(string fileName);
    void SD_DeleteFile(string fileName);
    void SD_ListFiles();
    void JogXY(float x, float y);
    void JogZ(float z);
    void SetRotaryAxis(bool enabled, float diameterMm);
    void SetRotaryAxisStepsPerMm(decimal stepsPerMm);
    void Homing();
    void EnableAutomaticHoming(bool enable);
    Task LockMotorsAsync(bool lockMotors);
    void SetCoolerPointerPwmIdle(int pwm);
    void SetCoolerPointerPwmJob(int pwm);
    void SetAimLaserPower(int power);
    void SetSpindleSpeedCoefficient(float coefficient);
    /// <summary>
    /// One overload takes a CoolerPointerMode and defaults to high; the other takes the job PWM as
    /// an int.
    /// </summary>
    void TurnCoolerOn(CoolerPointerMode coolerMode = CoolerPointerMode.high);
    void TurnCoolerOn(int coolerPointerPwmJob);
    /// <summary>
    /// Same pairing as TurnCoolerOn: one overload takes no argument, the other takes the idle PWM.
    /// </summary>
    void TurnCoolerOff();
    void TurnCoolerOff(int coolerPointerPwmIdle);
    void EnableMist(bool enable);
    void SetMistPwmFadeDuration(int time_ms);
    void RequestMachineInfo();
}
