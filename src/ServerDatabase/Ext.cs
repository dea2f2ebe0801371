/*
 * Helpers for types and arrays. IsNullableEnum lets the Read methods recognise nullable enum
 * targets, and Cast copies each element of an array passed as a generic value into a new typed
 * array, filling index ranges in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Resources;
using System.Threading.Tasks;

namespace ServerDatabase
{
    static class Ext
    {
        internal static bool IsNullableEnum(this Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            return (u != null) && u.IsEnum;
        }
        public static OutputType[] Cast<InputType, OutputType>(this InputType inputArray)
        {
            var inputArray_in = (Array)(object)inputArray;
            if (inputArray_in.Length == 0)
            {
                return Array.Empty<OutputType>();
            }
            // Each range covers its own indexes, so the parallel writes into aResult never touch
            // the same slot.
            var rangePartitioner = Partitioner.Create(0, inputArray_in.Length);

            var aResult = new OutputType[inputArray_in.Length]; // actual thread results will be written here
            Parallel.ForEach(rangePartitioner, range =>
            {
                for (var i = range.Item1; i < range.Item2; i++)
                {
                    aResult[i] = (OutputType)inputArray_in.GetValue(i);
                }
            }
            );

            return aResult;
        }
    }

}
