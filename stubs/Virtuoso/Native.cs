/*
 * Stand-in for the Hyphen loader's native helpers and the host's native structures
 * (Virtuoso.Miranda.Plugins.Native): just the members xJuick calls, with the host's layouts.
 */
using System;
using System.Runtime.InteropServices;
using Virtuoso.Miranda.Plugins;

namespace Virtuoso.Miranda.Plugins.Native
{
    public enum StringEncoding
    {
        Ansi,
        Unicode
    }

    public struct UnmanagedStringHandle
    {
        public UnmanagedStringHandle(string value, StringEncoding encoding)
        {
            IntPtr = encoding == StringEncoding.Unicode ? Marshal.StringToHGlobalUni(value) : Marshal.StringToHGlobalAnsi(value);
        }

        public IntPtr IntPtr { get; private set; }

        public void Free()
        {
            if (IntPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(IntPtr);
            IntPtr = IntPtr.Zero;
        }

        public static implicit operator IntPtr(UnmanagedStringHandle handle)
        {
            return handle.IntPtr;
        }
    }

    public struct UnmanagedStructHandle<T> where T : struct
    {
        public static readonly UnmanagedStructHandle<T> Empty = new UnmanagedStructHandle<T>();

        public UnmanagedStructHandle(ref T value)
        {
            IntPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(value, IntPtr, false);
        }

        public IntPtr IntPtr { get; private set; }

        public void Free()
        {
            if (IntPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(IntPtr);
            IntPtr = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DBEVENTINFO
    {
        public int Size;
        public IntPtr Module;
        public uint Timestamp;
        public uint Flags;
        public ushort EventType;
        public uint BlobSize;
        public IntPtr BlobPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROTOCOLDESCRIPTOR
    {
        public int Size;
        /// <summary>ANSI name, allocated by the constructor and owned by the host once registered.</summary>
        public IntPtr Name;
        public int Type;

        public PROTOCOLDESCRIPTOR(string name, ProtocolType type)
        {
            Size = Marshal.SizeOf(typeof(PROTOCOLDESCRIPTOR));
            Name = Marshal.StringToHGlobalAnsi(name);
            Type = (int)type;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PLUGININFOEX
    {
        public int Size;
        public IntPtr ShortName;
        public uint Version;
        public IntPtr Description;
        public IntPtr Author;
        public IntPtr AuthorEmail;
        public IntPtr Copyright;
        public IntPtr HomePage;
        public byte Flags;
        public int ReplacesDefaultModule;
        public Guid UUID;
    }
}
