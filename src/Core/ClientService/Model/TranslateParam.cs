/*
 * Options for translating one local file into a target folder. Most fields match
 * PreTranslateFileParam; this class holds a full source path and a target directory in place of
 * FileName, and names the engine field EngineType.
 */
using Core.Model;

namespace Core.ClientService.Model
{
    public class TranslateParam
    {
        public string SrcFullPath { get; set; }
        public string TgtDir { get; set; }
        public string EngineType { get; set; }
        public LanguageType SrcLanguageType { get; set; }
        public LanguageType TgtLanguageType { get; set; }
        public EBilingualType BilingualType { get; set; }
        public RunMode RunMode { get; set; }
        public bool IsDetectSrcLanguage { get; set; }
        public string TgtFileTypeForPdfOrImage { get; set; }
        public int SplitPages { get; set; }
        public int PreviousPages { get; set; }
        public TranslateMode TranslateMode { get; set; }
    }
}
