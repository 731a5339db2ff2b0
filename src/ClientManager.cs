/*
 * Wraps one shared RPC client proxy, held in static state, and offers file, PDF, Word, translation
 * and text services on top of it. Init must run first to store the host, port and temp folder.
 * ConnectAsync then replaces any old proxy, routes its events into this class's public events and
 * awaits a first heartbeat. LoginAsync adds a session id header that later calls on the same
 * connection carry. Most file operations follow one path: open the source for shared reading,
 * stream it to the server with a progress callback, download the returned stream as a zip into a
 * new timestamp folder under the temp folder, extract it, then copy the result into the caller's
 * target directory.
 */
using ChatUrlClient;
using Core.ClientService.DataContract;
using Core.ClientService.Model;
using Core.Model;
using Core.Model.PdfConvert;
using Lib.Base;
using Lib.Log;
using Lib.Transfer;
using Microsoft.Extensions.Logging.Abstractions;
using NetRpc;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Core.ClientService.Client
{
    /// <summary>
    /// All state lives in static fields, so the process has one proxy, one host and one temp
    /// folder; a ConnectAsync from any caller replaces the proxy for every other caller.
    /// </summary>
    public static class ClientManager
    {
        /// <summary>
        /// Shared logger for the connect and close steps; DownloadAsync also passes its Error
        /// method as the error sink when it deletes an old target file.
        /// </summary>
        private static readonly LogWrapper Log = new LogWrapper("ClientProxy");
        /// <summary>
        /// Set only by Init and read by ConnectAsync when it builds the gRPC options.
        /// </summary>
        private static string _host;
        private static int _port;
        /// <summary>
        /// Root for every temporary folder made by GetNewTempDir and GetTgtDir; if Init was never
        /// called it is null and Path.Combine throws ArgumentNullException there.
        /// </summary>
        private static string _tempFolder;
        /// <summary>
        /// Null until the first ConnectAsync, so Proxy and LoginAsync throw NullReferenceException
        /// before a connection exists; Close disposes the proxy but leaves this reference in place.
        /// </summary>
        private static ClientProxy<IClientService> _clientProxy;
        /// <summary>
        /// PEM certificate text passed as the PublicKey of the gRPC options; the BEGIN/END markers
        /// and CRLF breaks are part of the PEM form and must stay intact.
        /// </summary>
        private const string _publicKey = "-----BEGIN CERTIFICATE-----\r\n" +
"MIIDJjCCAg4CAQEwDQYJKoZIhvcNAQELBQAwWDELMAkGA1UEBhMCQ04xCzAJBgNV\r\n" +
"BAgMAlNDMQswCQYDVQQHDAJDRDENMAsGA1UECgwERVNPTjEMMAoGA1UECwwDQ1RD\r\n" +
"MRIwEAYDVQQDDAlDVENSb290Q0EwIBcNMTkwNzEyMDkyODE2WhgPMjExOTA2MTgw\r\n" +
"OTI4MTZaMFgxCzAJBgNVBAYTAkNOMQswCQYDVQQIDAJTQzELMAkGA1UEBwwCQ0Qx\r\n" +
"DTALBgNVBAoMBEVTT04xDDAKBgNVBAsMA0NUQzESMBAGA1UEAwwJQ1RDUm9vdENB\r\n" +
"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1byMDzuxA6GQ4WZw4U32\r\n" +
"DVO6mKZ6mlRTJu/EcJ1GLCUW2SFSjMXbikEyB4xWLDvDggJ0y0oOLnKC4LT+dNO7\r\n" +
"hh6Kflo+1jMYdGq7zyaObnjyICP0uBFbPMyHXRCV8ZmlZj4zU1H9AK4L7Z553eQp\r\n" +
"bUYI1JcYHZr9NCaO3niJm88el3zrDS79Rex4Rcb2MCIcIVPw9NTySGJVqdy6rDVP\r\n" +
"EcjeiiZlZ+0tPSrMg62VKF7GYNzEv+5iNfcV4gXaTIEmVBZJaYC4yqh+NzgfeYu4\r\n" +
"NHFYpQvodDS2pe1DwrboL/xV6bOeHEopTIXvOq2jQWEJcLXsJUJCBGBQ3jSPjZZh\r\n" +
"+wIDAQABMA0GCSqGSIb3DQEBCwUAA4IBAQCFqJVxWvo7mUTcjvIrkQovuaxLarNI\r\n" +
"MP+LT53gt+WTgN8upGgUZ2rWx1+NWdc6wGEPJHaSq+0adG7K1+sn4WGN2+CZqUH8\r\n" +
"N0gL6EbdvK56VcR+GRSlXOVR7Eb0OlHeBWoS2VYKlYt/p3rL1jtVOad6M/GRowNG\r\n" +
"La5wMW/NbzKP/pkD++A7o5GrQBWRdPTLEZL1zlZvCj453E8OhRWE2fuxlyGbllGK\r\n" +
"r1B8/3hLigBISVsuAxwrViJr34biuoktZRJc7djz8w+EVdu8wbIG3UVYIKJtuc/6\r\n" +
"KxKTxcYkDgjN9xjH9g6Fi/NYATkICYQ+d1+P9N28Os3MKo+vouYC/GvS\r\n" +
"-----END CERTIFICATE-----";

        /// <summary>
        /// Raised with a null sender when the current proxy reports a connection; subscribers stay
        /// attached across reconnects because the event lives on this static class, not on the
        /// proxy.
        /// </summary>
        public static event EventHandler Connected;
        public static event EventHandler DisConnected;
        /// <summary>
        /// Raised only when the proxy reports a
        /// FaultException&lt;UserLoginedOnOtherPlaceException&gt;; other proxy exceptions raise
        /// nothing here.
        /// </summary>
        public static event EventHandler AccountLoginedOnOtherPlace;

        /// <summary>
        /// Service interface of the current proxy; every remote call below goes through it, so it
        /// always targets whichever proxy the latest ConnectAsync created.
        /// </summary>
        public static IClientService Proxy => _clientProxy.Proxy;

        /// <summary>
        /// Only stores settings and makes no connection; a null or empty tempFolder falls back to
        /// the per-user Personal special folder.
        /// </summary>
        public static void Init(string host, int port, string tempFolder)
        {
            Log.Info("ClientManager Init start. " + host + ", " + tempFolder);
            _host = host;
            _port = port;
            if (string.IsNullOrEmpty(tempFolder))
                _tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            else
                _tempFolder = tempFolder;
            Log.Info("ClientManager Init end");
        }

        /// <summary>
        /// Call after Init. Throws if the first heartbeat fails, so a failed connection reaches the
        /// caller as an exception, though the proxy is still created and its periodic heartbeat is
        /// still started.
        /// </summary>
        public static async Task ConnectAsync()
        {
            Log.Info("Close before Connect, start.");
            // Disposes the previous proxy before the field is replaced, so only one proxy is live;
            // handlers on the old proxy are not unsubscribed.
            Close();
            var ops = new GrpcClientOptions
            {
                Host = _host,
                Port = _port,
                PublicKey = _publicKey,
                SslTargetName = "TELBEZORootCA"
            };
            Log.Info("Connect, start.");
            _clientProxy = NetRpcManager.CreateClientProxy<IClientService>(ops, 1200000, 10000);
            Console.WriteLine("a");

            // The proxy calls this handler to perform each periodic heartbeat; the handler reads
            // the static field, so it targets the current proxy.
            _clientProxy.Heartbeat += ClientProxyHeartbeat;
            _clientProxy.Connected += ClientProxyConnected;
            _clientProxy.DisConnected += ClientDisConnected;
            _clientProxy.ExceptionInvoked += ClientExceptionInvoked;
            Log.Info("Connect, HeartbeatAsync.");
            // A new header dictionary per connection, so a reconnect drops the "sid" that
            // LoginAsync set and login must run again before calls that rely on it.
            _clientProxy.AdditionHeader = new Dictionary<string, object>();
            try
            {
                // The first heartbeat confirms the server answers; on failure its message is
                // written to the console and the same exception is rethrown with its stack intact.
                await _clientProxy.HeartbeatAsync();
                Console.WriteLine("a1");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
            finally
            {
                // Runs in finally, so periodic heartbeats start whether the first heartbeat
                // succeeded or threw.
                _clientProxy.StartHeartbeat(false);
            }
            Log.Info("Connect, end.");
        }

        /// <summary>
        /// Does nothing to the proxy when none has been created yet; callers that reconnect should
        /// use ConnectAsync, which calls this first.
        /// </summary>
        public static void Close()
        {
            Log.Info("Close, start.");
            _clientProxy?.Dispose();
            Log.Info("Close, end.");
        }

        /// <summary>
        /// Two round trips: first asks the server for the user's encryption type and a session id,
        /// then sends the login with whatever dongle data and machine code that type requires.
        /// Example: Type = Dongle|MachineCode gathers both, Dongle alone gathers only dongle data,
        /// and neither flag sends both as null.
        /// </summary>
        public static async Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type = DomainType.General, string twoLetterISOLanguageName = null)
        {
            var userResult = await Proxy.GetUserType(userName);
            // Stored before the login call so the login request carries it; the indexer overwrites
            // any sid from an earlier login on the same connection.
            _clientProxy.AdditionHeader["sid"] = userResult.SessionId;
            byte[] dongleData = null;
            MachineCode machineCode = null;
            // The combined check must come first, because either single-flag branch below would
            // also match a type that has both flags.
            if (userResult.Type.HasFlag(UserEncryptionType.Dongle) && userResult.Type.HasFlag(UserEncryptionType.MachineCode))
            {
                try
                {
                    // In the combined case a failure here is swallowed and dongleData stays null,
                    // so the login still goes out with the machine code alone.
                    dongleData = Dongle.EncryptionData(userResult.DongleUserPassword, userResult.DongleToken);
                }
                catch
                {
                }
                // Hardware details are read from the local machine and packed into the MachineCode
                // sent with the login.
                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();
                machineCode = new MachineCode { Code = code, ComputerName = computerName, Mac = mac };
            }
            else if (userResult.Type.HasFlag(UserEncryptionType.Dongle))
            {
                // Unlike the combined case, an exception here propagates and the login call is
                // never made.
                dongleData = Dongle.EncryptionData(userResult.DongleUserPassword, userResult.DongleToken);
            }
            else if (userResult.Type.HasFlag(UserEncryptionType.MachineCode))
            {
                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();
                machineCode = new MachineCode { Code = code, ComputerName = computerName, Mac = mac };
            }
            return await Proxy.LoginAsync(userName, password, app, type, dongleData, machineCode, twoLetterISOLanguageName);
        }

        /// <summary>
        /// Uploads the source and receives a split count N, translates splits 0 to N-1 in order
        /// into param.TgtDir, reporting each output path, then merges when needed. Returns the last
        /// split's path, or the merged file's path. With N = 0 the loop never runs, tgtPath stays
        /// null, NeedMergeFile returns false for the null extension, and null is returned.
        /// </summary>
        public static async Task<string> MergeTranslateFileAsync(TranslateParam param
            , Action<StepInfo<CS_MergeTranslateStep>> cb = null
            , Action<int> splitCount = null
            , Action<string> splitFileTranslated = null
            , CancellationToken token = new CancellationToken())
        {
            // The UberTraceId scope is built over the proxy's header dictionary and disposed when
            // the whole sequence ends or throws.
            using (new UberTraceId(_clientProxy.AdditionHeader))
            {
                // Upload progress is reported under the Upload step; the returned count drives
                // both the loop and the merge decision.
                var count = await PreTranslateFileAsync(param, i => cb?.Set(CS_MergeTranslateStep.Upload, i), token);
                splitCount?.Invoke(count);
                // The step used for every split's progress is computed once from the split count,
                // before the loop starts.
                var step = Prog.Get_CS_MergeTranslateStep(count);
                string tgtPath = null;
                for (var i = 0; i < count; i++)
                {
                    // Each split is awaited before the next starts, because the server is asked
                    // for splits by index only; every split's output lands in TgtDir and stays
                    // there even when a merged file is made later.
                    tgtPath = await TranslateFileAsync(i, param.TgtDir, e => cb?.Set(step, i, e), token, param.EngineType);
                    splitFileTranslated?.Invoke(tgtPath);
                }
                // The merge decision uses only the last split's extension, with the count; for
                // example three .docx splits are merged, while three .pdf splits are not.
                if (NeedMergeFile(tgtPath, count))
                {
                    // The merged file is also written into TgtDir under a fresh name, and its path
                    // replaces the last split's path as the result.
                    tgtPath = await MergeFileAsync(param.TgtDir, i => cb?.Set(CS_MergeTranslateStep.Merge, i), token, param.EngineType);
                }
                // Reported as the final step in every case, whether or not a merge happened.
                cb?.Set(CS_MergeTranslateStep.Unzip, 100);
                return tgtPath;
            }
        }

        /// <summary>
        /// Sends one file with its conversion settings and places the server's zipped output in
        /// tgtDir. The source is opened with FileShare.ReadWrite, so a file another program holds
        /// open can still be read. The upload stream stays open until the result has been
        /// downloaded, because the download runs inside its using block.
        /// </summary>
        public static async Task PdfConvertAsync(string srcFullPath, string tgtDir, LanguageType lang, PdfConvertType pdfConvertType, PdfConvertMode pdfConvertMode,PdfFixSettings pdfFixSettings, int blockSize, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new PdfConvertParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.PdfConvertType = pdfConvertType;
            param.PdfConvertMode = pdfConvertMode;
            param.PdfFixSettings = pdfFixSettings;
            param.BlockSize = blockSize;
            param.Language = lang;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.PdfConvertAsync(param, stream, i =>
                {
                    // Server progress is converted to CS_PdfConvertStep values and passed to the
                    // caller unchanged.
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                // The returned stream is disposed once the download finishes or fails.
                using (file.Stream)
                {
                    // A new timestamp-named folder path under the temp folder; it is not created
                    // here.
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            // Extracts into a "tgt" subfolder of the new folder; ExtractToDirectory throws if an
            // entry's file already exists there, so this relies on the timestamp folder being new.
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            // The temp folder and its zip are not removed by this method; only the extracted
            // content is copied to the caller's directory.
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            // Finish at 100 is reported only after the copy, so a caller sees it only when the
            // output is in place.
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Same upload, download and extract path as PdfConvertAsync; the request carries only the
        /// file name.
        /// </summary>
        public static async Task ToPdfAsync(string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new ToPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.ToPdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Reuses ToPdfParam with only the file name; only the server method called differs from
        /// ToPdfAsync.
        /// </summary>
        public static async Task PdfToImagePdfAsync(string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new ToPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.PdfToImagePdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// The page list goes to the server as given; nothing here checks it or decides how it is
        /// numbered.
        /// </summary>
        public static async Task ExtractPdfPagesAsync(string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new ExtractPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.PageNumList = pageNumList;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.ExtractPdfPagesAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Each PdfPageRotate entry goes to the server unchanged; the output follows the shared zip
        /// path.
        /// </summary>
        public static async Task PdfRotateAsync(string srcFullPath, string tgtDir, List<PdfPageRotate> rotateList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new PdfRotateParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.RotateList = rotateList;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.PdfRotateAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Same zip path as ExtractPdfPagesAsync, with the page list sent through SplitPdfParam.
        /// </summary>
        public static async Task SplitPdfAsync(string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new SplitPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.PageNumList = pageNumList;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.SplitPdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Packs every input into one zip, uploads it, downloads the merged result and copies it to
        /// tgtDir. Entries are named by list index plus the original extension, so ["a.pdf",
        /// "b.pdf"] becomes "0.pdf" and "1.pdf": list order travels in the names, and two inputs
        /// with the same file name do not collide.
        /// </summary>
        public static async Task MergePdfAsync(List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var uploadTempDir = GetNewTempDir();
            if (!Directory.Exists(uploadTempDir))
            {
                Directory.CreateDirectory(uploadTempDir);
            }
            var zipPath = Path.Combine(uploadTempDir, "MergePdf.zip");
            // ZipArchiveMode.Create opens the file as a new file and throws if MergePdf.zip
            // already exists, which is why it sits in a newly named folder.
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < srcFullPathList.Count; i++)
                {
                    archive.CreateEntryFromFile(srcFullPathList[i], i + Path.GetExtension(srcFullPathList[i]));
                }
            }

            var param = new MergePdfParam();
            param.FileName = Path.GetFileName(zipPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.MergePdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            // The upload folder is removed only after the result is downloaded, because the upload
            // stream reads from the zip inside it; the download folder is kept.
            await FileHelper.DeleteDirectoryAsync(uploadTempDir, true,null,true);

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Same packing and download path as MergePdfAsync, with a MergeWord.zip upload and the
        /// Word merge call.
        /// </summary>
        public static async Task MergeWordAsync(List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var uploadTempDir = GetNewTempDir();
            if (!Directory.Exists(uploadTempDir))
            {
                Directory.CreateDirectory(uploadTempDir);
            }
            var zipPath = Path.Combine(uploadTempDir, "MergeWord.zip");
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < srcFullPathList.Count; i++)
                {
                    archive.CreateEntryFromFile(srcFullPathList[i], i + Path.GetExtension(srcFullPathList[i]));
                }
            }

            var param = new MergeWordParam();
            param.FileName = Path.GetFileName(zipPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.MergeWordAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            await FileHelper.DeleteDirectoryAsync(uploadTempDir, true, null, true);

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Same path as SplitPdfAsync, sent through SplitWordParam to the Word split call.
        /// </summary>
        public static async Task SplitWordAsync(string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new SplitWordParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.PageNumList = pageNumList;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.SplitWordAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Nothing is downloaded: the server answers with the page count, Finish is reported, and
        /// the count is returned.
        /// </summary>
        public static async Task<int> GetWordPageCountAsync(string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new WordPageParam();
            param.FileName = Path.GetFileName(srcFullPath);
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var count = await Proxy.GetWordPageCountAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                cb?.Set(CS_PdfConvertStep.Finish, 100);
                return count;
            }
        }

        /// <summary>
        /// Both passwords travel in the request object as given; the output follows the shared zip
        /// path.
        /// </summary>
        public static async Task EncryptPdfAsync(string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new EncryptPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.OpenPwd = openPwd;
            param.ModifyPwd = modifyPwd;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.EncryptPdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Mirror of EncryptPdfAsync that calls the decrypt operation with the same two passwords.
        /// </summary>
        public static async Task DecryptPdfAsync(string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new DecryptPdfParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.OpenPwd = openPwd;
            param.ModifyPwd = modifyPwd;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.DecryptPdfAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }
            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// Sensitivity and the type string are passed through unchecked; how the server reads them
        /// is not decided here.
        /// </summary>
        public static async Task CompareAsync(string srcFullPath, string tgtDir, int sensitivity, string type, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new CompareParam();
            param.FileName = Path.GetFileName(srcFullPath);
            param.Sensitivity = sensitivity;
            param.Type = type;
            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var file = await Proxy.CompareAsync(param, stream, i =>
                {
                    cb?.Invoke(i.To<CS_PdfConvertStep>());
                }, token);
                using (file.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(file.Stream, zipFullPath, i => cb?.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtDirOfZip = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtDirOfZip);
            DirectoryHelper.CopyFolder(tgtDirOfZip, tgtDir);
            cb?.Set(CS_PdfConvertStep.Finish, 100);
        }

        /// <summary>
        /// The progress callback is an empty lambda, so import progress is discarded and the task
        /// just completes when the server finishes.
        /// </summary>
        public static async Task ImportMemoryLibAsync(long memoryLibId, string srcFullPath, CancellationToken token = new CancellationToken())
        {
            var param = new ImportMemoryLibParam
            {
                MemoryLibId = memoryLibId, InputFileName = Path.GetFileName(srcFullPath)
            };
            // The using declaration keeps the file open until the method returns, which is after
            // the awaited upload ends.
            using var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await Proxy.ImportMemoryLibAsync(param, stream, i =>
            {
            }, token);
        }

        /// <summary>
        /// No upload: the server translates a file it already holds under fileLibId. For a result
        /// named "report.docx" the zip goes to a new folder named "report" under the temp folder,
        /// is extracted and deleted there, and the entry "Tgt.docx" is copied into tgtDir under a
        /// "report.docx" path that does not yet exist. Unlike ExtractAsync, this does not create
        /// tgtDir.
        /// </summary>
        public static async Task<string> TranslateFileByFileLibId(long fileLibId, string tgtDir, EBilingualType bilingualType, RunMode runMode, TranslateMode translateMode, Action<StepInfo<CS_TranslateStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var param = new ExportFileParam
            {
                FileLibId = fileLibId,
                BilingualType = bilingualType,
                RunMode = runMode,
                TranslateMode = translateMode
            };
            var result = await Proxy.TranslateFileByFileLibIdAsync(param, i => cb?.Invoke(i.To<CS_TranslateStep>()), token);
            string zipFullPath;
            string tempDir;
            string tgtFileName;
            using (result.Stream)
            {
                tgtFileName = Path.GetFileName(result.TgtFileName);
                tempDir = GetTgtDir(result.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");
                await DownloadAsync(result.Stream, zipFullPath, i => cb?.Set(CS_TranslateStep.Download, i), token);
            }
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);
            // The zip is deleted once extracted; the extracted folder stays in the temp folder.
            await FileHelper.DeleteFileAsync(zipFullPath, null, true);
            var tempSavePath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));
            var tgtPath = Path.Combine(tgtDir, tgtFileName).GetNotExistFilePath();
            File.Copy(tempSavePath, tgtPath);
            cb?.Set(CS_TranslateStep.Finish, 100);
            return tgtPath;
        }

        /// <summary>
        /// Uses a separate web client built from the given address and credentials, not the RPC
        /// proxy, so it needs no ConnectAsync.
        /// </summary>
        public static async Task<string> CreateChatUrl(string baseAddress, string account, string pwd)
        {
            var chatUrlApp = new WebAppClient(baseAddress, account, pwd);
            return await chatUrlApp.CreateChatUrlAsync();
        }

        /// <summary>
        /// The stream is sent as the whole request and the analysis result comes straight back; no
        /// file name is sent.
        /// </summary>
        public static async Task<CorpusResult> CorpusAnalyzeAsync(string srcFullPath)
        {
            using var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return await Proxy.CorpusAnalyzeAsync(stream);
        }

        public static async Task<CorpusPairResult> CorpusPairAnalyzeAsync(string srcFullPath)
        {
            using var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return await Proxy.CorpusPairAnalyzeAsync(stream);
        }

        /// <summary>
        /// Each pass-through method below needs a connected proxy and adds no logic of its own.
        /// </summary>
        public static async Task AddCorpusPairsAsync(ImportCorpusPairs param)
        {
            await Proxy.AddCorpusPairsAsync(param);
        }

        public static async Task<IList<DomainTypeItem>> GetDomainTypesListAsync(string lang = null)
        {
            return await Proxy.GetDomainTypesListAsync(lang);
        }

        public static async Task<IList<DomainTypeItem>> GetUserDomainTypesAsync()
        {
            return await Proxy.GetUserDomainTypesAsync();
        }

        /// <summary>
        /// The int is cast to DomainType without checking, so any value, defined or not, reaches
        /// the server.
        /// </summary>
        public static async Task SetUserCurrentDomainTypeAsync(int domainTypeEnumValue)
        {
            await Proxy.SetUserCurrentDomainTypeAsync((DomainType)domainTypeEnumValue);
        }

        public static async Task<IList<LanguageTypeInfo>> GetUserLanguageTypeListAsync(string lang = null)
        {
            return await Proxy.GetUserLanguageTypeList(lang);
        }

        /// <summary>
        /// Copies the caller's settings into the upload request, sends only the file name of the
        /// source path with its content, and returns the split count that MergeTranslateFileAsync
        /// loops over.
        /// </summary>
        private static async Task<int> PreTranslateFileAsync(TranslateParam param, Action<StepInfo<CS_PreTranslateStep>> cb = null, CancellationToken token = new CancellationToken())
        {
            var fileParam = new PreTranslateFileParam
            {
                FileName = Path.GetFileName(param.SrcFullPath),
                SrcLanguageType = param.SrcLanguageType,
                TgtLanguageType = param.TgtLanguageType,
                BilingualType = param.BilingualType,
                RunMode = param.RunMode,
                TranslateEngineType = param.EngineType,
                IsDetectSrcLanguage = param.IsDetectSrcLanguage,
                TgtFileTypeForPdfOrImage = param.TgtFileTypeForPdfOrImage,
                SplitPages = param.SplitPages,
                PreviousPages = param.PreviousPages,
                TranslateMode = param.TranslateMode
            };
            using var stream = File.Open(param.SrcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var result = await Proxy.PreTranslateFileAsync(fileParam, stream, i => cb?.Invoke(i.To<CS_PreTranslateStep>()), token);
            return result.SplitCount;
        }

        /// <summary>
        /// Requests a split by index alone, so it depends on the PreTranslateFileAsync that ran
        /// just before. cb must not be null, because the progress lambda calls it without a null
        /// check.
        /// </summary>
        private static async Task<string> TranslateFileAsync(int index, string tgtDir, Action<StepInfo<CS_TranslateStep>> cb, CancellationToken token, string engineType = null)
        {
            var result = await Proxy.TranslateFileAsync(index, i => cb(i.To<CS_TranslateStep>()), token);
            string zipFullPath;
            string tempDir;
            string tgtFileName;
            using (result.Stream)
            {
                // Derived from the server's name, with an engine prefix when engineType is given;
                // the temp folder uses the server's name unchanged.
                tgtFileName = GetTgtFileName(result.TgtFileName, engineType);
                tempDir = GetTgtDir(result.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");
                await DownloadAsync(result.Stream, zipFullPath, i => cb?.Set(CS_TranslateStep.Download, i), token);
            }
            // Extraction, zip removal and the copy into tgtDir happen before Finish is reported.
            var tgtPath = await ExtractAsync(tgtDir, zipFullPath, tempDir, tgtFileName);
            cb?.Set(CS_TranslateStep.Finish, 100);
            return tgtPath;
        }

        /// <summary>
        /// The server returns the merged file itself rather than a zip, so it is downloaded
        /// straight to a fresh path in tgtDir with no extraction.
        /// </summary>
        private static async Task<string> MergeFileAsync(string tgtDir, Action<StepInfo<CS_MergeFileStep>> cb, CancellationToken token, string engineType = null)
        {
            var result = await Proxy.MergeFileAsync(i => cb?.Invoke(i.To<CS_MergeFileStep>()), token);

            var tgtPath = Path.Combine(tgtDir, GetTgtFileName(result.TgtFileName, engineType));
            tgtPath = tgtPath.GetNotExistFilePath();
            using (result.Stream)
            {
                await DownloadAsync(result.Stream, tgtPath, i => cb?.Set(CS_MergeFileStep.DownloadResult, i), token);
            }

            return tgtPath;
        }
        /// <summary>
        /// Keeps only the file name and, when engineType is given, prefixes the code from
        /// ToEngineTypeCodeFromName. Example: "/out/doc.docx" with a null engineType gives
        /// "doc.docx", and with an engine name it gives that engine's code followed by "_doc.docx".
        /// </summary>
        private static string GetTgtFileName(string tgtFileName, string engineType)
        {
            var fileName = Path.GetFileName(tgtFileName);
            if (engineType != null)
            {
                fileName = engineType.ToEngineTypeCodeFromName() + "_" + Path.GetFileNameWithoutExtension(fileName) + Path.GetExtension(fileName);
            }
            return fileName;
        }

        /// <summary>
        /// Deletes any existing file at the target first, logging failures through Log.Error, then
        /// copies the stream to disk while reporting percent progress. The stream must support
        /// Length, since its size is read up front.
        /// </summary>
        private static async Task DownloadAsync(Stream stream, string tgtFullPath, Action<double> prog,
           CancellationToken token)
        {
            await FileHelper.DeleteFileAsync(tgtFullPath, Log.Error, false);
            var transfer = new SimpleTransfer(
                new TransferPath(
                    new SourcePath(new StreamPath(stream, stream.Length, 81920)),
                    new TargetPath(new LocalDiskPath(tgtFullPath, false, false), true)),
                NullLogger.Instance, 0);
            transfer.Progress += (sender, args) =>
            {
                // Percent is derived from the bytes copied so far against the total; prog is
                // invoked without a null check, so callers must pass a delegate.
                prog.Invoke(OtherExtensions.GetProgressPercent(args.CurrSize, args.TotalSize));
            };
            await transfer.TransferAsync(token);
        }

        /// <summary>
        /// Expects the zip to hold an entry named "Tgt" plus the target extension. It extracts the
        /// zip, deletes it, creates tgtDir when missing, and copies that entry to a non-existing
        /// path there. Example: tgtFileName "a.pptx" copies tempDir/Tgt.pptx to tgtDir/a.pptx or to
        /// another name that does not yet exist.
        /// </summary>
        private static async Task<string> ExtractAsync(string tgtDir, string zipFullPath, string tempDir, string tgtFileName)
        {
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);
            await FileHelper.DeleteFileAsync(zipFullPath);
            var tempSavePath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));
            var savePath = Path.Combine(tgtDir, tgtFileName).GetNotExistFilePath();
            var saveDir = Path.GetDirectoryName(savePath);
            if (!Directory.Exists(saveDir))
            {
                Directory.CreateDirectory(saveDir);
            }
            File.Copy(tempSavePath, savePath);
            return savePath;
        }

        /// <summary>
        /// Returns a path under the temp folder named by the current timestamp string; it does not
        /// create the folder.
        /// </summary>
        private static string GetNewTempDir()
        {
            var timeStampString = OtherExtensions.GetTimeStampString();
            return Path.Combine(_tempFolder, timeStampString);
        }

        /// <summary>
        /// Creates and returns a folder under the temp folder named after the file without its
        /// extension, taking a path that does not exist yet so earlier downloads are not
        /// overwritten.
        /// </summary>
        private static string GetTgtDir(string fileName)
        {
            var tempDir = Path
                .Combine(_tempFolder, Path.GetFileNameWithoutExtension(fileName)).GetNotExistDirPath();
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        private static void ClientDisConnected(object sender, EventArgs e)
        {
            Log.Info("DisConnected.");
            OnDisConnected();
        }

        private static void ClientProxyConnected(object sender, EventArgs e)
        {
            Log.Info("Connected.");
            OnConnected();
        }

        /// <summary>
        /// Uses the static field rather than the argument, so it always calls the proxy the latest
        /// ConnectAsync created.
        /// </summary>
        private static async Task ClientProxyHeartbeat(IClientProxy arg)
        {
            await _clientProxy.Proxy.HeartbeatAsync();
        }

        /// <summary>
        /// Only a fault wrapping UserLoginedOnOtherPlaceException is acted on; any other exception
        /// is ignored here.
        /// </summary>
        private static void ClientExceptionInvoked(object sender, EventArgsT<Exception> e)
        {
            if (e.Value is FaultException<UserLoginedOnOtherPlaceException>)
            {
                OnAccountLoginedOnOtherPlace();
            }
        }
        private static void OnConnected()
        {
            Connected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnDisConnected()
        {
            DisConnected?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Compares the extension case-insensitively through ToLowerInvariant; for example ".DOCX"
        /// with count 3 gives true, ".docx" with count 1 gives false, and a null path gives false.
        /// </summary>
        private static bool NeedMergeFile(string tgtPath, int count)
        {
            var ext = Path.GetExtension(tgtPath)?.ToLowerInvariant();
            // Both conditions must hold.
            return (ext == ".docx" || ext == ".pptx") && count > 1;
        }

        /// <summary>
        /// Internal, so other code in the assembly can raise the event too, not just
        /// ClientExceptionInvoked.
        /// </summary>
        internal static void OnAccountLoginedOnOtherPlace()
        {
            AccountLoginedOnOtherPlace?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the text request and returns the server's translated string; it relies on the
        /// session set up by LoginAsync.
        /// </summary>
        public static async Task<string> TranslateTextsAsync(string srContent, LanguageType srcLang, LanguageType tgtLang, EBilingualType eBilingualType)
        {
            var param = new TranslateTextsParam
            {
                EBilingualType = eBilingualType,
                SrcContent = srContent,
                SrcLanguageType = srcLang,
                TgtLanguageType = tgtLang
            };
            return await Proxy.TranslateTextsAsync(param);
        }

        /// <summary>
        /// Same request as TranslateTextsAsync, sent to the server's no-login text translation
        /// call.
        /// </summary>
        public static async Task<string> TranslateTextsNoLoginAsync(string srContent, LanguageType srcLang, LanguageType tgtLang, EBilingualType eBilingualType)
        {
            var param = new TranslateTextsParam
            {
                EBilingualType = eBilingualType,
                SrcContent = srContent,
                SrcLanguageType = srcLang,
                TgtLanguageType = tgtLang
            };
            return await Proxy.TranslateTextsNoLoginAsync(param);
        }

        public static async Task ShareTranslateFile(long fileId, string email)
        {
            await Proxy.ShareTranslateFile(fileId, email);
        }

        /// <summary>
        /// Sends the file content with only its file name; either language may be null and is
        /// passed to the server as given.
        /// </summary>
        public static async Task ShareTranslate(string txtFilePath, string email, LanguageType? srcLang, LanguageType? tgtLang)
        {
            using var stream = File.Open(txtFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await Proxy.ShareTranslateTexts(stream, email, Path.GetFileName(txtFilePath),srcLang,tgtLang);
        }

        /// <summary>
        /// Returns the language the server detects for the given text.
        /// </summary>
        public static async Task<LanguageType> GetTranslateTextsLang(string text)
        {
            return await Proxy.GetTranslateTextsLang(text);
        }
    }
}
