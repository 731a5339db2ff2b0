// Stand-in for the translation server's IClientService. Sessions by the "sid" header; a
// document is UTF-8 text and a page is one of its lines.
using Core.ClientService.DataContract;
using Core.Model;
using Core.Model.PdfConvert;
using Lib.Base;
using NetRpc.Grpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    }

    public class ClientService : IClientService
    {
        private readonly List<User> _users;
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
            var user = _users.FirstOrDefault(u => u.Name == userName && u.Password == password)
                ?? throw new UnauthorizedAccessException("Wrong user name or password.");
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

        public Task<PreTranslateFileResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<PreTranslateFileResult>();
        public Task<FileResult> TranslateFileAsync(int index, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> MergeFileAsync(Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> MergePdfAsync(MergePdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> MergeWordAsync(MergeWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<int>();
        public Task<FileResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task<FileResult> CompareAsync(CompareParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<FileResult>();
        public Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<StepInfo> cb, CancellationToken token) => NotYet<object>();
        public Task<CorpusResult> CorpusAnalyzeAsync(Stream stream) => NotYet<CorpusResult>();
        public Task<CorpusPairResult> CorpusPairAnalyzeAsync(Stream stream) => NotYet<CorpusPairResult>();
        public Task AddCorpusPairsAsync(ImportCorpusPairs param) => NotYet<object>();
        public Task<IList<DomainTypeItem>> GetDomainTypesListAsync(string lang) => NotYet<IList<DomainTypeItem>>();
        public Task<IList<DomainTypeItem>> GetUserDomainTypesAsync() => NotYet<IList<DomainTypeItem>>();
        public Task SetUserCurrentDomainTypeAsync(DomainType type) => NotYet<object>();
        public Task<IList<LanguageTypeInfo>> GetUserLanguageTypeList(string lang) => NotYet<IList<LanguageTypeInfo>>();
        public Task<string> TranslateTextsAsync(TranslateTextsParam param) => NotYet<string>();
        public Task<string> TranslateTextsNoLoginAsync(TranslateTextsParam param) => NotYet<string>();
        public Task ShareTranslateFile(long fileId, string email) => NotYet<object>();
        public Task ShareTranslateTexts(Stream stream, string email, string fileName, LanguageType? srcLang, LanguageType? tgtLang) => NotYet<object>();
        public Task<LanguageType> GetTranslateTextsLang(string text) => NotYet<LanguageType>();

        private Task<T> NotYet<T>()
        {
            Current();
            throw new NotImplementedException();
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
        }
    }
}
