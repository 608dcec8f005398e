// Test helper: UpdateClientRunner FLAG UPDATETEMP UPDATEEXE runs SimpleUpdateClient.ExecUpdate,
// which starts the updater and ends this process.
using System;
using FensaVo.Base.SimpleUpdate;

class Program
{
    static int Main(string[] args)
    {
        bool started = new SimpleUpdateClient(args[0], args[1], args[2]).ExecUpdate();
        Console.WriteLine("still running, ExecUpdate gave " + started);
        return 3;
    }
}
