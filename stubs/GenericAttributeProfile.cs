// Stand-in for Windows' GATT client API (Windows.Devices.Bluetooth.GenericAttributeProfile), which
// exists only on Windows. Each BluetoothLEDevice link gets its own service and characteristics,
// which read, write and take notifications from the StandInPrinter behind it until the link ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify,
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse,
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        /// <summary>
        /// This status is always Success here, while Windows can report Unreachable or other
        /// failures.
        /// </summary>
        public GattCommunicationStatus Status { get; } = GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattReadResult
    {
        internal GattReadResult(IBuffer value)
        {
            Value = value;
        }

        public IBuffer Value { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattDeviceService : IDisposable
    {
        readonly GattCharacteristic[] characteristics;

        internal GattDeviceService(StandInPrinter printer)
        {
            characteristics = StandInPrinter.CharacteristicUuids.Select(uuid => new GattCharacteristic(printer, uuid)).ToArray();
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return Task.FromResult(new GattCharacteristicsResult(characteristics.Where(c => c.Uuid == characteristicUuid).ToList()));
        }

        /// <summary>
        /// Ends the link: its characteristics get no more notifications and reach the printer no more.
        /// </summary>
        public void Dispose()
        {
            foreach (GattCharacteristic characteristic in characteristics)
            {
                characteristic.Unlink();
            }
        }
    }

    public class GattCharacteristic
    {
        readonly StandInPrinter printer;
        bool linked = true;

        internal GattCharacteristic(StandInPrinter printer, Guid uuid)
        {
            this.printer = printer;
            Uuid = uuid;
        }

        internal Guid Uuid { get; }

        public event Action<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Reads reach the printer even after Unlink, and the result has no Status, unlike the
        /// Windows GattReadResult, which carries one.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync()
        {
            return Task.FromResult(new GattReadResult(printer.Read(Uuid).AsBuffer()));
        }

        /// <summary>
        /// The value is ignored, and each call adds one more subscription. On Windows, writing None
        /// turns notifications off.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!linked)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            printer.Subscribe(this);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!linked)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            byte[] data = new byte[value.Length];
            DataReader.FromBuffer(value).ReadBytes(data);
            printer.Write(Uuid, data);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        internal void Notify(byte[] data)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(data.AsBuffer()));
        }

        internal void Unlink()
        {
            linked = false;
            printer.Unsubscribe(this);
        }
    }
}
