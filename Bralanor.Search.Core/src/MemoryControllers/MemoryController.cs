/*
 * Reports managed-heap usage in megabytes from GC.GetTotalMemory without forcing a collection. It
 * gives the value either alone or as a percentage of available memory, which must also be given in
 * megabytes.
 */
using System;
using System.Runtime;

namespace Bralanor.Search.Core.MemoryControllers
{
    static class MemoryController
    {
        public static int GetPercentUsed(this long availablePhysicalMemory)
        {
            const int mbyte = 1024 * 1024; //1048576=1024*1024

            var info = GC.GetTotalMemory(false) / mbyte;

            if (availablePhysicalMemory < info)
            {
                return 100;
            }

            // This works out to heap divided by available: available 2000 and heap 500 give (1 -
            // 1500/2000) * 100 = 25, truncated to int. A heap larger than the available memory
            // returns 100 above.
            return (int)((1 - ((double)(availablePhysicalMemory - info) / availablePhysicalMemory)) * 100);
        }

        public static MemoryDetails GetMemoryDetails()
        {
            const int mbyte = 1024 * 1024; //1048576=1024*1024

            var result = new MemoryDetails
            {
                UsageTotalMemory = GC.GetTotalMemory(false) / mbyte,
            };

            return result;
        }
    }

    public class MemoryDetails
    {
        public long UsageTotalMemory { get; set; }
    }
}
