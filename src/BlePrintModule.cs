/*
 * Connects to one Bluetooth LE printer device, chosen by its address, and exchanges bytes with two
 * channels on it: a printer channel and a power-direction sensor channel. open starts an
 * advertisement scan and waits, and the Received event feeds CheckArgs, which connects once an
 * advertisement matches both the printer service UUID and the requested address. CheckArgs stores
 * the write characteristics, subscribes to notifications on the read characteristics, and then
 * sets INIT_FLG. Every read and write method does nothing until INIT_FLG is set. Printer
 * notifications go into a shared, locked buffer that read_printer drains; power notifications
 * leave only their last byte in event_power_port. close releases the device and services and
 * resets the flag.
 */
using System;

using Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using System.Threading;
using System.Linq;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace GartaZa
{
    class BlePrintModule
    {
        /// <summary>
        /// Pause in milliseconds after each write and before each read. close also uses it as an
        /// iteration count of 10 ms sleeps, which gives about one second.
        /// </summary>
        const int BLE_DELAY = 100;

        static Guid UUID_PRINTER_SERV = new Guid("D839FC3C-84DD-4C36-9126-187B07255280");
        static Guid UUID_PRINTER_READ = new Guid("1F6B14C9-97FA-4F1E-AAA6-7E152FDD04F4");
        static Guid UUID_PRINTER_WRITE = new Guid("B378DB85-4EC3-4DAA-828E-1B99607BD6A0");

        static Guid UUID_POWER_READ = new Guid("22FFC547-1BEF-48E2-AA87-B87E23AC0BBD");
        static Guid UUID_POWER_WRITE = new Guid("F953144B-E33A-4079-B202-E3D7C1F3DBB0");

        /// <summary>
        /// Address that CheckArgs compares against each advertisement; open sets it and close
        /// resets it to 0.
        /// </summary>
        ulong DeviceAddress;

        /// <summary>
        /// Last byte of the most recent power notification, where 0 means none has arrived. open
        /// resets it, but close and read_power do not, so read_power keeps returning the same byte
        /// once it is set.
        /// </summary>
        byte event_power_port = 0;
        /// <summary>
        /// Set to true only at the end of a successful CheckArgs. It gates every read and write and
        /// makes CheckArgs ignore later advertisements.
        /// </summary>
        bool INIT_FLG = false;
        /// <summary>
        /// 2048-byte receive buffer that Changed_data_printer fills and read_printer drains. The
        /// array also serves as the lock object shared by both methods.
        /// </summary>
        byte[] read_buffer_printer = new byte[1024 * 2];
        /// <summary>
        /// Number of valid bytes at the start of read_buffer_printer.
        /// </summary>
        int read_count_printer = 0;

        GattCharacteristicsResult CharPrinterWrite;
        GattCharacteristicsResult CharPowerWrite;
        /// <summary>
        /// Result of a single read made at connect time; no method shown here reads it again.
        /// </summary>
        GattReadResult PrinterReadResult;
        /// <summary>
        /// Snapshot of the power characteristic read at connect time. read_power returns it
        /// whenever no notification byte is pending.
        /// </summary>
        GattReadResult PowerReadResult;
        BluetoothLEAdvertisementWatcher advWatcher;

        BluetoothLEDevice connect_device;
        GattDeviceServicesResult connect_services;

        /// <summary>
        /// プリンタとの接続を開始
        /// </summary>
        public bool open(ulong address, int delay)
        {
            //初期化
            connect_device = null;
            // Resetting every handle first means that state left over from an earlier connection
            // cannot satisfy check() or the write paths before a new connection completes.
            connect_services = null;

            CharPrinterWrite = null;
            CharPowerWrite = null;

            PrinterReadResult = null;
            PowerReadResult = null;

            event_power_port = 0;
            INIT_FLG = false;
            DeviceAddress = address;

            { 
                // A fresh watcher is created on each call. Its Received handler can start
                // CheckArgs, which also stops this watcher when it finds a match.
                advWatcher = new BluetoothLEAdvertisementWatcher();
                advWatcher.ScanningMode = BluetoothLEScanningMode.Active;

                // ペアリングが解除されていない場合、-70～-90ぐらいの値がくるため
                advWatcher.SignalStrengthFilter.InRangeThresholdInDBm = -70;
                advWatcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -75;

                advWatcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(1000);
                // A zero sampling interval lets every received advertisement raise Received
                // instead of being throttled.
                advWatcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromSeconds(0.0);

                //イベントハンドラの追加
                advWatcher.Received += Watcher_Received;

                //検索開始
                advWatcher.Start();

                // Polls in 10 ms steps, so delay 3000 gives at most 300 iterations, about 3 s. The
                // loop ends early when CheckArgs has stopped the watcher. Because CheckArgs is
                // async void, the connection may still be finishing after open returns true, so
                // callers poll check() or check_initialize().
                for (int i = 0; i < (delay / 10); i++)
                {
                    if (advWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
                // Stopping an already stopped watcher is harmless. The watcher is stopped here
                // whether or not a device was found.
                advWatcher.Stop();
            }
            // Always returns true; success is known only from check().
            return true;
        }
        public bool check()
        {
            // Reports only the flag and does not look at the characteristics; check_initialize
            // makes the fuller test.
            return INIT_FLG;
        }
        /// <summary>
        /// 接続終了
        /// </summary>
        public void close() {
            // Cleanup runs only for a completed connection. After a failed or unfinished open,
            // nothing is released here.
            if (INIT_FLG)
            {
                advWatcher.Stop();

                // Waits up to BLE_DELAY (100) steps of 10 ms, about 1 s, for the watcher to report
                // Stopped.
                for (int i = 0; i < (BLE_DELAY); i++)
                {
                    if (advWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }

                // The flag is cleared before the handles are released, so write and read calls
                // that start now return at once.
                INIT_FLG = false;
                DeviceAddress = 0;
                PrinterReadResult = null;
                PowerReadResult = null;
                CharPrinterWrite = null;
                CharPowerWrite = null;
                advWatcher = null;

                read_count_printer = 0;

                if (connect_services != null)
                {
                    for (int i = 0; i < connect_services.Services.Count; i++)
                    {
                        connect_services.Services[i].Dispose();
                    }
                }
                if (connect_device != null)
                {
                    connect_device.Dispose();
                    connect_device = null;
                }
                // Blocks the calling thread for 4 s after releasing the device.
                Thread.Sleep(4000);
            }
        }
        //通知イベントハンドラ
        void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Runs on the watcher's event thread. CheckArgs is async void, so the handler returns
            // at its first await.
            CheckArgs(args);
        }
        /// <summary>
        /// プリンタへデータを送信
        /// </summary>
        public void write_printer(Byte[] data)
        {
            int i;

            if (INIT_FLG)
            {
                i = 0;
                // Sends in slices of at most 20 bytes. For example, 45 bytes become 20, 20 and 5.
                // An empty array sends nothing but still sleeps BLE_DELAY.
                while (i < data.Length)
                {
                    int q;
                    int size;

                    size = data.Length - i;
                    if (size < 20)
                    {
                        Byte[] data_ble = new Byte[size];
                        for (q = 0; q < size; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        // send_data_byte_printer is async void and is not awaited, so each slice
                        // is only started here, and its errors are swallowed inside that method.
                        send_data_byte_printer(data_ble);

                        i += size;
                    }
                    else
                    {
                        Byte[] data_ble = new Byte[20];
                        for (q = 0; q < 20; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_printer(data_ble);

                        i += 20;
                    }
                }
                // One pause after all slices, not one per slice.
                Thread.Sleep(BLE_DELAY);
            }
        }
        public void write_printer(Byte[] data, int off, int length)
        {
            int i;

            if (INIT_FLG)
            {
                int q;
                int size;

                {
                    // Copies the range out first so the slicing below can work from index 0. If
                    // off plus length runs past data, this throws before anything is sent.
                    Byte[] non_offset_data = new Byte[length];
                    for (i = 0; i < length; i++) { non_offset_data[i] = data[off + i]; }
                    data = non_offset_data;
                }


                i = 0;
                while (i < data.Length)
                {
                    size = data.Length - i;
                    if (size < 20)
                    {
                        Byte[] data_ble = new Byte[size];
                        for (q = 0; q < size; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_printer(data_ble);

                        i += size;
                    }
                    else
                    {
                        Byte[] data_ble = new Byte[20];
                        for (q = 0; q < 20; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_printer(data_ble);

                        i += 20;
                    }
                }
                Thread.Sleep(BLE_DELAY);
            }
        }

        /// <summary>
        /// 電源方向らセンサにデータを送信
        /// </summary>
        public void write_power(Byte[] data)
        {
            int i;

            if (INIT_FLG)
            {
                i = 0;
                while (i < data.Length)
                {
                    int q;
                    int size;

                    // Same 20-byte slicing as write_printer, but aimed at the power write
                    // characteristic.
                    size = data.Length - i;
                    if (size < 20)
                    {
                        Byte[] data_ble = new Byte[size];
                        for (q = 0; q < size; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_power(data_ble);

                        i += size;
                    }
                    else
                    {
                        Byte[] data_ble = new Byte[20];
                        for (q = 0; q < 20; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_power(data_ble);

                        i += 20;
                    }
                }
                Thread.Sleep(BLE_DELAY);
            }
        }
        public void write_power(Byte[] data, int off, int length)
        {
            int i;

            if (INIT_FLG)
            {
                int q;
                int size;

                {
                    // Extracts data[off..off+length) before slicing; an out-of-range request
                    // throws here.
                    Byte[] non_offset_data = new Byte[length];
                    for (i = 0; i < length; i++) { non_offset_data[i] = data[off + i]; }
                    data = non_offset_data;
                }


                i = 0;
                while (i < data.Length)
                {
                    size = data.Length - i;
                    if (size < 20)
                    {
                        Byte[] data_ble = new Byte[size];
                        for (q = 0; q < size; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_power(data_ble);

                        i += size;
                    }
                    else
                    {
                        Byte[] data_ble = new Byte[20];
                        for (q = 0; q < 20; q++)
                        {
                            data_ble[q] = data[i + q];
                        }

                        send_data_byte_power(data_ble);

                        i += 20;
                    }
                }
                Thread.Sleep(BLE_DELAY);
            }
        }

        /// <summary>
        /// プリンタからのデータを取得
        /// </summary>
        public int read_printer(ref Byte[] data)
        {
            int i;
            int ret = 0;

            if (INIT_FLG)
            {
                // The sleep gives pending notifications time to reach the buffer before it is
                // read.
                Thread.Sleep(BLE_DELAY);

                // Taken on the same array that Changed_data_printer locks, so a notification
                // cannot append while the bytes are being moved.
                lock (read_buffer_printer)
                {
                    if (read_count_printer > 0)
                    {
                        int cnt;
                        // Copies min(buffered, data.Length) bytes. For example, with 50 buffered
                        // and a 32-byte array, it copies 32, moves the remaining 18 to the front
                        // and leaves the count at 18.
                        if(read_count_printer > data.Length)
                        {
                            cnt = data.Length;
                        }
                        else
                        {
                            cnt = read_count_printer;
                        }
                        ret = cnt;

                        for (i = 0; i < cnt; i++) data[i] = read_buffer_printer[i];
                        if (cnt > 0)
                        {
                            // Shifting keeps unread bytes at index 0 so the next call reads them
                            // first. The call copies 0 bytes when everything was taken.
                            Array.Copy(read_buffer_printer, cnt, read_buffer_printer, 0, read_count_printer - cnt);
                        }
                        read_count_printer -= cnt;
                    }
                }
            }

            // Returns the number of bytes copied, or 0 when not connected or when the buffer is
            // empty.
            return ret;
        }

        public int read_printer(ref byte[] data, int off, int length)
        {
            int i;
            int ret = 0;

            if (INIT_FLG)
            {
                Thread.Sleep(BLE_DELAY);

                lock (read_buffer_printer)
                {
                    if (read_count_printer > 0)
                    {
                        int cnt;
                        // Copies min(buffered, length) bytes into data starting at off.
                        if (read_count_printer > length)
                        {
                            cnt = length;
                        }
                        else
                        {
                            cnt = read_count_printer;
                        }
                        // The return value is the buffered count before this read, not cnt. With
                        // 50 buffered and length 32, it copies 32 and returns 50.
                        ret = read_count_printer;
                        for (i = 0; i < cnt; i++) data[off + i] = read_buffer_printer[i];
                        if (cnt > 0)
                        {
                            Array.Copy(read_buffer_printer, cnt, read_buffer_printer, 0, read_count_printer - cnt);
                        }
                        read_count_printer -= cnt;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// セサンセンサ（電源方向）からの受信を取得
        /// </summary>
        public int read_power(ref Byte[] data)
        {
            int ret = 0;

            if (INIT_FLG)
            {
                // A pending notification byte takes priority and is returned as a single byte
                // without sleeping. The byte is not cleared, so every later call returns it too.
                if(event_power_port != 0)
                {
                    data[0] = event_power_port;
                    return 1;
                }

                Thread.Sleep(BLE_DELAY);

                // Without a notification, the call falls back to the value read once at connect
                // time. It returns 0 if that read produced nothing.
                if ((PowerReadResult == null) || (PowerReadResult.Value == null))
                {
                    return ret;
                }

                // Replaces the caller's array through ref with one sized to the snapshot, so the
                // caller's original buffer is not written.
                data = new byte[PowerReadResult.Value.Length];
                DataReader.FromBuffer(PowerReadResult.Value).ReadBytes(data);

                ret = data.Length;
            }

            return ret;
        }

        public int read_power(ref byte[] data, int offset, int length)
        {
            int i;
            int ret = 0;

            if (INIT_FLG)
            {
                if (event_power_port != 0)
                {
                    data[offset] = event_power_port;
                    return 1;
                }

                Thread.Sleep(BLE_DELAY);

                if ((PowerReadResult == null) || (PowerReadResult.Value == null))
                {
                    return ret;
                }

                // Unlike the overload above, this writes into the caller's array at offset and
                // copies at most length bytes.
                byte[] ary = new byte[PowerReadResult.Value.Length];
                DataReader.FromBuffer(PowerReadResult.Value).ReadBytes(ary);

                ret = ary.Length;

                int cnt;
                if (ret > length)
                {
                    cnt = length;
                }
                else
                {
                    cnt = ret;
                }

                for (i = 0; i < cnt; i++) data[offset + i] = ary[i];

            }

            // Returns the full snapshot length even when fewer bytes were copied.
            return ret;
        }


        /// <summary>
        /// コールバック関数
        /// </summary>
        public async void CheckArgs(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Once connected, any advertisement that is still in flight is ignored.
            if (INIT_FLG) { return; }

            bool serv = false;

            // An advertisement must list the printer service UUID, and the address must match,
            // before any connection is attempted.
            foreach (var serviceUuid in args.Advertisement.ServiceUuids)
            {
                if (serviceUuid == UUID_PRINTER_SERV) { 
                    serv = true; 
                }
            }
            if (serv == false) { return; }

            //シール印刷の一意のアドレスの場合接続
            if( args.BluetoothAddress == DeviceAddress) 
            {
                try
                {
                    // Stopping the watcher here is what lets open's wait loop end early.
                    advWatcher.Stop();

                    BluetoothLEDevice ble_device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
                    connect_device = ble_device;

                    // Only the first returned service is used below; all of them are kept in
                    // connect_services so they can be disposed later.
                    GattDeviceServicesResult services = await ble_device.GetGattServicesForUuidAsync(UUID_PRINTER_SERV);
                    bool srv_flg = false;
                    if (
                        (services != null) &&
                        (services.Services != null) &&
                        (services.Services.Count > 0)
                        )
                    {
                        srv_flg = true;
                    }

                    if (srv_flg == false)
                    {
                        ble_device.Dispose();
                        connect_device = null;
                        return;
                    }

                    connect_services = services;

                    //サービスが見つかった場合、それぞれのキャラクタリスティックを保持しておく(コールバックで帰宅しに使う）
                    GattCharacteristicsResult charPrinterRead = await services.Services[0].GetCharacteristicsForUuidAsync(UUID_PRINTER_READ);
                    GattCharacteristicsResult charPrinterWrite = await services.Services[0].GetCharacteristicsForUuidAsync(UUID_PRINTER_WRITE);
                    GattCharacteristicsResult charPowerRead = await services.Services[0].GetCharacteristicsForUuidAsync(UUID_POWER_READ);
                    GattCharacteristicsResult charPowerWrite = await services.Services[0].GetCharacteristicsForUuidAsync(UUID_POWER_WRITE);

                    // Only null results are rejected here. The read results are checked for Status
                    // below, and the write results are checked later in check_initialize and the
                    // send methods.
                    if ((charPrinterRead == null) || (charPrinterWrite == null)
                        || (charPowerRead == null) || (charPowerWrite == null))
                    {
                        for (int i = 0; i < connect_services.Services.Count; i++)
                        {
                            connect_services.Services[i].Dispose();
                        }
                        connect_services = null;
                        ble_device.Dispose();
                        connect_device = null;
                        return;
                    }

                    CharPrinterWrite = charPrinterWrite;
                    CharPowerWrite = charPowerWrite;

                    //プリンタの通知（レスポンス）の有効化
                    if (charPrinterRead.Status == GattCommunicationStatus.Success)
                    {
                        // First throws on an empty list, and the catch block then releases the
                        // device and services.
                        GattCharacteristic printerReadChar = charPrinterRead.Characteristics.First();
                        if (printerReadChar != null)
                        {
                            PrinterReadResult = await printerReadChar.ReadValueAsync();
                        }
                        else
                        {
                            for (int i = 0; i < connect_services.Services.Count; i++)
                            {
                                connect_services.Services[i].Dispose();
                            }
                            connect_services = null;
                            ble_device.Dispose();
                            connect_device = null;
                            return;
                        }

                        // Notifications are enabled through the client configuration descriptor.
                        // The handler is attached only if that write succeeds; if it fails, the
                        // printer buffer never fills.
                        if (await printerReadChar.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) == GattCommunicationStatus.Success)

                        {
                            printerReadChar.ValueChanged += Changed_data_printer;
                        }

                        printerReadChar = null;
                    }

                    //セサンセンサの通知（レスポンス）の有効化
                    if (charPowerRead.Status == GattCommunicationStatus.Success)
                    {
                        GattCharacteristic powerReadChar = charPowerRead.Characteristics.First();
                        if (powerReadChar != null)
                        {
                            // This snapshot is what read_power returns whenever no notification
                            // byte is pending.
                            PowerReadResult = await powerReadChar.ReadValueAsync();
                        }
                        else
                        {
                            for (int i = 0; i < connect_services.Services.Count; i++)
                            {
                                connect_services.Services[i].Dispose();
                            }
                            connect_services = null;
                            ble_device.Dispose();
                            connect_device = null;
                            return;
                        }

                        if (await powerReadChar.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) == GattCommunicationStatus.Success)
                        {
                            powerReadChar.ValueChanged += Changed_data_power;
                        }
                        powerReadChar = null;
                    }

                    // The flag is set even if a read characteristic reported a non-success status,
                    // in which case that channel has no notifications.
                    INIT_FLG = true;

                    //参照破棄
                    ble_device = null;
                    services = null;
                    charPrinterRead = null;
                    charPrinterWrite = null;
                    charPowerRead = null;
                }
                catch
                {
                    // A step that throws releases what was opened, as the checks above do.
                    if (connect_services != null)
                    {
                        for (int i = 0; i < connect_services.Services.Count; i++) connect_services.Services[i].Dispose();
                        connect_services = null;
                    }
                    if (connect_device != null) connect_device.Dispose();
                    connect_device = null;
                };
            }
        }

        //返回値データが格納されているかチェック
        public bool check_initialize()
        {
            //Flg
            if (INIT_FLG == false)
            {
                // Unlike check(), this also requires each write result to contain at least one
                // characteristic, which are the ones the send methods use.
                return false;
            }

            //Char Write
            if (CharPrinterWrite == null)
            {
                return false;
            }

            if (CharPowerWrite == null)
            {
                return false;
            }

            //Characteristics
            if (CharPrinterWrite.Characteristics.Count == 0)
            {
                return false;
            }

            if (CharPowerWrite.Characteristics.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// プリンタにデータを送信する
        /// </summary>
        public async void send_data_byte_printer(Byte[] data)
        {
            // async void with an empty catch: callers get no completion signal and no error, and a
            // failed write is dropped silently.
            try
            {
                if (INIT_FLG)
                {
                    if ((CharPrinterWrite != null)
                        && (CharPrinterWrite.Characteristics.Count > 0))
                    {
                        // WriteWithoutResponse asks for no acknowledgement from the device, so
                        // delivery of each slice is not confirmed.
                        await CharPrinterWrite.Characteristics[0].WriteValueAsync(data.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                    }
                }
            }
            catch { };
        }

        /// <summary>
        ///　セサンセンサに送信
        /// </summary>
        public async void send_data_byte_power(Byte[] data)
        {
            try
            {
                if (INIT_FLG)
                {
                    if ((CharPowerWrite != null)
                        && (CharPowerWrite.Characteristics.Count > 0))
                    {
                        await CharPowerWrite.Characteristics[0].WriteValueAsync(data.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                    }
                }
            }
            catch { };
        }

        /// <summary>
        /// プリンタから受信（コールバック）
        /// </summary>
        public void Changed_data_printer(GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
        {
            int i;

            // Runs on a Bluetooth callback thread, concurrently with read_printer.
            IBuffer buf = eventArgs.CharacteristicValue;
            DataReader reader = DataReader.FromBuffer(buf);
            Byte[] byteList = new byte[buf.Length];
            reader.ReadBytes(byteList);

            lock (read_buffer_printer)
            {
                for (i = 0; i < byteList.Length; i++)
                {
                    // Appends each byte at the current count. When the count reaches 2048 it
                    // resets to 0, so later bytes are written from index 0 again and the count
                    // restarts from there.
                    read_buffer_printer[read_count_printer++] = byteList[i];

                    if (read_count_printer >= read_buffer_printer.Length)
                    {
                        read_count_printer = 0;
                    }
                }
            }
        }

        /// <summary>
        /// セサンセンサから受信（コールバック）
        /// </summary>
        public void Changed_data_power(GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
        {
            IBuffer buf = eventArgs.CharacteristicValue;
            DataReader reader = DataReader.FromBuffer(buf);
            Byte[] byteList = new byte[buf.Length];
            reader.ReadBytes(byteList);

            // Only the last byte of the notification is kept, and it overwrites any earlier value.
            event_power_port = byteList[byteList.Length - 1];

            return;
        }

    }
}
