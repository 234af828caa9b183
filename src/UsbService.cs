/*
 * Tracks attached USB devices by combining Windows device-change messages with a two-second
 * polling timer. A hidden Form supplies a window handle that UsbService attaches to as a
 * NativeWindow, so WM_DEVICECHANGE messages reach WndProc, which either starts the timer or runs a
 * refresh at once. Each refresh runs on a thread-pool thread: it fetches the current device list
 * and compares it with the known list by PerId, raising removal events first and then arrival
 * events. Callers get the shared instance through Instance, subscribe to the two events, and call
 * start.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Management;
using System.Threading;


namespace NtMobileService
{
    public class UsbService : NativeWindow
    {
        /// <summary>
        /// Windows device broadcast codes; WndProc checks wParam only against DBT_DEVICEARRIVAL and
        /// DBT_DEVICEREMOVECOMPLETE.
        /// </summary>
        public const int DBT_CONFIGCHANGECANCELED = 0x0019;
        public const int DBT_CONFIGCHANGED = 0x0018;
        public const int DBT_CUSTOMEVENT = 0x8006;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;
        public const int DBT_DEVICETYPESPECIFIC = 0x8005;
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_QUERYCHANGECONFIG = 0x0017;
        public const int DBT_USERDEFINED = 0xFFFF;
        public const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Field initializers create mParent and the timer before this body runs. The handle events
        /// are subscribed before mParent.Handle is read, because that read creates the window and
        /// raises HandleCreated, which attaches this object to the handle. Registration then uses
        /// that same handle.
        /// </summary>
        public UsbService()
        {
            mParent.HandleCreated += new EventHandler(mParent_HandleCreated);
            mParent.HandleDestroyed += new EventHandler(mParent_HandleDestroyed);
            registerUSBDeviceNotification(mParent.Handle);
            t_timer.Elapsed += new System.Timers.ElapsedEventHandler(t_timer_Elapsed);
        }

        Form mParent = new Form();
        /// <summary>
        /// 移动设备更新
        /// </summary>
        public void start()
        {
            t_timer.Start();
        }
        /// <summary>
        /// Polling does not stay off: a later arrival or removal message restarts the timer in
        /// WndProc.
        /// </summary>
        public void stop()
        {
            t_timer.Stop();
        }
        void t_timer_Elapsed(object o, System.Timers.ElapsedEventArgs e)
        {
            UpdateDevice(true);
        }
        /// <summary>
        /// An arrival only makes sure polling is running, so the next tick detects the device. A
        /// completed removal refreshes at once and also keeps polling on. base.WndProc runs for
        /// every message so default handling continues.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                IntPtr w = m.WParam;
                if (w.ToInt32() == DBT_DEVICEARRIVAL)
                {
                    if (!t_timer.Enabled)
                    {
                        t_timer.Start();
                    }
                }
                else if (w.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
                {
                    UpdateDevice(false);
                    if (!t_timer.Enabled)
                    {
                        t_timer.Start();
                    }
                }
            }
           
                base.WndProc(ref m);
        }
        public delegate void NewsDeviceHandler(object o, MainUsbDevice e);
        public delegate void RemoveDeviceHandler(object o, MainUsbDevice e);
        public static bool IsPullOut = false;
        private int aysncUpdateDevice_i = 0;
        //固有的设备
        List<MainUsbDevice> m_DeviceList;
        //更新的设备集合
        List<MainUsbDevice> n_DeviceList = new List<MainUsbDevice>();
        public event NewsDeviceHandler NewsDeviceEvent;
        public event RemoveDeviceHandler RemoveDeviceEvent;
        /// <summary>
        /// With no SynchronizingObject set, Elapsed is raised on a thread-pool thread rather than
        /// the window thread.
        /// </summary>
        System.Timers.Timer t_timer = new System.Timers.Timer(2000);
        /// <summary>
        /// With both lists empty there is nothing to match against, so the next refresh reports
        /// every attached device as new.
        /// </summary>
        public void RefreshUsb()
        {
            lock (n_DeviceList)
            {
                if (m_DeviceList != null)
                {
                    m_DeviceList.Clear();
                }
                n_DeviceList.Clear();
            }
            if (!t_timer.Enabled)
            {
                t_timer.Start();
            }

        }
        public static UsbService usbservice;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public static UsbService Instance()
        {
            // Creates the service on the first call and returns the same object on every later
            // call.
            if (usbservice == null)
            {
                usbservice = new UsbService();
            }
            return usbservice;
        }
        /// <summary>
        /// Attaching to the form's handle routes that window's messages through WndProc;
        /// HandleDestroyed releases it again, with the notification registration made for it.
        /// </summary>
        private void mParent_HandleCreated(object o, EventArgs e)
        {
            AssignHandle(((Form)o).Handle);
        }
        private void mParent_HandleDestroyed(object o, EventArgs e)
        {
            SetupApi.UnregisterDeviceNotification(h_DeviceNotification);
            ReleaseHandle();
        }
        IntPtr h_DeviceNotification;
        /// <summary>
        /// Builds a device-interface broadcast filter, copies it into unmanaged memory, and
        /// registers the window handle for notifications of the interface class given by the GUID.
        /// dbcc_size must hold the marshalled size of the struct.
        /// </summary>
        public void registerUSBDeviceNotification(IntPtr handle)
        {
            SetupApi.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new SetupApi.DEV_BROADCAST_DEVICEINTERFACE();
            int size = System.Runtime.InteropServices.Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = size;
            devBroadcastDeviceInterface.dbcc_devicetype = 5;
            Guid USB_CLASS_GUID = new Guid(0xA5DCBF10, 0x6530, 0x11D2, 0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED);
            devBroadcastDeviceInterface.dbcc_classguid = USB_CLASS_GUID;
            IntPtr devBroadcastDeviceInterfaceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, false);
            h_DeviceNotification = SetupApi.RegisterDeviceNotification(handle, devBroadcastDeviceInterfaceBuffer, 0);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
        }

        /// <summary>
        /// ComType is passed through to DeviceFunction.GetDevices: it is true from timer ticks and
        /// false from a completed removal. The fetch and the comparison run on a pool thread, one
        /// refresh at a time, so event handlers are called off the UI thread.
        /// </summary>
        void UpdateDevice(bool ComType)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((ar) =>
               
            {
          
                lock (n_DeviceList)
                {
                    m_DeviceList = DeviceFunction.GetDevices("USB",0x00000006, ComType);
                    SendMsg();
                }
            }));
        }
        /// <summary>
        /// send messgage
        /// </summary>
        void SendMsg()
        {
            // Devices in the snapshot but not yet known are added to the known list. Known devices
            // missing from the snapshot are then removed and reported. Example: snapshot {A,B} and
            // known {B,C} give new {A}; known becomes {B,C,A}, old is {C}, C is removed and
            // reported, then A is reported.
            List<MainUsbDevice> new_n_DeviceList = comparison(m_DeviceList, n_DeviceList);
            n_DeviceList.AddRange(new_n_DeviceList);
            List<MainUsbDevice> old_n_DeviceList = comparison(n_DeviceList, m_DeviceList);

            if (old_n_DeviceList.Count > 0 || new_n_DeviceList.Count>0)
            {
                foreach (MainUsbDevice od in old_n_DeviceList)
                {
                    n_DeviceList.Remove(od);
                    OnRemoveDeviceEvent(od);
                }
                foreach(MainUsbDevice nd in new_n_DeviceList)
                {
                    OnNewsDeviceEvent(nd);
                }
            }
        }
        
        /// <summary>
        /// 比较操作
        /// </summary>
        /// <param name="minuend"></param>
        /// <param name="subtrahend"></param>
        /// <returns></returns>
        List<MainUsbDevice> comparison(List<MainUsbDevice> minuend, List<MainUsbDevice> subtrahend)
        {
            
            // Returns the items of minuend whose PerId matches no item in subtrahend. A null
            // minuend counts as empty, and an empty minuend is returned as it is, not as a new
            // list.
            if (minuend == null)
            {
                minuend = new List<MainUsbDevice>();
            }

            List<MainUsbDevice> c = new List<MainUsbDevice>();

            if (minuend.Count <= 0)
            {
                return minuend;
            }

            for (int i = 0; i < minuend.Count; i++)
            {
                bool isIn = true;
                for (int j = 0; j < subtrahend.Count; j++)
                {
                    // An item with a null PerId never matches, so it always ends up in the result.
                    if (minuend[i].PerId == null)
                    {
                        //可能是插拔的 没有识别到
                    }
                    else
                    {
                        if (subtrahend[j].PerId == minuend[i].PerId)
                        {
                            isIn = false;
                            break;
                        }
                    }
                }

                if (isIn)
                {
                    c.Add(minuend[i]);
                }
            }

            return c;
      
        }
        /// <summary>
        /// Drops known devices whose Hid equals usbid. Matching is by PerId against this list, so
        /// if such a device is still attached, the next refresh reports it as new.
        /// </summary>
        public void DeleteDevice(string usbid)
        {

            lock (n_DeviceList)
            {
                n_DeviceList.RemoveAll(delegate (MainUsbDevice com) { return com.Hid == usbid; });
            }
        }


        /// <summary>
        /// 发送设备产生，但是仅仅是对mobile，u盘的告知，不影响
        /// </summary>
        void OnNewsDeviceEvent(MainUsbDevice device)
        {
            // With no subscriber the device has still joined the known list, so later refreshes do
            // not report it again.
            if (NewsDeviceEvent != null)
            {
                NewsDeviceEvent(this, device);
            }
        }
        /// <summary>
        /// IsPullOut is set only when a handler is attached, just before the handler gets the
        /// device.
        /// </summary>
        void OnRemoveDeviceEvent(MainUsbDevice device)
        {
            if (RemoveDeviceEvent != null)
            {
                device.IsPullOut = true;
                RemoveDeviceEvent(this, device);
            }
        }

    }
}
