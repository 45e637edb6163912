/*
 * Wraps one FilterPort connection to a kernel filter driver and is the only channel the program
 * uses to talk to it. Each setter sends one typed request carrying configuration such as
 * extension, path, process, registry, hash or rule lists. The query methods read a typed response
 * back. ReceiveMessage waits for a driver notification, reads its header and copies the payload
 * into the caller-supplied object that matches the header's request type, giving defaults to
 * fields that older message versions lack. The ReplyMessage overloads answer a received message by
 * its id, and every method goes through the single filterPort field that Connect opens and Close
 * ends.
 */
using DriverApi;
using DriverApi.Kernel;
using DriverApi.User.Main;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using static DriverApi.Constants;

namespace GalteRo
{
    class MainFilterPortClient
    {
        /// <summary>
        /// Shared by every method and created once with the client, so sends, receives and replies
        /// all use the same connection.
        /// </summary>
        private readonly FilterPort filterPort = new FilterPort();

        public void Connect()
        {
            // Opens the named communication port that all later sends, receives and replies on
            // filterPort go through.
            filterPort.Connect("\\EvroRiaPort");
        }

        public void Close()
        {
            filterPort.Close();
        }

        public void SetExtensionFilter(string extensions)
        {
            filterPort.SendMessage(new SetExtensionsRequest(extensions));
        }

        public void SetIgnoredFilePaths(string patterns, int[] operations)
        {
            filterPort.SendMessage(new SetIgnoredFilePathsRequest(patterns, operations));
        }

        public void SetIgnoredProcesses(string processes)
        {
            filterPort.SendMessage(new SetIgnoredProcessesRequest(processes));
        }

        public void SetIgnoredInstallProcesses(string processes)
        {
            filterPort.SendMessage(new SetIgnoredInstallProcessesRequest(processes));
        }

        /// <summary>
        /// The overload with monitoringType sends the V2 request. The single-argument overload
        /// below sends the original request, which has no type.
        /// </summary>
        public void SetMonitoredProcesses(int monitoringType, string processes)
        {
            filterPort.SendMessage(new SetMonitoredProcessesV2Request(monitoringType, processes));
        }

        public void SetMonitoredProcesses(string processes)
        {
            filterPort.SendMessage(new SetMonitoredProcessesRequest(processes));
        }

        public void SetMonitoredRegistry(string paths)
        {
            // Sends the same request type as SetMonitoredRegistryPaths, so both methods have the
            // same effect for the same string.
            filterPort.SendMessage(new SetMonitoredRegistryPathsRequest(paths));
        }

        public void AddMonitoredProcess(string process)
        {
            filterPort.SendMessage(new AddMonitoredProcessRequest(process));
        }

        public void SetRequestTimeout(int timeout)
        {
            filterPort.SendMessage(new SetTimeoutRequest(timeout));
        }

        public void SetApiLevel(ApiLevel level)
        {
            filterPort.SendMessage(new SetApiLevelRequest(level));
        }

        public void ClearPositiveCache()
        {
            filterPort.SendMessage(new ClearPositiveCacheRequest());
        }

        public void SetMonitoredFilePaths(string patterns)
        {
            filterPort.SendMessage(new SetMonitoredFilePathsRequest(patterns));
        }

        public void SetExcludeMonitoredFilePaths(string patterns)
        {
            filterPort.SendMessage(new SetExcludeMonitoredFilePathsRequest(patterns));
        }

        public void SetMonitoredRegistryPaths(string patterns)
        {
            filterPort.SendMessage(new SetMonitoredRegistryPathsRequest(patterns));
        }

        /// <summary>
        /// Sends the whole hash list in one request. AddSkipCertificateFileHash sends a single hash
        /// through a different request type.
        /// </summary>
        public void SetSkipCertificateFileHashes(IEnumerable<byte[]> hashes)
        {
            filterPort.SendMessage(new SetSkipCertificateFileHashesRequest(hashes));
        }

