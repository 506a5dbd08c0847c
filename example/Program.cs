// The caller's part: read the state file, hold a new status for the same request, read again
// so that the store writes it, and print the file.
using System;
using System.IO;
using System.Runtime.Serialization;
using TFWROracleRunner;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- STATE_FILE [STATUS]");
    return 2;
}

RunnerStateStore store = new RunnerStateStore(args[0]);
try
{
    OracleRunnerStateFile state = store.Read();
    if (state == null)
    {
        Console.WriteLine("no state file at " + store.StateFilePath);
        return 0;
    }
    if (args.Length > 1)
    {
        state.Status = Enum.Parse<RunnerRequestStatus>(args[1]);
        store.Write(state);
        store.Read();
    }
    Console.WriteLine(File.ReadAllText(store.StateFilePath));
    return 0;
}
catch (SerializationException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
