/*
 * Wraps the kernel32 private-profile functions that read and write INI files, and offers one
 * helper that reads a version string from an INI file. The public methods pass their arguments
 * straight to the native calls and discard the native results, so callers cannot tell whether a
 * read or write succeeded.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace GalviTec
{
    class CommonFunctions
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string sectionName, string keyName, string keyValue, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string lpFileName);

        public void WriteProfile(string sectionName, string keyName, string keyValue, String filePath)
        {
            WritePrivateProfileString(sectionName, keyName, keyValue, filePath);
        }
        public void GetProfile(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath)
        {
            GetPrivateProfileString(sectionName, keyName, defaultReturnString, returnString, returnStringLength, filePath);
        }

        /// <summary>
        /// The native call fills the caller's byte buffer with section names; the count it returns
        /// is not passed back, so callers must find the end of the data in the buffer themselves.
        /// </summary>
        public void GetAllSection(byte[] lpszReturnBuffer, int nSize, string lpFileName)
        {
            GetPrivateProfileSectionNames(lpszReturnBuffer, nSize, lpFileName);
        }

        /// <summary>
        /// Reads the Version key under the ROGFWUpdate section of the given INI file into a
        /// 255-character buffer and returns "0" when the key or file is missing.
        /// </summary>
        public string readversionini(string inipath)
        {
            StringBuilder value = new StringBuilder(255);
            this.GetProfile("ROGFWUpdate", "Version", "0", value, 255, inipath);
            return value.ToString();
        }
    }
}
