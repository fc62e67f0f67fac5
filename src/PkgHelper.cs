/*
 * Extracts a ustar tar archive into a destination directory, one 512-byte header and its data
 * blocks at a time. The constructor opens the archive and records its length. Extract then calls
 * ExtractFile repeatedly, and each call reads a header, checks it with VerifyHeader, and then
 * creates a directory, writes the file's data or skips the entry. The reader position and the
 * bytesRead counter must advance together, since the loop ends when bytesRead reaches the archive
 * length. Entries whose resolved path falls outside the destination are not written.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Linq;

namespace PackageExtracter
{
    class PkgHelper
    {
        /// <summary>
        /// Results of VerifyHeader; only PASS comes with a filename and file length.
        /// </summary>
        const int TARVERIFY_PASS = 0;
        const int TARVERIFY_BLANK_HEADER = 1;
        const int TARVERIFY_CHECKSUM_FAIL = 2;
        const int TARVERIFY_FORMAT_INVALID = 3;

        const int FILENAME_SIZE = 100;
        const int FILEMODE_SIZE = 8;
        const int OWNERID_SIZE = 8;
        const int GROUPID_SIZE = 8;
        const int FILESIZE_SIZE = 12;
        const int MODTIME_SIZE = 12;
        const int CHECKSUM_SIZE = 8;
        const int FILETYPE_SIZE = 1;
        const int LINKNAME_SIZE = 100;
        const int USTARIND_SIZE = 6;
        const int USTARVER_SIZE = 2;
        const int OWNERNAME_SIZE = 32;
        const int OWNERGROUP_SIZE = 32;
        const int DEVMAJNUM_SIZE = 8;
        const int DEVMINNUM_SIZE = 8;
        const int NAMEPREFIX_SIZE = 155;
        const int UNUSED_SIZE = 12;

        /// <summary>
        /// Each offset is the previous offset plus the previous field's size, e.g. FILESIZE_OFFSET
        /// 124 = GROUPID_OFFSET 116 + GROUPID_SIZE 8.
        /// </summary>
        const int FILENAME_OFFSET = 0;
        const int FILEMODE_OFFSET = 100;
        const int OWNERID_OFFSET = 108;
        const int GROUPID_OFFSET = 116;
        const int FILESIZE_OFFSET = 124;
        const int MODTIME_OFFSET = 136;
        const int CHECKSUM_OFFSET = 148;
        const int FILETYPE_OFFSET = 156;
        const int LINKNAME_OFFSET = 157;
        const int USTARIND_OFFSET = 257;
        const int USTARVER_OFFSET = 263;
        const int OWNERNAME_OFFSET = 265;
        const int OWNERGROUP_OFFSET = 297;
        const int DEVMAJNUM_OFFSET = 329;
        const int DEVMINNUM_OFFSET = 337;
        const int NAMEPREFIX_OFFSET = 345;

        const int TAR_BLOCKSZ = 512;
        const int CHECKSUM_START = 148;
        const int USTAR_HDRSIZE = 512;

        /// <summary>
        /// The magic value includes its trailing NUL, so all six bytes of the indicator field are
        /// compared.
        /// </summary>
        const string USTAR_FLAG = "ustar\0";
        const string USTAR_VERSION = "00";


        string archiveName, location;
        BinaryReader reader;
        BinaryWriter writer;
        /// <summary>
        /// dataSize is the archive length in bytes and bytesRead counts the header and data bytes
        /// consumed; Extract stops when bytesRead reaches dataSize.
        /// </summary>
        long dataSize;
        long bytesRead;
        /// <summary>
        /// Names of regular files whose data were written.
        /// </summary>
        ArrayList files = new ArrayList();

        /// <summary>
        /// Opens the archive and keeps the reader for the whole extraction; an exception here is
        /// only printed, and reader is then left unset.
        /// </summary>
        public PkgHelper(string archiveName, string location)
        {
            try
            {
                this.archiveName = archiveName;
                this.location = location;
                this.dataSize = (new FileInfo(archiveName)).Length;
                this.bytesRead = 0;
                FileStream stream = new FileStream(archiveName, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(stream);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Closes the archive reader when the object is collected; any error, including an unset
        /// reader, is swallowed.
        /// </summary>
        ~PkgHelper()
        {
            try
            {
                reader.Close();
            }
            catch { }
        }
        
        /// <summary>
        /// Results are combined with AND, so one failed entry makes the call return FAILURE while
        /// later entries are still processed.
        /// </summary>
        public int Extract()
        {
            bool rtn = true;
            while (bytesRead < dataSize)
            {

                rtn &= ExtractFile();
            }
            if (rtn == false)
            {
                return Extracter.PACKAGEEXTRACTER_FAILURE;
            }

            return Extracter.PACKAGEEXTRACTER_SUCCESS;
        }

        /// <summary>
        /// Handles one entry starting at the reader's current position and returns false if that
        /// entry failed.
        /// </summary>
        bool ExtractFile()
        {
            #region File Header Fields
            // Type Value  Field Name
            // char [100]  File Name
            // char [8]    File Mode
            // char [8]    Owner ID
            // char [8]    Group ID
            // char [12]   File Size
            // char [12]   Modification Time
            // char [8]    Checksum
            // char        File Type
            // char [100]  Link Name
            // char [6]    UStar indicator
            // char [2]    UStar version
            // char [32]   Owner Name
            // char [32]   Group Name
            // char [8]    Device Major Number
            // char [8]    Device Minor Number
            // char [155]  Filename Prefix
            #endregion
            byte[] header = new byte[USTAR_HDRSIZE];
            string filename;
            long filelen;

            int verify;
            try
            {
                reader.Read(header, 0, USTAR_HDRSIZE);
                bytesRead += USTAR_HDRSIZE;
            }
            catch
            {
                // Setting bytesRead to the end stops Extract's loop after a read error.
                bytesRead = dataSize;
                return false;
            }
            verify = VerifyHeader(header, out filename, out filelen);
            if (String.IsNullOrEmpty(filename))
            {
                // VerifyHeader leaves the name empty unless the header passes, so every
                // non-passing header ends here: an all-zero block counts as success, while a bad
                // magic or checksum fails the entry. Only the 512 header bytes are consumed in
                // either case.
                return verify == TARVERIFY_BLANK_HEADER;
            }
            // The name fields are NUL-padded, so only the text before the first NUL is kept.
            filename = filename.Split('\0')[0];
            string[] folders = filename.Split('/');
            string fileDest = "";
            // Index 0 is skipped, which drops the first path component, and the last component is
            // the file name; e.g. "pkg/bin/tool" gives fileDest location/bin and filePath
            // location/bin/tool, with the platform separator.
            for (int i = 1; i < folders.Length - 1; i++)
            {
                fileDest += Path.DirectorySeparatorChar + folders[i];
            }
            fileDest = location + fileDest;
            string filePath = fileDest + Path.DirectorySeparatorChar + folders.Last();
            // Names that resolve outside the destination, such as ones containing "..", are not
            // written.
            if (!IsInsideLocation(filePath))
            {
                if (verify == TARVERIFY_PASS)
                {
                    // The entry's data blocks are read and discarded so that the next read starts
                    // at the following header; the entry still counts as failed.
                    long skipLen = TarSize(filelen);
                    try
                    {
                        for (long skipped = 0; skipped < skipLen; skipped += USTAR_HDRSIZE)
                        {
                            reader.ReadBytes(USTAR_HDRSIZE);
                        }
                    }
                    catch
                    {
                        return false;
                    }
                    bytesRead += skipLen;
                }
                return false;
            }
            if (!Directory.Exists(fileDest))
            {
                Directory.CreateDirectory(fileDest);
            }
            // Type flag '5' marks a directory entry, so a directory is created in place of a file.
            if (header[FILETYPE_OFFSET] == '5')
            {
                Directory.CreateDirectory(filePath);
                return true;
            }
            // FileMode.Create truncates any file already at this path.
            FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            writer = new BinaryWriter(stream);
            switch (verify)
            {
                case TARVERIFY_BLANK_HEADER:
                    #region Finish the file
                    try
                    {
                        reader.ReadBytes((int)(dataSize - bytesRead));
                        bytesRead = dataSize;
                    }
                    catch { return false; }
                    #endregion
                    return true;
                case TARVERIFY_CHECKSUM_FAIL:
                case TARVERIFY_FORMAT_INVALID:
                    return false;
                case TARVERIFY_PASS:
                    #region Get the actual number of bytes to read from the archive
                    // Data fill whole 512-byte blocks, e.g. a 1000-byte file spans TarSize(1000) =
                    // 1024 bytes.
                    long datalen = TarSize(filelen);
                    #endregion
                    #region Read the file data
                    int fileBytesRead = 0;
                    byte[] filedata;
                    while (fileBytesRead < datalen)
                    {
                        try
                        {
                            filedata = reader.ReadBytes(USTAR_HDRSIZE);
                            // Only the bytes still owed to the file are written, so the padding in
                            // the last block is dropped: for a 1000-byte file the second block
                            // writes Min(512, 1000 - 512) = 488 bytes.
                            writer.Write(filedata, 0, (int)Math.Max(0, Math.Min(filedata.Length, filelen - fileBytesRead)));
                            fileBytesRead += USTAR_HDRSIZE;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    // Advances by whole blocks, matching what the reader consumed.
                    bytesRead += fileBytesRead;
                    files.Add(filename);
                    writer.Close();
                    #endregion
                    return bytesRead <= dataSize;
            }
            return false;
        }

        /// <summary>
        /// Returns a TARVERIFY code, and only when that code is PASS also returns the entry name
        /// and size read from the header.
        /// </summary>
        int VerifyHeader(byte[] header, out string filename, out long filelen)
        {
            int rtn = TARVERIFY_PASS;
            filename = "";
            filelen = 0;
            // VERIFY FORMAT
            if (!CharCompare(header, USTAR_FLAG.ToCharArray(), USTARIND_OFFSET, USTARIND_SIZE) ||
                !CharCompare(header, USTAR_VERSION.ToCharArray(), USTARVER_OFFSET, USTARVER_SIZE))
            {
                rtn = TARVERIFY_FORMAT_INVALID;
            }
            else
            {
                // VERIFY CHECKSUM
                uint sum = 0;
                // The checksum is the sum of all header bytes, with the 8-byte checksum field
                // (bytes 148 to 155) counted as ASCII spaces, i.e. 8 × 32 = 256 for that field.
                for (int i = 0; i < USTAR_HDRSIZE; i++)
                {
                    // Treat the checksum value as spaces
                    if (i >= CHECKSUM_START && i < FILETYPE_OFFSET)
                    {
                        sum += ' ';
                    }
                    else
                    {
                        sum += header[i];
                    }
                }
                // The stored checksum is octal text; e.g. "0012345" parses to 4096 + 1024 + 192 +
                // 32 + 5 = 5349.
                if (sum != CharsToInt64(header, CHECKSUM_START, CHECKSUM_SIZE, 8))
                {
                    rtn = TARVERIFY_CHECKSUM_FAIL;
                }
                else
                {
                    // The size field is octal as well, e.g. "00000001750" gives 512 + 448 + 40 =
                    // 1000.
                    filelen = CharsToInt64(header, FILESIZE_OFFSET, FILESIZE_SIZE, 8);
                    #region Verify the filename
                    // A non-empty 155-byte prefix is joined in front of the name with a slash,
                    // which allows paths longer than the 100-byte name field.
                    if (header[NAMEPREFIX_OFFSET] == '\0')
                    {
                        filename = Encoding.ASCII.GetString(header,
                            FILENAME_OFFSET, FILENAME_SIZE);
                    }
                    else
                    {
                        filename = Encoding.ASCII.GetString(header,
                            NAMEPREFIX_OFFSET, NAMEPREFIX_SIZE);
                        filename = filename.TrimEnd('\0') + "/" + Encoding.ASCII.GetString(header,
                            FILENAME_OFFSET, FILENAME_SIZE);
                    }
                    #endregion
                }
            }

            #region Check if the header is blank
            // An all-zero block fails the magic check, so it is reclassified here as BLANK_HEADER
            // rather than reported as a format error.
            if (rtn != TARVERIFY_PASS)
            {
                char[] blank = new char[USTAR_HDRSIZE];
                if (CharCompare(header, blank, 0, USTAR_HDRSIZE))
                {
                    rtn = TARVERIFY_BLANK_HEADER;
                }
            }
            #endregion

            return rtn;
        }

        bool IsInsideLocation(string path)
        {
            // The trailing separator stops a sibling such as location2 from matching location. An
            // empty location is taken as the current directory, and the comparison ignores case.
            string root = Path.GetFullPath(String.IsNullOrEmpty(location) ? "." : location)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds n up to a multiple of 512, e.g. 1000 gives 512 + 512 = 1024, while 1024 stays
        /// 1024.
        /// </summary>
        long BlockSized(long n)
        {
            return (((n / TAR_BLOCKSZ) * TAR_BLOCKSZ) + ((n % TAR_BLOCKSZ != 0) ? TAR_BLOCKSZ : 0));
        }

        /// <summary>
        /// Gives the same results as BlockSized: values from 1 to 511 round to 512 either way, and
        /// 0 gives 0.
        /// </summary>
        long TarSize(long n) { if (n > 0 && n < TAR_BLOCKSZ) { return (TAR_BLOCKSZ); } else { return (BlockSized(n)); } }

        /// <summary>
        /// Compares nPlaces bytes of c, starting at offset, with the first nPlaces chars of v, and
        /// stops at the first mismatch.
        /// </summary>
        bool CharCompare(byte[] c, char[] v, int offset, int nPlaces)
        {
            bool rtn = true;

            for (int i = offset; nPlaces > 0; nPlaces--, i++)
            {
                if (c[i] != v[i - offset])
                {
                    rtn = false;
                    break;
                }
            }

            return rtn;
        }

        long CharsToInt64(byte[] c, int offset, int nPlaces, int nBase)
        {
            long rtn = 0;

            if (c.Length != 0)
            {
                // Parsing stops after nPlaces digits or at the first byte that is not 0-9, A-F or
                // a-f, such as the NUL or space that ends a tar numeric field.
                for (int i = offset; nPlaces > 0 && ((c[i] >= '0' && c[i] <= '9') || (c[i] >= 'A' && c[i] <= 'F') || (c[i] >= 'a' && c[i] <= 'f')); i++, nPlaces--)
                {
                    rtn *= nBase;
                    rtn += (c[i] >= '0' && c[i] <= '9') ? (c[i] - '0') : ((c[i] >= 'A' && c[i] <= 'F') ? (c[i] - 'A' + 0xA) : (c[i] - 'a' + 0xA));
                }
            }

            return rtn;
        }
    }
}
