using System;
using System.Runtime.InteropServices;

namespace ThermoFisher.oapcli
{
    /// <summary>
    /// The native calls: here the C runtime's memory calls, on .NET's unmanaged heap; the calls of
    /// the native file library stand beside them.
    /// </summary>
    unsafe public static partial class NativeMethods
    {
        /// <summary>
        /// Allocates a block of memory.
        /// </summary>
        /// <param name="size">The size of the block in bytes.</param>
        /// <returns>A pointer to the block, which delete releases.</returns>
        public static void* @new(uint size)
        {
            return (void*)Marshal.AllocHGlobal((IntPtr)size);
        }

        /// <summary>
        /// Releases a block from @new. A null pointer is ignored.
        /// </summary>
        /// <param name="p">Pointer to the block.</param>
        public static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>
        /// Releases a block from _strdup. A null pointer is ignored.
        /// </summary>
        /// <param name="memblock">Pointer to the block.</param>
        public static void free(void* memblock)
        {
            Marshal.FreeHGlobal((IntPtr)memblock);
        }

        /// <summary>
        /// Releases a block from _strdup, given by its address.
        /// </summary>
        /// <param name="memblock">The address of the block.</param>
        public static void free(nuint memblock)
        {
            free((void*)memblock);
        }

        /// <summary>
        /// Duplicates a zero-terminated string.
        /// </summary>
        /// <param name="strSource">The string.</param>
        /// <returns>The copy, which free releases.</returns>
        public static sbyte* _strdup(sbyte* strSource)
        {
            int size = 1;
            while (strSource[size - 1] != 0)
                size++;
            sbyte* copy = (sbyte*)@new((uint)size);
            Buffer.MemoryCopy(strSource, copy, size, size);
            return copy;
        }
    }
}
