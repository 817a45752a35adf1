/*
 * Runs one control cycle for a cart on each Operation call: decides whether the handheld
 * transmitter has control, turns its switches and sticks into chassis and clamp-arm commands, then
 * computes eight wheel speeds for four differential-steer modules, rate-limits the sent speed
 * threshold and picks a light mode. Each module's steering correction is a PID output plus a rate
 * feedforward, which is the target-angle rate divided by a plant gain and then low-pass filtered.
 * A settling hysteresis can zero both parts while the measured angle stays close to its target.
 * Inputs, settings and outputs are fields of the shared cart object, while timing, debounce and
 * per-module filter and settling state stay in this instance between calls. Within a cycle the
 * wheel speeds must be computed before the speed limit, which reads them.
 */
using CartActivator;
using System;
using System.Diagnostics;
using System.Threading;

namespace MedullaAdapter
{
    /// <summary>
    /// Every field carries its value from one Operation call to the next, so skipping or repeating
    /// calls changes the time-based results such as the feedforward interval, the speed ramp and
    /// the mode debounce.
    /// </summary>
    public class MotorRoutine : LadderLogic<DiverCartDefinition>
    {
        /// <summary>
        /// Feedforward intervals longer than this many seconds count as invalid. A cycle measured
        /// at 0.3 s still shows 300 ms in diagnostics, but it resets the settling counts and clears
        /// the filters instead of differentiating across the gap.
        /// </summary>
        private const double MaximumFeedforwardIntervalSeconds = 0.2;
        /// <summary>
        /// Wall-clock time of the previous UpdateSendSpeedLimit pass that had a chassis; it starts
        /// at construction time, and the elapsed time is clamped to 0.2 s, so a long gap allows at
        /// most 0.2 s of ramp.
        /// </summary>
        private DateTime _lastMoveTime = DateTime.Now;             // 上一次速度计算时间
        /// <summary>
        /// One state object per steering module; they persist across cycles and are zeroed only by
        /// ResetDiffSteerRateFeedforward.
        /// </summary>
        private readonly DiffSteerWheelControlState _leftFrontSteerState = new DiffSteerWheelControlState();
        private readonly DiffSteerWheelControlState _leftRearSteerState = new DiffSteerWheelControlState();
        private readonly DiffSteerWheelControlState _rightFrontSteerState = new DiffSteerWheelControlState();
        private readonly DiffSteerWheelControlState _rightRearSteerState = new DiffSteerWheelControlState();
        /// <summary>
        /// Whether the previous cycle was under transmitter control, so that the first cycle after
        /// control is lost sends one zero drive command and stops the arms.
        /// </summary>
        private bool _wasTransmitterControlling;
        /// <summary>
        /// False until the first feedforward pass and again after a reset; while it is false no
        /// interval is measured, so that cycle never differentiates target angles.
        /// </summary>
        private bool _diffSteerFeedforwardInitialized;
        /// <summary>
        /// Stopwatch tick count of the last feedforward pass, later divided by Stopwatch.Frequency
        /// to get seconds.
        /// </summary>
        private long _lastDiffSteerFeedforwardTimestamp;
        /// <summary>
        /// SB mode from the latest reading that the debounce is timing; null when SB shows none of
        /// the three mapped positions.
        /// </summary>
        private DiverCartDefinition.ManualControlMode? _pendingTransmitterControlMode;

