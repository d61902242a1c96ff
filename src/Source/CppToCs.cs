using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ISDBMail
{
    public class CppToCs
    {
        const string path = "AVerJISConverter.dll";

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
                            out IntPtr pName, out IntPtr pDeivcePath);

        [DllImport(path, EntryPoint = "AVerGetBcasCardID",
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBcasCardID(IntPtr pObj, out IntPtr ppID);

        [DllImport(path, EntryPoint = "AVerCreateInstanceByDevicePath",
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int AVerCreateInstanceByDevicePath(IntPtr pszDevicePath, out IntPtr ppObj);

        public static ArrayList GetBcasCardIDs()
        {
            ArrayList mBCASCardIDs = new ArrayList();
            try
            {
                GetDeviceCount();
                for (int i = 0; i < deviceCount; i++)
                {
                    string strName = "", strDeivcePath = "";
                    GetDeviceInfo(i, out strName, out strDeivcePath);

                    IntPtr pDevice = System.IntPtr.Zero;

                    AVerCreateInstanceByDevicePath(
                                    System.Runtime.InteropServices.Marshal.StringToBSTR(strDeivcePath),
                                    out pDevice
                        );

                    IntPtr pDeviceBcasCardID = System.IntPtr.Zero;

                    //get bcas card id
                    GetBcasCardID(pDevice, out pDeviceBcasCardID);
                    if (pDeviceBcasCardID != System.IntPtr.Zero)
                    {
                        string strTemp = System.Runtime.InteropServices.Marshal.PtrToStringUni(pDeviceBcasCardID);
                        if (strTemp != null)
                        {
                            if (!mBCASCardIDs.Contains(strTemp))
                                mBCASCardIDs.Add(strTemp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return mBCASCardIDs;
        }

        public static int GetDeviceCount()
        {
            AVerGetDeviceCount(ref deviceCount);
            return deviceCount;
        }

        public static void GetDeviceInfo(int index, out string name, out string devicePath)
        {
            name = ""; devicePath = "";
            if (index < 0 || index >= deviceCount)
                return;

            IntPtr pName = System.IntPtr.Zero, pDeivcePath = System.IntPtr.Zero;
            AVerGetDeviceName(index, out pName, out pDeivcePath);
            if (pName != System.IntPtr.Zero)
                name = System.Runtime.InteropServices.Marshal.PtrToStringUni(pName);
            if (pDeivcePath != System.IntPtr.Zero)
                devicePath = System.Runtime.InteropServices.Marshal.PtrToStringUni(pDeivcePath);
        }
    }
}
