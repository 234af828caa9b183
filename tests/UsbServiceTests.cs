/*
 * Tests of the device jobs through UsbService.Instance() and MainService, as Program joins them,
 * against a device folder that USB_DEVICES_PATH points the stubs/ setupapi stand-in at.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NtMobileService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UsbServiceTests : IDisposable
{
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "usb-devices-" + Guid.NewGuid());
    readonly UsbService usb;
    readonly BlockingCollection<string> events = new BlockingCollection<string>();

    static UsbServiceTests()
    {
        Environment.SetEnvironmentVariable("USB_DEVICES_PATH", Folder);
    }

    // Each test starts with an empty folder, an empty known list and polling stopped.
    public UsbServiceTests()
    {
        usb = UsbService.Instance();
        usb.stop();
        Thread.Sleep(300);
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
        Directory.CreateDirectory(Folder);
        usb.RefreshUsb();
        usb.stop();
        usb.NewsDeviceEvent += OnNews;
        usb.RemoveDeviceEvent += OnRemove;
    }

    public void Dispose()
    {
        usb.NewsDeviceEvent -= OnNews;
        usb.RemoveDeviceEvent -= OnRemove;
    }

    void OnNews(object o, MainUsbDevice d) { events.Add("new " + d.PerId + " " + d.Hid); }

    void OnRemove(object o, MainUsbDevice d) { events.Add("removed " + d.PerId + " " + d.IsPullOut); }

    static void Add(string name, string vid, string pid, string serial)
    {
        string dir = Path.Combine(Folder, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "idVendor"), vid + "\n");
        File.WriteAllText(Path.Combine(dir, "idProduct"), pid + "\n");
        if (serial != null)
        {
            File.WriteAllText(Path.Combine(dir, "serial"), serial + "\n");
        }
    }

    static void Remove(string name) { Directory.Delete(Path.Combine(Folder, name), true); }

    // The events that arrive within the timeout, waiting for count of them.
    string[] Next(int count, int timeout = 5000)
    {
        string e;
        var got = new System.Collections.Generic.List<string>();
        while (got.Count < count && events.TryTake(out e, timeout))
        {
            got.Add(e);
        }
        return got.ToArray();
    }

    void SendDeviceChange(int wParam)
    {
        var m = Message.Create(IntPtr.Zero, UsbService.WM_DEVICECHANGE, new IntPtr(wParam), IntPtr.Zero);
        typeof(UsbService).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(usb, new object[] { m });
    }

    // Device 1-1 is reported by a tick, then polling stops.
    void KnownThenStopped()
    {
        Add("1-1", "1d6b", "0a2b", "S1");
        usb.start();
        Assert.Single(Next(1));
        usb.stop();
        Thread.Sleep(300);
    }

    const string A = @"USB\VID_1D6B&PID_0A2B";
    const string B = @"USB\VID_046D&PID_C52B";

    [Fact]
    public void ArrivalIsReportedOnce()
    {
        usb.start();
        Add("1-1", "1d6b", "0a2b", "S1");
        Assert.Equal(new[] { "new " + A + @"\S1 " + A }, Next(1));
        Assert.Empty(Next(1, 4500));
    }

    [Fact]
    public void RemovalIsReportedBeforeArrivalsOfTheSameRefresh()
    {
        KnownThenStopped();
        Remove("1-1");
        Add("1-2", "046d", "c52b", null);
        usb.start();
        Assert.Equal(new[] { "removed " + A + @"\S1 True", "new " + B + @"\1-2 " + B }, Next(2));
    }

    [Fact]
    public void RefreshUsbAndDeleteDeviceReportAttachedDevicesAgain()
    {
        Add("1-1", "1d6b", "0a2b", "S1");
        Add("1-2", "046d", "c52b", null);
        usb.start();
        Assert.Equal(2, Next(2).Length);
        usb.RefreshUsb();
        Assert.Equal(2, Next(2).Length);
        usb.DeleteDevice(B);
        Assert.Equal(new[] { "new " + B + @"\1-2 " + B }, Next(2, 4500));
    }

    [Fact]
    public void DeviceChangeMessagesRefreshAndRestartPolling()
    {
        KnownThenStopped();
        Remove("1-1");
        SendDeviceChange(UsbService.DBT_DEVICEREMOVECOMPLETE);
        Assert.Equal(new[] { "removed " + A + @"\S1 True" }, Next(1, 1500));
        usb.stop();
        Add("1-2", "046d", "c52b", null);
        Assert.Empty(Next(1, 2500));
        SendDeviceChange(UsbService.DBT_DEVICEARRIVAL);
        Assert.Single(Next(1));
    }

    // A slow removal handler makes the second message's refresh overlap the first.
    [Fact]
    public void OverlappingRefreshesReportEachRemovalOnce()
    {
        Add("1-2", "046d", "c52b", null);
        KnownThenStopped();
        Next(1);
        UsbService.RemoveDeviceHandler slow = (o, d) => Thread.Sleep(1000);
        usb.RemoveDeviceEvent += slow;
        Remove("1-1");
        Remove("1-2");
        SendDeviceChange(UsbService.DBT_DEVICEREMOVECOMPLETE);
        SendDeviceChange(UsbService.DBT_DEVICEREMOVECOMPLETE);
        usb.stop();
        var got = Next(3, 4000);
        usb.RemoveDeviceEvent -= slow;
        Assert.Equal(2, got.Length);
    }

    [Fact]
    public void GetDevicesListsOnlyUsbDevicesWithTheirIds()
    {
        Add("1-1", "1d6b", "0a2b", "S1");
        Add("1-2", "046d", "c52b", null);
        Directory.CreateDirectory(Path.Combine(Folder, "1-1:1.0"));
        Assert.Empty(DeviceFunction.GetDevices("PCI", 0x00000006, true));
        var ids = DeviceFunction.GetDevices("USB", 0x00000006, true).Select(d => d.PerId + " " + d.Hid).OrderBy(s => s);
        Assert.Equal(new[] { B + @"\1-2 " + B, A + @"\S1 " + A }, ids);
    }

    [Fact]
    public void MainServiceStartsAndStopsUsbService()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var service = new MainService();
            Add("1-1", "1d6b", "0a2b", "S1");
            typeof(MainService).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
            Assert.Single(Next(1));
            Thread.Sleep(200);
            Assert.Contains("added " + A + @"\S1 " + A, output.ToString());
            typeof(MainService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
            Remove("1-1");
            Assert.Empty(Next(1, 3000));
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
