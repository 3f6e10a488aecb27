// STAND-IN for the Windows host's WMI class Win32_Processor, which Mono's System.Management does
// not implement. It reads this machine's /proc/cpuinfo and gives the ProcessorId WMI would report:
// 16 hex digits, the CPUID feature flags (EDX) followed by the processor signature (EAX).
using System;
using System.IO;
using System.Linq;

namespace Weltezo.Stubs.Windows
{
    public static class Win32Processor
    {
        // CPUID leaf 1 EDX bits, in the names Linux lists under "flags" (null: reserved bit)
        static readonly string[] EdxFlags = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep",
            "mtrr", "pge", "mca", "cmov", "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2",
            "ss", "ht", "tm", "ia64", "pbe" };

        public static string ProcessorId
        {
            get
            {
                var cpu = File.ReadLines("/proc/cpuinfo").TakeWhile(line => line.Trim().Length > 0)
                    .Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
                    .GroupBy(pair => pair[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                Func<string, uint> number = key => cpu.ContainsKey(key) && uint.TryParse(cpu[key], out uint n) ? n : 0;

                uint family = number("cpu family"), model = number("model"), stepping = number("stepping");
                uint eax = (stepping & 0xF) | ((model & 0xF) << 4) | (Math.Min(family, 0xF) << 8) | ((model >> 4) << 16)
                    | ((family > 0xF ? family - 0xF : 0) << 20);

                string[] flags = cpu.ContainsKey("flags") ? cpu["flags"].Split(' ') : new string[0];
                uint edx = 0;
                for (int bit = 0; bit < EdxFlags.Length; bit++)
                {
                    if (EdxFlags[bit] != null && flags.Contains(EdxFlags[bit]))
                        edx |= 1u << bit;
                }
                return edx.ToString("X8") + eax.ToString("X8");
            }
        }
    }
}
