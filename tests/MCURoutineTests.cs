/*
 * Steps the MCU routine on started carts, feeding it CAN and serial frames through the bridge and
 * reading back what it sent. The tests cover wheel and arm commands, enable and reset, feedback
 * parsing, the light byte and the wheel speed log. They treat nodes 1 and 2 as the left front
 * wheels and nodes 9 and 10 as the left and right arms.
 */
using MCUSerialBridgeCLR;
using MedullaAdapter;
using System;
using System.IO;
using System.Linq;
using Xunit;

public class MCURoutineTests
{
    [Fact]
    public void WheelCommandsAreClampedToTheSendLimitAndSuppressedWhileDisabled()
    {
        var cart = Cart.Started();
        var mcu = Cart.Routine<MCURoutine>(cart);
        cart.SendThresSpeed = 0.2f;
        // 0.5 m/s is clamped to the 0.2 m/s limit and sent as 200, so velocities go out in
        // thousandths of a m/s. -0.1 is within the limit, so it is sent as -100 and not flagged.
        cart.SpeedLFL = 0.5f;
        cart.SpeedLFR = -0.1f;
        mcu.Operation(1);
        Assert.Equal((0x000F, 200), Cart.Rpdo(cart, 1));
        Assert.Equal((0x000F, -100), Cart.Rpdo(cart, 2));
        Assert.True(cart.WheelCommandLimitedLFL);
        Assert.False(cart.WheelCommandLimitedLFR);
        Assert.Equal(1, cart.WheelCommandSequence);

        cart.WheelAbleState = false;
        mcu.Operation(2);
        // While disabled, wheel drives get controlword 0x0006 with zero velocity, while the arm on
        // node 9 stays at 0x000F with velocity 0.
        Assert.Equal((0x0006, 0), Cart.Rpdo(cart, 1));
        Assert.Equal((0x000F, 0), Cart.Rpdo(cart, 9));
        Assert.True(cart.WheelCommandSuppressed);
        Assert.Equal(0f, cart.SentSpeedLFL);
    }

    [Fact]
    public void ResetAndDisableComeFromTheUtilitiesAndFromRisingEdgesOfC()
    {
        var cart = Cart.Started();
        var mcu = Cart.Routine<MCURoutine>(cart);
        mcu.Operation(1);
        // WheelDisable only raises DisableFromM; the next cycle acts on it and clears it.
        cart.WheelDisable();
        mcu.Operation(2);
        Assert.False(cart.WheelAbleState);
        Assert.False(cart.DisableFromM);

        cart.Bridge.SentCAN.Clear();
        // A reset sends controlword 0x0080 to all ten nodes and the NMT start frame 0x01 0x00 on
        // COB-ID 0x000. The following cycle returns node 1 to 0x000F.
        cart.WheelReset();
        mcu.Operation(3);
        Assert.True(cart.WheelAbleState);
        Assert.False(cart.ResetFromM);
        Assert.All(Enumerable.Range(1, 10), node => Assert.Equal(0x0080, Cart.Rpdo(cart, node).Controlword));
        Assert.Equal(new byte[] { 0x01, 0x00 }, cart.Bridge.SentCAN[0x000].Data);
        mcu.Operation(4);
        Assert.Equal(0x000F, Cart.Rpdo(cart, 1).Controlword);

        cart.DisableFromC = true;
        mcu.Operation(5);
        Assert.False(cart.WheelAbleState);
        cart.ResetFromC = true;
        mcu.Operation(6);
        mcu.Operation(7);
        Assert.True(cart.WheelAbleState);  // held C commands are no new edges
    }

    [Fact]
    public void AnArmIsStoppedAtItsLimitOnly()
    {
        var cart = Cart.Started();
        var mcu = Cart.Routine<MCURoutine>(cart);
        // Node 9 reports LeftArmUpperPos after two leading bytes, which puts the left arm at its
        // upper limit.
        Cart.Receive(cart, 0x189, new byte[] { 0x37, 0x06 }.Concat(BitConverter.GetBytes(cart.LeftArmUpperPos)).ToArray());
        mcu.Operation(1);
        cart.SpeedLeftArm = 100;
        cart.SpeedRightArm = -50;
        mcu.Operation(2);
        // At the limit, only the positive speed is zeroed: +100 becomes 0 and -100 passes. The
        // right arm has no feedback, so it keeps -50.
        Assert.Equal(0, Cart.Rpdo(cart, 9).Velocity);
        Assert.Equal(-50, Cart.Rpdo(cart, 10).Velocity);
        cart.SpeedLeftArm = -100;
        mcu.Operation(3);
        Assert.Equal(-100, Cart.Rpdo(cart, 9).Velocity);
    }

