/*
 * Declares the native entry points of two firmware libraries, OEM_Library.dll and
 * ODM_Q_Library.dll, and adds a battery-level query through WMI. Each extern is a static Cdecl
 * import, so a missing DLL or entry point surfaces as an exception only when that method is first
 * called, not when the class loads. The OEM set takes caller-allocated byte buffers for its text
 * results. The ODM_Q set returns raw pointers for its version strings. The battery method is the
 * only managed logic here and is independent of the imports.
 */
using System;
using System.Runtime.InteropServices;
using System.Management;

namespace GalviTec
{
    class Flash
    {
        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetKBType();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetVenderID();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OEM_GetBRIVERIADevice(int checktype);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TestMode(int checktype);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OEM_GetITEDevice(int checktype);

        /// <summary>
        /// The caller allocates the byte array and the native code writes the version text into it;
        /// the array must be large enough for whatever the library writes.
        /// </summary>
        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetFWVersion(byte[] fwver);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_PreupdateStatus(byte[] Pstatus);

        /// <summary>
        /// The OEM variant returns an int result, while the ODM_Q variant below returns nothing, so
        /// only the OEM path lets a caller check the outcome of starting the update.
        /// </summary>
        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_MainUpdateTask(string path);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatus();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatusPsnt();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashProgress(int status);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_FlashReset();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetKBType(byte[] kbtype);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetFWConfig(byte[] fwconfig);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetLedConfig(byte[] ledconfig);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_WriteConfig(int kbtype, int ledconfig);


        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ODM_Q_GetBRIVERIADevice();

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ODM_Q_GetITEDevice();

        /// <summary>
        /// Returns a raw pointer rather than a marshaled string, so turning it into managed text is
        /// left to the caller.
        /// </summary>
        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ODM_Q_GetFWVersion();

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ODM_Q_GetFWVersion_OEM();

        /// <summary>
        /// The pre-update status comes back as a single byte here, whereas the OEM variant writes
        /// it into a caller buffer.
        /// </summary>
        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte ODM_Q_PreupdateStatus();

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ODM_Q_MainUpdateTask(string path);

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ODM_Q_FlashStatus();

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ODM_Q_FlashProgress(int status);

        [DllImport("ODM_Q_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ODM_Q_FlashReset();

        /// <summary>
        /// Returns the EstimatedChargeRemaining value of the Win32_Battery instances, or -1 when
        /// there is no battery or no value that parses as an integer; with several batteries the
        /// last parsable value wins.
        /// </summary>
        public int battery()
        {
            int percentRemaining = -1;

            using ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher("Select * FROM Win32_Battery");
            using ManagementObjectCollection batteries = searcher.Get();

            // Each ManagementObject is disposed once its properties have been read; the searcher
            // and the collection are disposed by their using declarations when the method returns.
            foreach (ManagementObject share in batteries)
            {
                foreach (PropertyData prop in share.Properties)
                {
                    if (prop.Name == "EstimatedChargeRemaining")
                    {
                        int value;
                        Console.WriteLine("estimate power");
                        // A null property value becomes an empty string, which fails TryParse and
                        // keeps the previous result, for example -1.
                        if (Int32.TryParse(Convert.ToString(prop.Value), out value))
                        {
                            percentRemaining = value;
                        }
                    }
                }
                share.Dispose();
            }

            return percentRemaining;
        }
    }
}
