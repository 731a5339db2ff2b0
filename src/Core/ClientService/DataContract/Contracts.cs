/*
 * Declares the data passed through the client service interface: request parameters, results, an
 * encryption flag enum and an exception type. Apart from StepInfo, the classes only hold
 * properties. StepInfo keeps its step as a plain int, so one type can carry any step enum, and its
 * To method turns that int into a typed StepInfo<T> from the Model namespace for a callback that
 * expects one.
 */
using Core.ClientService.Model;
using Core.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace Core.ClientService.DataContract
{
    /// <summary>
    /// Values combine bitwise, so an account needing both checks has Type 3 (Dongle | MachineCode),
    /// and HasFlag tests each bit on its own; None, being 0, counts as set for any value under
    /// HasFlag.
    /// </summary>
    [Flags]
    public enum UserEncryptionType
    {
        None = 0,
        Dongle = 1,
        MachineCode = 2
    }

    public class UserTypeResult
    {
        public string SessionId { get; set; }
        public UserEncryptionType Type { get; set; }
        public string DongleUserPassword { get; set; }
        public string DongleToken { get; set; }
    }

    public class MachineCode
    {
        public string Code { get; set; }
        public string ComputerName { get; set; }
        public string Mac { get; set; }
    }

    public class ClientLoginResult
    {
        public string UserName { get; set; }
    }

    public class PreTranslateFileResult
    {
        public int SplitCount { get; set; }
    }

    public class FileResult
    {
        public Stream Stream { get; set; }
        public string TgtFileName { get; set; }
    }

    public class UserLoginedOnOtherPlaceException : Exception
    {
        public UserLoginedOnOtherPlaceException(string message) : base(message)
        {
        }
    }

    public class PreTranslateFileParam
    {
        public string FileName { get; set; }
        public LanguageType SrcLanguageType { get; set; }
        public LanguageType TgtLanguageType { get; set; }
        public EBilingualType BilingualType { get; set; }
        public RunMode RunMode { get; set; }
        public string TranslateEngineType { get; set; }
        public bool IsDetectSrcLanguage { get; set; }
        public string TgtFileTypeForPdfOrImage { get; set; }
        public int SplitPages { get; set; }
        public int PreviousPages { get; set; }
        public TranslateMode TranslateMode { get; set; }
    }

    public class ExportFileParam
    {
        public long FileLibId { get; set; }
        public EBilingualType BilingualType { get; set; }
        public RunMode RunMode { get; set; }
        public TranslateMode TranslateMode { get; set; }
    }

    public class ImportMemoryLibParam
    {
        public long MemoryLibId { get; set; }
        public string InputFileName { get; set; }
    }

    public class TranslateTextsParam
    {
        public EBilingualType EBilingualType { get; set; }
        public string SrcContent { get; set; }
        public LanguageType SrcLanguageType { get; set; }
        public LanguageType TgtLanguageType { get; set; }
    }

    public class StepInfo
    {
        public int Step { get; set; }
        public double Progress { get; set; }

        /// <summary>
        /// Enum.ToObject maps the number onto T, so Step 2 with T = CS_MergeTranslateStep gives
        /// Merge. T must be an enum type or the call throws, while a number with no named member,
        /// such as 9, still converts to an unnamed value of T. Progress is copied as is.
        /// </summary>
        public StepInfo<T> To<T>()
        {
            return new StepInfo<T> { Step = (T)Enum.ToObject(typeof(T), Step), Progress = Progress };
        }
    }

    public class CorpusResult
    {
        public int SentenceCount { get; set; }
    }

    public class CorpusPair
    {
        public string Src { get; set; }
        public string Tgt { get; set; }
    }

    public class CorpusPairResult
    {
        /// <summary>
        /// Pairs is not initialised, so it is null until a caller sets it; the same holds for
        /// ImportCorpusPairs.Pairs.
        /// </summary>
        public List<CorpusPair> Pairs { get; set; }
    }

    public class ImportCorpusPairs
    {
        public List<CorpusPair> Pairs { get; set; }
    }

    public class DomainTypeItem
    {
        public DomainType DomainType { get; set; }
        public string Name { get; set; }
        public bool IsCurrent { get; set; }
    }

    public class LanguageTypeInfo
    {
        public LanguageType LanguageType { get; set; }
        public string Name { get; set; }
    }
}
