/*
 * Extracts the package named by the first argument into the second, then prints and returns the
 * result code.
 */
using System;

namespace PackageExtracter
{
    class Program
    {
        static int Main(string[] args)
        {
            int rtn = Extracter.ExtractPackage(args[0], args[1]);
            Console.WriteLine(rtn);
            return rtn;
        }
    }
}
