/*
 * Thin helpers over Marshal.AllocHGlobal and FreeHGlobal for the message buffers; allocated memory
 * is not zero-initialised. Copy moves one byte at a time and is guarded: a null pointer makes it
 * do nothing, and a count above destinationSize zero-fills the destination instead of copying.
 */
using System;
using System.Runtime.InteropServices;

namespace PELLERIX.Binary
{
    internal static unsafe class NativeMemory
    {
        public static void* Allocate(UInt32 size)
        {
            return Marshal.AllocHGlobal(new IntPtr((long) size)).ToPointer();
        }

        public static void Free(void* memory)
        {
            Marshal.FreeHGlobal(new IntPtr(memory));
        }

        public static void Copy(void* destination, UInt32 destinationSize, void* source, UInt32 count)
        {
            byte* dest = (byte*) destination;
            byte* src = (byte*) source;
            if (dest == null || src == null)
            {
                return;
            }
            if (count > destinationSize)
            {
                for (UInt32 i = 0; i < destinationSize; i++)
                    dest[i] = 0;
                return;
            }
            for (UInt32 i = 0; i < count; i++)
                dest[i] = src[i];
        }
    }
}
