/*
 * Opens a folder as a Windows partition, prints the system facts, user names and
 * installed-software count read through the registry manager, then prints the node counts of the
 * fast and deep registry trees, both built with one console progress notifier.
 */
using System;
using System.Linq;
using DORREVEX.DF.Domain;
using DORREVEX.DF.RegistryService;

// Reads the registry of the Windows installation in the given folder, as an examined partition.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example.exe <folder holding a Windows installation> [OS type, e.g. Windows7]");
            return 1;
        }
        // Enum.Parse throws on a name that is not an EnumOSType member, and Windows7 is assumed
        // when no second argument is given.
        var osType = args.Length > 1 ? (EnumOSType)Enum.Parse(typeof(EnumOSType), args[1]) : EnumOSType.Windows7;
        var partition = new Partition(args[0]) { Name = "E", NameDesc = "E:", ID = "E", OSType = osType, OSVersion = osType.ToString(), SystemName = osType.ToString() };
        var manager = RegistryServices.GetRegistryObj(partition);
        // A null manager is taken to mean the folder holds no Windows installation, so nothing
        // else is read.
        if (manager == null)
        {
            Console.Error.WriteLine("No Windows installation in " + args[0]);
            return 1;
        }

        var os = manager.GetOperaSystemInfo();
        Console.WriteLine($"System: {os?.ProductName} {os?.CSDVersion} ({os?.CurrentVersion}), computer {os?.ComputerName}, installed {os?.InstallDate}");
        Console.WriteLine("Users: " + string.Join(", ", manager.GetUsersInfo().Select(u => u.UserName)));
        Console.WriteLine("Installed software: " + manager.GetInstallSoftWare().Count());

        var notify = new ConsoleNotify();
        Console.WriteLine("Fast tree nodes: " + Count(RegistryServices.GetFastRegeditTree(partition, notify).BuildRegeditTree()));
        Console.WriteLine("Deep tree nodes: " + Count(RegistryServices.GetDeepRegeditTree(new Case(partition), partition, notify).BuildRegeditTree()));
        return 0;
    }

    static int Count(DFTreeNode node)
    {
        // Counts the node and all its descendants recursively: a root with two leaf children gives
        // 1 + (1 + 1) = 3.
        return 1 + node.Nodes.Sum(Count);
    }

    class ConsoleNotify : IAsynNotify
    {
        private int _Done, _Total;

        public string Message { get; private set; }

        public void Start(int total)
        {
            _Total = total;
            _Done = 0;
        }

        public void Advance(int step, string message)
        {
            _Done += step;
            Message = message;
            // Only a positive step prints; after Start(4), Advance(1, ...) prints 25%, while a
            // zero step only updates Message.
            if (step > 0)
                Console.WriteLine($"  {_Done * 100 / _Total}%");
        }
    }
}
