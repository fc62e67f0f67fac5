/*
 * Checks that the package file exists and that the destination directory exists after creating it,
 * then hands extraction to PkgHelper and returns its status code; a missing package yields the
 * bad-path code.
 */
using System.IO;

namespace PackageExtracter
{
    public class Extracter
    {
        public static int ExtractPackage(string csPackageName, string csDestLocation)
        {
            int rtn = PACKAGEEXTRACTER_SUCCESS;
            if (PACKAGEEXTRACTER_SUCCESS == rtn)
            {
                // Runs before the existence checks, so a destination that does not exist yet is
                // created rather than rejected.
                Directory.CreateDirectory(csDestLocation);
                if (File.Exists(csPackageName) == true)
                {
                    if (Directory.Exists(csDestLocation) == true)
                    {
                        PkgHelper helper = new PkgHelper(csPackageName, csDestLocation);
                        return helper.Extract();
                    }
                    else
                    {
                        rtn = PACKAGEEXTRACTER_BADPACKAGEPATH;
                    }
                }
                else
                {
                    rtn = PACKAGEEXTRACTER_BADPACKAGEPATH;
                }
            }
            return rtn;
        }

        public const int PACKAGEEXTRACTER_SUCCESS = 0;
        public const int PACKAGEEXTRACTER_FAILURE = 1;
        public const int PACKAGEEXTRACTER_BADPACKAGEPATH = 2;
    }
}