        public void AddSkipCertificateFileHash(byte[] hash)
        {
            filterPort.SendMessage(new AddSkipCertificateFileHashRequest(hash));
        }

        public string GetDriverVersion()
        {
            GetVersionRequest request = new GetVersionRequest();
            // The generic SendMessage returns the driver's reply as the given response type. Only
            // its Version string is passed back.
            GetVersionResponse response = filterPort.SendMessage<GetVersionResponse>(request);
            return response.Version;
        }

        public void SetPersistentRules(IEnumerable<PersistentRule> rules)
        {
            filterPort.SendMessage(new SetPersistentRulesRequest(rules));
        }

        public void SetCoreFileRules(string ruleFilePath)
        {
            filterPort.SendMessage(new SetCoreFileRulesRequest(ruleFilePath));
        }

        public void SetCoreFileHashes(IEnumerable<byte[]> hashes)
        {
            filterPort.SendMessage(new SetCoreFileHashesRequest(hashes));
        }

        public void AddCoreFileHashes(IEnumerable<byte[]> hashes)
        {
            filterPort.SendMessage(new AddCoreFileHashesRequest(hashes));
        }

        /// <summary>
        /// This versioned overload and the two below send the WithVersion request types, which
        /// carry version next to the payload. The overloads without version send the plain request
        /// types.
        /// </summary>
        public void SetCoreFileRules(int version, string ruleFilePath)
        {
            filterPort.SendMessage(new SetCoreFileRulesWithVersionRequest(version, ruleFilePath));
        }

        public void SetCoreFileHashes(int version, IEnumerable<byte[]> hashes)
        {
            filterPort.SendMessage(new SetCoreFileHashesWithVersionRequest(version, hashes));
        }

        public void AddCoreFileHashes(int version, IEnumerable<byte[]> hashes)
        {
            filterPort.SendMessage(new AddCoreFileHashesWithVersionRequest(version, hashes));
        }

        public int GetCoreFileCount()
        {
            // Request and reply happen in one call, and only the count field of the reply is
            // returned.
            return filterPort.SendMessage<GetCoreFileCountResponse>(new GetCoreFileCountRequest()).count;
        }

        public bool IsCoreFile(byte[] hash)
        {
            // Asks about one hash and returns the result flag from the reply.
            return filterPort.SendMessage<IsCoreFileResponse>(new IsCoreFileRequest(hash)).result;
        }

        public void SetExcludeMonitoredRules(string patterns, string processes, string userSids, int[] operations)
        {
            filterPort.SendMessage(new SetExcludeMonitoredRulesRequest(patterns, processes, userSids, operations));
        }

        public GetCoreFilesInfoResponse GetCoreFilesInfo()
        {
            // Returns the whole reply object instead of one field, unlike GetCoreFileCount and
            // IsCoreFile.
            return filterPort.SendMessage<GetCoreFilesInfoResponse>(new GetCoreFilesInfoRequest());
        }

        public void TriggerVolumeNotifications()
        {
            filterPort.SendMessage(new TriggerVolumeNotificationsRequest());
        }

        public void Start()
        {
            // Sends a request with no payload, only the request type.
            filterPort.SendMessage(new StartRequest());
        }

        public void SkipProcessNotification(byte[] tlHash)
        {
            filterPort.SendMessage(new SkipProcessNotificationRequest(tlHash));
        }

        public void SetIgnoredRules(string filePathPatterns, string processes, string userSids, int[] operations)
        {
            filterPort.SendMessage(new SetIgnoredRulesRequest(filePathPatterns, processes, userSids, operations));
        }

