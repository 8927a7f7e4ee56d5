// Stand-in for the Bluetooth LE label printer and its power unit, which are not on these machines.
// While it exists it advertises the printer service at its address, and it answers what is
// written to it as the library expects of the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStandIn
{
    public class StandInPrinter
    {
        internal static readonly Guid ServiceUuid = new Guid("D839FC3C-84DD-4C36-9126-187B07255280");
        static readonly Guid PrinterRead = new Guid("1F6B14C9-97FA-4F1E-AAA6-7E152FDD04F4");
        static readonly Guid PrinterWrite = new Guid("B378DB85-4EC3-4DAA-828E-1B99607BD6A0");
        static readonly Guid PowerRead = new Guid("22FFC547-1BEF-48E2-AA87-B87E23AC0BBD");
        static readonly Guid PowerWrite = new Guid("F953144B-E33A-4079-B202-E3D7C1F3DBB0");
        internal static readonly Guid[] CharacteristicUuids = { PrinterRead, PrinterWrite, PowerRead, PowerWrite };

        static readonly byte[] BatteryRequest = { 0x1d, 0x52, 0x02 };
        static readonly byte[] PowerOffRequest = { 0x10, 0x14, 0x02, 0x01, 0x08 };
        const byte PowerOnStatus = 0x01;
        const byte PowerOffStatus = 0x02;

        static readonly List<StandInPrinter> printers = new List<StandInPrinter>();

        readonly int batteryLevel;
        readonly List<byte[]> packets = new List<byte[]>();
        readonly List<byte> name = new List<byte>();
        readonly Dictionary<Guid, byte[]> values = new Dictionary<Guid, byte[]>();
        readonly List<GattCharacteristic> subscribers = new List<GattCharacteristic>();

        public StandInPrinter(ulong address, int batteryLevel)
        {
            Address = address;
            this.batteryLevel = batteryLevel;
            values[PrinterRead] = new byte[0];
            values[PowerRead] = new byte[] { PowerOffStatus };
            lock (printers)
            {
                printers.Add(this);
            }
        }

        public ulong Address { get; }

        /// <summary>The name that the power unit got last, or null before any.</summary>
        public string PowerName { get; private set; }

        /// <summary>Every packet written to the printer, as it came, in order.</summary>
        public IReadOnlyList<byte[]> Packets
        {
            get { lock (packets) { return packets.ToArray(); } }
        }

        /// <summary>Sends the bytes as a notification on the printer-read characteristic, as a printer sends a status or a reply.</summary>
        public void Send(byte[] data)
        {
            Notify(PrinterRead, data);
        }

        internal static StandInPrinter[] All()
        {
            lock (printers)
            {
                return printers.ToArray();
            }
        }

        internal static StandInPrinter Find(ulong address)
        {
            return All().FirstOrDefault(printer => printer.Address == address);
        }

        internal byte[] Read(Guid uuid)
        {
            lock (values)
            {
                return values.TryGetValue(uuid, out byte[] value) ? (byte[])value.Clone() : new byte[0];
            }
        }

        internal void Write(Guid uuid, byte[] data)
        {
            if (uuid == PrinterWrite)
            {
                lock (packets)
                {
                    packets.Add(data);
                }
                if (data.SequenceEqual(BatteryRequest))
                {
                    Notify(PrinterRead, new byte[] { 0x10, 0x02, 0x00, 0x00, (byte)batteryLevel, 0x00, 0x10, 0x03 });
                }
                else if (data.SequenceEqual(PowerOffRequest))
                {
                    Notify(PowerRead, new byte[] { PowerOffStatus });
                }
            }
            else if (uuid == PowerWrite)
            {
                foreach (byte b in data)
                {
                    if (b != 0)
                    {
                        name.Add(b);
                        continue;
                    }
                    PowerName = Encoding.ASCII.GetString(name.ToArray());
                    name.Clear();
                    Notify(PowerRead, new byte[] { PowerOnStatus });
                }
            }
        }

        internal void Subscribe(GattCharacteristic characteristic)
        {
            lock (subscribers)
            {
                subscribers.Add(characteristic);
            }
        }

        internal void Unsubscribe(GattCharacteristic characteristic)
        {
            lock (subscribers)
            {
                subscribers.Remove(characteristic);
            }
        }

        void Notify(Guid uuid, byte[] data)
        {
            lock (values)
            {
                values[uuid] = data;
            }
            GattCharacteristic[] targets;
            lock (subscribers)
            {
                targets = subscribers.Where(c => c.Uuid == uuid).ToArray();
            }
            foreach (GattCharacteristic characteristic in targets)
            {
                characteristic.Notify((byte[])data.Clone());
            }
        }
    }
}
