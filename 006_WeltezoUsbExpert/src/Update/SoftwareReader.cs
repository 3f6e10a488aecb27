/*
 * Base for line-by-line readers of update files. Open wraps an existing file in a StreamReader
 * that subclasses share and resets Position. Subclasses implement ReadLine to return each record's
 * address, record code and data. Close releases the reader.
 */
using System.IO;
using System.Globalization;

namespace Weltezo.UsbExpert.Update
{
    public abstract class SoftwareReader
    {
        protected StreamReader hexFile;
        protected int addressOffset;

        private int position;

        public abstract bool ReadLine(out int address, out int recordCode, out byte[] data);

        public virtual bool Open(string Filename)
        {
            FileInfo file;

            file = new FileInfo(Filename);

            // A missing file returns false and leaves hexFile as it was.
            if (file.Exists)
            {
                hexFile = new StreamReader(Filename);

                Position = 0;

            }
            else
            {
                return false;
            }

            return true;
        }

        public virtual void Close()
        {
            //Close the stream
            if (hexFile != null) hexFile.Close();
        }

        public int Position
        {
            get { return position; }
            protected set { position = value; }
        }

        public int Length
        {
            get
            {
                // Byte length of the underlying file, so Open must have succeeded first.
                return (int)hexFile.BaseStream.Length;
            }
        }

        public static byte[] HexStringToByteArray(string HexString)
        {
            byte[] retVal;

            // Two characters make one byte: "1A2B" gives {0x1A, 0x2B}. An odd trailing character
            // is dropped, so "ABC" gives {0xAB}.
            int numBytes = HexString.Length / 2;
            retVal = new byte[HexString.Length / 2];
            for (int i = 0; i < numBytes; i++)
            {
                retVal[i] = byte.Parse(HexString.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return retVal;
        }
    }
}
