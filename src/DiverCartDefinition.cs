/*
 * Defines a multi-wheel cart whose public fields are exposed to the host as upper IO, lower IO,
 * monitor values and init parameters, with a manual controller and three ladder routines
 * registered through attributes. CommunicationInit brings up the MCU serial bridge in a fixed
 * order (open, reset, version, state, port configuration) and moves State from -1 to 0 only when
 * every step succeeds. ManualControl turns stick inputs into a body twist for the Normal, Crab or
 * Spin mode. Before any twist is sent it must pass EnsureManualModeReady, which uses
 * _pendingManualMode and _activeManualMode across calls to prepare steering, wait for alignment
 * and then switch the motion frame. Both methods reach the chassis through GetChassisAdapter,
 * which caches one adapter per CarNum.
 */
using CartActivator;
using MCUSerialBridgeCLR;
using Medulla.RoutineX.Process;
using Medulla.Types;
using MDCSToolBox;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using MyParking;
using MyParking.Shared;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MedullaAdapter
{
    /// <summary>
    /// The MCU routine is registered with a shorter scan interval (20) than the alarm and motor
    /// routines (50).
    /// </summary>
    [UseManualController(manualController = typeof(Remote))]
    [UseLadderLogic(logic = typeof(AlarmRoutine), scanInterval = 50)]
    [UseLadderLogic(logic = typeof(MotorRoutine), scanInterval = 50)]
    [UseLadderLogic(logic = typeof(MCURoutine), scanInterval = 20)]
    public class DiverCartDefinition : MultiWheelCartDefinition
    {
        // ------------------- MCU相关 -------------------
        public MCUSerialBridge Bridge;

        /// <summary>
        /// Mode whose steering preparation has been sent and is waiting for its wheels to align. It
        /// is null when nothing is pending and is reset to null when a prepare call fails or the
        /// mode becomes active.
        /// </summary>
        private ManualControlMode? _pendingManualMode;
        /// <summary>
        /// Mode whose wheels have been confirmed aligned and whose motion frame is set. It is
        /// cleared as soon as a different mode starts preparing, so the fast path in
        /// EnsureManualModeReady never drives with the previous mode's steering.
        /// </summary>
        private ManualControlMode? _activeManualMode;
        /// <summary>
        /// Cached adapter around Chassis. GetChassisAdapter rebuilds it when CarNum no longer
        /// matches its VehicleId.
        /// </summary>
        private MultiWheelChassisAdapter _chassisAdapter;
        /// <summary>
        /// ManualControl casts these values into ManualMode, so 0, 1 and 2 are the numbers that
        /// field reports. Its default branch writes -1 instead.
        /// </summary>
        internal enum ManualControlMode
        {
            Normal = 0,
            Crab = 1,
            Spin = 2,
        }
        #region 上位机发给车体的指令
        [AsUpperIO(desc = "从C上复位")]
        public bool ResetFromC;

        [AsUpperIO(desc = "从C将驱动轮下使能")]
        public bool DisableFromC;

        [AsUpperIO(desc = "左夹臂下发速度", timeOutReset = true)]
        public float SpeedLeftArm;

        [AsUpperIO(desc = "右夹臂下发速度", timeOutReset = true)]
        public float SpeedRightArm;

        [AsUpperIO(desc = "夹臂不同步报警")]
        public bool ClampOutOfSync;
        #endregion

        #region 车体给上位机的反馈
        [AsLowerIO(desc = "左前左轮实际位置")]
        public float LFLActualPos;

        [AsLowerIO(desc = "左前右轮实际位置")]
        public float LFRActualPos;

        [AsLowerIO(desc = "右前左轮实际位置")]
        public float RFLActualPos;

        [AsLowerIO(desc = "右前右轮实际位置")]
        public float RFRActualPos;

        [AsLowerIO(desc = "左后左轮实际位置")]
        public float LRLActualPos;

        [AsLowerIO(desc = "左后右轮实际位置")]
        public float LRRActualPos;

        [AsLowerIO(desc = "右后左轮实际位置")]
        public float RRLActualPos;

        [AsLowerIO(desc = "右后右轮实际位置")]
        public float RRRActualPos;

        [AsLowerIO(desc = "左夹臂实际速度")]
        public float ActualSpeedLeftArm;

        [AsLowerIO(desc = "右夹臂实际速度")]
        public float ActualSpeedRightArm;

        [AsLowerIO(desc = "左夹臂状态字")]
        public int LeftArmStateCode;

        [AsLowerIO(desc = "右夹臂状态字")]
        public int RightArmStateCode;

        [AsLowerIO(desc = "左夹臂错误字")]
        public int LeftArmErrorCode;

        [AsLowerIO(desc = "右夹臂错误字")]
        public int RightArmErrorCode;

        [AsLowerIO(desc = "左夹臂电流")]
        public float LeftArmElectric;

        [AsLowerIO(desc = "右夹臂电流")]
        public float RightArmElectric;

        [AsLowerIO(desc = "左夹臂实际位置")]
        public float ActualPosLeftArm;

        [AsLowerIO(desc = "右夹臂实际位置")]
        public float ActualPosRightArm;

        [AsLowerIO(desc = "电池健康状态")]
        public float SOH;
        #endregion

        #region 中间变量
        // ------------------- 信号控制 -------------------
        [AsLowerIO(desc = "驱动轮使能状态")]
        public bool WheelAbleState = true;

        /// <summary>
        /// This class only ever sets it to true, through WheelReset.
        /// </summary>
        [IOObjectMonitor(desc = "从M上复位")]
        public bool ResetFromM;

        /// <summary>
        /// This class only ever sets it to true, through WheelDisable.
        /// </summary>
        [IOObjectMonitor(desc = "从M将驱动轮下使能")]
        public bool DisableFromM;

        [IOObjectMonitor(desc = "左前左轮PID修正后速度")]
        public float SpeedLFL;

        [IOObjectMonitor(desc = "左前右轮PID修正后速度")]
        public float SpeedLFR;

        [IOObjectMonitor(desc = "右前左轮PID修正后速度")]
        public float SpeedRFL;

        [IOObjectMonitor(desc = "右前右轮PID修正后速度")]
        public float SpeedRFR;

        [IOObjectMonitor(desc = "左后左轮PID修正后速度")]
        public float SpeedLRL;

        [IOObjectMonitor(desc = "左后右轮PID修正后速度")]
        public float SpeedLRR;

        [IOObjectMonitor(desc = "右后左轮PID修正后速度")]
        public float SpeedRRL;

        [IOObjectMonitor(desc = "右后右轮PID修正后速度")]
        public float SpeedRRR;

        [IOObjectMonitor(desc = "左前舵轮转向PID输出")]
        public float DiffSteerOutputLeftFront;

        [IOObjectMonitor(desc = "左后舵轮转向PID输出")]
        public float DiffSteerOutputLeftRear;

        [IOObjectMonitor(desc = "右前舵轮转向PID输出")]
        public float DiffSteerOutputRightFront;

        [IOObjectMonitor(desc = "右后舵轮转向PID输出")]
        public float DiffSteerOutputRightRear;

        [IOObjectMonitor(desc = "左前舵轮目标角速度前馈输出")]
        public float DiffSteerRateFeedforwardLeftFront;

        [IOObjectMonitor(desc = "左后舵轮目标角速度前馈输出")]
        public float DiffSteerRateFeedforwardLeftRear;

        [IOObjectMonitor(desc = "右前舵轮目标角速度前馈输出")]
        public float DiffSteerRateFeedforwardRightFront;

        [IOObjectMonitor(desc = "右后舵轮目标角速度前馈输出")]
        public float DiffSteerRateFeedforwardRightRear;

        [IOObjectMonitor(desc = "左前舵轮转向合成差速输出")]
        public float DiffSteerTotalOutputLeftFront;

        [IOObjectMonitor(desc = "左后舵轮转向合成差速输出")]
        public float DiffSteerTotalOutputLeftRear;

        [IOObjectMonitor(desc = "右前舵轮转向合成差速输出")]
        public float DiffSteerTotalOutputRightFront;

        [IOObjectMonitor(desc = "右后舵轮转向合成差速输出")]
        public float DiffSteerTotalOutputRightRear;

        [IOObjectMonitor(desc = "左前舵轮进入停止调整区")]
        public bool DiffSteerInStopZoneLeftFront;

        [IOObjectMonitor(desc = "左后舵轮进入停止调整区")]
        public bool DiffSteerInStopZoneLeftRear;

        [IOObjectMonitor(desc = "右前舵轮进入停止调整区")]
        public bool DiffSteerInStopZoneRightFront;

        [IOObjectMonitor(desc = "右后舵轮进入停止调整区")]
        public bool DiffSteerInStopZoneRightRear;

        [IOObjectMonitor(desc = "左前舵轮连续到位周期数")]
        public int DiffSteerSettlingCountLeftFront;

        [IOObjectMonitor(desc = "左后舵轮连续到位周期数")]
        public int DiffSteerSettlingCountLeftRear;

        [IOObjectMonitor(desc = "右前舵轮连续到位周期数")]
        public int DiffSteerSettlingCountRightFront;

        [IOObjectMonitor(desc = "右后舵轮连续到位周期数")]
        public int DiffSteerSettlingCountRightRear;

        [IOObjectMonitor(desc = "左前舵轮已到位")]
        public bool DiffSteerSettledLeftFront;

        [IOObjectMonitor(desc = "左后舵轮已到位")]
        public bool DiffSteerSettledLeftRear;

        [IOObjectMonitor(desc = "右前舵轮已到位")]
        public bool DiffSteerSettledRightFront;

        [IOObjectMonitor(desc = "右后舵轮已到位")]
        public bool DiffSteerSettledRightRear;

        [IOObjectMonitor(desc = "灯光模式")]
        public int LightMode = 0;

        /// <summary>
        /// Starts at 0.3, which lies inside the default range set by TransmitterSpeedLowerLimit (0)
        /// and TransmitterSpeedUpperLimit (1).
        /// </summary>
        [IOObjectMonitor(desc = "实体遥控器当前速度倍率")]
        public float TransmitterSpeed = 0.3f;

        /// <summary>
        /// Set by StartWheelSpeedDiagnostic and cleared by StopWheelSpeedDiagnostic. Each of those
        /// methods also sets the status string below to a waiting state.
        /// </summary>
        [IOObjectMonitor(desc = "轮速诊断记录已启用")]
        public bool WheelSpeedDiagnosticEnabled = false;

        [IOObjectMonitor(desc = "轮速诊断记录状态")]
        public string WheelSpeedDiagnosticStatus = "未启动";

        /// <summary>
        /// There is one remote-frame byte per drive: eight for the wheels, LFL to RRR, followed by
        /// one for each of the two arms.
        /// </summary>
        [IOObjectMonitor(desc = "左前左驱动器远程帧701")]
        public byte LFLRemoteCode = 0;

        [IOObjectMonitor(desc = "左前右驱动器远程帧702")]
        public byte LFRRemoteCode = 0;

        [IOObjectMonitor(desc = "右前左驱动器远程帧703")]
        public byte RFLRemoteCode = 0;

        [IOObjectMonitor(desc = "右前右驱动器远程帧704")]
        public byte RFRRemoteCode = 0;

        [IOObjectMonitor(desc = "左后左驱动器远程帧705")]
        public byte LRLRemoteCode = 0;

        [IOObjectMonitor(desc = "左后右驱动器远程帧706")]
        public byte LRRRemoteCode = 0;

        [IOObjectMonitor(desc = "右后左驱动器远程帧707")]
        public byte RRLRemoteCode = 0;

        [IOObjectMonitor(desc = "右后右驱动器远程帧708")]
        public byte RRRRemoteCode = 0;

        [IOObjectMonitor(desc = "左夹臂驱动器远程帧709")]
        public byte LArmRemoteCode = 0;

        [IOObjectMonitor(desc = "右夹臂驱动器远程帧70A")]
        public byte RArmRemoteCode = 0;

        // ------------------- 诊断数据 -------------------
        internal long DiffSteerControlTimestamp;
        /// <summary>
        /// These diagnostic values carry no IO attribute and are internal, so they can only be
        /// reached from inside this assembly.
        /// </summary>
        internal long DiffSteerControlSequence;
        internal long WheelCommandTimestamp;
        internal long WheelCommandSequence;
        internal float SentSpeedLFL;
        internal float SentSpeedLFR;
        internal float SentSpeedLRL;
        internal float SentSpeedLRR;
        internal float SentSpeedRFL;
        internal float SentSpeedRFR;
        internal float SentSpeedRRL;
        internal float SentSpeedRRR;
        internal bool WheelCommandLimitedLFL;
        internal bool WheelCommandLimitedLFR;
        internal bool WheelCommandLimitedLRL;
        internal bool WheelCommandLimitedLRR;
        internal bool WheelCommandLimitedRFL;
        internal bool WheelCommandLimitedRFR;
        internal bool WheelCommandLimitedRRL;
        internal bool WheelCommandLimitedRRR;
        internal bool WheelCommandSuppressed;
        internal float DiffSteerTargetRateLeftFrontDegreesPerSecond;
        internal float DiffSteerTargetRateLeftRearDegreesPerSecond;
        internal float DiffSteerTargetRateRightFrontDegreesPerSecond;
        internal float DiffSteerTargetRateRightRearDegreesPerSecond;
        internal float DiffSteerFeedforwardDeltaTimeMilliseconds;
        internal float DiffSteerInverseFeedforwardRawLeftFront;
        internal float DiffSteerInverseFeedforwardRawLeftRear;
        internal float DiffSteerInverseFeedforwardRawRightFront;
        internal float DiffSteerInverseFeedforwardRawRightRear;
        internal float DiffSteerInverseFeedforwardFilteredLeftFront;
        internal float DiffSteerInverseFeedforwardFilteredLeftRear;
        internal float DiffSteerInverseFeedforwardFilteredRightFront;
        internal float DiffSteerInverseFeedforwardFilteredRightRear;
        internal bool DiffSteerFeedforwardLimitedLeftFront;
        internal bool DiffSteerFeedforwardLimitedLeftRear;
        internal bool DiffSteerFeedforwardLimitedRightFront;
        internal bool DiffSteerFeedforwardLimitedRightRear;
        internal long ActualThLeftFrontTimestamp;
        internal long ActualThLeftFrontSequence;
        internal long ActualThLeftRearTimestamp;
        internal long ActualThLeftRearSequence;
        internal long ActualThRightFrontTimestamp;
        internal long ActualThRightFrontSequence;
        internal long ActualThRightRearTimestamp;
        internal long ActualThRightRearSequence;

        [AsLowerIO(desc = "MCU原始输入字节")]
        public float test;

        /// <summary>
        /// The transmitter mode starts at Normal. TransmitterLastTime is set when the definition is
        /// constructed, so any elapsed-time check against it counts from construction until it is
        /// first updated.
        /// </summary>
        internal ManualControlMode TransmitterControlMode = ManualControlMode.Normal;
        internal DateTime TransmitterLastTime = DateTime.Now;

        /// <summary>
        /// CarNum is both an init parameter and lower IO. GetChassisAdapter compares it with the
        /// cached adapter's VehicleId on every call and builds a new adapter when they differ.
        /// </summary>
        [AsInitParam(desc = "车号")]
        [AsLowerIO]
        public int CarNum = 1;

        [AsUpperIO(desc = "多车灯光同步兼容值，-1使用本车灯光")]
        public int MultiVehicleLightSync = -1;

        [AsInitParam(desc = "旧差速转舵目标角速度前馈增益（已停用）")]
        public float DiffSteerRateFeedforwardGain = 0f;

        [AsInitParam(desc = "旧前馈差速舵轮左右轮间距，单位mm（已停用）")]
        public float DiffSteerWheelDistanceMillimeters = 85f;

        [AsInitParam(desc = "差速转舵前馈最大速度，单位m/s")]
        public float DiffSteerRateFeedforwardMaximumSpeed = 0.03f;

        /// <summary>
        /// With the defaults below, the restart error (0.8 deg) is larger than the stop error (0.5
        /// deg), which leaves a 0.3 deg band between the two thresholds.
        /// </summary>
        [AsInitParam(desc = "启用差速舵轮到位迟滞")]
        public bool EnableDiffSteerSettlingHysteresis = false;

        [AsInitParam(desc = "差速舵轮停止调整误差，单位deg")]
        public float DiffSteerStopErrorDegrees = 0.5f;

        [AsInitParam(desc = "差速舵轮重新启动误差，单位deg")]
        public float DiffSteerRestartErrorDegrees = 0.8f;

        [AsInitParam(desc = "差速舵轮到位确认周期数")]
        public int DiffSteerSettlingCycles = 3;

        [AsInitParam(desc = "启用差速转舵模型逆前馈")]
        public bool EnableDiffSteerInverseFeedforward = false;

        [AsInitParam(desc = "静止舵轮模型增益")]
        public float DiffSteerPlantGain = 687.06f;

        [AsInitParam(desc = "模型逆前馈滤波时间常数，单位s")]
        public float DiffSteerInverseFeedforwardTimeConstantSeconds = 0.15f;

        /// <summary>
        /// CommunicationInit passes this value to Bridge.Open.
        /// </summary>
        [AsInitParam(desc = "MCU端口号")]
        public string MCUPort = "COM4";

        [AsInitParam(desc = "遥控器速度上限")]
        public float TransmitterSpeedUpperLimit = 1f;

        [AsInitParam(desc = "遥控器速度下限")]
        public float TransmitterSpeedLowerLimit = 0f;

        [AsInitParam(desc = "实体遥控器SB模式防抖时间，单位ms")]
        public int TransmitterModeDebounceMilliseconds = 200;

        [AsInitParam(desc = "手动控制夹臂速度系数")]
        public float ManualArmSpeedFac = 1;

        /// <summary>
        /// GetChassisAdapter copies this value into the adapter on every call with a floor of 0.1.
        /// For example, 0 or -5 becomes 0.1.
        /// </summary>
        [AsInitParam(desc = "遥控转弯舵角同步限速宽度，单位为度")]
        public float ManualSteeringAlignmentSigmaDegrees = 8f;

        /// <summary>
        /// ManualControl converts this value to radians after flooring it at 0. A negative setting
        /// therefore limits the spin rate to zero rather than reversing the clamp.
        /// </summary>
        [AsInitParam(desc = "自转最大角速度，单位deg/s")]
        public float MaxSpinAngularSpeedDegreesPerSecond = 30f;

        [AsInitParam(desc = "轮速诊断日志相对目录")]
        public string WheelSpeedDiagnosticDirectory = @"logs\wheel-speed";

        [AsInitParam(desc = "左夹臂低限位")]
        [AsLowerIO]
        public int LeftArmLowerPos = -10000;

        [AsInitParam(desc = "左夹臂高限位")]
        [AsLowerIO]
        public int LeftArmUpperPos = 5927610;

        [AsInitParam(desc = "右夹臂低限位")]
        [AsLowerIO]
        public int RightArmLowerPos = -17295;

        [AsInitParam(desc = "右夹臂高限位")]
        [AsLowerIO]
        public int RightArmUpperPos = 5927610;

        #endregion

        // ------------------- 初始化 -------------------
        public DiverCartDefinition()
        {
            // These set the inherited steering PID gains. Only the proportional term is non-zero,
            // so steering starts out as pure P control with gain 0.0042.
            DiffSteerKp = 0.0042f;
            DiffSteerKi = 0f;
            DiffSteerKd = 0f;
        }

        [IOObjectUtility]
        public void WheelReset()
        {
            // Only raises the flag; this method sends nothing to the bridge or the chassis.
            ResetFromM = true;
        }

        [IOObjectUtility]
        public void WheelDisable()
        {
            // Only raises the flag; this method sends nothing to the bridge or the chassis.
            DisableFromM = true;
        }

        [IOObjectUtility]
        public void StartWheelSpeedDiagnostic()
        {
            // Only flips the flag and the status text; this method opens no file itself.
            WheelSpeedDiagnosticEnabled = true;
            WheelSpeedDiagnosticStatus = "等待创建日志文件";
        }

        [IOObjectUtility]
        public void StopWheelSpeedDiagnostic()
        {
            // Only clears the flag and updates the status text; this method does not touch any
            // file.
            WheelSpeedDiagnosticEnabled = false;
            WheelSpeedDiagnosticStatus = "等待停止并刷新日志";
        }

        // ------------------- 通信初始化 -------------------
        public override void CommunicationInit()
        {
            // In ghost mode the method returns before touching State or Bridge, so both keep their
            // earlier values.
            if (GhostMode)
                return;
            // State stays -1 unless every bridge step below succeeds. Each failure returns early
            // and leaves it at -1; one after Open closes the bridge first.
            State = -1;
            // A new bridge object is created on every call, and the field is overwritten even if a
            // later step fails.
            Bridge = new MCUSerialBridge();

            var err = Bridge.Open(MCUPort);
            if (err != MCUSerialBridgeError.Successful)
            {
                Console.WriteLine($"MCU Open FAILED: {err.ToDescription()}");
                return;
            }
            Console.WriteLine("MCU Open OK");

            err = Bridge.Reset();
            if (err != MCUSerialBridgeError.Successful)
            {
                Console.WriteLine($"MCU Reset FAILED: {err.ToDescription()}");
                Bridge.Close();
                return;
            }
            // Blocks the calling thread for 500 ms between a successful reset and the version
            // query.
            Thread.Sleep(500);
            Console.WriteLine("MCU Reset OK");

            // The version and state values are only printed. Success depends on the returned error
            // code alone.
            if ((err = Bridge.GetVersion(out var versionInfo)) != MCUSerialBridgeError.Successful)
            {
                Console.WriteLine($"MCU GetVersion FAILED: {err.ToDescription()}");
                Bridge.Close();
                return;
            }
            Console.WriteLine($"MCU GetVersion OK: {versionInfo}");

            if ((err = Bridge.GetState(out var mcuState)) != MCUSerialBridgeError.Successful)
            {
                Console.WriteLine($"MCU GetState FAILED: {err.ToDescription()}");
                Bridge.Close();
                return;
            }
            Console.WriteLine($"MCU GetState OK: {mcuState}");

            try
            {
                // The list order fixes the port indices printed below: index 0 is the CAN port
                // (500000 baud, 10 ms retry) and indices 1 to 3 are the serial ports (9600 baud,
                // 10 ms receive frame).
                var ports = new List<PortConfig>();

                // 添加 1 个 CAN 端口
                for (int i = 0; i < 1; i++)
                {
                    ports.Add(new CANPortConfig(baud: 500000, retryTimeMs: 10));
                }

                // 添加 3 个 Serial 端口
                for (int i = 0; i < 3; i++)
                {
                    ports.Add(new SerialPortConfig(baud: 9600, receiveFrameMs: 10));
                }


                // 调试：打印端口配置
                Console.WriteLine("=== Port Configuration ===");
                for (int i = 0; i < ports.Count; i++)
                {
                    if (ports[i] is SerialPortConfig sp)
                    {
                        Console.WriteLine($"Port {i}: Serial, Baud={sp.Baud}, ReceiveFrameMs={sp.ReceiveFrameMs}");
                    }
                    else if (ports[i] is CANPortConfig cp)
                    {
                        Console.WriteLine($"Port {i}: CAN, Baud={cp.Baud}, RetryTimeMs={cp.RetryTimeMs}");
                    }
                }

                // Configure runs inside the try, so an exception during configuration also closes
                // the bridge and returns with State still at -1.
                MCUSerialBridgeError ret = Bridge.Configure(ports);
                if (ret != MCUSerialBridgeError.Successful)
                {
                    Console.WriteLine($"MCU Configure FAILED: {ret.ToDescription()}");
                    Bridge.Close();
                    return;
                }
                Console.WriteLine("MCU Configure OK");
                // 判断返回值
                Console.WriteLine("MCU Configure {0}",
                    ret == MCUSerialBridgeError.Successful ? "OK" : $"FAILED: 0x{(uint)ret:X8}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Configure Exception: " + ex.Message);
                Bridge.Close();
                return;
            }

            // Reached only after Configure has succeeded, so a State of 0 means the bridge is open
            // and configured.
            State = 0;
        }

        /// <summary>统一手动控制入口</summary>
        internal void ManualControl(
            ManualControlMode mode,
            float x,
            float y,
            float frontDirection,
            float speedThreshold,
            TimeSpan? interval = null)
        {
            // With no chassis there is nothing to stop, so the call returns silently and leaves
            // ManualMode unchanged.
            if (Chassis == null)
            {
                return;
            }

            // Fetching the adapter also refreshes its alignment sigma from
            // ManualSteeringAlignmentSigmaDegrees.
            MultiWheelChassisAdapter chassis = GetChassisAdapter();

            if (chassis == null)
            {
                return;
            }

            // Until the requested mode is ready, every call stops the chassis and returns. Callers
            // must keep calling with the same mode: the first call sends the steering preparation,
            // and a later call succeeds once the wheels report alignment.
            if (!EnsureManualModeReady(mode, interval))
            {
                chassis.StopImmediately();
                return;
            }

            // Linear speed scales with the stick's y axis. For example, speedThreshold 0.5 and y
            // 0.8 give vt = 0.4.
            float vt = speedThreshold * y;
            // Raising |x| to ManualThetaPow and restoring the sign shapes the stick curve
            // symmetrically. With a power of 2, x = -0.5 gives -0.25, so targetTheta = +0.25 ×
            // MaxManualTheta after the negation. targetTheta is in degrees, since it is passed to
            // DegreesToRadians.
            float signedPower = (float)Math.Pow(Math.Abs(x), ManualThetaPow) * Math.Sign(x);
            float targetTheta = -signedPower * MaxManualTheta;

            // ManualMode is written before the switch. It is set only once the mode has passed the
            // readiness check.
            ManualMode = (int)mode;

            switch (mode)
            {
                case ManualControlMode.Normal:
                    {
                        // Yaw rate comes from a bicycle-style relation, omega = vt × tan(theta) /
                        // R. For example, vt 0.4, theta 10° (tan ≈ 0.176) and R = 1 m give about
                        // 0.0705 rad/s.
                        double normal = vt * Math.Tan(
                            AngleMath.DegreesToRadians(targetTheta)) /
                            chassis.ControlPointRadiusMeters;
                        // If the twist cannot be split into wheel commands, the chassis is stopped
                        // instead of being left on its last command, and the adapter's reason is
                        // logged.
                        if (!chassis.SendBodyTwist(
                            new Twist2D(vt, 0d, normal),
                            interval))
                        {
                            chassis.StopImmediately();
                            Console.WriteLine(
                                "Normal SendMotion decomposition failed: " +
                                chassis.LastFailureReason);
                        }
                        break;
                    }

                case ManualControlMode.Crab:
                    {
                        double steeringRad = AngleMath.DegreesToRadians(
                            targetTheta);
                        // The stick angle is mapped through the track-to-wheelbase ratio. For
                        // example, k = 0.5 and a 20° steer (tan ≈ 0.364) give atan(0.182), about
                        // 10.3° of crab angle.
                        double kAngle = chassis.HalfTrackWidthMeters /
                                        chassis.HalfWheelBaseMeters;
                        double crab = Math.Atan(kAngle * Math.Tan(steeringRad));

                        double maxCrab = AngleMath.DegreesToRadians(30d);
                        // The crab angle is clamped to ±30°, so a large stick deflection cannot
                        // ask for more than that.
                        crab = Math.Max(-maxCrab, Math.Min(maxCrab, crab));

                        // Yaw is derived from the clamped crab angle rather than the raw steer.
                        // This keeps omega bounded by vt × tan(30°) / R.
                        double crabOmega =
                            vt * Math.Tan(crab) / chassis.ControlPointRadiusMeters;

                        // In crab mode, vt is sent as the x component: the active frame was
                        // rotated by pi/2 when the mode was prepared, so its x axis lies along the
                        // steered wheels.
                        if (!chassis.SendBodyTwist(
                            new Twist2D(vt, 0d, crabOmega),
                            interval))
                        {
                            chassis.StopImmediately();
                            Console.WriteLine(
                                "蟹行SendMotion命令分解失败，车辆已经停车：" +
                                chassis.LastFailureReason);
                        }
                        break;
                    }

                case ManualControlMode.Spin:
                    {
                        // With no forward demand, only drive is stopped; the spin steering stays
                        // in place so the next non-zero command needs no new alignment.
                        if (Math.Abs(vt) < 1e-6f)
                        {
                            chassis.StopXYThDrivePreserveSteeringState();
                            break;
                        }

                        // Dividing by the largest wheel radius turns the stick's linear speed into
                        // a body rate that keeps the outermost wheel at vt. For example, vt 0.3
                        // and a 0.6 m radius give 0.5 rad/s, which is under the 30°/s (0.524
                        // rad/s) limit; vt 0.4 gives 0.667 rad/s, which is clamped to 0.524.
                        double spinLinear = vt / chassis.MaximumWheelRadiusMeters;
                        double maximumSpinRadPerSecond =
                            AngleMath.DegreesToRadians(
                                Math.Max(0f, MaxSpinAngularSpeedDegreesPerSecond));
                        double spinAngular = Math.Max(
                            -maximumSpinRadPerSecond,
                            Math.Min(maximumSpinRadPerSecond, spinLinear));

                        if (!chassis.SendBodyTwist(
                            new Twist2D(0d, 0d, spinAngular),
                            interval))
                        {
                            chassis.StopImmediately();
                            Console.WriteLine(
                                "SendXYThSpeed原地自转命令分解失败，车辆已经停车：" +
                                chassis.LastFailureReason);
                        }
                        break;
                    }

                default:
                    ManualMode = -1f;
                    chassis.StopImmediately();
                    break;
            }
        }


        /// <summary>
        /// Returns true only when the requested mode is aligned and its motion frame is active. A
        /// request for a new mode sends a preparation and returns false, and later calls for that
        /// mode poll alignment until it passes. A request for an unknown mode always fails its
        /// prepare and returns false.
        /// </summary>
        private bool EnsureManualModeReady(ManualControlMode mode, TimeSpan? interval)
        {
            MultiWheelChassisAdapter chassis = GetChassisAdapter();
            if (chassis == null)
            {
                return false;
            }

            // Fast path: the mode is already active and no other mode is waiting, so nothing needs
            // to move.
            if (_activeManualMode == mode && !_pendingManualMode.HasValue)
            {
                return true;
            }

            // This branch runs for any mode that isn't the one being prepared, including the first
            // request after startup or after a failed prepare.
            if (_pendingManualMode != mode)
            {
                // Drive is stopped and the frame returned to the body frame before new steering
                // targets go out. Clearing the active mode means the fast path cannot succeed
                // until this mode is confirmed.
                chassis.StopImmediately();
                chassis.ResetToBodyFrame();
                _activeManualMode = null;

                bool prepareSent;
                switch (mode)
                {
                    case ManualControlMode.Normal:
                        // Normal steers every wheel parallel at heading 0 and Crab at pi/2. Spin
                        // asks the adapter for its own spin layout, passing the value 2.
                        prepareSent = chassis.PrepareParallelDirection(0d);
                        break;

                    case ManualControlMode.Crab:
                        prepareSent = chassis.PrepareParallelDirection(
                            Math.PI / 2.0);
                        break;

                    case ManualControlMode.Spin:
                        prepareSent = chassis.PrepareSpin(interval, 2d);
                        break;

                    default:
                        prepareSent = false;
                        break;
                }

                // A failed prepare clears the pending mode, so the next call for the same mode
                // starts the preparation again instead of polling.
                if (!prepareSent)
                {
                    _pendingManualMode = null;
                    return false;
                }

                // A successful prepare still returns false. Readiness is only granted on a later
                // call, after alignment has been checked.
                _pendingManualMode = mode;
                return false;
            }

            // While the mode is pending, drive is stopped again on every poll, so the wheels do
            // not roll during steering.
            chassis.StopImmediately();

            // The 2° tolerance is about 0.0349 rad.
            double toleranceRad =
                AngleMath.DegreesToRadians(2d);
            bool aligned;
            if (mode == ManualControlMode.Spin)
            {
                // Spin resends its preparation on every poll and then checks alignment. Because of
                // &&, alignment is not read when that send fails.
                aligned = chassis.PrepareSpin(interval, 2d) &&
                          chassis.AreSpinWheelsAligned;
            }
            else
            {
                double headingRad = mode == ManualControlMode.Crab ?
                    Math.PI / 2.0 : 0d;
                aligned = chassis.AreParallelWheelsAligned(
                    headingRad,
                    toleranceRad);
            }

            // The mode stays pending and no frame change happens, so the next call checks
            // alignment again.
            if (!aligned)
            {
                return false;
            }

            if (mode == ManualControlMode.Spin)
            {
                // 原地自转在锁舵状态执行，XYTh与XYThSpeed共用角度。
                if (!chassis.AdoptPreparedSpinForXYTh(toleranceRad))
                {
                    return false;
                }
            }
            else if (mode == ManualControlMode.Crab)
            {
                // The crab frame uses the same pi/2 heading as the prepared wheels, so twists
                // built in ManualControl line up with them.
                chassis.ActivateMotionFrame(Math.PI / 2.0);
            }
            else
            {
                // Normal mode drives in the unrotated body frame that was set when the mode was
                // prepared.
                chassis.ResetToBodyFrame();
            }

            // Only here does a mode become active. From the next call, the fast path at the top
            // returns true without stopping the chassis.
            _activeManualMode = mode;
            _pendingManualMode = null;
            return true;
        }

        private MultiWheelChassisAdapter GetChassisAdapter()
        {
            if (Chassis == null)
            {
                return null;
            }

            // The adapter is rebuilt only when it is missing or CarNum has changed. For example,
            // changing CarNum from 1 to 2 creates a new adapter with VehicleId 2, and later calls
            // reuse it.
            if (_chassisAdapter == null || _chassisAdapter.VehicleId != CarNum)
            {
                _chassisAdapter = new MultiWheelChassisAdapter(Chassis, CarNum);
            }

            // Copied on every call, so a changed init parameter reaches the adapter on the next
            // fetch; the 0.1 floor keeps the width positive.
            _chassisAdapter.SteeringAlignmentSigmaDegrees = Math.Max(
                ManualSteeringAlignmentSigmaDegrees,
                0.1f);
            return _chassisAdapter;
        }
    }
}
