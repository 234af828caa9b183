/*
 * One USB device as DeviceFunction.GetDevices lists it and UsbService reports it: PerId is the
 * device instance id that the known list matches on, Hid the first hardware id that DeleteDevice
 * matches on, and IsPullOut is set when its removal is reported.
 */
namespace NtMobileService
{
    public class MainUsbDevice
    {
        public string PerId { get; set; }
        public string Hid { get; set; }
        public bool IsPullOut { get; set; }
    }
}
