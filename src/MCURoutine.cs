/*
 * Runs one I/O scan per call. It latches reset and disable requests, clamps the eight wheel
 * speeds, stamps them with a timestamp and sequence number, and builds per-node
 * controlword-plus-velocity frames for the CANopen RPDO1 ids 0x200+node. When the bridge is up, it
 * starts the nodes, sends those frames, polls node guarding every tenth iteration, drains CAN
 * feedback into cart fields and handles the light, battery and raw-input serial ports. Incoming
 * wheel positions become module steering angles, stamped the same way as the commands. Every scan,
 * bridge or not, then writes one CSV row of diagnostic fields while logging is on, and the file
 * opens or closes as the flag changes.
 */
using CartActivator;
using MCUSerialBridgeCLR;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace MedullaAdapter
{
    /// <summary>
    /// All I/O with the microcontroller that CommunicationInit opened: CANopen drives on port 0
    /// (nodes 1..8 the wheels LFL, LFR, RFL, RFR, LRL, LRR, RRL, RRR; 9 and 10 the left and right
    /// arm), the light on serial port 1, the battery on 2 and the raw input on 3.
    /// </summary>
    public class MCURoutine : LadderLogic<DiverCartDefinition>
    {
        private const byte CanPort = 0;
        private const byte LightPort = 1;
        private const byte BatteryPort = 2;
        private const byte RawInputPort = 3;
        private const ushort ControlwordEnableOperation = 0x000F;
        private const ushort ControlwordShutdown = 0x0006;
        /// <summary>
        /// Sent only in the scan in which a reset is latched. The next scan goes back to 0x000F or
        /// 0x0006, so bit 7 rises and falls as CiA 402 fault reset requires, since that bit acts on
        /// its rising edge.
        /// </summary>
        private const ushort ControlwordFaultReset = 0x0080;
        /// <summary>Node guarding is sent on every this many cycles.</summary>
        private const int NodeGuardingCycles = 10;

        /// <summary>
        /// What the wheel-speed log records a row of: the internal diagnostic fields, Speed*, Th*,
        /// ActualTh* and the DiffSteer* monitors.
        /// </summary>
        private static readonly FieldInfo[] DiagnosticFields = typeof(DiverCartDefinition)
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.IsAssembly ? f.FieldType.IsPrimitive
                : f.IsPublic && (Regex.IsMatch(f.Name, "^(Speed[LR][FR][LR]|(Actual)?Th(Left|Right)(Front|Rear))$")
                    || f.Name.StartsWith("DiffSteer") && f.IsDefined(typeof(IOObjectMonitor))))
            .ToArray();

        /// <summary>
        /// False until the first scan with the bridge up, so the NMT start goes out then and again
        /// on each reset. It is never cleared afterwards.
        /// </summary>
        private bool _nodesStarted;
        /// <summary>
        /// The C flags' values from the previous scan, so a C request counts only on its
        /// false-to-true edge, while an M request counts until it is cleared below.
        /// </summary>
        private bool _lastResetFromC;
        private bool _lastDisableFromC;
        /// <summary>
        /// -1 matches no byte, so the first scan with the bridge tries to send the light. A failed
        /// send leaves this unchanged, so the byte is retried on the next scan.
        /// </summary>
        private int _lastLightByte = -1;
        /// <summary>
        /// Non-null only while a log file is open; UpdateWheelSpeedDiagnostic opens and closes it.
        /// </summary>
        private StreamWriter _diagnosticWriter;
        /// <summary>
        /// Kept after the writer closes so the stopped status can still name the file.
        /// </summary>
        private string _diagnosticPath;

        public override void Operation(int iteration)
        {
            // Ghost mode has no bridge: the commands are still worked out and logged, nothing is sent.
            bool io = cart.Bridge != null && cart.State != DiverCartDefinition.CartState.NotStart;

            // Example: ResetFromC held true for three scans gives reset in the first scan only,
            // since _lastResetFromC is true from then on. ResetFromM is cleared below, so it also
            // acts once.
            bool reset = cart.ResetFromM || (cart.ResetFromC && !_lastResetFromC);
            bool disable = cart.DisableFromM || (cart.DisableFromC && !_lastDisableFromC);
            _lastResetFromC = cart.ResetFromC;
            _lastDisableFromC = cart.DisableFromC;
            if (reset)
            {
                cart.ResetFromM = false;
                cart.WheelAbleState = true;
            }
            // Disable is applied after reset, so when both are requested in the same scan the
            // wheels end up disabled.
            if (disable)
            {
                cart.DisableFromM = false;
                cart.WheelAbleState = false;
            }

            // ------------------- 驱动轮指令 -------------------
            cart.WheelCommandSuppressed = !cart.WheelAbleState;
            // Each Sent value is the command clamped to ±SendThresSpeed, or 0 while the wheels are
            // disabled. The out flag tells whether clamping changed it.
            cart.SentSpeedLFL = LimitWheelSpeed(cart.SpeedLFL, out cart.WheelCommandLimitedLFL);
            cart.SentSpeedLFR = LimitWheelSpeed(cart.SpeedLFR, out cart.WheelCommandLimitedLFR);
            cart.SentSpeedRFL = LimitWheelSpeed(cart.SpeedRFL, out cart.WheelCommandLimitedRFL);
            cart.SentSpeedRFR = LimitWheelSpeed(cart.SpeedRFR, out cart.WheelCommandLimitedRFR);
            cart.SentSpeedLRL = LimitWheelSpeed(cart.SpeedLRL, out cart.WheelCommandLimitedLRL);
            cart.SentSpeedLRR = LimitWheelSpeed(cart.SpeedLRR, out cart.WheelCommandLimitedLRR);
            cart.SentSpeedRRL = LimitWheelSpeed(cart.SpeedRRL, out cart.WheelCommandLimitedRRL);
            cart.SentSpeedRRR = LimitWheelSpeed(cart.SpeedRRR, out cart.WheelCommandLimitedRRR);
            // The timestamp is written before the sequence is incremented. Interlocked makes each
            // 64-bit value change as a whole even when another thread reads it.
            Interlocked.Exchange(ref cart.WheelCommandTimestamp, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref cart.WheelCommandSequence);

            // 节点1..8 轮速 mm/s，节点9、10 夹臂速度（驱动器单位）
            int[] velocities =
            {
                MillimetersPerSecond(cart.SentSpeedLFL), MillimetersPerSecond(cart.SentSpeedLFR),
                MillimetersPerSecond(cart.SentSpeedRFL), MillimetersPerSecond(cart.SentSpeedRFR),
                MillimetersPerSecond(cart.SentSpeedLRL), MillimetersPerSecond(cart.SentSpeedLRR),
                MillimetersPerSecond(cart.SentSpeedRRL), MillimetersPerSecond(cart.SentSpeedRRR),
                LimitArmSpeed(cart.SpeedLeftArm, cart.ActualPosLeftArm, cart.LeftArmLowerPos, cart.LeftArmUpperPos),
                LimitArmSpeed(cart.SpeedRightArm, cart.ActualPosRightArm, cart.RightArmLowerPos, cart.RightArmUpperPos),
            };

            if (io)
            {
                // NMT start-all (command 0x01 to node 0) puts every node into operational, on the
                // first scan with the bridge and on each reset.
                if (reset || !_nodesStarted)
                {
                    SendCan(0x000, false, 0x01, 0x00);  // NMT：启动全部节点
                    _nodesStarted = true;
                }
                for (int node = 1; node <= 10; node++)
                {
                    // Precedence: a reset scan sends fault reset to all ten nodes. Otherwise
                    // wheels (nodes 1..8) get shutdown while disabled, and the arms always get
                    // enable operation. Example: node 3, no reset, WheelAbleState false gives
                    // 0x0006.
                    ushort controlword = reset ? ControlwordFaultReset
                        : node <= 8 && !cart.WheelAbleState ? ControlwordShutdown : ControlwordEnableOperation;
                    // Six-byte payload: the two-byte controlword, then the four-byte velocity,
                    // both in BitConverter's machine byte order. Example on little-endian
                    // hardware: 0x000F with 250 mm/s gives 0F 00 FA 00 00 00.
                    SendCan((uint)(0x200 + node), false,
                        BitConverter.GetBytes(controlword).Concat(BitConverter.GetBytes(velocities[node - 1])).ToArray());
                }
                // The node-guarding request is a remote frame on 0x700+node, sent on iterations
                // that are multiples of 10. Replies come back through HandleFeedback.
                if (iteration % NodeGuardingCycles == 0)
                {
                    for (int node = 1; node <= 10; node++)
                    {
                        SendCan((uint)(0x700 + node), true);
                    }
                }

                // Reads until the bridge reports anything but success, so every frame waiting now
                // is handled in this scan.
                while (cart.Bridge.CANReceive(CanPort, out var message) == MCUSerialBridgeError.Successful)
                {
                    HandleFeedback(message);
                }

                // ------------------- 串口 -------------------
                int lightByte = cart.MultiVehicleLightSync >= 0 ? cart.MultiVehicleLightSync : cart.LightMode;
                // A MultiVehicleLightSync of 0 or more overrides LightMode. The byte is sent only
                // when it differs from the last one sent successfully.
                if (lightByte != _lastLightByte
                    && cart.Bridge.SerialSend(LightPort, new[] { (byte)lightByte }) == MCUSerialBridgeError.Successful)
                {
                    _lastLightByte = lightByte;
                }
                // Only the first byte of each battery frame is used, as SOH. Empty frames are
                // skipped.
                while (cart.Bridge.SerialReceive(BatteryPort, out var battery) == MCUSerialBridgeError.Successful)
                {
                    if (battery.Length > 0) cart.SOH = battery[0];
                }
                // After the loop, test holds the last byte of the last nonempty raw frame received
                // in this scan.
                while (cart.Bridge.SerialReceive(RawInputPort, out var raw) == MCUSerialBridgeError.Successful)
                {
                    if (raw.Length > 0) cart.test = raw[raw.Length - 1];
                }
            }

            // Runs without the bridge too, so ghost mode still logs the computed commands.
            UpdateWheelSpeedDiagnostic();
        }

        /// <summary>
        /// Example: SendThresSpeed 0.5 with speed -0.8 gives -0.5 and limited true, and 0.3 gives
        /// 0.3 and limited false. A disabled wheel gives 0 and limited false whatever the command.
        /// </summary>
        private float LimitWheelSpeed(float speed, out bool limited)
        {
            if (!cart.WheelAbleState)
            {
                limited = false;
                return 0f;
            }
            float limit = cart.SendThresSpeed;
            float sent = Math.Max(-limit, Math.Min(limit, speed));
            limited = sent != speed;
            return sent;
        }

        private static int MillimetersPerSecond(float metersPerSecond)
        {
            // Rounds to the nearest millimetre per second: 0.2504 m/s gives 250.
            return (int)Math.Round(metersPerSecond * 1000f);
        }

        /// <summary>The arm speed, or 0 where it would drive past its upper or lower limit.</summary>
        private static int LimitArmSpeed(float speed, float position, int lowerPos, int upperPos)
        {
            // Speed 0, and motion away from a limit, pass through, so an arm past its upper limit
            // can still be driven down.
            if ((speed > 0 && position >= upperPos) || (speed < 0 && position <= lowerPos))
            {
                return 0;
            }
            // The cast truncates toward zero: 12.9 gives 12.
            return (int)speed;
        }

        private void SendCan(uint id, bool remote, params byte[] data)
        {
            cart.Bridge.CANSend(CanPort, new CANMessage { ID = id, RTR = remote, Data = data });
        }

        private void HandleFeedback(CANMessage message)
        {
            byte[] data = message.Data;
            // Per the CANopen COB-ID, the low 7 bits are the node and the rest the function code.
            // Example: 0x18A gives node 10 and function 0x180.
            int node = (int)(message.ID & 0x7F);
            // Remote frames and nodes outside 1..10 are dropped, among them the NMT id 0x000 and
            // echoes of the guarding requests.
            if (node < 1 || node > 10 || message.RTR)
            {
                return;
            }
            // Each case also checks that the payload is long enough for its reads. A short frame
            // matches no case and is ignored.
            switch (message.ID & ~0x7Fu)
            {
                case 0x180 when data.Length >= 6:
                    // TPDO1：状态字 + 实际位置
                    int statusword = BitConverter.ToUInt16(data, 0);
                    int position = BitConverter.ToInt32(data, 2);
                    if (node == 9)
                    {
                        cart.LeftArmStateCode = statusword;
                        cart.ActualPosLeftArm = position;
                    }
                    else if (node == 10)
                    {
                        cart.RightArmStateCode = statusword;
                        cart.ActualPosRightArm = position;
                    }
                    else
                    {
                        // Wheel positions are scaled by 1/1000 into the metres that
                        // SetWheelPosition takes; arm positions are stored unscaled.
                        SetWheelPosition(node, position / 1000f);
                    }
                    break;

                // Only the arms' TPDO2 is decoded; a wheel frame on 0x280 matches no case.
                case 0x280 when node >= 9 && data.Length >= 6:
                    // TPDO2（夹臂）：实际速度 + 电流 mA
                    int velocity = BitConverter.ToInt32(data, 0);
                    // Signed 16-bit milliamperes at bytes 4..5, converted to amperes: 1500 gives
                    // 1.5.
                    float current = BitConverter.ToInt16(data, 4) / 1000f;
                    if (node == 9)
                    {
                        cart.ActualSpeedLeftArm = velocity;
                        cart.LeftArmElectric = current;
                    }
                    else
                    {
                        cart.ActualSpeedRightArm = velocity;
                        cart.RightArmElectric = current;
                    }
                    break;

                // Only the first two bytes are read. Any nonzero code makes AlarmRoutine report
                // level 2.
                case 0x080 when node >= 9 && data.Length >= 2:
                    // EMCY：错误码
                    if (node == 9) cart.LeftArmErrorCode = BitConverter.ToUInt16(data, 0);
                    else cart.RightArmErrorCode = BitConverter.ToUInt16(data, 0);
                    break;

                // The reply byte is stored whole, toggle bit included; AlarmRoutine masks that bit
                // off.
                case 0x700 when data.Length >= 1:
                    // 节点守护应答
                    SetRemoteCode(node, data[0]);
                    break;
            }
        }

        /// <summary>Stores a wheel position (m) and works out its module's steering angle.</summary>
        private void SetWheelPosition(int node, float meters)
        {
            switch (node)
            {
                case 1: cart.LFLActualPos = meters; break;
                case 2: cart.LFRActualPos = meters; break;
                case 3: cart.RFLActualPos = meters; break;
                case 4: cart.RFRActualPos = meters; break;
                case 5: cart.LRLActualPos = meters; break;
                case 6: cart.LRRActualPos = meters; break;
                case 7: cart.RRLActualPos = meters; break;
                case 8: cart.RRRActualPos = meters; break;
            }
            // The integral of the plant model that MotorRoutine's feedforward inverts: the angle
            // follows half the right-minus-left travel.
            switch ((node - 1) / 2)
            {
                // (node-1)/2 pairs the nodes: 1–2 left front, 3–4 right front, 5–6 left rear, 7–8
                // right rear. A frame from either wheel recomputes the angle using the other
                // wheel's last stored position.
                case 0:
                    cart.ActualThLeftFront = SteeringAngle(cart.LFLActualPos, cart.LFRActualPos);
                    StampActualAngle(ref cart.ActualThLeftFrontTimestamp, ref cart.ActualThLeftFrontSequence);
                    break;
                case 1:
                    cart.ActualThRightFront = SteeringAngle(cart.RFLActualPos, cart.RFRActualPos);
                    StampActualAngle(ref cart.ActualThRightFrontTimestamp, ref cart.ActualThRightFrontSequence);
                    break;
                case 2:
                    cart.ActualThLeftRear = SteeringAngle(cart.LRLActualPos, cart.LRRActualPos);
                    StampActualAngle(ref cart.ActualThLeftRearTimestamp, ref cart.ActualThLeftRearSequence);
                    break;
                case 3:
                    cart.ActualThRightRear = SteeringAngle(cart.RRLActualPos, cart.RRRActualPos);
                    StampActualAngle(ref cart.ActualThRightRearTimestamp, ref cart.ActualThRightRearSequence);
                    break;
            }
        }

        private float SteeringAngle(float leftMeters, float rightMeters)
        {
            // Example: gain 2, left 0.10 m and right 0.16 m give 2 × 0.06 / 2 = 0.06.
            return cart.DiffSteerPlantGain * (rightMeters - leftMeters) / 2f;
        }

        /// <summary>
        /// Same order as the command stamp: timestamp first, then sequence.
        /// </summary>
        private static void StampActualAngle(ref long timestamp, ref long sequence)
        {
            Interlocked.Exchange(ref timestamp, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref sequence);
        }

        private void SetRemoteCode(int node, byte code)
        {
            switch (node)
            {
                case 1: cart.LFLRemoteCode = code; break;
                case 2: cart.LFRRemoteCode = code; break;
                case 3: cart.RFLRemoteCode = code; break;
                case 4: cart.RFRRemoteCode = code; break;
                case 5: cart.LRLRemoteCode = code; break;
                case 6: cart.LRRRemoteCode = code; break;
                case 7: cart.RRLRemoteCode = code; break;
                case 8: cart.RRRRemoteCode = code; break;
                case 9: cart.LArmRemoteCode = code; break;
                case 10: cart.RArmRemoteCode = code; break;
            }
        }

        // ------------------- 轮速诊断记录 -------------------
        private void UpdateWheelSpeedDiagnostic()
        {
            // Opens a file on the first scan with the flag on. A relative directory is taken from
            // the program's base directory, with backslashes turned into the platform separator.
            // The millisecond local time in the name gives each start its own file.
            if (cart.WheelSpeedDiagnosticEnabled && _diagnosticWriter == null)
            {
                try
                {
                    string directory = Path.Combine(AppContext.BaseDirectory,
                        cart.WheelSpeedDiagnosticDirectory.Replace('\\', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(directory);
                    _diagnosticPath = Path.Combine(directory, $"wheel-speed-{DateTime.Now:yyyyMMdd-HHmmss-fff}.csv");
                    _diagnosticWriter = new StreamWriter(_diagnosticPath);
                    // The header and every row come from DiagnosticFields, so their columns stay
                    // in the same order.
                    _diagnosticWriter.WriteLine("Time," + string.Join(",", DiagnosticFields.Select(f => f.Name)));
                    cart.WheelSpeedDiagnosticStatus = $"记录中：{_diagnosticPath}";
                }
                catch (Exception ex)
                {
                    // The flag is turned off so the open is not retried on every scan; the status
                    // carries the exception message.
                    _diagnosticWriter = null;
                    cart.WheelSpeedDiagnosticEnabled = false;
                    cart.WheelSpeedDiagnosticStatus = $"创建日志文件失败：{ex.Message}";
                    return;
                }
            }

            if (_diagnosticWriter == null)
            {
                return;
            }
            // Clearing the flag closes the file on the next scan, after a flush so buffered rows
            // reach it.
            if (!cart.WheelSpeedDiagnosticEnabled)
            {
                _diagnosticWriter.Flush();
                _diagnosticWriter.Dispose();
                _diagnosticWriter = null;
                cart.WheelSpeedDiagnosticStatus = $"已停止：{_diagnosticPath}";
                return;
            }
            // Values use the invariant culture, so decimals take a point and cannot clash with the
            // comma separators. Rows are not flushed one by one; they reach the file as the buffer
            // fills or when logging stops.
            _diagnosticWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}," + string.Join(",",
                DiagnosticFields.Select(f => Convert.ToString(f.GetValue(cart), CultureInfo.InvariantCulture))));
        }
    }
}
