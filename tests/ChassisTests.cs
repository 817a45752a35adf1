/*
 * Drives the chassis through ManualControl and the motor routine on ghost carts. The tests check
 * the steering angles, wheel speeds, PID split, speed-limit ramp and light mode that result. Ghost
 * carts get no angle feedback, so a test copies the commanded angles into the actual ones by hand
 * whenever the modules should count as aligned. Several tests sleep between Operation calls
 * because the debounce, ramp, rate feedforward and light flashing depend on elapsed time.
 */
using MedullaAdapter;
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using Mode = MedullaAdapter.DiverCartDefinition.ManualControlMode;

public class ChassisTests
{
    /// <summary>
    /// With each actual angle equal to its target, the largest angle error e is 0. The adapter's
    /// speed scale exp(-0.5·(e/σ)²) is then 1, and every alignment check passes.
    /// </summary>
    private static void SetActualAngles(DiverCartDefinition cart)
    {
        cart.ActualThLeftFront = cart.ThLeftFront;
        cart.ActualThRightFront = cart.ThRightFront;
        cart.ActualThLeftRear = cart.ThLeftRear;
        cart.ActualThRightRear = cart.ThRightRear;
    }

    [Fact]
    public void TheTransmitterDrivesTheWheelsAfterItsEnableAndModeDebounce()
    {
        var cart = Cart.Ghost();
        var motor = Cart.Routine<MotorRoutine>(cart);
        cart.TransmitterConnected = true;
        cart.Transmitter_SA = true;
        cart.Transmitter_SC = cart.CarNum;
        cart.TransmitterRightJoystickValY = 1f;
        var clock = Stopwatch.StartNew();
        // Polls every 50 ms until the first wheel moves or 2 s pass, so the elapsed time measures
        // how long the enable and mode debounce holds the drive back.
        while (cart.SpeedLFL == 0f && clock.ElapsedMilliseconds < 2000)
        {
            motor.Operation(0);
            Thread.Sleep(50);
        }
        Assert.True(clock.ElapsedMilliseconds >= 450);
        Assert.Equal("实体遥控器控制", cart.CarStatu);
        Assert.All(new[] { cart.SpeedLFL, cart.SpeedLFR, cart.SpeedRFL, cart.SpeedRFR,
            cart.SpeedLRL, cart.SpeedLRR, cart.SpeedRRL, cart.SpeedRRR }, speed => Assert.Equal(0.3f, speed, 5));
    }

    [Fact]
    public void NormalSteersFrontAndRearOppositeAndAFailedTwistStops()
    {
        var cart = Cart.Ghost();
        cart.ManualControl(Mode.Normal, 0.5f, 1f, 0f, 0.3f);
        cart.ManualControl(Mode.Normal, 0.5f, 1f, 0f, 0.3f);
        Assert.True(cart.ThLeftFront < 0f && cart.ThRightFront < 0f);  // stick right: turn right
        Assert.Equal(-cart.ThLeftFront, cart.ThLeftRear, 3);
        Assert.Equal(-cart.ThRightFront, cart.ThRightRear, 3);
        Assert.True(cart.SpeedLeftFrontLeft > 0f);

        // A NaN y makes the module speeds non-finite, and the adapter rejects the twist. The cart
        // then zeroes the wheels rather than keep the last speeds.
        cart.ManualControl(Mode.Normal, 0.5f, float.NaN, 0f, 0.3f);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
    }

    [Fact]
    public void CrabHoldsTheDriveUntilTheModulesReachNinetyDegrees()
    {
        var cart = Cart.Ghost();
        cart.ManualControl(Mode.Crab, 0f, 1f, 0f, 0.3f);
        cart.ManualControl(Mode.Crab, 0f, 1f, 0f, 0.3f);
        Assert.Equal(90f, cart.ThLeftFront, 3);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);

