/*
 * Lists the ids of a process's direct children. WMI supplies the Win32_Process rows whose parent
 * id matches, and only ids also present in the live Process.GetProcesses snapshot are kept.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Management;
using System.Linq;

namespace gimmeports_gui
{
    public static class ProcessExtensions
    {
        // https://stackoverflow.com/questions/394816/how-to-get-parent-process-in-net-in-managed-way
        public static List<int> GetChildProcesses(this Process process)
        {
            List<int> result = new();
            // These three ids return an empty list without running the query.
            if (process.Id == 0 || process.Id == 4 || process.Id == 8) 
            {
                return result; 
            }

            using var mos = new ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process Where ParentProcessID={process.Id}");
            using ManagementObjectCollection moc = mos.Get();
            var processes = Process.GetProcesses();
            // ProcessId comes back boxed as uint, so it is unboxed to uint before the cast to int.
            foreach (Process matched in processes.Join(moc.Cast<ManagementObject>(),
                p => p.Id,
                mo => (int)(uint)mo["ProcessId"],
                (p, mo) => p))
            {
                result.Add(matched.Id);
            }
            return result;
        }
    }
}
