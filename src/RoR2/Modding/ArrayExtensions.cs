/*
 * Appends an item by allocating an array one longer, copying every existing item and storing the
 * item last, so the input array stays unchanged and adding k items one by one copies O(k²)
 * elements.
 */
using System;
using System.Runtime.CompilerServices;

namespace RoR2.Modding
{
    internal static class ArrayExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T[] ExpandAndAdd<T>(this T[] array, T item)
        {
            var result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }
    }
}
