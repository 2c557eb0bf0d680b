/*
 * Extension helpers for arrays of any rank, written against the untyped Array API so one method
 * serves int[,], object[,,] and so on. The equality check walks every element with an index vector
 * advanced odometer-style by IncrementIndices. CloneArray instead descends one dimension per
 * recursion level in RecursivelyCloneElements, with all levels sharing a single index buffer.
 * CloneEmptyArray and CloneArray both size the new array from the source's element type and
 * per-dimension lengths.
 */
using System;

namespace CoreToolKit.Extensions
{
    public static class ArrayExtensions
    {
        public static bool MultidimensionalArraysEqual(this Array Arr1, Array Arr2)
        {
            // Types must match exactly, so int[,] never equals long[,] even when the values are
            // equal. Every dimension length must then match before any element is read.
            if (Arr1.GetType() != Arr2.GetType() || Arr1.Rank != Arr2.Rank)
                return false;

            for (int i = 0; i < Arr1.Rank; i++)
            {
                if (Arr1.GetLength(i) != Arr2.GetLength(i))
                    return false;
            }

            int[] lengths = new int[Arr1.Rank];
            int[] indices = new int[Arr1.Rank];

            for (int i = 0; i < Arr1.Rank; i++)
            {
                lengths[i] = Arr1.GetLength(i);
            }

            // Length is the total element count across all dimensions, so each element is visited
            // once, last dimension fastest. object.Equals compares boxed values by value and other
            // objects through their own Equals.
            for (int i = 0; i < Arr1.Length; i++)
            {
                if (!object.Equals(Arr1.GetValue(indices), Arr2.GetValue(indices)))
                    return false;

                IncrementIndices(indices, lengths);
            }

            return true;
        }
        public static Array CloneEmptyArray(this Array Arr)
        {
            if (Arr == null)
                throw new ArgumentNullException(nameof(Arr), "Le tableau original ne peut pas être null.");

            Type elementType = Arr.GetType().GetElementType();
            int[] rankLengths = new int[Arr.Rank];

            for (int i = 0; i < Arr.Rank; i++)
                rankLengths[i] = Arr.GetLength(i);

            // Elements of the new array hold their type's default value, such as null or zero.
            return Array.CreateInstance(elementType, rankLengths);
        }
        public static Array CloneArray(this Array SourceArr)
        {
            if (SourceArr == null)
                throw new ArgumentNullException(nameof(SourceArr), "Le tableau original ne peut pas être null.");

            int[] rankLengths = new int[SourceArr.Rank];

            for (int i = 0; i < SourceArr.Rank; i++)
                rankLengths[i] = SourceArr.GetLength(i);

            Array clonedArray = Array.CreateInstance(SourceArr.GetType().GetElementType(), rankLengths);
            // maxDimension is Rank - 1, the dimension whose loop copies the elements themselves;
            // shallower levels only fix their own slot of indices and recurse.
            RecursivelyCloneElements(SourceArr, clonedArray, new int[SourceArr.Rank], 0, SourceArr.Rank - 1);
            return clonedArray;
        }
        private static void RecursivelyCloneElements(Array SourceArr, Array DestArr, int[] indices, int currentDimension, int maxDimension)
        {
            if (currentDimension < maxDimension)
            {
                for (int i = 0; i < SourceArr.GetLength(currentDimension); i++)
                {
                    indices[currentDimension] = i;
                    RecursivelyCloneElements(SourceArr, DestArr, indices, currentDimension + 1, maxDimension);
                }
            }
            else
            {
                for (int i = 0; i < SourceArr.GetLength(currentDimension); i++)
                {
                    indices[currentDimension] = i;
                    object value = SourceArr.GetValue(indices);

                    // Value types, strings and nulls are stored as they are. Any other object is
                    // replaced by a new instance built with its parameterless constructor, and
                    // each public, readable, writable, non-indexed property is copied across by
                    // reference, so nested objects are shared rather than cloned.
                    if (value is ValueType || value is string || value == null)
                    {
                        DestArr.SetValue(value, indices);
                    }
                    else
                    {
                        object clonedObject = Activator.CreateInstance(value.GetType());

                        foreach (var prop in value.GetType().GetProperties())
                        {
                            if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                            {
                                prop.SetValue(clonedObject, prop.GetValue(value));
                            }
                        }

                        DestArr.SetValue(clonedObject, indices);
                    }
                }
            }
        }

        /// <summary>
        /// Advances indices like an odometer, last dimension first: with lengths {2,3}, {0,2}
        /// becomes {1,0}. After the final element it wraps to all zeros, which the caller never
        /// reads.
        /// </summary>
        private static void IncrementIndices(int[] indices, int[] lengths)
        {
            for (int i = indices.Length - 1; i >= 0; i--)
            {
                indices[i]++;
                if (indices[i] < lengths[i])
                    break;
                indices[i] = 0;
            }
        }
    }
}
