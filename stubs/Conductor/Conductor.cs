// Stand-in for the host program (the Conductor) that loads this driver. It does the host's part
// and no more: the version handshake, one control instance on the listener prefix of its first
// argument, a time tick every 100 ms until a line or the end of its input is read, and the
// instance's end. The module starts on the driver's first use and stops when this program ends.
using System;
using System.Threading.Tasks;

internal static class Conductor
{
    private static unsafe void Main(string[] args)
    {
        int driverVersion;
        Module1.QSC_GetVersions(258, 258, &driverVersion);
        Console.WriteLine("driver version " + driverVersion);
        string prefix = (args.Length > 0) ? args[0] : "http://127.0.0.1:8080/";
        s_QSC_ControlInstance* control = Module1.QSC_CreateControlInstance(prefix);
        Console.WriteLine("listening on " + prefix + " (a line or the end of input stops)");
        Task<string> line = Task.Run(() => Console.In.ReadLine());
        while (!line.Wait(100))
        {
            Module1.QSC_TimePassed(control);
        }
        Module1.QSC_DestroyControlInstance(control);
    }
}
