// Stand-in for the native remote agent (LORRORIXRemote.exe), which can't be had here. It is not the
// genuine agent, so the launcher's integrity check refuses it. With "connect" it stays running until
// the launcher ends it; with anything else it ends at once with a non-zero exit code.
using System.Threading;

static class Agent
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "connect") return 1;
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
