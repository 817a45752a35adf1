// Stand-in for the host runtime program: loads the cart, applies Name=Value arguments to its
// fields, calls CommunicationInit, runs each UseLadderLogic routine on its own thread at its scan
// interval, creates the manual controller, then takes commands from standard input.
using CartActivator;
using MCUSerialBridgeCLR;
using MedullaAdapter;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

var cart = new DiverCartDefinition();
foreach (var argument in args)
{
    int split = argument.IndexOf('=');
    if (split <= 0 || !TrySet(argument.Substring(0, split), argument.Substring(split + 1)))
    {
        Console.WriteLine($"ignored argument: {argument}");
    }
}

cart.CommunicationInit();
Console.WriteLine($"State = {cart.State}, GhostMode = {cart.GhostMode}");

foreach (var ladder in cart.GetType().GetCustomAttributes<UseLadderLogic>())
{
    var logic = (LadderLogic<DiverCartDefinition>)Activator.CreateInstance(ladder.logic);
    logic.cart = cart;
    var thread = new Thread(() =>
    {
        for (int iteration = 0; ; iteration++)
        {
            try
            {
                logic.Operation(iteration);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{ladder.logic.Name}: {ex.Message}");
            }
            Thread.Sleep(ladder.scanInterval);
        }
    }) { IsBackground = true, Name = ladder.logic.Name };
    thread.Start();
    Console.WriteLine($"{ladder.logic.Name} started, every {ladder.scanInterval} ms");
}

var controllerType = cart.GetType().GetCustomAttribute<UseManualController>().manualController;
var remote = (Remote)Activator.CreateInstance(controllerType);
remote.cart = cart;
Console.WriteLine($"{controllerType.Name} ready. Commands: set NAME VALUE | get [NAME] | call UTILITY | " +
    "manual MODE X Y [SPEED] | can ID [r] [HEX...] | serial PORT HEX... | sent | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "quit":
                return;
            case "set" when words.Length >= 2:
                Console.WriteLine(TrySet(words[1], string.Join(" ", words.Skip(2))) ? Show(words[1]) : $"cannot set {words[1]}");
                break;
            case "get" when words.Length == 1:
                foreach (var field in cart.GetType().GetFields().Where(f => f.GetCustomAttributes().Any()))
                {
                    Console.WriteLine(Show(field.Name));
                }
                break;
            case "get":
                Console.WriteLine(Show(words[1]));
                break;
            case "call" when words.Length == 2:
                var utility = cart.GetType().GetMethod(words[1]);
                if (utility == null || !utility.IsDefined(typeof(IOObjectUtility)))
                {
                    Console.WriteLine($"no utility {words[1]}");
                    break;
                }
                utility.Invoke(cart, null);
                Console.WriteLine($"{words[1]} called");
                break;
            case "manual" when words.Length >= 4:
                remote.ManualInput(int.Parse(words[1]), Number(words[2]), Number(words[3]), 0f,
                    words.Length > 4 ? Number(words[4]) : 1f);
                Console.WriteLine("manual input handed on");
                break;
            case "can" when words.Length >= 2 && cart.Bridge != null:
                bool remoteFrame = words.Length > 2 && words[2] == "r";
                cart.Bridge.QueueCANReceived(0, new CANMessage
                {
                    ID = Convert.ToUInt32(words[1], 16),
                    RTR = remoteFrame,
                    Data = Bytes(words.Skip(remoteFrame ? 3 : 2)),
                });
                Console.WriteLine("CAN frame queued");
                break;
            case "serial" when words.Length >= 3 && cart.Bridge != null:
                cart.Bridge.QueueSerialReceived(byte.Parse(words[1]), Bytes(words.Skip(2)));
                Console.WriteLine("serial frame queued");
                break;
            case "sent" when cart.Bridge != null:
                foreach (var frame in cart.Bridge.SentCAN.OrderBy(f => f.Key))
                {
                    Console.WriteLine($"CAN {frame.Value}");
                }
                foreach (var frame in cart.Bridge.SentSerial.OrderBy(f => f.Key))
                {
                    Console.WriteLine($"serial {frame.Key}: {BitConverter.ToString(frame.Value).Replace('-', ' ')}");
                }
                break;
            case "can":
            case "serial":
            case "sent":
                Console.WriteLine(cart.Bridge == null ? "no bridge (ghost mode)" : $"usage: {words[0]} ...");
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
    {
        Console.WriteLine($"bad value: {ex.Message}");
    }
}

bool TrySet(string name, string text)
{
    var field = cart.GetType().GetField(name);
    if (field == null) return false;
    var type = field.FieldType;
    try
    {
        field.SetValue(cart, type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(string) ? text
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        return true;
    }
    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
    {
        return false;
    }
}

string Show(string name)
{
    var field = cart.GetType().GetField(name);
    return field == null ? $"no field {name}"
        : $"{name} = {Convert.ToString(field.GetValue(cart), CultureInfo.InvariantCulture)}";
}

float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

byte[] Bytes(System.Collections.Generic.IEnumerable<string> words) => words.Select(w => Convert.ToByte(w, 16)).ToArray();
