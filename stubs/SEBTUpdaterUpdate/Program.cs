// Stand-in für das Folgeprogramm SEBTUpdaterUpdate.exe, das ein eigenes Programm ist und nicht zu
// diesem gehört: es meldet nur auf der Standardausgabe, dass es gestartet wurde, mit seinen Argumenten.
using System;

namespace SEBTUpdaterUpdate
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("SEBTUpdaterUpdate gestartet, Argumente: [" + String.Join(" ", args) + "]");
        }
    }
}
