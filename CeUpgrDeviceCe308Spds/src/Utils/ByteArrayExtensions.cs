/*
 * Generic helpers that cut arrays into fixed-size chunks. Split builds lists, SplitArray turns
 * them into arrays, and DoubleSplitArray splits into frames and then into groups of frames, which
 * is how a flat image becomes blocks. DoubleSplit groups a sequence of sequences lazily with Skip
 * and Take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.Utils
{
    static class ByteArrayExtensions
    {
        /// <summary>
        /// Example: 10 items with size 4 give chunks of 4, 4 and 2, and an empty array gives no
        /// chunks. With a size of zero or less the count never matches, so all items end up in one
        /// chunk.
        /// </summary>
        public static List<List<T>> Split<T>(this T[] array, int size)
        {
            List<List<T>> list = new List<List<T>>();

            int count = 0;

            List<T> chunk = new List<T>();

            foreach (var item in array)
            {
                chunk.Add(item);
                count++;

                if (count == size)
                {
                    list.Add(chunk);

                    chunk = new List<T>();
                    count = 0;
                }
            }

            if(count !=0)
                list.Add(chunk);

            return list;
        }

        public static T[][] SplitArray<T>(this T[] array, int size)
        {
            var listOflist = array.Split(size).ToList();

            T[][] items = new T[listOflist.Count][];

            for (int i = 0; i < listOflist.Count; i++)
            {
                items[i] = listOflist[i].ToArray();
            }

            return items;
        }

        public static T[][][] DoubleSplitArray<T>(this T[] array, int frameSize, int countFrame)
        {
            var frames = array.SplitArray(frameSize);

            List<T[][]> groups = new List<T[][]>();

            var group = new T[countFrame][];

            int countInGroup = 0;

            for (int itemFrame = 0; itemFrame < frames.Length; itemFrame++)
            {
                // A full group is stored only when the next frame arrives, so the final group is
                // always handled after the loop.
                if (countInGroup == countFrame)
                {
                    countInGroup = 0;

                    groups.Add(group);

                    group = new T[countFrame][];
                }

                group[countInGroup] = frames[itemFrame];

                countInGroup++;
            }

            if (countInGroup != 0)
            {
                // The final group may be only partly filled, and its unused null slots are
                // dropped. For example, 10 frames in groups of 4 give groups of 4, 4 and 2, while
                // zero frames give no groups.
                List<T[]> itemsBlock = group.ToList();

                itemsBlock.RemoveAll(item => item == null);

                groups.Add(itemsBlock.ToArray());
            }

            return groups.ToArray();
        }

        public static IEnumerable<IEnumerable<IEnumerable<T>>> DoubleSplit<T>(this IEnumerable<IEnumerable<T>> array, int size)
        {
            // The float division rounds the group count up, so 10 sequences with size 4 give 3
            // groups. array.Count() is evaluated again on every loop test.
            for (var i = 0; i < (float)array.Count() / size; i++)
            {
                yield return array.Skip(i * size).Take(size);
            }
        }
    }
}
