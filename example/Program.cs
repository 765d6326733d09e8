/*
 * Calls HypOperations.GetSystemInformation once, passing four empty strings as its first
 * arguments. On success it prints the host's name, make, domain, OS, memory, CPU count, hypervisor
 * flag, WMI version, volumes and switches, and exits with 0. A nonzero result is printed and
 * returned as the process exit code instead.
 */
using System;
using System.Collections.Generic;
using Hypvmng;

// Opens a session to the local host (the stand-in host named by HYPVMNG_HOST) and prints its
// system information and virtual switches.
class Program
{
    static int Main()
    {
        int hr = HypOperations.GetSystemInformation("", "", "", "", out string name, out string model, out string manufacturer,
            out string domain, out string family, out string memory, out string cpus, out bool hypervisor, out int wmiVersion,
            out string osVersion, out List<string> switches, out List<string> volumes);
        if (hr != 0)
        {
            Console.WriteLine("GetSystemInformation failed: {0}", hr);
            return hr;
        }
        Console.WriteLine("Host:       {0} ({1} {2}), domain {3}", name, manufacturer, model, domain);
        Console.WriteLine("OS:         {0} {1}", family, osVersion);
        Console.WriteLine("Memory:     {0} bytes, {1} logical CPUs, hypervisor {2}, WMI v{3}", memory, cpus, hypervisor, wmiVersion);
        Console.WriteLine("Volumes:    {0}", string.Join(", ", volumes));
        Console.WriteLine("Switches:   {0}", string.Join(", ", switches));
        return 0;
    }
}
