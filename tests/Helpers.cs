using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The scripts keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>Lets time pass until the condition holds, for at most that many seconds.</summary>
    public static void Until(Host host, Func<bool> done, double seconds = 15)
    {
        for (double t = 0; t < seconds && !done(); t += 0.1)
            host.Do("wait 0.1");
        Assert.True(done(), host.Screen());
    }

    public static string Until(Host host, string text, double seconds = 15)
    {
        Until(host, () => host.Screen().Contains(text), seconds);
        return host.Screen();
    }

    /// <summary>The rows' slave addresses, top to bottom.</summary>
    public static string Addresses(Host host)
    {
        return string.Join(",", Regex.Matches(host.Screen(), @" ADR=(\S*)").Select(m => m.Groups[1].Value));
    }

    /// <summary>Runs stubs/usb.sh: the tests run inside its "run", which gives them /sys/class/tty.</summary>
    public static void Usb(string arguments)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "usb.sh")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        Process usb = Process.Start("bash", Path.Combine(root, "stubs", "usb.sh") + " " + arguments);
        usb.WaitForExit();
        Assert.True(usb.ExitCode == 0, "stubs/usb.sh " + arguments + ": run the tests through 'stubs/usb.sh run none'");
    }

    public static string Capture(Action action, bool errors = false)
    {
        TextWriter old = errors ? Console.Error : Console.Out;
        StringWriter writer = new StringWriter();
        if (errors) Console.SetError(writer); else Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            if (errors) Console.SetError(old); else Console.SetOut(old);
        }
        return writer.ToString();
    }
}
