/*
 * Starts a tester, waits for one console line, then stops it.
 */
using System;

namespace MongoPerfTest
{
    class Program
    {
        static void Main(string[] args)
        {
            var t = new MongoTester();
            t.Start();

            Console.ReadLine();
            t.Stop();
        }
    }
}
