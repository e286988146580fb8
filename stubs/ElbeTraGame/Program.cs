// Stand-in for the ElbeTra game client (ElbeTra_gl.exe / ElbeTra_dx.exe), which can't be had.
// It prints the arguments that the launcher passed and keeps running until it is closed, so that
// the launcher has a real game process to start, count and close.
using System;
using System.Threading;

namespace ElbeTraGame
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("ElbeTra game stand-in started with arguments: " + string.Join(" ", args));
            Console.WriteLine("Close this window to quit.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
