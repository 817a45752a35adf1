/*
 * Builds carts and routines the way the host wires them: a started cart whose bridge opens on a
 * serial port, or a ghost cart without one. Helpers also inject CAN frames and read back the last
 * command sent to a drive.
 */
using CartActivator;
using MCUSerialBridgeCLR;
using MedullaAdapter;
using System;

/// <summary>Carts and routines joined as the host joins them.</summary>
static class Cart
{
    public static DiverCartDefinition Started()
    {
        var cart = new DiverCartDefinition { MCUPort = "COM4" };
        cart.CommunicationInit();
        return cart;
    }

    public static DiverCartDefinition Ghost()
    {
        var cart = new DiverCartDefinition { GhostMode = true };
        cart.CommunicationInit();
        return cart;
    }

    public static T Routine<T>(DiverCartDefinition cart) where T : LadderLogic<DiverCartDefinition>, new()
    {
        return new T { cart = cart };
    }

    public static void Receive(DiverCartDefinition cart, uint id, params byte[] data)
    {
        cart.Bridge.QueueCANReceived(0, new CANMessage { ID = id, Data = data });
    }

    /// <summary>The controlword and velocity last sent to a drive's RPDO.</summary>
    public static (int Controlword, int Velocity) Rpdo(DiverCartDefinition cart, int node)
    {
        // The frame is looked up by COB-ID 0x200 + node. The controlword is the UInt16 at byte 0
        // and the velocity is the Int32 at bytes 2 to 5.
        byte[] data = cart.Bridge.SentCAN[(uint)(0x200 + node)].Data;
        return (BitConverter.ToUInt16(data, 0), BitConverter.ToInt32(data, 2));
    }
}
