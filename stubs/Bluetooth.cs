// Stand-in for Windows' Bluetooth LE device and advertisement API (Windows.Devices.Bluetooth),
// which exists only on Windows. It reaches the StandInPrinter devices of this process instead of
// a radio.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice : IDisposable
    {
        readonly GattDeviceService service;

        BluetoothLEDevice(StandInPrinter printer)
        {
            service = new GattDeviceService(printer);
        }

        /// <summary>
        /// Gives a new link to the stand-in printer at that address, or null where there is none.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            StandInPrinter printer = StandInPrinter.Find(bluetoothAddress);
            return Task.FromResult(printer == null ? null : new BluetoothLEDevice(printer));
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            List<GattDeviceService> services = new List<GattDeviceService>();
            if (serviceUuid == StandInPrinter.ServiceUuid)
            {
                services.Add(service);
            }
            return Task.FromResult(new GattDeviceServicesResult(services));
        }

        public void Dispose()
        {
            service.Dispose();
        }
    }

    public class BluetoothSignalStrengthFilter
    {
        public short? InRangeThresholdInDBm { get; set; }
        public short? OutOfRangeThresholdInDBm { get; set; }
        public TimeSpan? OutOfRangeTimeout { get; set; }
        public TimeSpan? SamplingInterval { get; set; }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    /// <summary>
    /// Windows also has a Passive mode, which this stub lacks.
    /// </summary>
    public enum BluetoothLEScanningMode
    {
        Active,
    }

    /// <summary>
    /// Windows also has Created, Stopping and Aborted, and there a new watcher starts as Created,
    /// not as Stopped as it does here.
    /// </summary>
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Started,
        Stopped,
    }

    public class BluetoothLEAdvertisement
    {
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, Guid serviceUuid)
        {
            BluetoothAddress = bluetoothAddress;
            Advertisement.ServiceUuids.Add(serviceUuid);
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    /// <summary>
    /// While started, raises Received from a background thread for each stand-in printer, every
    /// 20 ms; once Stop has returned it raises nothing more.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        readonly object gate = new object();

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Stopped;

        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            new Thread(Scan) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (gate)
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            }
        }

        void Scan()
        {
            while (Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                foreach (StandInPrinter printer in StandInPrinter.All())
                {
                    lock (gate)
                    {
                        if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
                        {
                            return;
                        }
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(printer.Address, StandInPrinter.ServiceUuid));
                    }
                }
                Thread.Sleep(20);
            }
        }
    }
}
