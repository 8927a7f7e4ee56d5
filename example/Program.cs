using System;
using System.Linq;
using System.Text;
using BleStandIn;
using GartaZa;

namespace GartaZa.Example
{
    /// <summary>
    /// Drives every job of BleApi in the order a printing program would, against a stand-in printer
    /// from stubs/, and prints each result on its own line.
    /// </summary>
    class Program
    {
        /// <summary>
        /// For example, the bytes 0x10 0x04 0x00 become "10-04-00" from BitConverter, and then "10
        /// 04 00".
        /// </summary>
        static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        static void Main()
        {
            StandInPrinter printer = new StandInPrinter(0x00A0B1C2D3E4F5, 87);
            BleApi api = new BleApi();

            Console.WriteLine("GetVersion: " + api.GetVersion());
            Console.WriteLine("BleOpen: " + api.BleOpen(printer.Address, 1000));
            Console.WriteLine("ConnectCheck: " + api.ConnectCheck(10));
            Console.WriteLine("PowerCheck: " + api.PowerCheck(3));

            api.PowerOn("LABEL01");
            Console.WriteLine("PowerOn: the power unit got the name " + printer.PowerName);
            Console.WriteLine("PowerCheck: " + api.PowerCheck(3));

            int level = 0;
            Console.WriteLine("BatteryCheck: " + api.BatteryCheck(ref level) + ", level " + level);

            // Packets gives a copy of the list, so the count taken here lets Skip pass over
            // earlier packets and show only the ones this write produced.
            int before = printer.Packets.Count;
            api.BleWrite(Encoding.ASCII.GetBytes("Rice 5kg  No.0001  1,980 yen\n"));
            foreach (byte[] packet in printer.Packets.Skip(before))
            {
                Console.WriteLine("BleWrite: the printer got a packet of " + packet.Length + " bytes: " + Hex(packet));
            }

            // Send sets the printer-read value and notifies subscribers before BleRead runs, so
            // the three bytes are already waiting when BleRead is called.
            printer.Send(new byte[] { 0x10, 0x04, 0x00 });
            byte[] reply = new byte[16];
            int length = api.BleRead(ref reply);
            Console.WriteLine("BleRead: " + length + " bytes: " + Hex(reply.Take(length).ToArray()));

            api.PowerOff();
            Console.WriteLine("PowerOff, then PowerCheck: " + api.PowerCheck(3));

            api.BleClose();
            Console.WriteLine("BleClose, then ConnectCheck: " + api.ConnectCheck(1));

            // This address differs from the printer's only in its last digit. The tests show that
            // BleOpen can still report true here, so only ConnectCheck shows that no link exists.
            Console.WriteLine("BleOpen where no printer is: " + api.BleOpen(0x00A0B1C2D3E4F6, 500));
            Console.WriteLine("ConnectCheck: " + api.ConnectCheck(3));
        }
    }
}
