/*
 * Checks how the alarm routine sets AlarmLevel from the drives' heartbeat codes, the clamp sync
 * flag and arm error codes, and how the motor routine turns that level into LightMode. It then
 * checks how the Remote controller turns operator input into wheel commands.
 */
using MedullaAdapter;
using Xunit;

public class AlarmAndRemoteTests
{
    [Fact]
    public void AlarmLevelsComeFromArmErrorsDriveStatesAndClampSyncAndSetTheLight()
    {
        var cart = Cart.Started();
        var alarm = Cart.Routine<AlarmRoutine>(cart);
        var motor = Cart.Routine<MotorRoutine>(cart);
        alarm.Operation(1);
        Assert.Equal(2, cart.AlarmLevel);  // no drive has answered node guarding yet
        motor.Operation(1);
        Assert.Equal(2, cart.LightMode);

        // 0x05 and 0x85 differ only in the top bit, the toggle of a CANopen node-guarding reply.
        // Both report the operational state, so all eight wheel drives and both arms count as
        // answered.
        cart.LFLRemoteCode = cart.LFRRemoteCode = cart.RFLRemoteCode = cart.RFRRemoteCode = 0x05;
        cart.LRLRemoteCode = cart.LRRRemoteCode = cart.RRLRemoteCode = cart.RRRRemoteCode = 0x85;
        cart.LArmRemoteCode = cart.RArmRemoteCode = 0x05;
        alarm.Operation(2);
        Assert.Equal(0, cart.AlarmLevel);

        cart.ClampOutOfSync = true;
        alarm.Operation(3);
        motor.Operation(2);
        Assert.Equal(1, cart.AlarmLevel);
        Assert.Equal(3, cart.LightMode);

        cart.RightArmErrorCode = 0x2310;
        alarm.Operation(4);
        Assert.Equal(2, cart.AlarmLevel);

        var ghost = Cart.Ghost();
        Cart.Routine<AlarmRoutine>(ghost).Operation(1);
        Assert.Equal(0, ghost.AlarmLevel);  // without the bridge no drive state is known
    }

    [Fact]
    public void RemoteInputDrivesTheChassisInNormalModeAndAnUnknownModeStopsIt()
    {
        var cart = Cart.Ghost();
        var remote = new Remote { cart = cart };
        // Mode 0 is normal driving. y = 1 at speed 0.3, with x and the front direction at zero,
        // asks for straight ahead at 0.3 m/s.
        remote.ManualInput(0, 0f, 1f, 0f, 0.3f);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);  // the first input prepares the steering
        remote.ManualInput(0, 0f, 1f, 0f, 0.3f);
        Assert.Equal(0.3f, cart.SpeedLeftFrontLeft, 5);
        Assert.Equal(0.3f, cart.SpeedRightRearRight, 5);
        Assert.Equal(0f, cart.ThLeftFront);

        remote.ManualInput(7, 0f, 1f, 0f, 0.3f);
        remote.ManualInput(7, 0f, 1f, 0f, 0.3f);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
        Assert.Equal(0f, cart.SpeedRightRearRight);
    }
}
