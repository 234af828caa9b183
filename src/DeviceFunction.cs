/*
 * Lists the present devices of one enumerator through SetupAPI. PerId is the device instance id
 * and Hid the first string of the hardware-id property; either stays null when SetupAPI cannot
 * read it, as for a device pulled out while the list is made.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace NtMobileService
{
    public static class DeviceFunction
    {
        public const int SPDRP_HARDWAREID = 0x00000001;

        /// <summary>
        /// ComType tells whether a timer tick (true) or a completed removal (false) asks for the
        /// list; both list the same devices.
        /// </summary>
        public static List<MainUsbDevice> GetDevices(string enumerator, int flags, bool ComType)
        {
            List<MainUsbDevice> devices = new List<MainUsbDevice>();
            IntPtr set = SetupApi.SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, flags);
            SetupApi.SP_DEVINFO_DATA data = new SetupApi.SP_DEVINFO_DATA();
            data.cbSize = Marshal.SizeOf(data);
            for (int i = 0; SetupApi.SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                StringBuilder perId = new StringBuilder(256);
                StringBuilder hid = new StringBuilder(256);
                int type, size;
                MainUsbDevice device = new MainUsbDevice();
                if (SetupApi.SetupDiGetDeviceInstanceId(set, ref data, perId, perId.Capacity, out size))
                {
                    device.PerId = perId.ToString();
                }
                if (SetupApi.SetupDiGetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, out type, hid, hid.Capacity, out size))
                {
                    device.Hid = hid.ToString();
                }
                devices.Add(device);
            }
            SetupApi.SetupDiDestroyDeviceInfoList(set);
            return devices;
        }
    }
}
