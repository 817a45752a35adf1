// Stand-in for the microcontroller bridge library (MCUSerialBridgeCLR). No device is behind it: it
// keeps what is sent and hands out the frames that the host queued; it simulates no drive and
// answers nothing by itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MCUSerialBridgeCLR
{
    public enum MCUSerialBridgeError : uint
    {
        Successful = 0,
        InvalidPortName = 1,
        NotOpened = 2,
        NoData = 3,
    }

    public static class MCUSerialBridgeErrorExtensions
    {
        public static string ToDescription(this MCUSerialBridgeError error)
        {
            switch (error)
            {
                case MCUSerialBridgeError.Successful: return "成功";
                case MCUSerialBridgeError.InvalidPortName: return "端口名为空";
                case MCUSerialBridgeError.NotOpened: return "桥接未打开";
                case MCUSerialBridgeError.NoData: return "无数据";
                default: return $"未知错误 0x{(uint)error:X8}";
            }
        }
    }

    public abstract class PortConfig
    {
    }

    public class CANPortConfig : PortConfig
    {
        public uint Baud;
        public uint RetryTimeMs;

        public CANPortConfig(uint baud, uint retryTimeMs)
        {
            Baud = baud;
            RetryTimeMs = retryTimeMs;
        }
    }

    public class SerialPortConfig : PortConfig
    {
        public uint Baud;
        public uint ReceiveFrameMs;

        public SerialPortConfig(uint baud, uint receiveFrameMs)
        {
            Baud = baud;
            ReceiveFrameMs = receiveFrameMs;
        }
    }

    public class CANMessage
    {
        public uint ID;
        public bool RTR;    // 远程帧，无数据
        public byte[] Data = new byte[0];

        public override string ToString()
        {
            return $"0x{ID:X3}{(RTR ? " r" : "")} {BitConverter.ToString(Data).Replace('-', ' ')}".TrimEnd();
        }
    }

    public class MCUSerialBridge
    {
        private string _port;
        private List<PortConfig> _ports = new List<PortConfig>();
        private readonly ConcurrentDictionary<byte, ConcurrentQueue<CANMessage>> _canReceived = new ConcurrentDictionary<byte, ConcurrentQueue<CANMessage>>();
        private readonly ConcurrentDictionary<byte, ConcurrentQueue<byte[]>> _serialReceived = new ConcurrentDictionary<byte, ConcurrentQueue<byte[]>>();
        /// <summary>The last frame sent on each CAN id, and on each serial port.</summary>
        public readonly ConcurrentDictionary<uint, CANMessage> SentCAN = new ConcurrentDictionary<uint, CANMessage>();
        public readonly ConcurrentDictionary<byte, byte[]> SentSerial = new ConcurrentDictionary<byte, byte[]>();

        public MCUSerialBridgeError Open(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                return MCUSerialBridgeError.InvalidPortName;
            }
            _port = port;
            return MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError Close()
        {
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            _port = null;
            return MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError Reset()
        {
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            _ports = new List<PortConfig>();
            _canReceived.Clear();
            _serialReceived.Clear();
            SentCAN.Clear();
            SentSerial.Clear();
            return MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError GetVersion(out string version)
        {
            version = _port == null ? null : "MCUSerialBridge stand-in 1.0";
            return _port == null ? MCUSerialBridgeError.NotOpened : MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError GetState(out string state)
        {
            state = _port == null ? null : $"{_port}, {_ports.Count} ports configured";
            return _port == null ? MCUSerialBridgeError.NotOpened : MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError Configure(List<PortConfig> ports)
        {
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            _ports = new List<PortConfig>(ports);
            return MCUSerialBridgeError.Successful;
        }

        public MCUSerialBridgeError CANSend(byte port, CANMessage message)
        {
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            SentCAN[message.ID] = message;
            return MCUSerialBridgeError.Successful;
        }

        /// <summary>The next frame received on the port, or NoData.</summary>
        public MCUSerialBridgeError CANReceive(byte port, out CANMessage message)
        {
            return Receive(_canReceived, port, out message);
        }

        public MCUSerialBridgeError SerialSend(byte port, byte[] data)
        {
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            SentSerial[port] = data;
            return MCUSerialBridgeError.Successful;
        }

        /// <summary>The next frame received on the port, or NoData.</summary>
        public MCUSerialBridgeError SerialReceive(byte port, out byte[] data)
        {
            return Receive(_serialReceived, port, out data);
        }

        private MCUSerialBridgeError Receive<T>(ConcurrentDictionary<byte, ConcurrentQueue<T>> received, byte port, out T item)
        {
            item = default;
            if (_port == null) return MCUSerialBridgeError.NotOpened;
            return received.TryGetValue(port, out var queue) && queue.TryDequeue(out item)
                ? MCUSerialBridgeError.Successful : MCUSerialBridgeError.NoData;
        }

        // ------------------- 由宿主排入的接收帧 -------------------
        public void QueueCANReceived(byte port, CANMessage message)
        {
            _canReceived.GetOrAdd(port, _ => new ConcurrentQueue<CANMessage>()).Enqueue(message);
        }

        public void QueueSerialReceived(byte port, byte[] data)
        {
            _serialReceived.GetOrAdd(port, _ => new ConcurrentQueue<byte[]>()).Enqueue(data);
        }
    }
}
