using System;
using DraraDor;

namespace Example
{
    /*
     * The calling program's part: enrolls the user named on the command line, then identifies a finger.
     */
    static class Program
    {
        static void Main(string[] args)
        {
            URUManager manager = new URUManager(500, 10, 2);
            Console.WriteLine("Readers:\n" + manager.ListReaders());

            int enrolled = manager.Enroll(args.Length > 0 ? args[0] : "alice");
            Console.WriteLine("Enroll: {0} ({1} {2})", enrolled, manager.GetLastError(), manager.GetLastErrorString());

            string user = manager.Identify(1);
            Console.WriteLine("Identify: {0} ({1} {2})", user, manager.GetLastError(), manager.GetLastErrorString());
        }
    }
}
