/*
 * Converts between the driver's kernel-side request and rule structures and the service's
 * user-side event and rule objects. Each toUser overload builds one user event from one kernel
 * request: device paths become drive-letter or UNC form, SIDs become account names, and raw
 * certificate blobs become X509 collections plus PEM text. toUser also fills a TL digest when the
 * driver sent an all-zero one. Each toKernel overload goes the other way: drive-letter and UNC
 * paths become device paths, account names become SIDs, and rule lists become semicolon-joined
 * strings with index-aligned operation arrays. The conversions that need lookups share one
 * SIDHelper field and the private path and certificate helpers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Security.AccessControl;
using System.Net;
using CALTADEX.Service.Common;
using static GalteRo.EvroRiaApi;
using DriverApi;
using DriverApi.Kernel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DriverApi.User.Main;
using KernelOperationResult = DriverApi.Kernel.OperationResult;
using UserOperationResult = GalteRo.EvroRiaApi.OperationResult;
using Tribool = DriverApi.Kernel.Tribool;
using CALTADEX.Service.Utilities;
using System.Security.Principal;

namespace GalteRo
{
    /// <summary>
    /// Holds no state apart from the _sidCache field declared further down, so the mapping methods
    /// depend only on their input, that helper and the live drive mappings.
    /// </summary>
    class ObjectMapper
    {	
		/// <summary>
		/// Builds the TL digest from the driver's begin and end digests. Files of 1,024,000 bytes
		/// or less, and any call whose md5Begin is all zero bytes, get md5Begin back unchanged.
		/// Larger files get an MD5 over ASCII text built from both digests and the size.
		/// </summary>
		private byte[] toTLDigest(byte[] md5Begin, byte[] md5End, long fsLength)
		{
			if ((fsLength <= 1024000L) || md5Begin.All(x => x == 0x00))
				return md5Begin;

			// BitConverter gives uppercase byte pairs joined by hyphens, e.g. {0xAB,0x01} becomes
			// "AB-01". Dropping the hyphens leaves "AB01", so a 16-byte digest becomes 32 hex
			// characters.
			string s1 = BitConverter.ToString(md5Begin).Replace("-", "");
			string s2 = BitConverter.ToString(md5End).Replace("-", "");
			// The size is appended in decimal, so for a 2,000,000-byte file with 16-byte digests
			// the hashed text is 32 + 32 + 7 = 71 ASCII characters. Changing the casing, order or
			// number format would change every resulting digest.
			string digest = s1 + s2 + fsLength.ToString();
			using (var md5 = MD5.Create())
				return md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(digest));
		}
		
        /// <summary>
        /// Copies the volume fields one to one. The bus type is a numeric enum cast, so the two
        /// BusType enums must keep matching values.
        /// </summary>
        public EvroRiaApi.OnVolumeArrivedData toUser(DriverApi.Kernel.OnVolumeArrivedRequest input)
        {
            return new EvroRiaApi.OnVolumeArrivedData() {
                DiskSize = input.DiskSize,
                DiskSerialNumber = input.DiskSerialNumber,
                DeviceSerialNumber = input.DeviceSerialNumber,
                DiskPath = input.DiskPath,
                VendorName = input.VendorName,
                ProductName = input.ProductName,
                FileSystemLabel = input.FileSystemLabel,
                FileSystemSerialNumber = input.FileSystemSerialNumber,
                DiskBusType = (EvroRiaApi.BusType)input.DiskBusType,
            };
        }

        /// <summary>
        /// TimeStamp is a Windows FILETIME that DateTime.FromFileTime turns into local time. The
        /// process path goes through kernelPathToUserPath, so it comes back lowercased and in
        /// drive-letter or UNC form.
        /// </summary>
        public EvroRiaApi.OnErrorMessageData toUser(DriverApi.Kernel.OnErrorMessageRequest input)
        {
            return new EvroRiaApi.OnErrorMessageData() {
                TimeStamp = DateTime.FromFileTime(input.TimeStamp),
                ProcessName = kernelPathToUserPath(input.ProcessPath),
                ProcessId = input.ProcessId,
                ThreadId = input.ThreadId,
                FunctionName = input.FunctionName,
                Line = input.Line,
                Message = input.Message,
                Status = input.Status,
            };
        }

        /// <summary>
        /// Both the reading process path and the clipboard owner path are converted to user form.
        /// UserName is whatever SIDHelper returns for the reader's SID.
        /// </summary>
        public EvroRiaApi.OnClipboardReadData toUser(DriverApi.Kernel.OnClipboardReadRequest input)
        {
            return new EvroRiaApi.OnClipboardReadData() {
                Format = input.Format,
                ProcessId = input.ProcessId,
                ProcessPath = kernelPathToUserPath(input.ProcessPath),
                OwnerProcessId = input.OwnerProcessId,
                OwnerProcessPath = kernelPathToUserPath(input.OwnerProcessPath),
		UserName = _sidCache.GetSidFriendlyName(input.UserSid),
            };
        }

        /// <summary>
        /// ProcessPath is only lowercased, not converted from device form, unlike the creator and
        /// requestor paths; a null ProcessPath throws here.
        /// </summary>
        public EvroRiaApi.OnElevationConsentData toUser(DriverApi.Kernel.OnElevationConsentV16Request input)
        {
            // TLDigest is the driver's value when it has any non-zero byte; otherwise toTLDigest
            // derives it from the begin and end digests and FileSize.
            EvroRiaApi.OnElevationConsentData consent = new EvroRiaApi.OnElevationConsentData() {
                ProcessPath = input.ProcessPath.ToLower(),
                CommandLine = input.CommandLine,
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                IsAdmin = input.IsAdmin,
                CoreFile = input.CoreFile,
                FileSize = input.FileSize,
		TLDigest = input.TLDigest.Any(x => (x != 0x00)) ? input.TLDigest : toTLDigest(input.TLDigestBegin, input.TLDigestEnd, input.FileSize),
                MD5Digest	= input.MD5Digest,
                SHA1Digest	= input.SHA1Digest,
                SHA256Digest= input.SHA256Digest,
                CreatorProcessPath = kernelPathToUserPath(input.CreatorProcessPath),
                RequestorProcessPath = kernelPathToUserPath(input.RequestorProcessPath),
                RequestorProcessId = input.RequestorProcessId,
                CreatedBySelf = input.CreatedBySelf,
            };
            // Certificates and PEM text are filled only when the driver attached certificate data;
            // otherwise those properties keep the user type's defaults.
            if (input.CertSize != 0) {
                consent.Certificates = dataToCertificateCollection(input.CertData);
                consent.PemCerts = certificateCollectionToPEM(consent.Certificates);
                // A DigestMismatch of 0 leaves the property at its default. Any other value
                // becomes true unless it equals Tribool.kFalse, including values outside the named
                // members.
                if (input.DigestMismatch != 0)
                    consent.DigestMismatch = input.DigestMismatch != Tribool.kFalse;
            }
            return consent;
        }
        
        /// <summary>
        /// Same mapping as the OnElevationConsentV16Request overload, plus the user's request text
        /// and email. The TLDigest, certificate and DigestMismatch rules are identical, so a change
        /// to one overload usually belongs in both.
        /// </summary>
        public EvroRiaApi.OnElevationConsentUserRequestData toUser(DriverApi.Kernel.OnElevationConsentUserRequestV23 input)
        {
            EvroRiaApi.OnElevationConsentUserRequestData consent = new EvroRiaApi.OnElevationConsentUserRequestData() {
                ProcessPath = input.ProcessPath.ToLower(),
                CommandLine = input.CommandLine,
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                IsAdmin = input.IsAdmin,
                CoreFile = input.CoreFile,
                FileSize = input.FileSize,
		TLDigest = input.TLDigest.Any(x => (x != 0x00)) ? input.TLDigest : toTLDigest(input.TLDigestBegin, input.TLDigestEnd, input.FileSize),
                MD5Digest	= input.MD5Digest,
                SHA1Digest	= input.SHA1Digest,
                SHA256Digest= input.SHA256Digest,
                CreatorProcessPath = kernelPathToUserPath(input.CreatorProcessPath),
                RequestorProcessPath = kernelPathToUserPath(input.RequestorProcessPath),
                RequestorProcessId = input.RequestorProcessId,
                CreatedBySelf = input.CreatedBySelf,
                UserRequest = input.UserRequest,
                UserEmail = input.UserEmail,
            };
            if (input.CertSize != 0) {
                consent.Certificates = dataToCertificateCollection(input.CertData);
                consent.PemCerts = certificateCollectionToPEM(consent.Certificates);
                if (input.DigestMismatch != 0)
                    consent.DigestMismatch = input.DigestMismatch != Tribool.kFalse;
            }
            return consent;
        }

        /// <summary>
        /// Carries the script content as received; only the SID is translated.
        /// </summary>
        public EvroRiaApi.OnScriptExecutedData toUser(DriverApi.Kernel.OnScriptExecutedRequest input)
        {
            return new EvroRiaApi.OnScriptExecutedData() {
                ProcessId = input.ProcessId,
		        UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                Content = input.Content,
            };
        }

        /// <summary>
        /// Builds a file-operation event in layers. Fields and the TL digest come first, then
        /// either a security descriptor or the file's attached certificates, then the acting
        /// process's certificates. Last, when the driver passed a client token, the file's
        /// signature is checked as that client, which can replace the certificates found earlier.
        /// </summary>
        public EvroRiaApi.OnFileOperationData toUser(DriverApi.Kernel.OnFileOperatedV24Request input)
        {
            EvroRiaApi.OnFileOperationData fileOperation = new EvroRiaApi.OnFileOperationData() {
                FilePath = kernelPathToUserPath(input.OpenFilePath),
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                ProcessName = kernelPathToUserPath(input.ProcessPath),
                ProcessId = input.ProcessId,
                FileSize = input.FileSize,
                Operation = (CALTADEX.Service.Common.OperationType)input.OperationFlags,
                DiskSerialNumber = input.DiskSerialNumber,
                DeviceSerialNumber = input.DeviceSerialNumber,
                DiskBusType = (EvroRiaApi.BusType)input.DiskBusType,
                RemotePresence = input.RemotePresence,
                CoreFile = input.CoreFile,
                CreatedBySelf = input.CreatedBySelf,
                CreatorProcessPath = kernelPathToUserPath(input.CreatorProcessPath),
                TLDigest = input.TLDigest.Any(x => (x != 0x00)) ? input.TLDigest : toTLDigest(input.TLDigestBegin, input.TLDigestEnd, input.FileSize),
                MD5Digest	= input.MD5Digest,
                SHA1Digest	= input.SHA1Digest,
                SHA256Digest= input.SHA256Digest,
                CmdLine = input.CmdLine,
                ProcessTLDigest       = input.ProcessTLDigest,
                ProcessMD5Digest      = input.ProcessMD5Digest,
                ProcessSHA1Digest     = input.ProcessSHA1Digest,
                ProcessSHA256Digest   = input.ProcessSHA256Digest,
                ProcessFileSize       = input.ProcessFileSize,
                ProcessDiskBusType    = (EvroRiaApi.BusType)input.ProcessDiskBusType,
            };
            // The cast keeps the raw flag bits, so this branch runs only when the whole value
            // equals SetSecurity. Data is then parsed as a binary security descriptor and stored
            // as SDDL covering all sections.
            if (fileOperation.Operation == CALTADEX.Service.Common.OperationType.SetSecurity) {
                RawSecurityDescriptor sd = new RawSecurityDescriptor((byte[])input.Data, 0);
                fileOperation.SecurityDescriptor = sd.GetSddlForm(AccessControlSections.All);
            } else if (input.DataSize != 0) {
                // For any other operation, a non-empty Data buffer is parsed as certificates; a
                // parse failure yields an empty collection rather than an exception.
                fileOperation.Certificates = dataToCertificateCollection((byte[])input.Data);
                fileOperation.PemCerts = certificateCollectionToPEM(fileOperation.Certificates);
                if (input.DigestMismatch != 0)
                    fileOperation.DigestMismatch = input.DigestMismatch != Tribool.kFalse;
            }
            // Certificates of the process performing the operation are kept apart from the file's
            // own certificates.
            if (input.ProcessDataSize != 0) {
                fileOperation.ProcessCertificates = dataToCertificateCollection((byte[])input.ProcessData);
                fileOperation.ProcessPemCerts = certificateCollectionToPEM(fileOperation.ProcessCertificates);
            }
            // A non-zero ClientToken is used as a token handle. The signature is read while
            // impersonating that token, so the file is opened with the client's rights.
            if (input.ClientToken != 0) {
                using (WindowsIdentity ident = new WindowsIdentity((IntPtr)(long)input.ClientToken)) {
                    // Disposing the impersonation context at the end of this block restores the
                    // thread's previous identity, including on the early return below.
                    using (ident.Impersonate()) {
                        MsiCertContext msiCertContext;
                        int result;
                        // Passes the converted user path with flag value 1. A return of 0 means
                        // success and yields a signer certificate context that must be disposed.
                        result = WinApi.MsiGetFileSignatureInformationW(fileOperation.FilePath, 1, out msiCertContext, IntPtr.Zero, IntPtr.Zero);
                        if (result == 0) {
                            using (msiCertContext) {
                                try {
                                    X509Certificate2Collection certificates = new X509Certificate2Collection();
                                    // Only the signer certificate from the context is used. It
                                    // replaces any collection built from Data above, and
                                    // DigestMismatch is forced to false.
                                    certificates.Add(new X509Certificate2(msiCertContext.getCertBuffer()));
                                    fileOperation.Certificates = certificates;
                                    fileOperation.PemCerts = certificateCollectionToPEM(fileOperation.Certificates);
                                    fileOperation.DigestMismatch = false;
                                    // Returning here skips the failure-code check below. If
                                    // building the certificate throws, the empty catch swallows it
                                    // and control falls through with result still 0, so the
                                    // earlier Certificates and DigestMismatch values stay.
                                    return fileOperation;
                                } catch { }
                            }
                        }
                        // This one failure code is the only result mapped; it sets DigestMismatch
                        // to true, while any other non-zero result leaves the values derived from
                        // Data untouched.
                        if (result == unchecked((int)0x80096010)) {
                            fileOperation.DigestMismatch = true;
                        }
                    }
                }
            }
            return fileOperation;
        }

        /// <summary>
        /// Uses the same TLDigest, certificate and DigestMismatch rules as the elevation consent
        /// overloads. Only the new process's TL digest may be derived; the parent's is copied as
        /// sent.
        /// </summary>
        public EvroRiaApi.OnProcessCreatedData toUser(DriverApi.Kernel.OnProcessCreatedV27Request input)
        {
            EvroRiaApi.OnProcessCreatedData createdProcess = new EvroRiaApi.OnProcessCreatedData() {
                CommandLine = input.CommandLine,
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                ProcessPath = kernelPathToUserPath(input.ProcessPath),
                ParentProcessPath = kernelPathToUserPath(input.ParentProcessPath),
                ProcessId = input.ProcessId,
                ParentProcessId = input.ParentProcessId,
                FileSize = input.FileSize,
                DiskSerialNumber = input.DiskSerialNumber,
                DeviceSerialNumber = input.DeviceSerialNumber,
                DiskBusType = (EvroRiaApi.BusType)input.DiskBusType,
                CoreFile = input.CoreFile,
                CreatedBySelf = input.CreatedBySelf,
                CreatorProcessPath = kernelPathToUserPath(input.CreatorProcessPath),
                TLDigest = input.TLDigest.Any(x => (x != 0x00)) ? input.TLDigest : toTLDigest(input.TLDigestBegin, input.TLDigestEnd, input.FileSize),
                MD5Digest	= input.MD5Digest,
                SHA1Digest	= input.SHA1Digest,
                SHA256Digest= input.SHA256Digest,
                ParentTLDigest = input.ParentTLDigest,
            };
            if (input.CertSize != 0) {
                createdProcess.Certificates = dataToCertificateCollection(input.CertData);
                createdProcess.PemCerts = certificateCollectionToPEM(createdProcess.Certificates);
                if (input.DigestMismatch != 0)
                    createdProcess.DigestMismatch = input.DigestMismatch != Tribool.kFalse;
            }
            return createdProcess;
        }

        public EvroRiaApi.OnProcessEndedData toUser(DriverApi.Kernel.OnProcessEndedRequest input)
        {
            return new EvroRiaApi.OnProcessEndedData() {
                ProcessId = input.ProcessId,
            };
        }

        /// <summary>
        /// Carries no digests or certificates. Result is a numeric cast into the user
        /// OperationResult enum, so both enums must agree by value.
        /// </summary>
        public EvroRiaApi.OnFileOperationAsyncData toUser(DriverApi.Kernel.OnFileOperatedAsyncV18Request input)
        {
            return new EvroRiaApi.OnFileOperationAsyncData() {
                FilePath = kernelPathToUserPath(input.OpenFilePath),
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                ProcessName = kernelPathToUserPath(input.ProcessPath),
                ProcessId = input.ProcessId,
                Operation = (CALTADEX.Service.Common.OperationType)input.OperationFlags,
                Result = (EvroRiaApi.OperationResult)input.Result,
                CmdLine = input.CmdLine,
            };
        }

        /// <summary>
        /// The registry path is only lowercased, not converted, and throws if null. Process digests
        /// are copied as sent, and process certificates are parsed only when ProcessDataSize is
        /// non-zero.
        /// </summary>
        public EvroRiaApi.OnRegistryOperationData toUser(DriverApi.Kernel.OnRegistryOperatedV24Request input)
        {
            var registryOperation = new EvroRiaApi.OnRegistryOperationData() {
                RegistryPath = input.RegistryPath.ToLower(),
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                ProcessName = kernelPathToUserPath(input.ProcessPath),
                ProcessId = input.ProcessId,
                Operation = (EvroRiaApi.RegistryOperationtType)input.RegistryOperation,
                ProcessTLDigest       = input.ProcessTLDigest,
                ProcessMD5Digest      = input.ProcessMD5Digest,
                ProcessSHA1Digest     = input.ProcessSHA1Digest,
                ProcessSHA256Digest   = input.ProcessSHA256Digest,
                ProcessFileSize       = input.ProcessFileSize,
                ProcessDiskBusType    = (EvroRiaApi.BusType)input.ProcessDiskBusType,
            };
            if (input.ProcessDataSize != 0) {
                registryOperation.ProcessCertificates = dataToCertificateCollection(input.ProcessData);
                registryOperation.ProcessPemCerts = certificateCollectionToPEM(registryOperation.ProcessCertificates);
            }
            return registryOperation;
        }

        /// <summary>
        /// Each endpoint comes from the Ipv4 member when its family is InterNetwork and from the
        /// Ipv6 member for every other family.
        /// </summary>
        public EvroRiaApi.OnNetworkOperationData toUser(DriverApi.Kernel.OnNetworkOperatedV24Request input)
        {
            EvroRiaApi.OnNetworkOperationData netOperation = new EvroRiaApi.OnNetworkOperationData() {
                ProcessName = kernelPathToUserPath(input.ProcessPath),
                ProcessId = input.ProcessId,
                Destination = (input.Destination.Family == System.Net.Sockets.AddressFamily.InterNetwork) ? input.Destination.Ipv4.EndPoint : input.Destination.Ipv6.EndPoint,
                Protocol = input.Protocol,
                UserName = _sidCache.GetSidFriendlyName(input.UserSid),
                Source = (input.Source.Family == System.Net.Sockets.AddressFamily.InterNetwork) ? input.Source.Ipv4.EndPoint : input.Source.Ipv6.EndPoint,
                Direction = (CALTADEX.Service.Common.Direction)input.Direction,
                DomainName = input.DomainName,
                ProcessTLDigest       = input.ProcessTLDigest,
                ProcessMD5Digest      = input.ProcessMD5Digest,
                ProcessSHA1Digest     = input.ProcessSHA1Digest,
                ProcessSHA256Digest   = input.ProcessSHA256Digest,
                ProcessFileSize       = input.ProcessFileSize,
                ProcessDiskBusType    = (EvroRiaApi.BusType)input.ProcessDiskBusType,
            };
            if (input.ProcessDataSize != 0) {
                netOperation.ProcessCertificates = dataToCertificateCollection(input.ProcessData);
                netOperation.ProcessPemCerts = certificateCollectionToPEM(netOperation.ProcessCertificates);
            }
            return netOperation;
        }

        /// <summary>
        /// Take(count) maps only the first count entries, and later entries are ignored. This
        /// request carries no size, digests or certificates, so each change gets zero size, the
        /// empty digest constants and empty collections; passing null to the certificate helpers is
        /// what produces the empty values.
        /// </summary>
        public EvroRiaApi.OnFileChangedData toUser(DriverApi.Kernel.OnFileChangedRequest input)
        {
            return new EvroRiaApi.OnFileChangedData() {
                changes = input.changes.Take(input.count).Select(
                    e => new EvroRiaApi.FileChange()
                    {
                        FilePath		= kernelPathToUserPath(e.ChangedFilePath),
                        ProcessName		= kernelPathToUserPath(e.ProcessPath),
                        UserName		= _sidCache.GetSidFriendlyName(e.UserSid),
                        FileSize		= 0,
                        TLDigest		= DriverApi.Constants.kEmptyTLDigest,                
                        MD5Digest		= DriverApi.Constants.kEmptyMD5Digest,
                        SHA1Digest		= DriverApi.Constants.kEmptySHA1Digest,
                        SHA256Digest	= DriverApi.Constants.kEmptySHA256Digest,
                        Certificates	= dataToCertificateCollection(null),
                        PemCerts		= certificateCollectionToPEM(null),
                    }
                )
            };
        }

        public EvroRiaApi.OnFileChangedData toUser(DriverApi.Kernel.OnFileChangedV4Request input)
        {
            // dataUsed is the running offset into input.data, where the certificate blobs lie back
            // to back in change order. With sizes 300, 0 and 500, the blobs start at 0, 300 and
            // 300. The offset lives outside the lazy Select, so it advances only as the result is
            // enumerated, one change at a time.
            int dataUsed = 0;
            return new EvroRiaApi.OnFileChangedData() {
                changes = input.changes.Take(input.count).Select(
                    e => {
                        // A DataSize of 0 gives an empty array, which dataToCertificateCollection
                        // turns into an empty collection. Array.Copy throws if the offset plus the
                        // size runs past the end of input.data.
                        byte[] rawCert = new byte[e.DataSize];
                        Array.Copy((Array)input.data, dataUsed, (Array)rawCert, 0, e.DataSize);
                        dataUsed += e.DataSize;                        
                        var certs = dataToCertificateCollection(rawCert);
                        // TLDigest is always derived by toTLDigest from the begin and end digests,
                        // while MD5, SHA1 and SHA256 are set to the empty constants.
                        return new EvroRiaApi.FileChange()
                        {
                            FilePath		= kernelPathToUserPath(e.ChangedFilePath),
                            ProcessName		= kernelPathToUserPath(e.ProcessPath),
                            UserName		= _sidCache.GetSidFriendlyName(e.UserSid),
                            FileSize		= e.FileSize,
                            TLDigest		= toTLDigest(e.TLDigestBegin, e.TLDigestEnd, e.FileSize),
                            MD5Digest		= DriverApi.Constants.kEmptyMD5Digest,
                            SHA1Digest		= DriverApi.Constants.kEmptySHA1Digest,
                            SHA256Digest	= DriverApi.Constants.kEmptySHA256Digest,
                            Certificates	= certs,
                            PemCerts		= certificateCollectionToPEM(certs),
                        };
                    }
                )
            };
        }
	
        /// <summary>
        /// Same offset walk as the V4 overload, with the shared fields under e.V4. Here all four
        /// digests come straight from the driver, and TLDigest is never derived.
        /// </summary>
        public EvroRiaApi.OnFileChangedData toUser(DriverApi.Kernel.OnFileChangedV14Request input)
        {
            int dataUsed = 0;
            return new EvroRiaApi.OnFileChangedData() {
                changes = input.changes.Take(input.count).Select(
                    e => {
                        byte[] rawCert = new byte[e.V4.DataSize];
                        Array.Copy((Array)input.data, dataUsed, (Array)rawCert, 0, e.V4.DataSize);
                        dataUsed += e.V4.DataSize;                        
                        var certs = dataToCertificateCollection(rawCert);
                        return new EvroRiaApi.FileChange()
                        {
                            FilePath		= kernelPathToUserPath(e.V4.ChangedFilePath),
                            ProcessName		= kernelPathToUserPath(e.V4.ProcessPath),
                            UserName		= _sidCache.GetSidFriendlyName(e.V4.UserSid),
                            FileSize		= e.V4.FileSize,
                            TLDigest		= e.TLDigest,
                            MD5Digest		= e.MD5Digest,
                            SHA1Digest		= e.SHA1Digest,
                            SHA256Digest	= e.SHA256Digest,
                            Certificates	= certs,
                            PemCerts		= certificateCollectionToPEM(certs),
                        };
                    }
                )
            };
        }

        /// <summary>
        /// timestamp is a FILETIME turned into local time; the validation result is a numeric enum
        /// cast.
        /// </summary>
        public EvroRiaApi.CoreFilesInfo toUser(DriverApi.User.Main.GetCoreFilesInfoResponse input)
        {
            return new EvroRiaApi.CoreFilesInfo() {
                Timestamp = DateTime.FromFileTime(input.timestamp),
                Count = input.count,
                Version = input.version,
                ValidationResult = (EvroRiaApi.DatabaseRulesValidationResult)input.validationResult,
            };
        }

        /// <summary>
        /// Each rule becomes its MD5 hash plus operation flags. The Select is lazy, so the SID
        /// lookup and path conversions in calculatePersistentRuleHash run when the caller
        /// enumerates the result, and again on every re-enumeration.
        /// </summary>
        public IEnumerable<DriverApi.User.Main.PersistentRule> toKernel(IEnumerable<EvroRiaApi.PersistentRule> input)
        {
            return input.Select(x => 
                new DriverApi.User.Main.PersistentRule() {
                    hash = calculatePersistentRuleHash(x),
                    operationFlags = (int)x.Operation
                }
            );
        }

        /// <summary>
        /// Converts one drive-letter or UNC path to device form through userPathToKernelPath.
        /// </summary>
        public String toKernel(String input)
        {
            return userPathToKernelPath(input);
        }

        /// <summary>
        /// Selects whether the list overload of toKernel converts each path before joining.
        /// </summary>
        public enum PathConversion {
            None = 0,
            FileSystem,
        }

        /// <summary>
        /// Joins the entries with semicolons. None joins them as given; FileSystem, and any value
        /// outside the enum, first converts each entry through userPathToKernelPath. For example,
        /// with C: on \Device\HarddiskVolume3, the list C:\a and \\srv\x becomes
        /// \Device\HarddiskVolume3\a;\device\mup\srv\x.
        /// </summary>
        public String toKernel(IEnumerable<string> input, PathConversion pathConversion = PathConversion.FileSystem)
        {
            switch (pathConversion)
            {
                case PathConversion.None:
                    return String.Join(";", input.ToArray());
                case PathConversion.FileSystem:
                    break;
            }
            return String.Join(";", input.Select(x => userPathToKernelPath(x)).ToArray());
        }

        /// <summary>
        /// patterns and operations are index-aligned: the operation at index i belongs to the i-th
        /// pattern. input is enumerated twice, so it must yield the same items in the same order
        /// each time.
        /// </summary>
        public void toKernel(IEnumerable<EvroRiaApi.PatternAndOperation> input, out String patterns, out int[] operations)
        {
            patterns = String.Join(";", input.Select(
                x => userPathToKernelPath(x.Pattern)
            ).ToArray());
            operations = input.Select(x => (int)x.Operation).ToArray();
        }

        /// <summary>
        /// Produces four index-aligned outputs: device-form patterns, device-form process paths,
        /// SIDs resolved from user names, and operation flags. input is enumerated once per output,
        /// and a null Pattern or ProcessPath throws in userPathToKernelPath.
        /// </summary>
        public void toKernel(IEnumerable<EvroRiaApi.ExcludeMonitoredRule> input, out String patterns, out string processes, out string userSids, out int[] operations)
        {
            patterns = String.Join(";", input.Select(
                x => userPathToKernelPath(x.Pattern)
            ).ToArray());
            processes = String.Join(";", input.Select(
                x => userPathToKernelPath(x.ProcessPath)
            ).ToArray());
                userSids = String.Join(";", input.Select(
                    x => _sidCache.GetSidByUserName(x.UserName)
                ).ToArray());
                operations = input.Select(x => (int)x.Operation).ToArray();
        }

        /// <summary>
        /// Same shape as the ExcludeMonitoredRule overload. File and process path patterns are
        /// converted to device form, user names become SIDs, and the four outputs line up by index.
        /// </summary>
        public void toKernel(IEnumerable<EvroRiaApi.IgnoredRule> input, out String filePathPatterns, out string processPathPatterns, out string userSids, out int[] operations)
        {
            filePathPatterns = String.Join(";", input.Select(
                x => userPathToKernelPath(x.FilePathPattern)
            ).ToArray());
            processPathPatterns = String.Join(";", input.Select(
                x => userPathToKernelPath(x.ProcessPathPattern)
            ).ToArray());
                userSids = String.Join(";", input.Select(
                    x => _sidCache.GetSidByUserName(x.UserName)
                ).ToArray());
                operations = input.Select(x => (int)x.Operation).ToArray();
        }
		
		/// <summary>
		/// A plain enum cast by numeric value, so members of the two OperationResult enums
		/// correspond by number, not by name.
		/// </summary>
		public KernelOperationResult toKernel(UserOperationResult userOperationResult)
        {
            return (KernelOperationResult)userOperationResult;
        }
		
		/// <summary>
		/// Numeric cast, so the user and kernel ElevationAction enums must keep the same values.
		/// </summary>
		public DriverApi.Kernel.ElevationAction toKernel(EvroRiaApi.ElevationAction userElevationAction)
        {
            return (DriverApi.Kernel.ElevationAction)userElevationAction;
        }

        /// <summary>
        /// One SIDHelper per mapper. It serves every SID-to-name lookup in toUser and every
        /// name-to-SID lookup in toKernel and calculatePersistentRuleHash.
        /// </summary>
        SIDHelper _sidCache = new SIDHelper();

        /// <summary>
        /// Hashes a persistent rule as MD5 over UTF-16LE text: the SID, two NUL characters, the
        /// lowercased device-form process path, two more NULs, and the lowercased device-form file
        /// path. The result is 16 bytes, and any change to the order, separators, casing or
        /// encoding changes every hash.
        /// </summary>
        private byte[] calculatePersistentRuleHash(EvroRiaApi.PersistentRule persistentRule)
        {
            string userSid = _sidCache.GetSidByUserName(persistentRule.UserName);
            // Lowercasing comes after conversion, so the device name returned by QueryDosDevice is
            // lowercased too.
            string processPath = userPathToKernelPath(persistentRule.ProcessPath).ToLower();
            string filePath = userPathToKernelPath(persistentRule.FilePath).ToLower();
            string digest = $"{userSid}\0\0{processPath}\0\0{filePath}";
            using (var md5 = MD5.Create()) {
                byte[] utf16AsBytes = System.Text.Encoding.Unicode.GetBytes(digest);
                return md5.ComputeHash(utf16AsBytes);
            }
        }

        /// <summary>
        /// Turns a user path into device form. A UNC path \\srv\share\f becomes
        /// \device\mup\srv\share\f, and a drive path C:\x becomes the drive's DOS device target
        /// plus \x, e.g. \Device\HarddiskVolume3\x. Anything else is returned unchanged, and path
        /// must not be null.
        /// </summary>
        private String userPathToKernelPath(String path)
        {
            if (path.StartsWith("\\\\"))
            {
                return "\\device\\mup\\" + path.Substring(2);
            }
            // A colon at index 1 marks a drive letter. A bare "C:" yields just the device name
            // with nothing appended.
            if (path.Length > 1 && path[1] == ':')
            {
                string drive = path[0] + ":";
                // The capacity is passed to QueryDosDevice so it knows how many characters it may
                // store.
                var deviceFile = new StringBuilder(250);
                // QueryDosDevice returns the number of characters stored, or 0 on failure.
                if (WinApi.QueryDosDevice(drive, deviceFile, deviceFile.Capacity) == 0)
                {
                    //no device associated with drive
                    return path;
                }
                // Substring(2) keeps everything after the letter and colon, including the leading
                // backslash, so the device name and the rest join without an extra separator.
                return deviceFile + path.Substring(2);
            }
            return path;
        }

        /// <summary>
        /// Turns a kernel path into lowercased user form, and every branch returns lowercase text.
        /// Null or empty gives "", and &lt;SYSTEM&gt; gives &lt;system&gt;. Non-device paths are
        /// rooted on the system drive, network redirector prefixes become a leading backslash pair,
        /// and volume device paths are matched against each drive's DOS device.
        /// </summary>
        private String kernelPathToUserPath(String path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return "";
            }
            if (path.Equals("<SYSTEM>"))
            {
                return path.ToLower();
            }
            string p = path.ToLower();
            // Example: \SystemRoot\System32\a.dll becomes \windows\system32\a.dll. The leading
            // backslash is then replaced by the lowercased root of SysInfo.SystemPath, such as
            // c:\, giving c:\windows\system32\a.dll.
            if (!p.StartsWith("\\device"))
            {
                if (p.StartsWith("\\systemroot\\"))
                {
                    p = p.Replace("\\systemroot\\", "\\windows\\");
                }
                return Path.GetPathRoot(SysInfo.SystemPath).ToLower() + p.Substring(1);
            }
            const string kNetwork1 = "\\device\\mup";
            const string kNetwork2 = "\\device\\hgfs";
            const string kNetwork3 = "\\device\\lanmanredirector";
            // Example: \device\mup\srv\share\f becomes \\srv\share\f, because the prefix becomes
            // one backslash and the path already continues with another.
            if (p.StartsWith(kNetwork1, StringComparison.InvariantCultureIgnoreCase))
            {
                return p.Replace(kNetwork1, "\\");
            }
            else if (p.StartsWith(kNetwork2, StringComparison.InvariantCultureIgnoreCase))
            {
                return p.Replace(kNetwork2, "\\");
            }
            else if (p.StartsWith(kNetwork3, StringComparison.InvariantCultureIgnoreCase))
            {
                return p.Replace(kNetwork3, "\\");
            }
            // Each drive letter's DOS device target is looked up again on every call, and the
            // first drive whose target plus a separator begins p is used.
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // drive.Name looks like C:\; removing the backslash leaves C:, the form
                // QueryDosDevice takes.
                string testedDrive = Path.GetPathRoot(drive.Name).Replace("\\", "");
                var deviceFile = new StringBuilder(250);
                WinApi.QueryDosDevice(testedDrive, deviceFile, 250);

                string deviceFileString = deviceFile.ToString().ToLower();
                // Requiring the separator keeps \device\harddiskvolume1 from matching a path under
                // \device\harddiskvolume10. With C: on volume 3, \device\harddiskvolume3\a.exe
                // becomes c:\a.exe.
                if (p.StartsWith(deviceFileString + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                {
                    return p.Replace(deviceFileString, testedDrive.ToLower());
                }
            }
            // When no drive matches, the lowercased device path is returned as is.
            return p;
        }

        /// <summary>
        /// Wraps DER bytes in PEM certificate armor. InsertLineBreaks splits the Base64 text into
        /// 76-character lines separated by CRLF.
        /// </summary>
        private String DERToPEM(byte[] DER)
        {
            string res = "-----BEGIN CERTIFICATE-----\r\n";
            res += Convert.ToBase64String(DER, Base64FormattingOptions.InsertLineBreaks);
            res += "\r\n-----END CERTIFICATE-----";
            return res;
        }

        /// <summary>
        /// Never returns null: null, empty or unparsable data all give an empty collection, because
        /// every exception from CertHelper.GetAllCertificates is swallowed.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509Certificate2Collection
        dataToCertificateCollection(byte[] data) {
            try {
                if (data != null && data.Length != 0) {
                    return CALTADEX.Service.Utilities.CertHelper.GetAllCertificates(data);
                }
            }
            catch { }
            return new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
        }

        /// <summary>
        /// Exports each certificate as DER and wraps it as PEM, in collection order. Null or empty
        /// input gives an empty sequence, and if any export throws, the partial list is dropped and
        /// an empty sequence is returned.
        /// </summary>
        private IEnumerable<String> certificateCollectionToPEM(System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates) {
            try {
                if (certificates != null && certificates.Count > 0) {
                    var certList = new System.Collections.Generic.List<String>();
                    var enumer = certificates.GetEnumerator();
                    while (enumer.MoveNext()) {
                        var cert = enumer.Current;
                        certList.Add(DERToPEM(cert.Export(X509ContentType.Cert)));
                    }
                    return certList;
                }
            }
            catch { }
            return Enumerable.Empty<string>();
        }
    }
}