    [Fact]
    public void FeedbackFramesReachTheirFieldsAndTheSteeringAngle()
    {
        var cart = Cart.Started();
        var mcu = Cart.Routine<MCURoutine>(cart);
        // Each of these frames carries two bytes, then an Int32 position in mm, which is stored in
        // metres.
        Cart.Receive(cart, 0x181, 0x37, 0x06, 0x0A, 0x00, 0x00, 0x00);          // 10 mm
        Cart.Receive(cart, 0x182, 0x37, 0x06, 0x1E, 0x00, 0x00, 0x00);          // 30 mm
        Cart.Receive(cart, 0x28A, 0xE8, 0x03, 0x00, 0x00, 0xD0, 0x07);          // 1000, 2000 mA
        Cart.Receive(cart, 0x89, 0x10, 0x23);
        Cart.Receive(cart, 0x703, 0x85);
        cart.Bridge.QueueSerialReceived(2, new byte[] { 90, 1 });
        cart.Bridge.QueueSerialReceived(3, new byte[] { 1, 2, 7 });
        mcu.Operation(1);

        Assert.Equal(0.01f, cart.LFLActualPos, 5);
        Assert.Equal(0.03f, cart.LFRActualPos, 5);
        // The left front wheel positions yield the left front steering angle, expected as
        // DiffSteerPlantGain × 0.01, and its sequence counts both frames.
        Assert.Equal(cart.DiffSteerPlantGain * 0.01f, cart.ActualThLeftFront, 3);
        Assert.Equal(2, cart.ActualThLeftFrontSequence);
        Assert.Equal(0, cart.ActualThRightFrontSequence);
        Assert.Equal(1000f, cart.ActualSpeedRightArm);
        Assert.Equal(2f, cart.RightArmElectric, 5);
        Assert.Equal(0x2310, cart.LeftArmErrorCode);
        Assert.Equal(0x85, cart.RFLRemoteCode);
        Assert.Equal(90f, cart.SOH);
        Assert.Equal(7f, cart.test);
    }

    [Fact]
    public void TheLightByteFollowsLightModeUnlessTheMultiVehicleSyncIsSet()
    {
        var cart = Cart.Started();
        var mcu = Cart.Routine<MCURoutine>(cart);
        cart.LightMode = 1;
        mcu.Operation(1);
        Assert.Equal(new byte[] { 1 }, cart.Bridge.SentSerial[1]);
        // A MultiVehicleLightSync of 4 replaces LightMode on serial port 1, and -1 hands the byte
        // back to LightMode.
        cart.MultiVehicleLightSync = 4;
        mcu.Operation(2);
        Assert.Equal(new byte[] { 4 }, cart.Bridge.SentSerial[1]);
        cart.MultiVehicleLightSync = -1;
        cart.LightMode = 3;
        mcu.Operation(3);
        Assert.Equal(new byte[] { 3 }, cart.Bridge.SentSerial[1]);
    }

    [Fact]
    public void TheWheelSpeedLogIsCreatedWrittenAndClosedOrReportsItsFailure()
    {
        var cart = Cart.Ghost();
        var mcu = Cart.Routine<MCURoutine>(cart);
        cart.WheelSpeedDiagnosticDirectory = @"logs\test-" + Guid.NewGuid().ToString("N");
        cart.StartWheelSpeedDiagnostic();
        mcu.Operation(1);
        mcu.Operation(2);
        Assert.StartsWith("记录中：", cart.WheelSpeedDiagnosticStatus);
        cart.StopWheelSpeedDiagnostic();
        mcu.Operation(3);
        Assert.StartsWith("已停止：", cart.WheelSpeedDiagnosticStatus);
        var lines = File.ReadAllLines(cart.WheelSpeedDiagnosticStatus.Substring("已停止：".Length));
        // The file holds a header naming the logged fields plus two data rows.
        Assert.Equal(3, lines.Length);
        Assert.Contains("SentSpeedLFL", lines[0]);
        Assert.Contains("ActualThRightRearSequence", lines[0]);

        // A plain file named blocker is written so that blocker\logs cannot be created beneath it.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "blocker"), "");
        cart.WheelSpeedDiagnosticDirectory = @"blocker\logs";
        cart.StartWheelSpeedDiagnostic();
        mcu.Operation(4);
        Assert.StartsWith("创建日志文件失败：", cart.WheelSpeedDiagnosticStatus);
        Assert.False(cart.WheelSpeedDiagnosticEnabled);
    }
}
