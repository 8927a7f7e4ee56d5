/*
 * Wraps one BlePrintModule link, held in a single field, in calls to open, close, read, write and
 * poll it. BleOpen must succeed before anything else has an effect: with no link, writes do
 * nothing, reads return 0 and checks return false. ConnectCheck and PowerCheck poll the module
 * with 100 ms sleeps between attempts. BatteryCheck sends a request and scans the replies for a
 * matching frame.
 */
using System;

namespace GartaZa
{
    public class BleApi
    {
        public const String VERSION_STRING = "1.00";
        public const int DATA_READ_RETRY = 10;

        /// <summary>
        /// Used as the limit for both the outer send loop and the inner read loop in BatteryCheck.
        /// </summary>
        public const int BLE_READ_RETRY = 10;

        public static byte[] PRINTER_BATTERY_CAPACITY = new byte[] { 0x1d, 0x52, 0x02 };

        /// <summary>
        /// Null whenever no link is open; BleOpen and BleClose are the only methods that change it.
        /// </summary>
        private BlePrintModule ble = null;

        public string GetVersion()
        {
            return VERSION_STRING;
        }

        public bool BleOpen(UInt64 address, int delay)
        {
            // An earlier link is closed before a new module replaces it; on a failed open the field
            // is cleared so later calls see no link.
            BleClose();
            ble = new BlePrintModule();
            bool ret = ble.open(address, delay);
            if (!ret)
            {
                ble = null;
            }
            return ret;
        }

        public void BleClose()
        {
            if (ble != null)
            {
                ble.close();
                ble = null;
            }
        }

        public void BleWrite(byte[] data)
        {
            if (ble != null)
            {
                ble.write_printer(data);
            }
        }

        public void BleWrite(byte[] data, int off, int length)
        {
            if (ble != null)
            {
                ble.write_printer(data, off, length);
            }
        }

        /// <summary>
        /// Returns 0 and leaves data untouched when no link is open; otherwise returns the module's
        /// read length.
        /// </summary>
        public int BleRead(ref byte[] data)
        {
            int len = 0;
            if (ble != null)
            {
                len = ble.read_printer(ref data);
            }
            return len;
        }

        public int BleRead(ref byte[] data, int off, int len)
        {
            int rlen = 0;
            if (ble != null)
            {
                rlen = ble.read_printer(ref data, off, len);
            }
            return rlen;
        }

        /// <summary>
        /// Polls up to count times, sleeping 100 ms after each failed check, so count 10 with no
        /// answer waits about one second; count 0 or less returns false at once.
        /// </summary>
        public bool ConnectCheck(int count)
        {
            bool ret = false;
            if (ble == null)
            {
                return ret;
            }

            for (int i = 0; i < count; i++)
            {
                if (ble.check())
                {
                    ret = true;
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            return ret;
        }

        public void PowerOn(String name)
        {
            // The trailing zero byte terminates the ASCII name; the bytes go over the power
            // channel, not the printer channel.
            byte[] cmd = System.Text.Encoding.ASCII.GetBytes(name + "\0");
            if (ble != null)
            {
                ble.write_power(cmd);
            }
        }

        public void PowerOff()
        {
            byte[] cmd = new byte[] { 0x10, 0x14, 0x02, 0x01, 0x01 << 3 };
            if (ble != null)
            {
                ble.write_printer(cmd);
            }
        }

        public bool PowerCheck(int count)
        {
            bool ret = false;
            if (ble == null)
            {
                return ret;
            }

            for (int i = 0; i < count; i++)
            {
                int len;
                byte[] data = new byte[16];
                // Empty reads are retried after 100 ms; the first non-empty read ends the loop
                // either way.
                len = ble.read_power(ref data);
                if (len > 0)
                {
                    // Only the low four bits of the last byte received decide; for example 0x31
                    // gives 1, so the result is true.
                    byte stat = (byte)(data[len - 1] & 0x0F);
                    if (stat == 1 || stat == 4)
                    {
                        ret = true;
                    }
                    else
                    {
                        break;
                    }
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            return ret;
        }

        public bool BatteryCheck(ref int capa)
        {
            int i;
            int j;
            bool loop = true;
            bool ret = false;
            byte[] data = new byte[16];

            // Stays -1 unless a matching frame arrives, so callers can tell failure from a real
            // reading.
            capa = -1;

            if (ble == null)
            {
                return ret;
            }

            // Each of up to 10 requests is followed by up to 10 reads with no sleep, so at most
            // 100 reads are made.
            for (j = 0; j < BLE_READ_RETRY & loop; j++)
            {
                ble.write_printer(PRINTER_BATTERY_CAPACITY, 0, PRINTER_BATTERY_CAPACITY.Length);
                for (i = 0; i < BLE_READ_RETRY & loop; i++)
                {
                    if (ble.read_printer(ref data, 0, data.Length) > 0)
                    {
                        // A reply counts only if bytes 0, 1, 6 and 7 match; the capacity is then
                        // taken from byte 4.
                        if (data[0] == 0x10 && data[1] == 0x02 && data[6] == 0x10 && data[7] == 0x03)
                        {
                            capa = data[4];
                            loop = false;
                            ret = true;
                            break;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }
    }
}
