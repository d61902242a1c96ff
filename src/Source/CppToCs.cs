/*
 * Wraps a native library that enumerates devices, reads the card ID of each device and converts
 * JIS8 bytes to UTF-16. GetBcasCardIDs drives the sequence. GetDeviceCount fills the shared static
 * deviceCount, GetDeviceInfo reads each device path, and an instance created from that path is
 * asked for its card ID. GetDeviceInfo checks its index against deviceCount, so the count must be
 * read first.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ISDBMail
{
    public class CppToCs
    {
        const string path = "AVerJISConverter.dll";

        /// <summary>
        /// Shared by GetDeviceCount and GetDeviceInfo; while it is 0, GetDeviceInfo returns empty
        /// strings.
        /// </summary>
        public static int deviceCount = 0;

        [DllImport(path, EntryPoint = "JIS8toUnicode",
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void JIS8toUnicode(byte[] jis8, int length, out IntPtr unicode);

        [DllImport(path, EntryPoint = "AVerGetDeviceCount",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void AVerGetDeviceCount(ref int count);

        [DllImport(path, EntryPoint = "AVerGetDeviceName",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void AVerGetDeviceName(int index,
                            out IntPtr pName, out IntPtr pDevicePath);

        [DllImport(path, EntryPoint = "AVerGetBcasCardID",
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBcasCardID(IntPtr pObj, out IntPtr ppID);

        [DllImport(path, EntryPoint = "AVerCreateInstanceByDevicePath",
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int AVerCreateInstanceByDevicePath(IntPtr pszDevicePath, out IntPtr ppObj);

        /// <summary>
        /// Returns distinct card IDs in device order. Any exception ends the enumeration and
        /// returns what was collected so far, possibly an empty list.
        /// </summary>
        public static ArrayList GetBcasCardIDs()
        {
            ArrayList bcasCardIds = new ArrayList();
            try
            {
                GetDeviceCount();
                for (int i = 0; i < deviceCount; i++)
                {
                    string strName = "", strDevicePath = "";
                    GetDeviceInfo(i, out strName, out strDevicePath);

                    IntPtr pDevice = IntPtr.Zero;

                    // The device path is passed to the library as a BSTR.
                    AVerCreateInstanceByDevicePath(
                                    Marshal.StringToBSTR(strDevicePath),
                                    out pDevice
                        );

                    IntPtr pDeviceBcasCardID = IntPtr.Zero;

                    //get bcas card id
                    GetBcasCardID(pDevice, out pDeviceBcasCardID);
                    // Devices that report no ID are skipped, and an ID seen on several devices is
                    // kept once.
                    if (pDeviceBcasCardID != IntPtr.Zero)
                    {
                        string strTemp = Marshal.PtrToStringUni(pDeviceBcasCardID);
                        if (strTemp != null)
                        {
                            if (!bcasCardIds.Contains(strTemp))
                                bcasCardIds.Add(strTemp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return bcasCardIds;
        }

        public static int GetDeviceCount()
        {
            AVerGetDeviceCount(ref deviceCount);
            return deviceCount;
        }

        public static void GetDeviceInfo(int index, out string name, out string devicePath)
        {
            name = ""; devicePath = "";
            // Out-of-range indexes leave both outputs empty without calling into the library.
            if (index < 0 || index >= deviceCount)
                return;

            IntPtr pName = IntPtr.Zero, pDevicePath = IntPtr.Zero;
            AVerGetDeviceName(index, out pName, out pDevicePath);
            // Both pointers are read as null-terminated UTF-16, and a zero pointer leaves that
            // output empty.
            if (pName != IntPtr.Zero)
                name = Marshal.PtrToStringUni(pName);
            if (pDevicePath != IntPtr.Zero)
                devicePath = Marshal.PtrToStringUni(pDevicePath);
        }
    }
}