        /// <summary>
        /// Receives one driver message into buffer, which must hold at least bufferSize bytes. It
        /// fills header and at most one of the ref payload objects, chosen by header.Type. It
        /// returns false only when filterPort.ReceiveMessage does, and true for every message it
        /// reads, known type or not.
        /// </summary>
        public bool ReceiveMessage(System.IntPtr buffer, int bufferSize, ref Header header, ref OnFileChangedV14Request fileChangedV14, ref OnFileOperatedV24Request fileOperated, ref OnFileOperatedAsyncV18Request fileOperatedAsync, ref OnRegistryOperatedV24Request registryOperated, ref OnNetworkOperatedV24Request networkOperated, ref OnProcessCreatedV27Request processCreated, ref OnProcessEndedRequest processEnded, ref OnScriptExecutedRequest scriptExecuted, ref OnClipboardReadRequest clipboardRead, ref OnElevationConsentV25Request elevationConsent, ref OnVolumeArrivedRequest volumeArrived, ref OnElevationConsentUserRequestV23 elevationConsentUserRequest, ref OnErrorMessageRequest errorMessage, ManualResetEvent stopEvent)
        {
            // On false nothing is parsed, so header and every payload object keep their previous
            // contents.
            if (!filterPort.ReceiveMessage(buffer, bufferSize, stopEvent))
            {
                return false;
            }
            // PtrToStructure with an object target fills the existing instance in place, so header
            // and the payload objects must already be allocated. This is also why one set of
            // objects can be reused for message after message.
            Marshal.PtrToStructure(buffer, header);
            // The payload starts right after the unmanaged size of the FILTER_MESSAGE_HEADER part
            // of header, as measured by Marshal.SizeOf.
            System.IntPtr ptrRequest = buffer + Marshal.SizeOf<FILTER_MESSAGE_HEADER>(header.MessageHeader);

            // No default case: for an unlisted type only header is refreshed and no payload object
            // changes, so callers must use header.Type to know which object holds fresh data.
            switch (header.Type)
            {
                // Every file-operation version is read into the same newest-layout object. For
                // V14, CmdLine, ClientToken and all process digest, size, cert and bus fields are
                // then set to empty or zero. Otherwise those fields would keep bytes that the
                // shorter V14 message does not define.
                case RequestType.FileOperatedV14:
                    Marshal.PtrToStructure(ptrRequest, fileOperated);
                    fileOperated.CmdLine = "";
                    fileOperated.ClientToken = 0;
                    fileOperated.ProcessTLDigest = kEmptyTLDigest;
                    fileOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    fileOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    fileOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    fileOperated.ProcessFileSize = 0;
                    fileOperated.ProcessCertType = 0;
                    fileOperated.ProcessDataSize = 0;
                    fileOperated.ProcessDiskBusType = 0;
                    break;
                // V18 carries CmdLine, so that field is kept, but ClientToken and the process
                // detail fields are still reset.
                case RequestType.FileOperatedV18:
                    Marshal.PtrToStructure(ptrRequest, fileOperated);
                    fileOperated.ClientToken = 0;
                    fileOperated.ProcessTLDigest = kEmptyTLDigest;
                    fileOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    fileOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    fileOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    fileOperated.ProcessFileSize = 0;
                    fileOperated.ProcessCertType = 0;
                    fileOperated.ProcessDataSize = 0;
                    fileOperated.ProcessDiskBusType = 0;
                    break;
                // V21 also carries ClientToken. Only the process digests, sizes, cert type and
                // disk bus type get defaults.
                case RequestType.FileOperatedV21:
                    Marshal.PtrToStructure(ptrRequest, fileOperated);
                    fileOperated.ProcessTLDigest = kEmptyTLDigest;
                    fileOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    fileOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    fileOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    fileOperated.ProcessFileSize = 0;
                    fileOperated.ProcessCertType = 0;
                    fileOperated.ProcessDataSize = 0;
                    fileOperated.ProcessDiskBusType = 0;
                    break;
                // V22 lacks only the disk bus type, so that single field is zeroed.
                case RequestType.FileOperatedV22:
                    Marshal.PtrToStructure(ptrRequest, fileOperated);
                    fileOperated.ProcessDiskBusType = 0;
                    break;

                // The newest layout is copied as it is, with no defaults applied.
                case RequestType.FileOperatedV24:
                    Marshal.PtrToStructure(ptrRequest, fileOperated);
                    break;

                // The original async message has no command line, so CmdLine is set to empty. V18
                // below keeps what it reads.
                case RequestType.FileOperatedAsync:
                    Marshal.PtrToStructure(ptrRequest, fileOperatedAsync);
                    fileOperatedAsync.CmdLine = "";
                    break;

                case RequestType.FileOperatedAsyncV18:
                    Marshal.PtrToStructure(ptrRequest, fileOperatedAsync);
                    break;

                // Only one file-changed version is handled, and it needs no defaults.
                case RequestType.FileChangedV14:
                    Marshal.PtrToStructure(ptrRequest, fileChangedV14);
                    break;

                // Registry V3 lacks all process detail fields, and these get the same empty
                // digests and zero values as the older file versions.
                case RequestType.RegistryOperatedV3:
                    Marshal.PtrToStructure(ptrRequest, registryOperated);
                    registryOperated.ProcessTLDigest = kEmptyTLDigest;
                    registryOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    registryOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    registryOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    registryOperated.ProcessFileSize = 0;
                    registryOperated.ProcessCertType = 0;
                    registryOperated.ProcessDataSize = 0;
                    registryOperated.ProcessDiskBusType = 0;
                    break;

                case RequestType.RegistryOperatedV22:
                    Marshal.PtrToStructure(ptrRequest, registryOperated);
                    registryOperated.ProcessDiskBusType = 0;
                    break;

                case RequestType.RegistryOperatedV24:
                    Marshal.PtrToStructure(ptrRequest, registryOperated);
                    break;

                // V13 and V17 are handled the same way: DomainName is also emptied, along with all
                // process detail fields.
                case RequestType.NetworkOperatedV13:
                    Marshal.PtrToStructure(ptrRequest, networkOperated);
                    networkOperated.DomainName = "";
                    networkOperated.ProcessTLDigest = kEmptyTLDigest;
                    networkOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    networkOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    networkOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    networkOperated.ProcessFileSize = 0;
                    networkOperated.ProcessCertType = 0;
                    networkOperated.ProcessDataSize = 0;
                    networkOperated.ProcessDiskBusType = 0;
                    break;

                case RequestType.NetworkOperatedV17:
                    Marshal.PtrToStructure(ptrRequest, networkOperated);
                    networkOperated.DomainName = "";
                    networkOperated.ProcessTLDigest = kEmptyTLDigest;
                    networkOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    networkOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    networkOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    networkOperated.ProcessFileSize = 0;
                    networkOperated.ProcessCertType = 0;
                    networkOperated.ProcessDataSize = 0;
                    networkOperated.ProcessDiskBusType = 0;
                    break;

                // V20 carries DomainName, so only the process detail fields are reset.
                case RequestType.NetworkOperatedV20:
                    Marshal.PtrToStructure(ptrRequest, networkOperated);
                    networkOperated.ProcessTLDigest = kEmptyTLDigest;
                    networkOperated.ProcessMD5Digest = kEmptyMD5Digest;
                    networkOperated.ProcessSHA1Digest = kEmptySHA1Digest;
                    networkOperated.ProcessSHA256Digest = kEmptySHA256Digest;
                    networkOperated.ProcessFileSize = 0;
                    networkOperated.ProcessCertType = 0;
                    networkOperated.ProcessDataSize = 0;
                    networkOperated.ProcessDiskBusType = 0;
                    break;

                // As with files and registry, V22 lacks only the disk bus type.
                case RequestType.NetworkOperatedV22:
                    Marshal.PtrToStructure(ptrRequest, networkOperated);
                    networkOperated.ProcessDiskBusType = 0;
                    break;

                case RequestType.NetworkOperatedV24:
                    Marshal.PtrToStructure(ptrRequest, networkOperated);
                    break;
                // V14 has no parent digest, so ParentTLDigest gets the empty digest.
                case RequestType.ProcessCreatedV14:
                    Marshal.PtrToStructure(ptrRequest, processCreated);
                    processCreated.ParentTLDigest = kEmptyTLDigest;
                    break;
                case RequestType.ProcessCreatedV27:
                    Marshal.PtrToStructure(ptrRequest, processCreated);
                    break;

                case RequestType.ProcessEnded:

                    Marshal.PtrToStructure(ptrRequest, processEnded);
                    break;

                case RequestType.ScriptExecuted:

                    Marshal.PtrToStructure(ptrRequest, scriptExecuted);
                    break;

                case RequestType.ClipboardRead:

                    Marshal.PtrToStructure(ptrRequest, clipboardRead);
                    break;

                // V14 lacks requestor and creator details. The paths become empty, the id 0 and
                // CreatedBySelf false.
                case RequestType.ElevationConsentV14:
                    Marshal.PtrToStructure(ptrRequest, elevationConsent);
                    elevationConsent.RequestorProcessPath = "";
                    elevationConsent.RequestorProcessId = 0;
                    elevationConsent.CreatorProcessPath = "";
                    elevationConsent.CreatedBySelf = false;
                    break;

                // Falls through to the V25 case, so a V16 message is copied with no defaults
                // applied.
                case RequestType.ElevationConsentV16:

                case RequestType.ElevationConsentV25:
                    Marshal.PtrToStructure(ptrRequest, elevationConsent);
                    break;
                case RequestType.VolumeArrived:
                    Marshal.PtrToStructure(ptrRequest, volumeArrived);
                    break;

                // The older user request has no email field, so UserEmail is set to empty. V23
                // below keeps it.
                case RequestType.ElevationConsentUserRequest:
                    Marshal.PtrToStructure(ptrRequest, elevationConsentUserRequest);
                    elevationConsentUserRequest.UserEmail = "";
                    break;

                case RequestType.ElevationConsentUserRequestV23:
                    Marshal.PtrToStructure(ptrRequest, elevationConsentUserRequest);
                    break;

                case RequestType.ErrorMessage:
                    Marshal.PtrToStructure(ptrRequest, errorMessage);
                    break;
            }

            // Reached for handled and unhandled types alike, once header has been read.
            return true;
        }