        public MotorRoutine():base()
        {
        }
        /// <summary>
        /// UpdateSendSpeedLimit reads the eight wheel speeds that UpdateDiffSteerWheelSpeeds
        /// writes, so the two must keep this order within the same cycle.
        /// </summary>
        public override void Operation(int iteration) //推进式任务，一个大循环建议运行一次，重要！
        {
            // With GhostMode off and the cart not started, the whole cycle is skipped, including
            // the wheel speeds, the published timestamp and the lights; GhostMode bypasses this
            // state check.
            if (!cart.GhostMode && cart.State == DiverCartDefinition.CartState.NotStart) return;  //ghostMode优先级高于模式判断
            // TriggerOnce is given the combined connected-and-SA condition, 300 and
            // ResetTransmitterState, the method that re-enables transmitter control.
            TriggerOnce(cart.TransmitterConnected && cart.Transmitter_SA, 300, ResetTransmitterState);
            // Losing the link or turning SA off clears the enable flag; the only place in this
            // class that sets it back to true is ResetTransmitterState.
            if (!cart.TransmitterConnected || !cart.Transmitter_SA) cart.TransmitterControlEnable = false;
            // Control goes to the transmitter only when it is connected, enabled, SA is on, SC
            // equals this cart's number and testPriority(5, "TransmitterMode") passes, all in the
            // same cycle.
            bool transmitterControlCandidate = cart.TransmitterConnected && cart.TransmitterControlEnable && cart.Transmitter_SA  //遥控优先级判断
                && cart.Transmitter_SC == cart.CarNum && CartDefinition.testPriority(5, "TransmitterMode");
            if (transmitterControlCandidate)
            {
                TransmitterChassisControl();
                cart.TransmitterLastTime = DateTime.Now;
                cart.CarStatu = "实体遥控器控制";
            }
            else
            {
                // Runs only on the first cycle after control is lost, so the release is followed
                // by one explicit zero command in the last mode and by stopped arms.
                if (_wasTransmitterControlling)
                {
                    cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0,
                        cart.TransmitterSpeed, DateTime.Now - cart.TransmitterLastTime);
                    StopClampArms();
                    cart.TransmitterLastTime = DateTime.Now;
                }
                cart.CarStatu = "正常运行";
            }
            // Stored after the branch so the next cycle can detect the edge from control to no
            // control.
            _wasTransmitterControlling = transmitterControlCandidate;
            cart.ClumsyControl = CartDefinition.currentPriority == 0;
            UpdateDiffSteerWheelSpeeds();
            // Written with Interlocked so each store is atomic; the timestamp is stored before the
            // sequence is incremented, and both come after the wheel speeds are computed.
            Interlocked.Exchange(ref cart.DiffSteerControlTimestamp, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref cart.DiffSteerControlSequence);
            // Runs after the wheel speeds are updated because it caps the sent speed at their
            // largest magnitude.
            UpdateSendSpeedLimit();  //  --------------------计算最大速度
            UpdateLightMode();     
        }
        /// <summary>
        /// Re-enables transmitter control and restarts the transmitter clock, so the next elapsed
        /// time passed to ManualControl is measured from this moment.
        /// </summary>
        private void ResetTransmitterState()
        {
            cart.TransmitterControlEnable = true;
            cart.TransmitterLastTime = DateTime.Now;
        }
        /// <summary>
        /// Returns true only after the same mapped SB position has been seen continuously for at
        /// least TransmitterModeDebounceMilliseconds; on false, stableMode holds the current
        /// TransmitterControlMode. Example with 100 ms: SB goes to Crab at t=0 (pending set,
        /// false), is still Crab at 50 ms (false), and at 120 ms gives true, then true on every
        /// later call while SB stays Crab. A first sighting always returns false, even with a zero
        /// debounce.
        /// </summary>
        private bool TryGetStableTransmitterControlMode(out DiverCartDefinition.ManualControlMode stableMode)
        {
            stableMode = cart.TransmitterControlMode;
            DiverCartDefinition.ManualControlMode? requestedMode = cart.Transmitter_SB switch
            {
                DiverCartDefinition.TransmitterState.Normal => DiverCartDefinition.ManualControlMode.Normal,
                DiverCartDefinition.TransmitterState.Crab => DiverCartDefinition.ManualControlMode.Crab,
                DiverCartDefinition.TransmitterState.Spin => DiverCartDefinition.ManualControlMode.Spin,
                _ => null  // 非标准 SB 码点：drive 模式保持当前值不变
            };
            // Software debounce - absorbs contact bounce at the discrete SB value.
            if (requestedMode is not DiverCartDefinition.ManualControlMode validMode)
            {
                // An unmapped SB reading cancels any timing in progress, so the debounce starts
                // from zero once a mapped position returns.
                _pendingTransmitterControlMode = null;
                _pendingTransmitterControlModeSince = DateTime.MinValue;
                return false;
            }
            else if (_pendingTransmitterControlMode != validMode)
            {
                // A new position starts its timer, and its first sighting never counts as stable.
                _pendingTransmitterControlMode = validMode;
                _pendingTransmitterControlModeSince = DateTime.Now;
                return false;
            }
            else
            {
                // Negative settings are treated as 0, which makes the second consecutive sighting
                // stable.
                int debounceMilliseconds = Math.Max(0, cart.TransmitterModeDebounceMilliseconds);
                if ((DateTime.Now - _pendingTransmitterControlModeSince).TotalMilliseconds < debounceMilliseconds)
                {
                    return false;
                }
                else
                {
                    stableMode = validMode;
                    return true;
                }
            }
        }

