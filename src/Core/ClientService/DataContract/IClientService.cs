/*
 * Declares the remote operations the client can call: account lookup and login, a heartbeat, file
 * translation, PDF and Word tools, memory and corpus imports, domain and language lists, and text
 * translation and sharing. Calls that process a document take its content as a Stream, together
 * with an Action<StepInfo> callback for progress and a CancellationToken. The callback gets the
 * step as an int, which To<T> turns back into a step enum.
 */
using Core.Model;
using Core.Model.PdfConvert;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Core.ClientService.DataContract
{
    public interface IClientService
    {
        /// <summary>
        /// Takes a user name only and returns, among other fields, the UserEncryptionType flags;
        /// LoginAsync has a matching argument for each flag, dongleData and machineCode.
        /// </summary>
        Task<UserTypeResult> GetUserType(string userName);
        Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] dongleData, MachineCode machineCode, string twoLetterISOLanguageName);
        Task HeartbeatAsync();
        Task<PreTranslateFileResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        /// <summary>
        /// These two calls take no file, file id or stream, so the document they act on is not
        /// passed here and must already be held by the service from an earlier call.
        /// </summary>
        Task<FileResult> TranslateFileAsync(int index, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> MergeFileAsync(Action<StepInfo> cb, CancellationToken token);
        /// <summary>
        /// No Stream is sent; the file is picked only by the FileLibId in ExportFileParam.
        /// </summary>
        Task<FileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> MergePdfAsync(MergePdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> MergeWordAsync(MergeWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        /// <summary>
        /// Unlike the other document calls, this returns a page count instead of a FileResult.
        /// </summary>
        Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<FileResult> CompareAsync(CompareParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        /// <summary>
        /// Returns no value; success shows only as the task completing, and progress only through
        /// the callback.
        /// </summary>
        Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
        Task<CorpusResult> CorpusAnalyzeAsync(Stream stream);
        Task<CorpusPairResult> CorpusPairAnalyzeAsync(Stream stream);
        Task AddCorpusPairsAsync(ImportCorpusPairs param);
        Task<IList<DomainTypeItem>> GetDomainTypesListAsync(string lang);
        Task<IList<DomainTypeItem>> GetUserDomainTypesAsync();
        Task SetUserCurrentDomainTypeAsync(DomainType type);
        Task<IList<LanguageTypeInfo>> GetUserLanguageTypeList(string lang);
        Task<string> TranslateTextsAsync(TranslateTextsParam param);
        Task<string> TranslateTextsNoLoginAsync(TranslateTextsParam param);
        Task ShareTranslateFile(long fileId, string email);
        /// <summary>
        /// srcLang and tgtLang are nullable, so either may be left out.
        /// </summary>
        Task ShareTranslateTexts(Stream stream, string email, string fileName, LanguageType? srcLang, LanguageType? tgtLang);
        Task<LanguageType> GetTranslateTextsLang(string text);
    }
}
