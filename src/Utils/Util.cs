/*
 * Static helpers shared by the plugin. They convert between managed strings and unmanaged
 * zero-terminated UTF-8 buffers, and call host services for URLs, timestamps, protocols and
 * status. They also detect the active message window engine and its version, and pack or split the
 * 16-bit halves of 32-bit values. Unmanaged memory allocated inside a helper is freed there,
 * except for the buffer that GetStringPtr returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using xJuick.Interop;
using Virtuoso.Miranda.Plugins;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Structs;
using System.Security.Cryptography;
using xJuick.Core;
using System.Windows.Forms;
using Virtuoso.Miranda.Plugins.Native;

namespace xJuick.Utils
{
    static class Util
    {
        public static DateTime unixEpoc = new DateTime(1970, 1, 1, 0, 0, 0, 0); //время начала UNIX эпохи
        #region GetNormal
        /// <summary>
        /// Декодирует нуль-терминированную UTF-8 строку
        /// </summary>
        /// <param name="strPtr">Указатель на UTF-8 строку</param>
        /// <returns>Декодированная строка</returns>
        public static string GetNormalRussian(IntPtr strPtr)
        {
            // Reads at most 2048 bytes before the terminator.
            return GetNormalRussian(strPtr, 2048u);
        }

        /// <summary>
        /// Декодирует нуль-терминированную UTF-8 строку
        /// </summary>
        /// <param name="strPtr">Указатель на UTF-8 строку</param>
        ///<param name="size">Размер буфера для строки</param>
        /// <returns>Декодированная строка</returns>
        public static string GetNormalRussian(IntPtr strPtr, uint size)
        {
            byte[] nullTerminatedStr = new byte[size];

            byte b = 0;
            int i = 0;
            // Copying stops at the first zero byte or after size bytes. A cut can split a
            // multi-byte character, which the UTF-8 decoder turns into a replacement character.
            while ((b = Marshal.ReadByte(strPtr, i)) != 0)
            {
                nullTerminatedStr[i] = b;
                i++;
                if (i == size)
                    break;
            }

            return Encoding.UTF8.GetString(nullTerminatedStr, 0, i);
        }

        public static IntPtr GetStringPtr(string str, out int length)
        {
            byte[] strArr = Encoding.UTF8.GetBytes(str);
            // One extra byte holds the terminator, so "abc" gives a 4-byte block and length 4. The
            // caller owns the block and frees it with Marshal.FreeHGlobal.
            IntPtr ptr = Marshal.AllocHGlobal(strArr.Length + 1);
            Marshal.Copy(strArr, 0, ptr, strArr.Length);
            Marshal.WriteByte(ptr, strArr.Length, 0);
            length = strArr.Length + 1;
            return ptr;
        }
        #endregion

        public static void OpenURL(string url)
        {
            UnmanagedStringHandle urlHandle = new UnmanagedStringHandle(url, StringEncoding.Ansi);
            MirandaContext.Current.CallService(API.MS_UTILS_OPENURL, (IntPtr)1, urlHandle);
            urlHandle.Free();
        }

        public static DateTime GetDateTime(uint timestamp)
        {
            // The host converts the stored timestamp to local time and returns seconds, which are
            // added to unixEpoc; 3600 gives one hour past it.
            int timeInSeconds = MirandaContext.Current.CallService(API.MS_DB_TIME_TIMESTAMPTOLOCAL, (UIntPtr)timestamp, (IntPtr)0);
            return unixEpoc.AddSeconds(timeInSeconds);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr MirandaPluginInfo(uint mirandaVersion);
        public static List<string> EnumProtocols()
        {
            List<string> result = new List<string>();
            // Two 4-byte cells receive the protocol count and the address of an array of
            // descriptor pointers. Every pointer is read as 32 bits, so this layout matches only a
            // 32-bit process.
            IntPtr protoCountPtr = Marshal.AllocHGlobal(4);
            IntPtr protoPtr = Marshal.AllocHGlobal(4);
            MirandaContext.Current.CallService(API.MS_PROTO_ENUMPROTOCOLS, protoCountPtr, protoPtr);
            byte[] byteProtoCount = new byte[4];
            Marshal.Copy(protoCountPtr, byteProtoCount, 0, 4);
            int countOfProto = BitConverter.ToInt32(byteProtoCount, 0);
            byteProtoCount = new byte[4];
            Marshal.Copy(protoPtr, byteProtoCount, 0, 4);
            int pointerAnsiSTR = BitConverter.ToInt32(byteProtoCount, 0);
            for (int i = 0; i < countOfProto; i++)
            {
                byte[] toByte = new byte[4];
                // Entry i sits at the array address plus 4*i; for example, the third entry is at
                // +8.
                Marshal.Copy(new IntPtr(pointerAnsiSTR + i * 4), toByte, 0, 4);
                IntPtr str = new IntPtr(BitConverter.ToInt32(toByte, 0));
                PROTOCOLDESCRIPTOR pd = (PROTOCOLDESCRIPTOR)Marshal.PtrToStructure(str, typeof(PROTOCOLDESCRIPTOR));
                string moduleName = Marshal.PtrToStringAnsi(pd.Name);
                result.Add(moduleName);
            }
            Marshal.FreeHGlobal(protoCountPtr);
            Marshal.FreeHGlobal(protoPtr);
            return result;
        }

        public static StatusMode GetProtocolStatus(string pName)
        {
            // The service name is the protocol name with the PS_GETSTATUS suffix appended, and the
            // int result is cast to StatusMode.
            return (StatusMode)MirandaContext.Current.CallService(pName + API.PS_GETSTATUS, (IntPtr)0, (IntPtr)0);
        }
        /// <summary>
        /// Возвращает имя current message engine
        /// </summary>
        /// <returns>Имя engine</returns>
        public static string CurrentMessageEngine()
        {
            const int MAX_LENGTH = 50;
            //Определим текущий message engine
            IntPtr rawWindowClass = Marshal.AllocHGlobal(MAX_LENGTH);
            // The service writes the window class name into the 50-byte buffer, which is then read
            // up to its first zero byte or 50 bytes.
            MirandaContext.Current.CallService(API.MS_MSG_GETWINDOWCLASS, rawWindowClass, (IntPtr)MAX_LENGTH);
            byte[] windowClass = new byte[MAX_LENGTH];
            
            byte b = 0;
            int i = 0;
            while ((b = Marshal.ReadByte(rawWindowClass, i)) != 0)
            {
                windowClass[i] = b;
                i++;
                if (i == MAX_LENGTH)
                    break;
            }

            Marshal.FreeHGlobal(rawWindowClass);
            string me = Encoding.ASCII.GetString(windowClass, 0, i);
            if (me.Equals("Scriver"))
            {
                Version scriverVersion = GetModuleVersion("scriver.dll");
                if (scriverVersion != null && scriverVersion > new Version(2, 8, 1, 1))
                    return "Scriver+";
            }
            else if (me.Equals("SRMM"))
            {
                Version srmmVersion = GetModuleVersion("srmm.dll");
                if (srmmVersion != null && srmmVersion > new Version(0, 9, 0, 0))
                    return "SRMM+";
            }
            return me;
        }

        private static Version GetModuleVersion(string moduleName)
        {
            // Only the first module whose name matches, ignoring case, is examined; no match, or
            // no MirandaPluginInfoEx export, yields null.
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
            {
                if (!m.ModuleName.Equals(moduleName, StringComparison.InvariantCultureIgnoreCase))
                    continue;
                uint mver = (uint)MirandaContext.Current.CallService(API.MS_SYSTEM_GETVERSION, (IntPtr)0, (IntPtr)0);
                IntPtr pInfo = WinApi.GetProcAddress(m.BaseAddress, "MirandaPluginInfoEx");
                if (pInfo == IntPtr.Zero)
                    break;
                MirandaPluginInfo f = (MirandaPluginInfo)Marshal.GetDelegateForFunctionPointer(pInfo, typeof(MirandaPluginInfo));
                // The export is called with the host version and returns a pointer to a
                // PLUGININFOEX structure.
                IntPtr r = f(mver);
                PLUGININFOEX info = (PLUGININFOEX)Marshal.PtrToStructure(r, typeof(PLUGININFOEX));
                byte[] verBytes = BitConverter.GetBytes(info.Version);
                // The packed version is split into bytes with the high byte as major, so on a
                // little-endian machine 0x02080101 gives 2.8.1.1.
                Version mVersion = new Version(verBytes[3], verBytes[2], verBytes[1], verBytes[0]);
                return mVersion;
            }
            return null;
        }

        public static int MakeLParam(int LoWord, int HiWord)
        {
            // Masking keeps a negative low word from filling the high half, so Lo -1 and Hi 2 give
            // 0x0002FFFF.
            return (HiWord << 16) | (LoWord & 0xffff);
        }

        public static int MakeLong(short lowPart, short highPart)
        {
            // Casting low to ushort avoids sign extension, so low -1 and high 1 give 0x0001FFFF.
            return (int)(((ushort)lowPart) | (uint)(highPart << 16));
        }

        public static short HiWord(int dword)
        {
            // The result is signed, so 0xFFFF0000 gives -1.
            return (short)((dword >> 16) & 0xffff);
        }

        public static short LoWord(int dword)
        {
            return (short)(dword & 0xffff);
        }
    }
}
