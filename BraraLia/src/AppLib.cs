/*
 * Turns Motorola S-record text into one flat memory image, and splits a utility file plus
 * application and calibration images into address-tagged messages for reflashing. HexFile.LoadFile
 * reads the whole text and decodes each data record with process_line. It then joins all data
 * bytes into a single MemoryPage at address 0, ignoring the addresses in the records. UtilityFile
 * reads a 24-byte big-endian header first, because its RoutineOffset, DataAddress and
 * DataBytesPerMessage drive every later read. It then cuts instructions, calibration and
 * application into messages of DataBytesPerMessage bytes, each prefixed by a 3-byte big-endian
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace BraraLia {   
    public class HexFile {
        /// <summary>
        /// Set by the parameterless constructor, or replaced by LoadFile when one of the stream or
        /// file constructors runs.
        /// </summary>
        List<MemoryPage> pages;

        public HexFile(string FileName, uint BinaryLen, byte fill)
        {
            // FileShare.Read lets other readers open the file while it is parsed, and the using
            // block closes it afterwards.
            using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                LoadFile(fs);
            }
        }

        /// <summary>
        /// The caller's stream ends up closed, because LoadFile disposes the StreamReader that
        /// wraps it.
        /// </summary>
        public HexFile(Stream file, uint BinaryLen, byte fill) {
            LoadFile(file);
        }

        public HexFile() {
            pages = new List<MemoryPage>();
        }

        public void LoadFile(Stream file)
        {
            using (StreamReader tr = new StreamReader(file)){
                try {
                    string firmwareFile = tr.ReadToEnd();
                    // Splitting on both CR and LF reads CRLF, LF and CR files alike, whatever the
                    // platform's line ending.
                    string[] lines = firmwareFile.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only decoded data bytes count here: non-S lines and non-data records add
                    // zero.
                    uint TotalLen = 0;
                    List<byte> Bytes = new List<byte>();
                    byte[] binary;
                    // load each line from the file

                    foreach (string ln in lines) {
                        // the process_line method does the actual reformatting of the lines
                        // from a motorola hexfile format to the binary
                        binary = process_line(ln);
                        if (binary.Length > 0) {
                            Bytes.AddRange(binary);
                        }
                        TotalLen += (uint)binary.Length;

                    }
                    // Discards any pages that already exist, including ones added through AddPage.
                    pages = new List<MemoryPage>();
                    // For example, two S1 lines carrying 16 and 8 data bytes give one 24-byte page
                    // at address 0; the 0xFF fill is fully overwritten by the copy below, since
                    // the page length equals the byte count.
                    pages.Add(new MemoryPage(0, TotalLen, 0xFF));
                    Bytes.ToArray().CopyTo(pages[0].Data, 0);
                }
                catch (Exception e) {
                    // Any parse failure, such as bad hex or a line too short for its Substring
                    // calls, surfaces as a plain Exception carrying only the inner message.
                    throw new Exception("Could not parse file: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Appends without checking for overlap with existing pages.
        /// </summary>
        public void AddPage(MemoryPage page) {
            pages.Add(page);
        }

        public List<MemoryPage> Pages {
            get {
                return pages;
            }
        }
        /// <summary>
        /// need to parse line, e.g.
        /// 05FFF1:513C0000 05FFF9:FE0028BB 944E4151 24
        /// </summary>
        /// <param name="ln"></param>
        /// <returns></returns>
        private byte[] process_line(string ln) {
            byte[] ret;
            uint start;
            byte data;
            // Empty lines were already removed by the split, so there is always a first character
            // to test.
            string rec = ln.Substring(0, 1);
            if (rec != "S") {
                return new byte[0];
            }
            // Characters 2 and 3 hold the record's byte count in hex, which covers address, data
            // and checksum bytes together.
            rec = ln.Substring(2, 2);
            byte numbytes = Byte.Parse(rec, System.Globalization.NumberStyles.HexNumber);
            rec = ln.Substring(1, 1);

            // The type digit goes through Convert.ToByte, so a non-digit throws and fails the
            // whole load.
            switch (Convert.ToByte(rec)) {
                case 0:
                    // Header (S0), count (S5) and termination (S7 to S9) records carry no image
                    // data and add no bytes.
                    return new byte[0];
                case 1://record is 16-bit
                    rec = ln.Substring(4, 4);
                    // Example: an S1 count of 0x13 (19) minus 2 address bytes and 1 checksum byte
                    // leaves 16 data bytes.
                    numbytes -= 3;
                    break;
                case 2://24-bit
                    rec = ln.Substring(4, 6);
                    numbytes -= 4;
                    break;
                case 3://32-bit
                    rec = ln.Substring(4, 8);
                    numbytes -= 5;
                    break;
                case 5:
                    return new byte[0];
                case 7://32-bit
                    return new byte[0];
                case 8://24-bit
                    return new byte[0];
                case 9://16-bit
                    return new byte[0];
                default:
                    return new byte[0];
            }

            ret = new byte[numbytes];
            // Skips "Sn", the two count characters and the address characters; for S1 the data
            // starts at 4 + 4 = 8.
            start = (uint)(4 + rec.Length);

            int i = 0;
            // The last data pair starts at Length - 4, so the two checksum characters are never
            // decoded. Example: a 42-character S1 line reads pairs at 8, 10 and so on up to 38,
            // which is 16 bytes, leaving the checksum at 40.
            while (start <= ln.Length - 4) {
                rec = ln.Substring((int)start, 2);
                data = Byte.Parse(rec, System.Globalization.NumberStyles.HexNumber);
                ret[i] = data;
                start += 2;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Returns the first page for which addr lies between StartAddress and StartAddress +
        /// Length, both ends included, or null when no page matches.
        /// </summary>
        private MemoryPage GetPage(uint addr) {
            foreach (MemoryPage page in pages) {
                if (addr >= page.StartAddress && addr <= (page.StartAddress + page.Length)) {
                    return page;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A fixed-size byte buffer tied to a start address. Data hands out the array itself, so
    /// callers such as LoadFile write into the page in place.
    /// </summary>
    public class MemoryPage {
        private uint start_addr;
        private byte[] data;
        private byte fill;

        public MemoryPage(uint start, uint len, byte fillByte) {
            start_addr = start;
            data = new byte[len];
            fill = fillByte;
            // A new byte array is already all zeros, so a zero fill byte needs no loop.
            if (fill != 0) {
                for (uint i = 0; i < len; i++) {
                    data[i] = fill;
                }
            }
        }

        public byte[] Data {
            get { return data; }
        }
        public uint StartAddress {
            get { return start_addr; }
        }
        public uint Length {
            get { return (uint)data.Length; }
        }
        public byte FillByte {
            get { return fill; }
        }
    }

    public class ReflashProgressEventArgs : EventArgs {
        private int _progress;

        public int Progress {
            get { return _progress; }
            set { _progress = value; }
        }

        public ReflashProgressEventArgs() {
            _progress = 0;
        }
    }


    public class UtilityFile {
        private const bool FilesAreBinary = true;

        private UtilityFile.Header m_Header;
        /// <summary>
        /// The application and calibration lists stay null when the matching stream was not given
        /// to the constructor.
        /// </summary>
        private List<byte[]> m_Application;
        private List<byte[]> m_Calibration;
        private List<byte[]> m_ProgrammingInstructions;

        public List<byte[]> Application {
            get { return m_Application; }
        }

        /// <summary>
        /// Access to the list of calibration images to reflash with
        /// </summary>
        public List<byte[]> Calibration {
            get { return m_Calibration; }
        }

        /// <summary>
        /// Access to the list of programming instructions to use for the upgrade.
        /// These are the utility 'opcodes'
        /// </summary>
        public List<byte[]> ProgrammingInstructions {
            get { return m_ProgrammingInstructions; }
        }

        public Header UtilityHeader {
            get { return m_Header; }
        }

        /// <summary>
        /// Construct a new UtilityFile class object. The utility file controls the specifics of the re-flash process with respect
        /// to the speed, timing, CRC and security checks. The application (and/or calibration) file(s) are also opened and
        /// constructed in such a way that the reprogramming tool can iterate and reprogram the ECU.
        /// </summary>
        /// <param name="p_utilityFile"></param>
        /// <param name="p_applicationFile"></param>
        public UtilityFile(Stream p_utilityFile, Stream p_applicationFile, Stream p_calibrationFile) {

            // Needs the utility stream and at least one of the application or calibration streams.
            if (p_utilityFile == null || (p_applicationFile == null && p_calibrationFile == null)) {
                throw new Exception("A valid utility file and a valid application or calibration file must be specified");
            }
            Stream fs = p_utilityFile;
            // The header must be read first, because every later reader divides by its
            // DataBytesPerMessage. The instruction reader also uses its RoutineOffset and
            // DataAddress.
            readHeader(fs);
            readProgrammingInstructions(fs);
            if (p_calibrationFile != null) {
                readCalibration(p_calibrationFile);
            }
            if (p_applicationFile != null) {
                readApplication(p_applicationFile);
            }
            // Only the utility stream is closed here; the calibration and application streams are
            // closed inside their own readers.
            fs.Close();
        }

        private void readProgrammingInstructions(Stream p_fs) {
            // The section's two-byte big-endian length sits 4 bytes past RoutineOffset, and the
            // instruction bytes follow it directly.
            p_fs.Seek(m_Header.RoutineOffset + 4, SeekOrigin.Begin);
            //get the length of the section
            ushort lLength = (ushort)p_fs.ReadByte();
            lLength = (ushort)((lLength << 8) | p_fs.ReadByte());
            m_ProgrammingInstructions = new List<byte[]>();
            // Integer division: a length of 100 with 32 bytes per message gives 3 instructions,
            // and the last 4 bytes are not read.
            int lInstructionCount = lLength / m_Header.DataBytesPerMessage;
            uint address = m_Header.DataAddress;
            for (int i = 0; i < lInstructionCount; i++) {
                // Layout is 3 address bytes, most significant first, then the data; a DataAddress
                // of 0x001000 becomes 00 10 00. Only the low 24 bits of the address go into the
                // prefix.
                byte[] buffer = new byte[m_Header.DataBytesPerMessage + 3];
                buffer[2] = (byte)(address & 0xFF);
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[0] = (byte)((address >> 16) & 0xFF);
                p_fs.Read(buffer, 3, m_Header.DataBytesPerMessage);
                m_ProgrammingInstructions.Add(buffer);
                address += m_Header.DataBytesPerMessage;
            }
        }

        private void readApplication(Stream p_appFile) {
            m_Application = new List<byte[]>();

            Stream fs = p_appFile;
            // As in the calibration reader, a partial tail goes out as a shorter final message.
            int lMessageCount = (int)(fs.Length / m_Header.DataBytesPerMessage);
            // Application messages are tagged from this fixed start address, not from the header's
            // DataAddress.
            uint address = 0xC08000;
            // Example: a 1000-byte image with 32 bytes per message gives 31 whole messages. The
            // remainder of 8 becomes a final 11-byte buffer at 0xC08000 + 992 = 0xC083E0.
            int lRemainder = (int)(fs.Length % m_Header.DataBytesPerMessage);
            //read out all the whole messages
            for (int i = 0; i < lMessageCount; i++) {
                byte[] buffer = new byte[m_Header.DataBytesPerMessage + 3];
                buffer[2] = (byte)(address & 0xFF);
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[0] = (byte)((address >> 16) & 0xFF);
                fs.Read(buffer, 3, m_Header.DataBytesPerMessage);
                m_Application.Add(buffer);
                address += m_Header.DataBytesPerMessage;
            }
            // now get the partial message
            if (lRemainder > 0) {
                byte[] buffer = new byte[lRemainder + 3];
                buffer[2] = (byte)(address & 0xFF);
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[0] = (byte)((address >> 16) & 0xFF);
                fs.Read(buffer, 3, lRemainder);
                m_Application.Add(buffer);
            }
            fs.Close();
        }

        private void readCalibration(Stream p_file) {
            m_Calibration = new List<byte[]>();

            Stream fs = p_file;
            int lMessageCount = (int)(fs.Length / m_Header.DataBytesPerMessage);
            // Calibration messages are tagged from their own fixed start address, separate from
            // the application's.
            uint address = 0xc05000;
            int lRemainder = (int)(fs.Length % m_Header.DataBytesPerMessage);
            // read out all the whole messages
            for (int i = 0; i < lMessageCount; i++) {
                byte[] buffer = new byte[m_Header.DataBytesPerMessage + 3];
                buffer[2] = (byte)(address & 0xFF);
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[0] = (byte)((address >> 16) & 0xFF);
                fs.Read(buffer, 3, m_Header.DataBytesPerMessage);
                m_Calibration.Add(buffer);
                address += m_Header.DataBytesPerMessage;
            }
            // now get the partial message
            if (lRemainder > 0) {
                byte[] buffer = new byte[lRemainder + 3];
                buffer[2] = (byte)(address & 0xFF);
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[0] = (byte)((address >> 16) & 0xFF);
                fs.Read(buffer, 3, lRemainder);
                m_Calibration.Add(buffer);
            }
            fs.Close();
        }

        private void readHeader(Stream p_fs) {
            m_Header = new UtilityFile.Header();
            byte[] buffArray = new byte[256];

            // Pins the header object so its address can be taken. The 24 bytes read are copied
            // straight into its memory and then read back as a Header.
            GCHandle h = GCHandle.Alloc(m_Header, GCHandleType.Pinned);
            p_fs.Read(buffArray, 0, 24);
            Marshal.Copy(buffArray, 0, h.AddrOfPinnedObject(), 24);

            m_Header = (UtilityFile.Header)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(UtilityFile.Header));
            h.Free();
            //FlipEndianness
            m_Header = (UtilityFile.Header)EndianFlip(m_Header);
            // This guard stops a division by zero in the readers that run after the header.
            if (m_Header.DataBytesPerMessage == 0) {
                throw new Exception("Invalid utility file. The number of bytes per message is indicated as zero");
            }
        }

        /// <summary>
        /// Swaps the byte order of every UInt16 and UInt32 instance field through reflection, for
        /// example 0x1234 to 0x3412. Header is a class, so SetValue changes the same instance that
        /// is returned. The swap runs whatever the host byte order is.
        /// </summary>
        private static object EndianFlip(object oObject) {
            // Use reflection to get the type of the class
            Type type = oObject.GetType();

            // Iterate through all the fields of the class.
            FieldInfo[] finfo = type.GetFields(BindingFlags.Instance |
            BindingFlags.NonPublic | BindingFlags.Public);
            string fType;
            // Endian flip all the fields
            for (int i = finfo.GetLowerBound(0); i <= finfo.GetUpperBound(0); i++) {
                fType = finfo[i].FieldType.FullName;
                // The full type name is compared case-insensitively; fields of any other type are
                // left unchanged.
                if (String.Compare(fType, "System.UInt16", true) == 0) {
                    ushort v = (ushort)finfo[i].GetValue(oObject);
                    v = (ushort)((((v & 0x00ff) << 8) + ((v & 0xff00) >> 8)));
                    finfo[i].SetValue(oObject, v);
                } else if (String.Compare(fType, "System.UInt32", true) == 0) {
                    uint v = (uint)finfo[i].GetValue(oObject);
                    // Example: 0x00C08000 becomes 0x0080C000.
                    v = ((v & 0x000000ff) << 24) + ((v & 0x0000ff00) << 8) +
                    ((v & 0x00ff0000) >> 8) + ((v & 0xff000000) >> 24);
                    finfo[i].SetValue(oObject, v);
                }
            }
            return oObject;
        }

        /// <summary>
        /// Internal structure of the utility file header, as per Motorola document number
        /// 68HC12BUTLUG, January 23,2001, Version 2.20
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
        public class Header {
            /// <summary>
            /// CheckSUM for the next fields.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 CheckSum;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 ModuleId;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 PartNumber;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 FileDesignLevel;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 HeaderType;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 InterpreterType;
            /// <summary>
            /// readProgrammingInstructions seeks to this offset plus 4 to find the instruction
            /// section's length.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 RoutineOffset;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 AddressingType;
            /// <summary>
            /// The first instruction message is tagged with this address, and each later one adds
            /// DataBytesPerMessage.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 DataAddress;
            /// <summary>
            /// With Pack = 1 the fields sit at offsets 0, 2, 4, 8, 10, 12, 14, 16, 18 and 22,
            /// ending at byte 24 to match the 24 bytes readHeader copies.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 DataBytesPerMessage;
        }
    }
}
