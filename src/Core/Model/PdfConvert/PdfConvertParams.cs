/*
 * Parameter classes for the PDF and Word calls of the client service. Each names the file to
 * process and adds what its operation needs, such as page numbers, per-page rotations, passwords
 * or comparison settings.
 */
using System.Collections.Generic;

namespace Core.Model.PdfConvert
{
    public enum PdfConvertType
    {
    }

    public enum PdfConvertMode
    {
    }

    public class PdfFixSettings
    {
    }

    /// <summary>
    /// One entry per page to turn, so the list in PdfRotateParam can give each page its own angle.
    /// </summary>
    public class PdfPageRotate
    {
        public int PageNum { get; set; }
        public int Angle { get; set; }
    }

    public class PdfConvertParam
    {
        public string FileName { get; set; }
        public PdfConvertType PdfConvertType { get; set; }
        public PdfConvertMode PdfConvertMode { get; set; }
        public PdfFixSettings PdfFixSettings { get; set; }
        public int BlockSize { get; set; }
        public LanguageType Language { get; set; }
    }

    /// <summary>
    /// Used by both ToPdfAsync and PdfToImagePdfAsync in IClientService; it carries only the file
    /// name.
    /// </summary>
    public class ToPdfParam
    {
        public string FileName { get; set; }
    }

    public class ExtractPdfParam
    {
        public string FileName { get; set; }
        /// <summary>
        /// The list is not initialised, so it is null until set; RotateList and the other
        /// PageNumList fields behave the same.
        /// </summary>
        public List<int> PageNumList { get; set; }
    }

    public class PdfRotateParam
    {
        public string FileName { get; set; }
        public List<PdfPageRotate> RotateList { get; set; }
    }

    public class SplitPdfParam
    {
        public string FileName { get; set; }
        public List<int> PageNumList { get; set; }
    }

    public class MergePdfParam
    {
        public string FileName { get; set; }
    }

    public class MergeWordParam
    {
        public string FileName { get; set; }
    }

    public class SplitWordParam
    {
        public string FileName { get; set; }
        public List<int> PageNumList { get; set; }
    }

    public class WordPageParam
    {
        public string FileName { get; set; }
    }

    public class EncryptPdfParam
    {
        public string FileName { get; set; }
        public string OpenPwd { get; set; }
        public string ModifyPwd { get; set; }
    }

    /// <summary>
    /// Has the same three fields as EncryptPdfParam but is a separate type, so neither can be
    /// passed where the other is expected.
    /// </summary>
    public class DecryptPdfParam
    {
        public string FileName { get; set; }
        public string OpenPwd { get; set; }
        public string ModifyPwd { get; set; }
    }

    public class CompareParam
    {
        public string FileName { get; set; }
        public int Sensitivity { get; set; }
        /// <summary>
        /// Type is a free string rather than an enum, so any value compiles.
        /// </summary>
        public string Type { get; set; }
    }
}
