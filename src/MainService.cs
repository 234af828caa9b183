/*
 * The service that Program.Main hands to ServiceBase.Run. OnStart runs UsbService on a thread of
 * its own with a Windows Forms message loop, so WM_DEVICECHANGE reaches its hidden window, and
 * writes a line to standard output for each device added or removed. OnStop stops the polling and
 * ends that loop.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace NtMobileService
{
    public class MainService : ServiceBase
    {
        SynchronizationContext m_Loop;

        public MainService()
        {
            ServiceName = "NtMobileService";
        }

        protected override void OnStart(string[] args)
        {
            new Thread(() =>
            {
                m_Loop = new WindowsFormsSynchronizationContext();
                UsbService usb = UsbService.Instance();
                usb.NewsDeviceEvent += (o, e) => Console.WriteLine("added " + e.PerId + " " + e.Hid);
                usb.RemoveDeviceEvent += (o, e) => Console.WriteLine("removed " + e.PerId + " " + e.Hid);
                usb.start();
                Application.Run();
            }).Start();
        }

        protected override void OnStop()
        {
            UsbService.Instance().stop();
            m_Loop.Post(o => Application.ExitThread(), null);
        }
    }
}