        /// <summary>
        /// MessageId must be the id of the received message this reply answers. Status is always 0,
        /// and the block decision travels as 1 or 0 in IsBlocked. Returns whatever
        /// filterPort.ReplyMessage returns.
        /// </summary>
        public int ReplyMessage(ulong msgId, bool isBlocked)
        {
            ResponseWrapper<IsBlockedResponse> reply = new ResponseWrapper<IsBlockedResponse>
            {
                ReplyHeader = new ReplyHeader { Status = 0, MessageId = msgId },
                Data = new IsBlockedResponse { IsBlocked = isBlocked ? 1 : 0 }
            };
            return filterPort.ReplyMessage(ref reply);
        }

        /// <summary>
        /// Same reply shape with Status 0, but the payload is an OperationResult instead of a block
        /// flag.
        /// </summary>
        public int ReplyMessage(ulong msgId, OperationResult result)
        {
            ResponseWrapper<OperationResultResponse> reply = new ResponseWrapper<OperationResultResponse>
            {
                ReplyHeader = new ReplyHeader { Status = 0, MessageId = msgId },
                Data = new OperationResultResponse { Result = result }
            };
            return filterPort.ReplyMessage(ref reply);
        }

        /// <summary>
        /// Same reply shape, carrying the elevation action chosen for the message with id msgId.
        /// </summary>
        public int ReplyMessage(ulong msgId, ElevationAction action)
        {
            ResponseWrapper<ElevationActionResponse> reply = new ResponseWrapper<ElevationActionResponse>
            {
                ReplyHeader = new ReplyHeader { Status = 0, MessageId = msgId },
                Data = new ElevationActionResponse { Action = action }
            };
            return filterPort.ReplyMessage(ref reply);
        }
    }
}
