/*
 * Copies the command-line arguments into a list and passes them to FASMain.Launch, where
 * "-safemode" selects safe mode.
 */
using System.Collections.Generic;

namespace FAS
{
    class Program
    {
        static void Main(string[] args)
        {
            FASMain main = new FASMain();
            List<string> arguments = new List<string>();

            for (int i = 0; i < args.Length; i++)
                arguments.Add(args[i]);

            main.Launch(arguments);
        }
    }
}