        /// <summary>
        /// Operation calls this only while the transmitter holds control. Each path makes exactly
        /// one ManualControl call, and an unstable mode or SA off sends zeros and stops the arms.
        /// The elapsed time passed in is measured from TransmitterLastTime, which Operation resets
        /// after each call, so it spans about one cycle.
        /// </summary>
        public void TransmitterChassisControl()  //发送底盘控制信号（模式+右摇杆：速度，左摇杆：角度）
        {
            var deltaTime = DateTime.Now - cart.TransmitterLastTime;
            if (!TryGetStableTransmitterControlMode(out var stableMode))
            {
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0,
                    cart.TransmitterSpeed, deltaTime);
                StopClampArms();
                return;
            }
            // The debounced mode is committed to the cart before the SA check, so it is kept even
            // when that switch then blocks motion.
            cart.TransmitterControlMode = stableMode;
            if (!cart.Transmitter_SA)  //如果开关位在中位，遥控器失效，后续不进行动作
            {
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0,
                   cart.TransmitterSpeed, deltaTime);
                StopClampArms();
                return;
            }
            // Clamps the stored speed into the lower and upper limits; limits of 0.2 and 1.5 turn
            // 2.0 into 1.5 and 0.1 into 0.2. If the lower limit is above the upper one, the lower
            // limit wins.
            cart.TransmitterSpeed = Math.Max(cart.TransmitterSpeedLowerLimit, Math.Min(cart.TransmitterSpeed, cart.TransmitterSpeedUpperLimit));  //底盘速度
            // SD picks what the sticks drive: in Normal the chassis follows left X and right Y
            // while the arms stay stopped.
            if (cart.Transmitter_SD == DiverCartDefinition.TransmitterState.Normal) //正常模式，左摇杆左右控制，控制转向角度,右侧摇杆控制底盘速度，上下控制，机械手不运动
            {
                StopClampArms();
                cart.ManualControl(cart.TransmitterControlMode, cart.TransmitterLeftJoystickValX, cart.TransmitterRightJoystickValY, 0
                     ,cart.TransmitterSpeed,deltaTime);
            }else if (cart.Transmitter_SD == DiverCartDefinition.TransmitterState.Crab)  //夹爪外扩模式，右摇杆左右控制夹爪外扩和内收，底盘不运动
            {
                // Crab holds the chassis at zero while right-stick X, scaled by ManualArmSpeedFac,
                // moves both arms at the same speed and sign; X of 0.5 with a factor of 40 gives
                // 20 for each arm.
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, 
                    cart.TransmitterSpeed, deltaTime);  //底盘不动
                float armSpeed =cart.TransmitterRightJoystickValX * cart.ManualArmSpeedFac;
                cart.SpeedLeftArm = armSpeed;
                cart.SpeedRightArm = armSpeed;
            }
            else
            {
                // Any other SD value, Spin included, stops both the chassis and the arms.
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0,   //底盘停转然后停止机械手运动
                cart.TransmitterSpeed, deltaTime);
                StopClampArms();
            }
        }
        /// <summary>
        /// Zeroes both arm speeds; each transmitter path that must not move the arms calls it.
        /// </summary>
        private void StopClampArms()  //机械手停止运动
        {
            cart.SpeedLeftArm = 0;
            cart.SpeedRightArm = 0;
        }
        /// <summary>
        /// Computes two wheel speeds per module by applying a steering correction to the module's
        /// base left and right speeds. If any PID is missing, all eight speeds are zeroed and the
        /// feedforward is fully reset, so the next valid cycle starts with no interval and no
        /// filter history.
        /// </summary>
        private void UpdateDiffSteerWheelSpeeds()
        {
            if (cart.LeftFrontPid == null || cart.LeftRearPid == null || cart.RightFrontPid == null || cart.RightRearPid == null)
            {
                cart.SpeedLFL = 0;
                cart.SpeedLFR = 0;
                cart.SpeedRFL = 0;
                cart.SpeedRFR = 0;
                cart.SpeedLRL = 0;
                cart.SpeedLRR = 0;
                cart.SpeedRRL = 0;
                cart.SpeedRRR = 0;
                ResetDiffSteerRateFeedforward();
                return;
            }
            // Tuning values are pushed into all four PIDs every cycle, so changed cart settings
            // take effect on the next pass; all modules share one parameter set.
            cart.LeftFrontPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone,
                 cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.LeftRearPid.ChangeParameters( cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone,
                 cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.RightFrontPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone,
                 cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.RightRearPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone,
                 cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);

            // Each PID is given the module's target angle, and its output is the feedback part of
            // the steering correction.
            var leftFrontSteerOutput = cart.LeftFrontPid.GetResponse(cart.ThLeftFront, false, false, "LF");
            var leftRearSteerOutput = cart.LeftRearPid.GetResponse(cart.ThLeftRear, false, false, "LR");
            var rightFrontSteerOutput = cart.RightFrontPid.GetResponse(cart.ThRightFront, false, false, "RF");
            var rightRearSteerOutput = cart.RightRearPid.GetResponse(cart.ThRightRear, false, false, "RR");

            // A suppressed module also gets zero feedforward from this call, and the lines below
            // zero its PID output, so its total correction is 0.
            CalculateDiffSteerRateFeedforward(out var leftFrontFeedforward, out var leftRearFeedforward, out var rightFrontFeedforward, out var rightRearFeedforward,
                out var suppressLeftFrontFeedforward, out var suppressLeftRearFeedforward, out var suppressRightFrontFeedforward, out var suppressRightRearFeedforward);
            if (suppressLeftFrontFeedforward) leftFrontSteerOutput = 0f;
            if (suppressLeftRearFeedforward) leftRearSteerOutput = 0f;
            if (suppressRightFrontFeedforward) rightFrontSteerOutput = 0f;
            if (suppressRightRearFeedforward) rightRearSteerOutput = 0f;
            var leftFrontTotalSteerOutput = leftFrontSteerOutput + leftFrontFeedforward;
            var leftRearTotalSteerOutput = leftRearSteerOutput + leftRearFeedforward;
            var rightFrontTotalSteerOutput = rightFrontSteerOutput + rightFrontFeedforward;
            var rightRearTotalSteerOutput = rightRearSteerOutput + rightRearFeedforward;
            // The PID-only, feedforward-only and combined corrections are all published per module
            // for diagnostics; only the combined value reaches the wheels.
            cart.DiffSteerOutputLeftFront = leftFrontSteerOutput;
            cart.DiffSteerOutputLeftRear = leftRearSteerOutput;
            cart.DiffSteerOutputRightFront = rightFrontSteerOutput;
            cart.DiffSteerOutputRightRear = rightRearSteerOutput;
            cart.DiffSteerRateFeedforwardLeftFront = leftFrontFeedforward;
            cart.DiffSteerRateFeedforwardLeftRear = leftRearFeedforward;
            cart.DiffSteerRateFeedforwardRightFront = rightFrontFeedforward;
            cart.DiffSteerRateFeedforwardRightRear = rightRearFeedforward;
            cart.DiffSteerTotalOutputLeftFront = leftFrontTotalSteerOutput;
            cart.DiffSteerTotalOutputLeftRear = leftRearTotalSteerOutput;
            cart.DiffSteerTotalOutputRightFront = rightFrontTotalSteerOutput;
            cart.DiffSteerTotalOutputRightRear = rightRearTotalSteerOutput;
            // The correction is subtracted from the left wheel and added to the right, so the two
            // sides differ by twice the correction and the module turns. Base speeds of 1.0 on
            // both sides with a total of 0.2 give 0.8 left and 1.2 right.
            cart.SpeedLFL = cart.SpeedLeftFrontLeft - leftFrontTotalSteerOutput;
            cart.SpeedLFR = cart.SpeedLeftFrontRight + leftFrontTotalSteerOutput;
            cart.SpeedLRL = cart.SpeedLeftRearLeft - leftRearTotalSteerOutput;
            cart.SpeedLRR = cart.SpeedLeftRearRight + leftRearTotalSteerOutput;
            cart.SpeedRFL = cart.SpeedRightFrontLeft - rightFrontTotalSteerOutput;
            cart.SpeedRFR = cart.SpeedRightFrontRight + rightFrontTotalSteerOutput;
            cart.SpeedRRL = cart.SpeedRightRearLeft - rightRearTotalSteerOutput;
            cart.SpeedRRR = cart.SpeedRightRearRight + rightRearTotalSteerOutput;
        }

        /// <summary>
        /// Runs once per cycle for all four modules. It measures the interval since the previous
        /// pass, updates settling (which decides suppression) before the feedforward that depends
        /// on it, then records this cycle's targets and timestamp as the reference for the next
        /// pass. The outputs start at zero, so early exits in the helpers leave zero.
        /// </summary>
        private void CalculateDiffSteerRateFeedforward(
            out float leftFront,
            out float leftRear,
            out float rightFront,
            out float rightRear,
            out bool suppressLeftFront,
            out bool suppressLeftRear,
            out bool suppressRightFront,
            out bool suppressRightRear)
        {
            rightRear = rightFront = leftRear = leftFront = 0f;
            suppressRightRear = suppressRightFront = suppressLeftRear = suppressLeftFront = false;
            // Per-cycle diagnostics are zeroed first, so a cycle that skips a computation does not
            // show the previous cycle's numbers.
            ResetDiffSteerCycleDiagnostics();
            long currentTimestamp = Stopwatch.GetTimestamp();
            double deltaTimeSeconds = 0d;
            var hasValidControlPeriod = false;
            if (_diffSteerFeedforwardInitialized)
            {
                // Ticks to seconds: at 10,000,000 ticks per second, a difference of 500,000 ticks
                // is 0.05 s, shown as 50 ms and valid because it is no more than 0.2 s.
                deltaTimeSeconds = (currentTimestamp - _lastDiffSteerFeedforwardTimestamp)
                    /(double)Stopwatch.Frequency;
                if (double.IsFinite(deltaTimeSeconds) && deltaTimeSeconds > 0d)
                {
                    cart.DiffSteerFeedforwardDeltaTimeMilliseconds = (float)(deltaTimeSeconds * 1000d);
                    // The interval is published whenever it is positive, even when it is too long
                    // to be used.
                    hasValidControlPeriod = deltaTimeSeconds <= MaximumFeedforwardIntervalSeconds;
                }
            }

            // Suppression is decided from the target versus the measured angle, independent of the
            // PID outputs.
            suppressLeftFront = UpdateDiffSteerSettlingState(_leftFrontSteerState,
                cart.ThLeftFront, cart.ActualThLeftFront, hasValidControlPeriod);
            suppressLeftRear = UpdateDiffSteerSettlingState(_leftRearSteerState,
                cart.ThLeftRear, cart.ActualThLeftRear, hasValidControlPeriod);
            suppressRightFront = UpdateDiffSteerSettlingState(_rightFrontSteerState,
                cart.ThRightFront, cart.ActualThRightFront, hasValidControlPeriod);
            suppressRightRear = UpdateDiffSteerSettlingState(_rightRearSteerState,
                cart.ThRightRear, cart.ActualThRightRear, hasValidControlPeriod);

            leftFront = CalculateDiffSteerRateFeedforward(_leftFrontSteerState, cart.ThLeftFront,
                deltaTimeSeconds, hasValidControlPeriod, suppressLeftFront,
                out var leftFrontTargetRate, out var leftFrontRawFeedforward, out var leftFrontLimited);
            leftRear = CalculateDiffSteerRateFeedforward(_leftRearSteerState, cart.ThLeftRear,
                deltaTimeSeconds, hasValidControlPeriod, suppressLeftRear,
                out var leftRearTargetRate, out var leftRearRawFeedforward, out var leftRearLimited);
            rightFront = CalculateDiffSteerRateFeedforward(_rightFrontSteerState, cart.ThRightFront,
                deltaTimeSeconds, hasValidControlPeriod, suppressRightFront,
                out var rightFrontTargetRate, out var rightFrontRawFeedforward, out var rightFrontLimited);
            rightRear = CalculateDiffSteerRateFeedforward(_rightRearSteerState, cart.ThRightRear,
                deltaTimeSeconds, hasValidControlPeriod, suppressRightRear,
                out var rightRearTargetRate, out var rightRearRawFeedforward, out var rightRearLimited);

            cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = leftFrontTargetRate;
            cart.DiffSteerTargetRateLeftRearDegreesPerSecond = leftRearTargetRate;
            cart.DiffSteerTargetRateRightFrontDegreesPerSecond = rightFrontTargetRate;
            cart.DiffSteerTargetRateRightRearDegreesPerSecond = rightRearTargetRate;
            cart.DiffSteerInverseFeedforwardRawLeftFront = leftFrontRawFeedforward;
            cart.DiffSteerInverseFeedforwardRawLeftRear = leftRearRawFeedforward;
            cart.DiffSteerInverseFeedforwardRawRightFront = rightFrontRawFeedforward;
            cart.DiffSteerInverseFeedforwardRawRightRear = rightRearRawFeedforward;
            cart.DiffSteerFeedforwardLimitedLeftFront = leftFrontLimited;
            cart.DiffSteerFeedforwardLimitedLeftRear = leftRearLimited;
            cart.DiffSteerFeedforwardLimitedRightFront = rightFrontLimited;
            cart.DiffSteerFeedforwardLimitedRightRear = rightRearLimited;

            // Previous targets and the timestamp are updated only after all four rates are
            // computed, because those rates are differences against the old values.
            _leftFrontSteerState.PreviousTargetAngleDegrees = cart.ThLeftFront;
            _leftRearSteerState.PreviousTargetAngleDegrees = cart.ThLeftRear;
            _rightFrontSteerState.PreviousTargetAngleDegrees = cart.ThRightFront;
            _rightRearSteerState.PreviousTargetAngleDegrees = cart.ThRightRear;
            _lastDiffSteerFeedforwardTimestamp = currentTimestamp;
            _diffSteerFeedforwardInitialized = true;
            // State diagnostics are copied last so they show the counts and filters after this
            // cycle's updates.
            UpdateDiffSteerStateDiagnostics();
        }

        /// <summary>
        /// Returns true when the module's steering correction must be zeroed; non-finite angles
        /// suppress and reset. With hysteresis disabled, or with an invalid setting (stop below 0,
        /// restart not above stop, or cycles not positive), nothing is suppressed. Otherwise a
        /// module inside the stop band is suppressed at once and counts valid cycles. Reaching the
        /// count latches it as settled, and a settled module stays suppressed until its error
        /// exceeds the restart band.
        /// </summary>
        private bool UpdateDiffSteerSettlingState(DiffSteerWheelControlState state,
            float targetAngleDegrees, float actualAngleDegrees, bool hasValidControlPeriod)
        {
            var stopErrorDegrees = cart.DiffSteerStopErrorDegrees;
            var restartErrorDegrees = cart.DiffSteerRestartErrorDegrees;
            var settlingCycles = cart.DiffSteerSettlingCycles;
            var hasValidConfiguration = IsFinite(targetAngleDegrees)
                && IsFinite(actualAngleDegrees);
            // Restart must be strictly larger than stop, so a latched module needs a larger error
            // to release than it needed to settle.
            var hasValidSettlingConfiguration = IsFinite(stopErrorDegrees)
                && stopErrorDegrees >= 0f
                && IsFinite(restartErrorDegrees)
                && restartErrorDegrees > stopErrorDegrees
                && settlingCycles > 0;

            if (!hasValidConfiguration)
            {
                state.IsInStopZone = false;
                state.SettlingCycleCount = 0;
                state.IsSettled = false;
                ClearDiffSteerFeedforwardState(state);
                return true;
            }

            // Absolute error in degrees, computed in double; a target of 10 with an actual of 9.6
            // gives 0.4.
            var steeringError = Math.Abs((double)targetAngleDegrees - actualAngleDegrees);
            state.IsInStopZone = hasValidSettlingConfiguration
                && steeringError <= stopErrorDegrees;
            // IsInStopZone is already set by this point, so diagnostics still show it when only
            // the hysteresis is disabled, but nothing is suppressed or latched.
            if (!cart.EnableDiffSteerSettlingHysteresis || !hasValidSettlingConfiguration)
            {
                state.SettlingCycleCount = 0;
                state.IsSettled = false;
                return false;
            }

            // Example with stop 0.5, restart 2.0 and 3 cycles: errors of 0.4 on three valid cycles
            // count 1, 2, 3 and latch on the third. After that an error of 1.5 stays suppressed,
            // while 2.5 unlatches and, being outside the stop band, returns false with the count
            // at 0.
            if (state.IsSettled)
            {
                // 已经锁定的轮子只在大误差边界解除，避免误差落在偏置法死区
                // 中部附近（例如 0.995 度）时在锁定和非锁定之间来回切换。
                if (steeringError <= restartErrorDegrees)
                {
                    ClearDiffSteerFeedforwardState(state);
                    return true;
                }

                // Once released, the error is above restart and therefore above stop, so the
                // stop-zone check below returns false.
                state.IsSettled = false;
                state.SettlingCycleCount = 0;
            }

            if (!state.IsInStopZone)
            {
                state.SettlingCycleCount = 0;
                return false;
            }

            // Inside the stop band the filter is cleared and the output suppressed even before the
            // count is complete.
            ClearDiffSteerFeedforwardState(state);
            if (hasValidControlPeriod)
            {
                // The count is capped at the setting, and an invalid interval restarts it, so
                // settling needs that many consecutive valid cycles.
                state.SettlingCycleCount = Math.Min(state.SettlingCycleCount + 1, settlingCycles);
                state.IsSettled = state.SettlingCycleCount >= settlingCycles;
            }
            else
            {
                state.SettlingCycleCount = 0;
            }

            return true;
        }

        /// <summary>
        /// Per module: the target rate in degrees per second is the change in target angle over the
        /// interval, divided by the plant gain to give a raw speed, then low-pass filtered and
        /// clamped to the maximum. Any invalid interval, setting or non-finite intermediate clears
        /// the filter and returns 0. The raw value is computed and reported before the enable and
        /// suppression checks, so it shows in diagnostics even when no feedforward is applied.
        /// </summary>
        private float CalculateDiffSteerRateFeedforward(DiffSteerWheelControlState state,
            float targetAngleDegrees, double deltaTimeSeconds, bool hasValidControlPeriod,
            bool suppressOutput, out float targetRateDegreesPerSecond,
            out float rawInverseFeedforward, out bool limited)
        {
            targetRateDegreesPerSecond = 0f;
            rawInverseFeedforward = 0f;
            limited = false;
            if (!hasValidControlPeriod || !IsFinite(targetAngleDegrees)
                || !IsFinite(state.PreviousTargetAngleDegrees)
                || !double.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0d)
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }

            // A target moving from 10 to 12 degrees over 0.05 s gives 40 degrees per second; with
            // a plant gain of 400 the raw feedforward is 0.1.
            var targetRateValue = (((double)targetAngleDegrees - state.PreviousTargetAngleDegrees)
                / deltaTimeSeconds);
            if (!double.IsFinite(targetRateValue))
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }
            // Checked again after narrowing to float, since a finite double can overflow a float.
            targetRateDegreesPerSecond = (float)targetRateValue;
            if (!IsFinite(targetRateDegreesPerSecond))
            {
                targetRateDegreesPerSecond = 0f;
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }

            var plantGain = cart.DiffSteerPlantGain;
            var feedforwardTimeConstantSeconds = cart.DiffSteerInverseFeedforwardTimeConstantSeconds;
            var feedforwardMaximumSpeed = cart.DiffSteerRateFeedforwardMaximumSpeed;
            if (!IsFinite(plantGain) || plantGain <= 0f
                || !IsFinite(feedforwardTimeConstantSeconds) || feedforwardTimeConstantSeconds <= 0f
                || !IsFinite(feedforwardMaximumSpeed) || feedforwardMaximumSpeed <= 0f)
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }

            var instantaneousFeedforwardValue = targetRateValue / plantGain;
            if (!double.IsFinite(instantaneousFeedforwardValue))
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }
            rawInverseFeedforward = (float)instantaneousFeedforwardValue;
            if (!IsFinite(rawInverseFeedforward))
            {
                rawInverseFeedforward = 0f;
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }
            // Disabling or suppression clears the filter, so when output resumes it starts from
            // zero rather than from an old value.
            if (!cart.EnableDiffSteerInverseFeedforward || suppressOutput)
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }

            // First-order low-pass whose weight follows the real interval: dt of 0.05 s with a
            // time constant of 0.1 s gives alpha of about 0.3935, so a raw 0.1 moves a zero filter
            // to about 0.0394.
            var filterAlpha = 1d - Math.Exp(-deltaTimeSeconds / feedforwardTimeConstantSeconds);
            var filteredFeedforwardValue = state.FilteredInverseFeedforwardMetersPerSecond
                + filterAlpha
                    * (instantaneousFeedforwardValue
                        - state.FilteredInverseFeedforwardMetersPerSecond);
            if (!double.IsFinite(filterAlpha) || !double.IsFinite(filteredFeedforwardValue))
            {
                ClearDiffSteerFeedforwardState(state);
                return 0f;
            }
            // The unclamped filtered value is kept as state and only the returned value is
            // clamped, so the limit does not distort the filter.
            state.FilteredInverseFeedforwardMetersPerSecond = filteredFeedforwardValue;

            var limitedFeedforward = (float)Math.Clamp(filteredFeedforwardValue,
                -feedforwardMaximumSpeed, feedforwardMaximumSpeed);
            // True when clamping changed the value by more than 1e-9; a filtered 0.3 with a
            // maximum of 0.25 returns 0.25 and sets it.
            limited = Math.Abs(filteredFeedforwardValue - limitedFeedforward) > 1e-9;
            return limitedFeedforward;
        }

        /// <summary>
        /// Zeroes the values that are written each cycle before computing, so early exits leave
        /// zeros; settling state and filters are left alone.
        /// </summary>
        private void ResetDiffSteerCycleDiagnostics()
        {
            cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateLeftRearDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateRightFrontDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateRightRearDegreesPerSecond = 0f;
            cart.DiffSteerFeedforwardDeltaTimeMilliseconds = 0f;
            cart.DiffSteerInverseFeedforwardRawLeftFront = 0f;
            cart.DiffSteerInverseFeedforwardRawLeftRear = 0f;
            cart.DiffSteerInverseFeedforwardRawRightFront = 0f;
            cart.DiffSteerInverseFeedforwardRawRightRear = 0f;
            cart.DiffSteerFeedforwardLimitedLeftFront = false;
            cart.DiffSteerFeedforwardLimitedLeftRear = false;
            cart.DiffSteerFeedforwardLimitedRightFront = false;
            cart.DiffSteerFeedforwardLimitedRightRear = false;
        }

        /// <summary>
        /// Copies each module's stop-zone flag, count, settled flag and filter value onto the cart,
        /// narrowing the filter from double to float.
        /// </summary>
        private void UpdateDiffSteerStateDiagnostics()
        {
            cart.DiffSteerInStopZoneLeftFront = _leftFrontSteerState.IsInStopZone;
            cart.DiffSteerInStopZoneLeftRear = _leftRearSteerState.IsInStopZone;
            cart.DiffSteerInStopZoneRightFront = _rightFrontSteerState.IsInStopZone;
            cart.DiffSteerInStopZoneRightRear = _rightRearSteerState.IsInStopZone;
            cart.DiffSteerSettlingCountLeftFront = _leftFrontSteerState.SettlingCycleCount;
            cart.DiffSteerSettlingCountLeftRear = _leftRearSteerState.SettlingCycleCount;
            cart.DiffSteerSettlingCountRightFront = _rightFrontSteerState.SettlingCycleCount;
            cart.DiffSteerSettlingCountRightRear = _rightRearSteerState.SettlingCycleCount;
            cart.DiffSteerSettledLeftFront = _leftFrontSteerState.IsSettled;
            cart.DiffSteerSettledLeftRear = _leftRearSteerState.IsSettled;
            cart.DiffSteerSettledRightFront = _rightFrontSteerState.IsSettled;
            cart.DiffSteerSettledRightRear = _rightRearSteerState.IsSettled;
            cart.DiffSteerInverseFeedforwardFilteredLeftFront =
                (float)_leftFrontSteerState.FilteredInverseFeedforwardMetersPerSecond;
            cart.DiffSteerInverseFeedforwardFilteredLeftRear =
                (float)_leftRearSteerState.FilteredInverseFeedforwardMetersPerSecond;
            cart.DiffSteerInverseFeedforwardFilteredRightFront =
                (float)_rightFrontSteerState.FilteredInverseFeedforwardMetersPerSecond;
            cart.DiffSteerInverseFeedforwardFilteredRightRear =
                (float)_rightRearSteerState.FilteredInverseFeedforwardMetersPerSecond;
        }

        /// <summary>
        /// Clears only the filter; the previous target and the settling fields are kept, so the
        /// next rate is still computed against the last target.
        /// </summary>
        private static void ClearDiffSteerFeedforwardState(DiffSteerWheelControlState state)
        {
            state.FilteredInverseFeedforwardMetersPerSecond = 0d;
        }

        /// <summary>
        /// Full reset used when a PID is missing: marks the feedforward uninitialized, clears all
        /// module state and zeroes every published output. Because initialization is cleared, the
        /// first cycle afterwards has no valid interval, so the zeroed previous targets are never
        /// used to form a rate.
        /// </summary>
        private void ResetDiffSteerRateFeedforward()
        {
            _diffSteerFeedforwardInitialized = false;
            _lastDiffSteerFeedforwardTimestamp = 0L;
            ResetDiffSteerWheelState(_leftFrontSteerState);
            ResetDiffSteerWheelState(_leftRearSteerState);
            ResetDiffSteerWheelState(_rightFrontSteerState);
            ResetDiffSteerWheelState(_rightRearSteerState);
            cart.DiffSteerOutputLeftFront = 0f;
            cart.DiffSteerOutputLeftRear = 0f;
            cart.DiffSteerOutputRightFront = 0f;
            cart.DiffSteerOutputRightRear = 0f;
            cart.DiffSteerRateFeedforwardLeftFront = 0f;
            cart.DiffSteerRateFeedforwardLeftRear = 0f;
            cart.DiffSteerRateFeedforwardRightFront = 0f;
            cart.DiffSteerRateFeedforwardRightRear = 0f;
            cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateLeftRearDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateRightFrontDegreesPerSecond = 0f;
            cart.DiffSteerTargetRateRightRearDegreesPerSecond = 0f;
            cart.DiffSteerFeedforwardDeltaTimeMilliseconds = 0f;
            cart.DiffSteerInverseFeedforwardRawLeftFront = 0f;
            cart.DiffSteerInverseFeedforwardRawLeftRear = 0f;
            cart.DiffSteerInverseFeedforwardRawRightFront = 0f;
            cart.DiffSteerInverseFeedforwardRawRightRear = 0f;
            cart.DiffSteerFeedforwardLimitedLeftFront = false;
            cart.DiffSteerFeedforwardLimitedLeftRear = false;
            cart.DiffSteerFeedforwardLimitedRightFront = false;
            cart.DiffSteerFeedforwardLimitedRightRear = false;
            cart.DiffSteerTotalOutputLeftFront = 0f;
            cart.DiffSteerTotalOutputLeftRear = 0f;
            cart.DiffSteerTotalOutputRightFront = 0f;
            cart.DiffSteerTotalOutputRightRear = 0f;
            UpdateDiffSteerStateDiagnostics();
        }

        private static void ResetDiffSteerWheelState(DiffSteerWheelControlState state)
        {
            state.PreviousTargetAngleDegrees = 0f;
            state.FilteredInverseFeedforwardMetersPerSecond = 0d;
            state.IsInStopZone = false;
            state.SettlingCycleCount = 0;
            state.IsSettled = false;
        }

        /// <summary>
        /// False for NaN and for both infinities; it screens every float input and intermediate in
        /// the steering code.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Moves SendThresSpeed toward ThresSpeed by no more than the chassis acceleration (when
        /// rising) or deceleration (when falling) per second, using the measured cycle time. Both
        /// values are floored at 0. With no chassis the sent speed is forced to 0 and the clock is
        /// not advanced.
        /// </summary>
        private void UpdateSendSpeedLimit()  //  -----------------------------------------计算最大速度---------------------------------------------
        {
            if (cart.Chassis == null)
            {
                cart.SendThresSpeed = 0;  //底盘休眠不动状态
            }
            else
            {
                //限速伺服
                 var now = DateTime.Now;
                var deltaTime = (float)(now - _lastMoveTime).TotalSeconds;
                _lastMoveTime = now;
                // Clamped to 0..0.2 s, so a stalled cycle or a first call allows at most 0.2 s of
                // change and a clock step backwards allows none.
                deltaTime = Math.Clamp(deltaTime, 0f, 0.2f);   // ---------deltaTime从波动中计算, 0.2 秒上限
                float target = Math.Max(0, cart.ThresSpeed);                  // PLC 外部目标 vx_NEW
                float send = Math.Max(0, cart.SendThresSpeed);                // 上一次发送值 vx_LAST
                var accPerSecond = target > send ? cart.Chassis.AccPerSecond : cart.Chassis.DeAccPerSecond;
                accPerSecond = Math.Max(0f, accPerSecond);
                // Target 1.0, last sent 0.4, acceleration 2.0 per second and dt 0.05 give a step
                // limit of 0.1, so 0.5 is sent; a difference within the limit is taken in full.
                float accelerationLimit = accPerSecond * deltaTime;

                float deltaSpeed = target - send;
                if (Math.Abs(deltaSpeed) <= accelerationLimit)
                {
                    send = target;
                }
                else
                {
                    send += Math.Sign(deltaSpeed) * accelerationLimit;
                }
                // Largest absolute wheel speed from this cycle's UpdateDiffSteerWheelSpeeds.
                float maxWheelSpeed = 0;
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedLFL));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedLFR));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedRFL));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedRFR));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedLRL));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedLRR));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedRRL));
                maxWheelSpeed = Math.Max(maxWheelSpeed, Math.Abs(cart.SpeedRRR));

                // When the target is below the largest wheel speed but the ramped value is still
                // above it, the sent speed drops straight to that wheel speed; target 0.3, ramped
                // 0.9 and largest wheel 0.6 send 0.6 instead of ramping down.
                if (target < maxWheelSpeed && send > maxWheelSpeed)
                {
                    send = maxWheelSpeed;
                }

                cart.SendThresSpeed = send;
            }
        }
        /// <summary>
        /// The checks run in priority order and the first match wins: alarm level 2, alarm level 1,
        /// wheels not able, ThresSpeed not within 0.001 of 1.0, charge at or below the low-battery
        /// threshold, then the default. A ThresSpeed of 0.8 with no alarm and able wheels gives 3.
        /// Two branches pass LightMode to FlipFlop with 500, 0 and a mode value instead of
        /// assigning it.
        /// </summary>
        private void UpdateLightMode()
        {
            if (cart.AlarmLevel == 2)
            {
                cart.LightMode = 2;
            }
            else if (cart.AlarmLevel == 1)
            {
                cart.LightMode = 3;
            }
            else if (!cart.WheelAbleState)
            {
                FlipFlop(ref cart.LightMode, 500, 0, 3);
            }
            else if (Math.Abs(cart.ThresSpeed - 1.0f) > 0.001f)
            {
                cart.LightMode = 3;
            }
            else if (cart.Soc <= cart.LowBatteryAlarmThreshold)
            {
                cart.LightMode = 3;
            }
            else
            {
                FlipFlop(ref cart.LightMode, 500, 0, 1);
            }
        }
        /// <summary>
        /// Mutable per-module state carried between cycles: the previous target used for the rate
        /// difference, the filter memory, and the settling hysteresis flags and counter.
        /// </summary>
        private sealed class DiffSteerWheelControlState
        {
            /// <summary>
            /// Target angle from the previous feedforward pass; it has meaning only once the
            /// feedforward is initialized.
            /// </summary>
            public float PreviousTargetAngleDegrees;
            // 逆运动学的舵轮角速度需求是线速度需求的 1 / L 倍，反馈量纲必须保持
            // 米/秒，避免滤波后的前馈被错误放大。
            public double FilteredInverseFeedforwardMetersPerSecond;
            /// <summary>
            /// Set each cycle from the current error; true only with a valid settling configuration
            /// and the error within the stop band.
            /// </summary>
            public bool IsInStopZone;
            /// <summary>
            /// Consecutive valid cycles spent in the stop band, capped at DiffSteerSettlingCycles.
            /// </summary>
            public int SettlingCycleCount;
            /// <summary>
            /// Latched once the count reaches the setting; cleared when the error passes the
            /// restart band, on non-finite angles, or on reset.
            /// </summary>
            public bool IsSettled;
        }
        /// <summary>
        /// When the pending SB position was first seen; MinValue while nothing is pending.
        /// </summary>
        private DateTime _pendingTransmitterControlModeSince = DateTime.MinValue;
    }
}
