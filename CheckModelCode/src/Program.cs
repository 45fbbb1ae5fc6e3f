/*
 * Prints OK and exits 0 when the first argument passes the certification check; otherwise prints
 * unknowun and exits 1.
 */
using System;

namespace CheckModelCode
{
    class Program
    {
        static void Main(string[] args)
        {
            try {
                if (PiLib.Accessor.Certification.isCertificationUnit(args[0])) {
                    Console.WriteLine("OK");
                } else {
                    // Throwing sends a false result into the same catch as a missing argument or a
                    // library error.
                    throw new Exception("unknowun");
                }
                Environment.Exit(0);
            } catch {
                Console.WriteLine("unknowun");
                Environment.Exit(1);
            }
        }
    }
}
