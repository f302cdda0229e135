/*
 * Finds out on Windows whether a USB device with a given vendor and product ID is present, by
 * listing present devices through SetupAPI. It checks each device's instance ID for matching VID_
 * and PID_ substrings. ThreadSearcher repeats that check for a list of devices about once a second
 * and reports each result through a callback until it is cancelled.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

public class USBDeviceDetector
{
    const uint DIGCF_PRESENT = 0x00000002;
    const uint DIGCF_ALLCLASSES = 0x00000004;
    const int SPDRP_DEVICEDESC = 0x00000000;
    const int SPDRP_HARDWAREID = 0x00000001;

    /// <summary>
    /// Sequential layout so the struct matches the native SetupAPI structure passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    public static void ThreadSearcher(CancellationToken token, DeviceInfo[] devices, Action<DeviceInfo, bool> callBack)
    {
        // Cancellation is checked only between passes, so a pass and its one-second sleep finish
        // first.
        while (!token.IsCancellationRequested)
        {
            foreach (DeviceInfo d in devices)
            {
                // The callback runs on the thread executing this loop, once per device per pass,
                // whether or not the state changed.
                callBack.Invoke(d, IsDeviceConnected(d.VID, d.PID));
            }
            Thread.Sleep(1000);
        }
    }

    public static bool IsDeviceConnected(string vid, string pid)
    {
        // Instance IDs hold uppercase hex, so the inputs are uppercased: "046d" becomes
        // "VID_046D".
        string vidPattern = $"VID_{vid.ToUpper()}";
        string pidPattern = $"PID_{pid.ToUpper()}";

        // Asks for every device class, but only the devices that are present now.
        IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        // A handle of -1 is SetupAPI's invalid-handle value; a failure counts as not connected.
        if (deviceInfoSet == new IntPtr(-1))
        {
            Debug.LogError("Erreur SetupDiGetClassDevs");
            return false;
        }

        SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
        // SetupAPI requires cbSize to be set before enumeration.
        deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
        // Enumeration ends when SetupDiEnumDeviceInfo returns false, after the last device.
        for (uint i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData); i++)
        {
            StringBuilder deviceInstanceId = new StringBuilder(512);
            // Devices whose instance ID cannot be read are skipped.
            if (SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfoData, deviceInstanceId, deviceInstanceId.Capacity, out _))
            {
                string instanceIdStr = deviceInstanceId.ToString();
                // A plain substring match, so VID and PID can sit anywhere in the ID.
                if (instanceIdStr.Contains(vidPattern) && instanceIdStr.Contains(pidPattern))
                {
                    // The device list is released on both return paths.
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    return true;
                }
            }
        }

        SetupDiDestroyDeviceInfoList(deviceInfoSet);
        return false;
    }

    public class DeviceInfo
    {
        public string VID;
        public string PID;

    }

}
