/*
 * Extracts the embedded signature block from a Windows PE file on disk. It returns the bytes that
 * follow the WIN_CERTIFICATE header, or an empty array when the file has no such block.
 * GetSecurityData walks the headers in file order: DOS header, NT signature, file header, then the
 * 32- or 64-bit optional header. FromBinaryReader takes each read from the stream's current
 * position, so every Seek and read must stay in that sequence. The structs mirror the on-disk
 * layouts so they can be marshalled straight from raw bytes. Files that are not PE images yield an
 * empty array, while a PE image with inconsistent header or certificate data throws
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime;

namespace GalteRo
{
    /// <summary>
    /// Holds no state; GetSecurityData opens and disposes its own FileStream on every call.
    /// </summary>
    static class PeParser
    {
        /// <summary>
        /// These values are compared against raw little-endian fields read from the file; the two
        /// magic constants tell a 32-bit optional header from a 64-bit one.
        /// </summary>
        private const ushort IMAGE_DOS_SIGNATURE = 0x5A4D;        // MZ
        private const uint IMAGE_NT_SIGNATURE = 0x00004550;       // PE00
        private const ushort IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b;
        private const ushort IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b;
        private const ushort IMAGE_FILE_32BIT_MACHINE = 0x0100;

        /// <summary>
        /// One eight-byte data-directory entry. For the certificate table the PE format stores a
        /// file offset rather than an RVA in VirtualAddress, which is why GetSecurityData seeks to
        /// it directly.
        /// </summary>
        struct IMAGE_DATA_DIRECTORY
        {
            public UInt32 VirtualAddress;
            public UInt32 Size;
        }

        /// <summary>
        /// Thirty UInt16 fields followed by e_lfanew give 64 bytes in sequential layout, placing
        /// e_lfanew at offset 60, where the format keeps the pointer to the NT headers.
        /// </summary>
        struct IMAGE_DOS_HEADER
        {      // DOS .EXE header
            public UInt16 e_magic;              // Magic number
            public UInt16 e_cblp;               // Bytes on last page of file
            public UInt16 e_cp;                 // Pages in file
            public UInt16 e_crlc;               // Relocations
            public UInt16 e_cparhdr;            // Size of header in paragraphs
            public UInt16 e_minalloc;           // Minimum extra paragraphs needed
            public UInt16 e_maxalloc;           // Maximum extra paragraphs needed
            public UInt16 e_ss;                 // Initial (relative) SS value
            public UInt16 e_sp;                 // Initial SP value
            public UInt16 e_csum;               // Checksum
            public UInt16 e_ip;                 // Initial IP value
            public UInt16 e_cs;                 // Initial (relative) CS value
            public UInt16 e_lfarlc;             // File address of relocation table
            public UInt16 e_ovno;               // Overlay number
            public UInt16 e_res_0;              // Reserved words
            public UInt16 e_res_1;              // Reserved words
            public UInt16 e_res_2;              // Reserved words
            public UInt16 e_res_3;              // Reserved words
            public UInt16 e_oemid;              // OEM identifier (for e_oeminfo)
            public UInt16 e_oeminfo;            // OEM information; e_oemid specific
            public UInt16 e_res2_0;             // Reserved words
            public UInt16 e_res2_1;             // Reserved words
            public UInt16 e_res2_2;             // Reserved words
            public UInt16 e_res2_3;             // Reserved words
            public UInt16 e_res2_4;             // Reserved words
            public UInt16 e_res2_5;             // Reserved words
            public UInt16 e_res2_6;             // Reserved words
            public UInt16 e_res2_7;             // Reserved words
            public UInt16 e_res2_8;             // Reserved words
            public UInt16 e_res2_9;             // Reserved words
            public UInt32 e_lfanew;             // File address of new exe header
        }


        /// <summary>
        /// Twenty bytes with Pack = 1. It is read right after the four-byte NT signature and leaves
        /// the stream at the start of the optional header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// Only these two revisions are accepted; any other wRevision makes GetSecurityData throw.
        /// </summary>
        enum CertRevision : ushort
        {
            kWinCertRevision_1_0 = 0x0100,		// Version 1, legacy version of the Win_Certificate structure.
                                            // It is supported only for purposes of verifying legacy Authenticode
                                            // signatures.
            kWinCertRevision_2 = 0x0200,		// Version 2 is the current version of the Win_Certificate
                                            // structure.
        }

        /// <summary>
        /// Any other wCertificateType makes GetSecurityData throw; the types marked "Not Supported"
        /// still pass the check, and their bytes are returned as read.
        /// </summary>
        enum CertType : ushort
        {
            kWinCertType_X509 = 0x0001,	// bCertificate contains an X. 509 Certificate
                                        // Not Supported
            kWinCertType_SIGNED_DATA = 0x0002,	// bCertificate contains a PKCS#7 SignedData structure
            kWinCertType_PKCS1_SIGN = 0x0009,	// bCertificate contains a PKCS- 1 RSA Signature
                                              // Not Supported
        }

        /// <summary>
        /// 224 bytes with Pack = 1: 96 bytes of fixed fields, then sixteen eight-byte directories,
        /// so CertificateTable sits at offset 128 of this header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct IMAGE_OPTIONAL_HEADER32
        {
            //
            // Standard fields.
            //

            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            public uint BaseOfData;

            //
            // NT additional fields.
            //

            public uint ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public uint SizeOfStackReserve;
            public uint SizeOfStackCommit;
            public uint SizeOfHeapReserve;
            public uint SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;

            // WINNT.H defines this with just 16 Entries
            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        /// <summary>
        /// 240 bytes. Compared with the 32-bit layout it has no BaseOfData and widens ImageBase and
        /// the four stack and heap sizes to ulong. This moves the directories to offset 112 and
        /// CertificateTable to offset 144.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct IMAGE_OPTIONAL_HEADER64
        {
            //
            // Standard fields.
            //

            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;

            //
            // NT additional fields.
            //

            public ulong ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public ulong SizeOfStackReserve;
            public ulong SizeOfStackCommit;
            public ulong SizeOfHeapReserve;
            public ulong SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        /// <summary>
        /// Eight-byte header in front of the signature payload. dwLength counts this header plus
        /// the payload, so the header's marshalled size is subtracted from it to size the result.
        /// </summary>
        struct WIN_CERTIFICATE
        {
            public UInt32 dwLength;
            public CertRevision wRevision;
            public CertType wCertificateType;
        }

        /// <summary>
        /// An empty result means no DOS signature, no NT signature, or a zero certificate
        /// directory. InvalidDataException means a wrong optional-header magic, or a certificate
        /// header whose revision, type or length fails the checks. Opening the file can itself
        /// throw.
        /// </summary>
        public static byte[] GetSecurityData(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Load DOS header
                IMAGE_DOS_HEADER dosHeader = FromBinaryReader<IMAGE_DOS_HEADER>(fs);

                // A file shorter than the DOS header still yields a structure, with zeros where
                // bytes were missing, so this comparison is what rejects it.
                if (dosHeader.e_magic != IMAGE_DOS_SIGNATURE)
                {
                    return new byte[0];
                }

                // Load NT header
                fs.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);
                // The NT signature must sit exactly at e_lfanew; the file header and optional
                // header are then read back to back with no seek between them.
                UInt32 ntHeadersSignature = FromBinaryReader<UInt32>(fs);

                if (ntHeadersSignature != IMAGE_NT_SIGNATURE)
                {
                    return new byte[0]; 
                }

                IMAGE_FILE_HEADER fileHeader = FromBinaryReader<IMAGE_FILE_HEADER>(fs);

                IMAGE_DATA_DIRECTORY certDir;


                // The optional header's Magic picks the layout; it is peeked and the stream moved
                // back. A Magic that is neither value fails the 64-bit check and throws.
                ushort optionalMagic = FromBinaryReader<UInt16>(fs);
                fs.Seek(-sizeof(ushort), SeekOrigin.Current);
                if (optionalMagic == IMAGE_NT_OPTIONAL_HDR32_MAGIC)
                {
                    // Read optional header
                    IMAGE_OPTIONAL_HEADER32 optionalHeader = FromBinaryReader<IMAGE_OPTIONAL_HEADER32>(fs);

                    if (optionalHeader.Magic != IMAGE_NT_OPTIONAL_HDR32_MAGIC)
                    {
                        throw new InvalidDataException("IMAGE_OPTIONAL_HEADER32 has a wrong magic");
                    }
                    
                    certDir = optionalHeader.CertificateTable;
                }
                else
                {
                    // Read optional header
                    IMAGE_OPTIONAL_HEADER64 optionalHeader = FromBinaryReader<IMAGE_OPTIONAL_HEADER64>(fs);
                    
                    if (optionalHeader.Magic != IMAGE_NT_OPTIONAL_HDR64_MAGIC)
                    {
                        throw new InvalidDataException("IMAGE_NT_OPTIONAL_HDR64_MAGIC has a wrong magic");
                    }

                    certDir = optionalHeader.CertificateTable;
                }

                // A zero in either field means the image carries no signature, which is reported
                // as an empty array rather than an error.
                if (certDir.Size == 0 ||
                    certDir.VirtualAddress == 0)
                {
                    return new byte[0];
                }

                // The header read at this offset is validated before any payload is read.
                fs.Seek(certDir.VirtualAddress, SeekOrigin.Begin);
                WIN_CERTIFICATE cert = FromBinaryReader<WIN_CERTIFICATE>(fs);

                if (CertRevision.kWinCertRevision_1_0 != cert.wRevision &&
                    CertRevision.kWinCertRevision_2 != cert.wRevision)
                {
                    throw new InvalidDataException("Wrong certificate revision");
                }

                if (CertType.kWinCertType_X509 != cert.wCertificateType &&
                    CertType.kWinCertType_SIGNED_DATA != cert.wCertificateType &&
                    CertType.kWinCertType_PKCS1_SIGN != cert.wCertificateType)
                {
                    throw new InvalidDataException("Wrong certificate type");
                }

                // Marshal.SizeOf gives 8 here (4 + 2 + 2), so a dwLength of 4096 yields a
                // 4088-byte payload.
                int certHeaderSize = Marshal.SizeOf(typeof(WIN_CERTIFICATE));

                // Three bounds apply: dwLength must cover at least the header, must not exceed the
                // directory's Size, and the payload must fit in the bytes left after the header.
                // Example: dwLength 4096, Size 4096 and 3000 bytes remaining fails the third test.
                if (cert.dwLength < certHeaderSize ||
                    cert.dwLength > certDir.Size ||
                    cert.dwLength - certHeaderSize > fs.Length - fs.Position)
                {
                    throw new InvalidDataException("Wrong certificate length");
                }

                var byteCert = new byte[cert.dwLength - certHeaderSize];

                fs.Read(byteCert, 0, byteCert.Length);

                return byteCert;
            }
        }

        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes from the current position and advances the stream by them;
        /// GetSecurityData relies on that advance to read consecutive headers without seeking.
        /// </summary>
        static T FromBinaryReader<T>(FileStream stream)
        {
            // The array starts zeroed, so if fewer bytes remain than the structure needs, its
            // missing tail reads as zero.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];

            stream.Read(bytes, 0, bytes.Length);

            // Pin the managed memory while, copy it out the data, then unpin it
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // The array is pinned only for the copy; PtrToStructure produces a separate value, so
            // the handle can be freed straight after.
            T theStructure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();

            return theStructure;
        }
    }
}