        SetActualAngles(cart);
        cart.ManualControl(Mode.Crab, 0f, 1f, 0f, 0.3f);
        cart.ManualControl(Mode.Crab, 0f, 1f, 0f, 0.3f);
        Assert.Equal(90f, cart.ThRightRear, 3);
        Assert.Equal(0.3f, cart.SpeedRightRearLeft, 5);
        Assert.Equal(1f, cart.ManualMode);
    }

    [Fact]
    public void SpinAlignsLocksAndTurnsTheSidesOppositeAndAModeChangeWaitsForAlignment()
    {
        var cart = Cart.Ghost();
        // Spin sets each module across the line from the control point. For the left front at
        // (0.5, 0.3) m, atan2 gives 120.96°, which folds into ±90° as -59.04°. The right front
        // gets 59.04°, hence the opposite angles.
        cart.ManualControl(Mode.Spin, 0f, 1f, 0f, 0.3f);
        cart.ManualControl(Mode.Spin, 0f, 1f, 0f, 0.3f);
        Assert.Equal(-cart.ThRightFront, cart.ThLeftFront, 3);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
        float spinPose = cart.ThLeftFront;

        SetActualAngles(cart);
        cart.ManualControl(Mode.Spin, 0f, 1f, 0f, 0.3f);
        // Once aligned, the lock is adopted and each wheel speed is the twist's component along
        // its locked angle. The two sides therefore turn opposite ways, and the left front
        // (-59.04°) and left rear (59.04°) get the same speed.
        Assert.True(cart.SpeedLeftFrontLeft < 0f && cart.SpeedRightFrontLeft > 0f);
        Assert.Equal(cart.SpeedLeftFrontLeft, cart.SpeedLeftRearLeft, 5);
        cart.ManualControl(Mode.Spin, 0f, 0f, 0f, 0.3f);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
        cart.ManualControl(Mode.Spin, 0f, 1f, 0f, 0.3f);  // the lock is kept: no new alignment
        Assert.Equal(spinPose, cart.ThLeftFront);
        Assert.True(cart.SpeedLeftFrontLeft < 0f);

        // Leaving spin releases the lock and steers back to 0°. The wheels stay at zero until the
        // actual angles, still at the spin pose, catch up.
        cart.ManualControl(Mode.Normal, 0f, 1f, 0f, 0.3f);
        cart.ManualControl(Mode.Normal, 0f, 1f, 0f, 0.3f);
        Assert.Equal(0f, cart.ThLeftFront);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
        SetActualAngles(cart);
        cart.ManualControl(Mode.Normal, 0f, 1f, 0f, 0.3f);
        Assert.Equal(0.3f, cart.SpeedLeftFrontLeft, 5);
    }

    [Fact]
    public void SteeringPidAndFeedforwardAreSplitOntoEachModulesTwoWheels()
    {
        var cart = Cart.Ghost();
        var motor = Cart.Routine<MotorRoutine>(cart);
        cart.EnableDiffSteerInverseFeedforward = true;
        cart.SpeedLeftFrontLeft = cart.SpeedLeftFrontRight = 0.2f;
        motor.Operation(1);
        cart.ThLeftFront = 10f;
        Thread.Sleep(20);
        motor.Operation(2);
        float pid = cart.DiffSteerOutputLeftFront;
        float feedforward = cart.DiffSteerRateFeedforwardLeftFront;
        Assert.Equal(cart.DiffSteerKp * 10f, pid, 5);
        Assert.True(feedforward > 0f);
        // The steering correction is split across the module's two wheels: it is taken off the
        // left wheel and added to the right, around the 0.2 m/s both were given.
        Assert.Equal(0.2f - pid - feedforward, cart.SpeedLFL, 5);
        Assert.Equal(0.2f + pid + feedforward, cart.SpeedLFR, 5);
        Assert.Equal(0f, cart.SpeedRFL);

        Thread.Sleep(250);  // a gap longer than 0.2 s gives no rate
        cart.ThLeftFront = 20f;
        motor.Operation(3);
        Assert.Equal(0f, cart.DiffSteerRateFeedforwardLeftFront);
        Assert.True(cart.DiffSteerFeedforwardDeltaTimeMilliseconds > 200f);
    }

    [Fact]
    public void ASettledModuleIsSuppressedUntilItsErrorPassesTheRestartBound()
    {
        var cart = Cart.Ghost();
        var motor = Cart.Routine<MotorRoutine>(cart);
        cart.EnableDiffSteerSettlingHysteresis = true;
        cart.ThLeftFront = 0.3f;
        for (int i = 0; i < 4; i++)
        {
            motor.Operation(i);
        }
        Assert.True(cart.DiffSteerSettledLeftFront);
        Assert.Equal(0f, cart.DiffSteerTotalOutputLeftFront);

        cart.ThLeftFront = 0.7f;  // beyond the stop error, within the restart error
        motor.Operation(4);
        Assert.Equal(0f, cart.DiffSteerTotalOutputLeftFront);
        // A 1° error passes the restart bound, so the module leaves the settled state and its
        // output is Kp times 1.
        cart.ThLeftFront = 1f;
        motor.Operation(5);
        Assert.False(cart.DiffSteerSettledLeftFront);
        Assert.Equal(cart.DiffSteerKp * 1f, cart.DiffSteerTotalOutputLeftFront, 5);
    }

    [Fact]
    public void TheSendLimitRampsUpAndDropsAtOnceToTheFastestWheelWhenSlowing()
    {
        var cart = Cart.Ghost();
        var motor = Cart.Routine<MotorRoutine>(cart);
        motor.Operation(1);
        Thread.Sleep(100);
        motor.Operation(2);
        // SendThresSpeed starts at 0 and ramps at AccPerSecond. With the 0.5 m/s² default, about
        // 100 ms gives roughly 0.05 m/s; the upper bound allows up to 0.2 s of sleep jitter.
        Assert.InRange(cart.SendThresSpeed, 0.01f, cart.Chassis.AccPerSecond * 0.2f);

        cart.SendThresSpeed = 1f;
        cart.ThresSpeed = 0f;
        // With the target limit at 0, the send limit falls straight to the fastest commanded
        // wheel, 0.4 m/s. It does not step down by DeAccPerSecond.
        cart.SpeedLeftRearRight = 0.4f;
        motor.Operation(3);
        Assert.Equal(0.4f, cart.SendThresSpeed, 5);
    }

    [Fact]
    public void TheLightFlashesWhenDisabledAndStaysOnForASpeedLimitOrLowBattery()
    {
        var cart = Cart.Ghost();
        var motor = Cart.Routine<MotorRoutine>(cart);
        motor.Operation(1);
        int first = cart.LightMode;
        Assert.Contains(first, new[] { 0, 1 });
        Thread.Sleep(550);
        motor.Operation(2);
        Assert.Equal(1 - first, cart.LightMode);  // normal: 0 and 1 alternate

        cart.WheelAbleState = false;
        motor.Operation(3);
        Thread.Sleep(550);
        motor.Operation(4);
        Assert.Equal(3, cart.LightMode);  // disabled: 0 and 3 alternate

        cart.WheelAbleState = true;
        cart.ThresSpeed = 0.5f;
        motor.Operation(5);
        Assert.Equal(3, cart.LightMode);
        cart.ThresSpeed = 1f;
        cart.Soc = 10f;
        motor.Operation(6);
        Assert.Equal(3, cart.LightMode);
    }
}
