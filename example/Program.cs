using System;
using System.Threading;

namespace Velledex.FoundationFieldbus.Example
{
    /// <summary>
    /// Prints the live list as the local HSE host announces itself, then the tree of its segment,
    /// devices, VFDs and blocks, and closes the library.
    /// </summary>
    static class Program
    {
        static DateTime lastChange = DateTime.Now;

        static void Main()
        {
            LiveList.Instance.LiveListChanges += (sender, e) =>
            {
                lastChange = DateTime.Now;
                Console.WriteLine("{0}: {1} {2} at address 0x{3:X2}",
                    e.Change, e.ChangedDevice.GetType().Name, ((Node)e.ChangedDevice).Name, e.ChangedDevice.Address);
            };

            // The live list fills in as annunciations arrive: wait until the local host is there and all is quiet.
            DateTime deadline = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < deadline && (Host.LocalHost() == null || DateTime.Now - lastChange < TimeSpan.FromSeconds(3)))
                Thread.Sleep(500);

            Host host = Host.LocalHost();
            if (host == null)
                Console.WriteLine("No local host announced itself.");
            else
                PrintTree(host);

            LiveList.Dispose();
        }

        static void PrintTree(Host host)
        {
            Console.WriteLine("Host {0}", host.Name);
            foreach (Segment segment in host.Children)
            {
                Console.WriteLine("  Segment {0}: address 0x{1:X2}, LAS 0x{2:X2}, serial number {3}",
                    segment.Name, segment.Address, segment.GetCurrentLAS(), segment.SerialNumber);
                foreach (Device device in segment.Children)
                {
                    Console.WriteLine("    Device {0}: address 0x{1:X2}, id {2}, signature {3}",
                        device.Name, device.Address, device.DeviceId, device.Signature);
                    foreach (Vfd vfd in device.Children)
                    {
                        Console.WriteLine("      VFD {0}", vfd.Name);
                        if (!vfd.IsFbap)
                            continue;
                        foreach (Block block in vfd.Children)
                        {
                            Parameter stRev = (Parameter)block.GetParameterByIndex(1);
                            Console.WriteLine("        {0} block {1}: actual mode {2}, ST_REV {3}",
                                block.Type, block.Name, block.ActualMode, stRev.ReadStringValue());
                        }
                    }
                }
            }
        }
    }
}
