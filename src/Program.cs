/*
 * Prints usage when no arguments are given; otherwise it passes every argument to
 * Taglib.ProcessFiles and reports the tagged and total counts at the end.
 */
using System;

namespace imgtgr
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: imgtgr.exe [flags] {...} [filepath] [filepath] {...}");
                Console.WriteLine("flags:");
                Console.WriteLine("-v \t\t\t Verbose");
                Console.WriteLine("-u \t\t\t Output url");
                Console.WriteLine("-p [filepath] \t\t Process PBZ file");
                Console.WriteLine("-g [dir] [filepath] \t Generate filelist");
                Console.WriteLine("-l [filepath] [optional outpath] \t\t Process filelist");
                Console.WriteLine("-lg [dir] [optional outpath]\t\t Generate and Process filelist");
                Console.WriteLine("-m [dir] [dir]\t\t Move tagged images");
                return;
            }
            try
            {
                // The 5 is the number of seconds ProcessFiles sleeps between files when the list
                // holds more than one. Its bool result is ignored, so the summary prints whatever
                // the outcome.
                Taglib.ProcessFiles(args, 5);
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                Console.WriteLine("exception");
                // Waits for Enter so the exception stays visible before the summary is printed.
                Console.ReadLine();
            }
            // numtotal is only set when a file list is processed, so after -m, -p or a -g run this
            // prints 0/0.
            Console.Write(Environment.NewLine +
                          String.Format("Finish Tagging {0}/{1}", Taglib.numsuccess, Taglib.numtotal));
        }
    }
}
