// Stand-in for Windows' REG.exe, of which the registry service calls only
// REG.exe EXPORT "HKLM|HKU|HKCC|HKCU" "file" "/y": it writes that root of the running system's
// registry (Mono's registry here) to the file in regedit's export format, as UTF-16 text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        // The /y argument is never read and the file is always overwritten; REG.exe without /y
        // asks before overwriting.
        if (args.Length < 3 || !args[0].Equals("EXPORT", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("usage: REG.exe EXPORT HKLM|HKU|HKCC|HKCU file /y");
            return 1;
        }
        RegistryKey root;
        // Only bare root names are accepted; REG.exe EXPORT also takes a subkey path.
        switch (args[1].ToUpperInvariant())
        {
            case "HKLM": root = Registry.LocalMachine; break;
            case "HKU": root = Registry.Users; break;
            case "HKCC": root = Registry.CurrentConfig; break;
            case "HKCU": root = Registry.CurrentUser; break;
            default: Console.Error.WriteLine("REG: no root " + args[1]); return 1;
        }
        using (var writer = new StreamWriter(args[2], false, Encoding.Unicode))
        {
            writer.WriteLine("Windows Registry Editor Version 5.00");
            writer.WriteLine();
            Export(writer, root, root.Name);
        }
        return 0;
    }

    static void Export(TextWriter writer, RegistryKey key, string name)
    {
        writer.WriteLine("[" + name + "]");
        foreach (var value in key.GetValueNames())
            writer.WriteLine((value.Length == 0 ? "@" : Quote(value)) + "=" + Data(key, value));
        writer.WriteLine();
        foreach (var sub in key.GetSubKeyNames())
        {
            using (var subKey = key.OpenSubKey(sub))
            {
                if (subKey != null)
                    Export(writer, subKey, name + "\\" + sub);
            }
        }
    }

    static string Quote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    static string Data(RegistryKey key, string name)
    {
        var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        switch (key.GetValueKind(name))
        {
            case RegistryValueKind.String: return Quote((string)value);
            case RegistryValueKind.DWord: return "dword:" + ((int)value).ToString("x8");
            case RegistryValueKind.QWord: return "hex(b):" + Hex(BitConverter.GetBytes((long)value));
            case RegistryValueKind.ExpandString: return "hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value + "\0"));
            case RegistryValueKind.MultiString:
                return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0"));
            default: return "hex:" + Hex(value as byte[] ?? new byte[0]);
        }
    }

    static string Hex(byte[] bytes)
    {
        // All bytes go on one line; REG.exe wraps long hex data with backslash continuations.
        return string.Join(",", bytes.Select(b => b.ToString("x2")));
    }
}
