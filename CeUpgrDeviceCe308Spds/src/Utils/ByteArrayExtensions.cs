using System;
using System.Collections.Generic;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.Utils
{
    static class ByteArrayExtensions
    {
        /// <summary>
        /// Cuts the array into consecutive lists of size items; the last list holds the remainder,
        /// e.g. 10 items with size 4 give 4, 4, 2. An empty array gives no lists.
        /// </summary>
        public static List<List<T>> Split<T>(this T[] array, int size)
        {
            List<List<T>> list = new List<List<T>>();

            int count = 0;

            List<T> sectorl = new List<T>();

            foreach (var item in array)
            {
                sectorl.Add(item);
                count++;

                if (count == size)
                {
                    list.Add(sectorl);

                    sectorl = new List<T>();
                    count = 0;
                }
            }

            if(count !=0)
                list.Add(sectorl);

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

        /// <summary>
        /// Groups frames of frameSize into groups of countFrame frames, e.g. 10 bytes, frameSize 2,
        /// countFrame 2 give frames 2+2, 2+2, 2.
        /// </summary>
        public static T[][][] DoubleSplitArray<T>(this T[] array, int frameSize, int countFrame)
        {
            var frames = array.SplitArray(frameSize);

            List<T[][]> sectors = new List<T[][]>();

            var blockPerSector = new T[countFrame][];

            int countBLocInSector = 0;

            for (int itemFrame = 0; itemFrame < frames.Length; itemFrame++)
            {
                if (countBLocInSector == countFrame)
                {
                    countBLocInSector = 0;

                    sectors.Add(blockPerSector);

                    blockPerSector = new T[countFrame][];
                }

                blockPerSector[countBLocInSector] = frames[itemFrame];

                countBLocInSector++;
            }

            // The last group may be short; its unused null slots are removed so every frame in it
            // is real.
            if (countBLocInSector != 0)
            {
                List<T[]> itemsBlock = blockPerSector.ToList();

                itemsBlock.RemoveAll(item => item == null);

                sectors.Add(itemsBlock.ToArray());
            }

            return sectors.ToArray();
        }

        /// <summary>
        /// The float division rounds the count up, so 5 items with size 2 yield 3 groups, the last
        /// holding one item.
        /// </summary>
        public static IEnumerable<IEnumerable<IEnumerable<T>>> DoubleSplit<T>(this IEnumerable<IEnumerable<T>> array, int size)
        {
            for (var i = 0; i < (float)array.Count() / size; i++)
            {
                yield return array.Skip(i * size).Take(size);
            }
        }
    }
}
