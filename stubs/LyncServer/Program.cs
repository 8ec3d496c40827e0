// Stand-in for the Lync server (see README.md): listens until it is stopped.
using System;
using System.Threading;

namespace LyncServer
{
    public static class Program
    {
        public static void Main()
        {
            new LyncServer().Start();
            Console.WriteLine("Lync server stand-in listening on 127.0.0.1:{0}; stop it with Ctrl+C.", LyncServer.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
