// Stand-in for the translation server's IClientService. Sessions by the "sid" header; a
// document is UTF-8 text and a page is one of its lines.
using Core.ClientService.DataContract;
using Core.ClientService.Model;
using Core.Model;
using Core.Model.PdfConvert;
using Lib.Base;
using NetRpc.Grpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ClientServiceHost
{
    public class User
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public UserEncryptionType Type { get; set; }
        public string DonglePassword { get; set; }
        internal string MachineCode { get; set; }
        internal DomainType Domain { get; set; }
        internal Dictionary<string, string> Memory { get; } = new Dictionary<string, string>();
    }

    public record StoredFile(long Id, User Owner, string FileName, List<string> Lines, LanguageType TgtLanguageType);

    public class ClientService : IClientService
    {
        private readonly List<User> _users;
        private readonly List<StoredFile> _files = new List<StoredFile>();
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();

        public ClientService(List<User> users)
        {
            _users = users;
        }

        public Task<UserTypeResult> GetUserType(string userName)
        {
            var user = _users.FirstOrDefault(u => u.Name == userName);
            var sessionId = Guid.NewGuid().ToString("N");
            var session = _sessions[sessionId] = new Session { Token = Guid.NewGuid().ToString("N") };
            return Task.FromResult(new UserTypeResult
            {
                SessionId = sessionId,
                Type = user?.Type ?? UserEncryptionType.None,
                DongleUserPassword = user?.DonglePassword,
                DongleToken = session.Token
            });
        }

        public Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] dongleData, MachineCode machineCode, string twoLetterISOLanguageName)
        {
            var session = _sessions.GetValueOrDefault(SessionId()) ?? throw new UnauthorizedAccessException("No session: call GetUserType first.");
            var user = FindAccount(userName, password) ?? throw new UnauthorizedAccessException("Wrong user name or password.");
            if (user.Type.HasFlag(UserEncryptionType.Dongle) && !Dongle.EncryptionData(user.DonglePassword, session.Token).SequenceEqual(dongleData ?? Array.Empty<byte>()))
                throw new UnauthorizedAccessException("The dongle's answer is wrong.");
            if (user.Type.HasFlag(UserEncryptionType.MachineCode))
            {
                // The first login binds the account to its machine.
                user.MachineCode ??= machineCode?.Code;
                if (machineCode?.Code == null || machineCode.Code != user.MachineCode)
                    throw new UnauthorizedAccessException("The account is bound to another machine.");
            }
            foreach (var other in _sessions.Values.Where(s => s.User == user && s != session))
                other.IsKicked = true;
            session.User = user;
            user.Domain = type;
            Console.WriteLine($"{userName} logged in.");
            return Task.FromResult(new ClientLoginResult { UserName = user.Name });
        }

        public Task HeartbeatAsync()
        {
            return Task.CompletedTask;
        }

        public Task<PreTranslateFileResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var session = Current();
            var lines = Lines(stream);
            lock (_files)
            {
                session.File = new StoredFile(_files.Count + 1, session.User, param.FileName, lines, param.TgtLanguageType);
                _files.Add(session.File);
            }
            Console.WriteLine($"Stored file {session.File.Id}: {param.FileName}");
            var pages = param.PreviousPages > 0 ? lines.Take(param.PreviousPages).ToList() : lines;
            session.Parts = pages.Chunk(param.SplitPages > 0 ? param.SplitPages : Math.Max(pages.Count, 1)).ToList();
            Report(cb, CS_PreTranslateStep.Split);
            return Task.FromResult(new PreTranslateFileResult { SplitCount = session.Parts.Count });
        }

        public Task<FileResult> TranslateFileAsync(int index, Action<StepInfo> cb, CancellationToken token)
        {
            var session = Current();
            Report(cb, CS_TranslateStep.Translate);
            return Task.FromResult(TgtZip(session.User, session.File, session.Parts[index]));
        }

        public Task<FileResult> MergeFileAsync(Action<StepInfo> cb, CancellationToken token)
        {
            var session = Current();
            Report(cb, CS_MergeFileStep.Merge);
            var text = Translate(session.User, session.Parts.SelectMany(p => p), session.File.TgtLanguageType);
            return Task.FromResult(new FileResult { Stream = new MemoryStream(Encoding.UTF8.GetBytes(text)), TgtFileName = session.File.FileName });
        }

        public Task<FileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<StepInfo> cb, CancellationToken token)
        {
            var session = Current();
            var file = Find(session, param.FileLibId);
            Report(cb, CS_TranslateStep.Translate);
            return Task.FromResult(TgtZip(session.User, file, file.Lines));
        }

        public Task<FileResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".docx", Lines(stream), cb);
        public Task<FileResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);
        public Task<FileResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);
        public Task<FileResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Pages(Lines(stream), param.PageNumList), cb);
        public Task<FileResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);
        public Task<FileResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Split(param, param.FileName, ".pdf", Lines(stream), param.PageNumList, cb);
        public Task<FileResult> MergePdfAsync(MergePdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Entries(stream), cb);
        public Task<FileResult> MergeWordAsync(MergeWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".docx", Entries(stream), cb);
        public Task<FileResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Split(param, param.FileName, ".docx", Lines(stream), param.PageNumList, cb);
        public Task<FileResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);
        public Task<FileResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);
        public Task<FileResult> CompareAsync(CompareParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => Document(param, param.FileName, ".pdf", Lines(stream), cb);

        public Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            Current();
            Report(cb, CS_PdfConvertStep.Convert);
            return Task.FromResult(Lines(stream).Count);
        }

        public Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            Remember(Current().User, Pairs(stream));
            return Task.CompletedTask;
        }

        public Task<CorpusResult> CorpusAnalyzeAsync(Stream stream)
        {
            Current();
            return Task.FromResult(new CorpusResult { SentenceCount = Lines(stream).Count(l => l.Trim().Length > 0) });
        }

        public Task<CorpusPairResult> CorpusPairAnalyzeAsync(Stream stream)
        {
            Current();
            return Task.FromResult(new CorpusPairResult { Pairs = Pairs(stream) });
        }

        public Task AddCorpusPairsAsync(ImportCorpusPairs param)
        {
            Remember(Current().User, param.Pairs);
            return Task.CompletedTask;
        }

        public Task<IList<DomainTypeItem>> GetDomainTypesListAsync(string lang) => Task.FromResult(Domains());
        public Task<IList<DomainTypeItem>> GetUserDomainTypesAsync() => Task.FromResult(Domains());

        public Task SetUserCurrentDomainTypeAsync(DomainType type)
        {
            var user = Current().User;
            user.Domain = Enum.IsDefined(type) ? type : throw new ArgumentException($"No domain type {(int)type}.");
            return Task.CompletedTask;
        }

        public Task<IList<LanguageTypeInfo>> GetUserLanguageTypeList(string lang)
        {
            Current();
            return Task.FromResult<IList<LanguageTypeInfo>>(Enum.GetValues<LanguageType>().Select(l => new LanguageTypeInfo { LanguageType = l, Name = l.ToString() }).ToList());
        }

        public Task<string> TranslateTextsAsync(TranslateTextsParam param) => Task.FromResult(Translate(Current().User, Lines(param.SrcContent), param.TgtLanguageType));
        public Task<string> TranslateTextsNoLoginAsync(TranslateTextsParam param) => Task.FromResult(Translate(null, Lines(param.SrcContent), param.TgtLanguageType));

        public Task ShareTranslateFile(long fileId, string email)
        {
            var file = Find(Current(), fileId);
            Console.WriteLine($"Mail to {email}: the translation of file {fileId}, {file.FileName}");
            return Task.CompletedTask;
        }

        public Task ShareTranslateTexts(Stream stream, string email, string fileName, LanguageType? srcLang, LanguageType? tgtLang)
        {
            Current();
            Console.WriteLine($"Mail to {email}: {fileName}, {srcLang} to {tgtLang}, {Lines(stream).Count} lines");
            return Task.CompletedTask;
        }

        public Task<LanguageType> GetTranslateTextsLang(string text)
        {
            Current();
            return Task.FromResult(text.Any(c => c >= '\u4e00' && c <= '\u9fff') ? LanguageType.ZH : LanguageType.EN);
        }

        public User FindAccount(string userName, string password)
        {
            return _users.FirstOrDefault(u => u.Name == userName && u.Password == password);
        }

        private IList<DomainTypeItem> Domains()
        {
            var user = Current().User;
            return Enum.GetValues<DomainType>().Select(d => new DomainTypeItem { DomainType = d, Name = d.ToString(), IsCurrent = d == user.Domain }).ToList();
        }

        private static void Remember(User user, IEnumerable<CorpusPair> pairs)
        {
            foreach (var pair in pairs)
                user.Memory[pair.Src] = pair.Tgt;
        }

        private static string Translate(User user, IEnumerable<string> lines, LanguageType tgt)
        {
            return string.Join("\n", lines.Select(l => user != null && user.Memory.TryGetValue(l, out var t) ? t : $"[{tgt}] {l}"));
        }

        private static FileResult TgtZip(User user, StoredFile file, IEnumerable<string> lines)
        {
            return Zip(file.FileName, ("Tgt" + Path.GetExtension(file.FileName), Translate(user, lines, file.TgtLanguageType)));
        }

        private Task<FileResult> Document(object param, string fileName, string ext, IEnumerable<string> lines, Action<StepInfo> cb, [CallerMemberName] string call = null)
        {
            return Documents(param, fileName, ext, new[] { ("", lines) }, cb, call);
        }

        private Task<FileResult> Split(object param, string fileName, string ext, List<string> lines, List<int> pageNumList, Action<StepInfo> cb, [CallerMemberName] string call = null)
        {
            return Documents(param, fileName, ext, pageNumList.Select(p => ("_" + p, Pages(lines, new List<int> { p }))), cb, call);
        }

        /// <summary>
        /// A zip with a file "name[suffix]ext" per part: a line with the call's name and its param, then the part's text.
        /// </summary>
        private Task<FileResult> Documents(object param, string fileName, string ext, IEnumerable<(string Suffix, IEnumerable<string> Lines)> files, Action<StepInfo> cb, string call)
        {
            Current();
            Report(cb, CS_PdfConvertStep.Convert);
            var head = call.Replace("Async", "") + " " + JsonSerializer.Serialize(param, param.GetType());
            var name = Path.GetFileNameWithoutExtension(fileName);
            return Task.FromResult(Zip(fileName, files.Select(f => (name + f.Suffix + ext, string.Join("\n", f.Lines.Prepend(head)))).ToArray()));
        }

        private static FileResult Zip(string tgtFileName, params (string Name, string Text)[] entries)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            memory.Position = 0;
            return new FileResult { Stream = memory, TgtFileName = tgtFileName };
        }

        private static IEnumerable<string> Pages(List<string> lines, List<int> pageNumList)
        {
            return pageNumList.Select(p => lines[p - 1]);
        }

        private static List<string> Entries(Stream stream)
        {
            using var zip = new ZipArchive(stream);
            return zip.Entries.SelectMany(e => Lines(e.Open())).ToList();
        }

        private static List<CorpusPair> Pairs(Stream stream)
        {
            return Lines(stream).Select(l => l.Split('\t')).Where(p => p.Length == 2).Select(p => new CorpusPair { Src = p[0], Tgt = p[1] }).ToList();
        }

        private static List<string> Lines(Stream stream)
        {
            return Lines(new StreamReader(stream).ReadToEnd());
        }

        private static List<string> Lines(string text)
        {
            text = text.ReplaceLineEndings("\n").TrimEnd('\n');
            return text.Length == 0 ? new List<string>() : text.Split('\n').ToList();
        }

        private static void Report(Action<StepInfo> cb, Enum step)
        {
            cb(new StepInfo { Step = Convert.ToInt32(step), Progress = 100 });
        }

        private StoredFile Find(Session session, long fileId)
        {
            lock (_files)
                return _files.FirstOrDefault(f => f.Id == fileId && f.Owner == session.User) ?? throw new FileNotFoundException($"No file {fileId} in the library.");
        }

        /// <summary>
        /// The caller's session; refused unless it is logged in and no later login of its user
        /// has replaced it.
        /// </summary>
        private Session Current()
        {
            var session = _sessions.GetValueOrDefault(SessionId());
            if (session?.IsKicked == true)
                throw new UserLoginedOnOtherPlaceException("The account has logged in on another place.");
            return session?.User != null ? session : throw new UnauthorizedAccessException("Not logged in.");
        }

        private static string SessionId()
        {
            return CallContext.Header.GetValueOrDefault("sid") ?? "";
        }

        private class Session
        {
            public string Token { get; set; }
            public User User { get; set; }
            public bool IsKicked { get; set; }
            public StoredFile File { get; set; }
            public List<string[]> Parts { get; set; }
        }
    }
}
