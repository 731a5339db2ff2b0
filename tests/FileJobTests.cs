/*
 * Runs the client's file jobs from a logged-in state (the LoggedInTests base) and checks what they
 * write. Sources are small text files made by Src. For translation the tests expect each line
 * prefixed with "[ZH] " and the lines joined by "\n" without a trailing newline. Each converter
 * job is expected to write a document whose first line is the call's name followed by " {" and its
 * parameters, then the source's lines, which AssertDocument checks.
 */
using Core.ClientService.Client;
using Core.ClientService.Model;
using Core.Model;
using Core.Model.PdfConvert;
using NetRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Core.ClientService.Client.Tests
{
    public class FileJobTests : LoggedInTests
    {
        /// <summary>
        /// Used both by Src and by AssertDocument when no lines are passed, so a default source
        /// matches a default expectation.
        /// </summary>
        private static readonly string[] Lines = { "l1", "l2", "l3" };

        public FileJobTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Not created here; tests that don't create it expect the job to create the target folder.
        /// </summary>
        private string Out => Path.Combine(Dir, "out");

        /// <summary>
        /// WriteAllLines ends every line with a newline; e.g. Src("memory.txt", "l2\tzwei") writes
        /// one tab-separated line.
        /// </summary>
        private string Src(string name, params string[] lines)
        {
            var path = Path.Combine(Dir, name);
            File.WriteAllLines(path, lines.Length > 0 ? lines : Lines);
            return path;
        }

        /// <summary>
        /// An empty paramPart always matches, since every string contains "", so callers passing ""
        /// check only the call name and the lines.
        /// </summary>
        private void AssertDocument(string name, string call, string paramPart, params string[] lines)
        {
            var actual = File.ReadAllLines(Path.Combine(Out, name));
            Assert.StartsWith(call + " {", actual[0]);
            Assert.Contains(paramPart, actual[0]);
            Assert.Equal(lines.Length > 0 ? lines : Lines, actual.Skip(1));
        }

        private static TranslateParam Param(string src, string tgtDir, int splitPages = 0) =>
            new TranslateParam { SrcFullPath = src, TgtDir = tgtDir, TgtLanguageType = LanguageType.ZH, SplitPages = splitPages };

        /// <summary>
        /// "DL_a.txt" is taken first, so with the DeepL engine the free name expected is "DL_a
        /// (1).txt". With SplitPages 0 the count callback must report one part.
        /// </summary>
        [Fact]
        public async Task MergeTranslateFileOfOnePartTakesAFreeName()
        {
            Directory.CreateDirectory(Out);
            File.WriteAllText(Path.Combine(Out, "DL_a.txt"), "taken");
            var param = Param(Src("a.txt"), Out);
            param.EngineType = "DeepL";
            var count = 0;

            var tgtPath = await ClientManager.MergeTranslateFileAsync(param, null, c => count = c);

            Assert.Equal(1, count);
            Assert.Equal(Path.Combine(Out, "DL_a (1).txt"), tgtPath);
            Assert.Equal("[ZH] l1\n[ZH] l2\n[ZH] l3", File.ReadAllText(tgtPath));
        }

        /// <summary>
        /// Three source lines split by 2 are expected to give two parts, so halfway through
        /// Translate is 50 and the final report is Unzip at 100.0.
        /// </summary>
        [Fact]
        public async Task MergeTranslateFileMergesDocxParts()
        {
            var progress = new List<StepInfo<CS_MergeTranslateStep>>();
            var parts = new List<string>();

            var tgtPath = await ClientManager.MergeTranslateFileAsync(Param(Src("REPORT.DOCX"), Out, 2), progress.Add, null, parts.Add);

            Assert.Equal(2, parts.Count);
            Assert.Equal("[ZH] l1\n[ZH] l2\n[ZH] l3", File.ReadAllText(tgtPath));
            Assert.Contains(progress, p => p.Step == CS_MergeTranslateStep.Translate && p.Progress == 50);
            Assert.Equal((CS_MergeTranslateStep.Unzip, 100.0), (progress[^1].Step, progress[^1].Progress));
        }

        /// <summary>
        /// The first run writes to Dir/first, and its console output is parsed for the stored id,
        /// e.g. "Stored file 5: b.txt" gives 5. The second run then lands in Out as plain "b.txt",
        /// with no engine prefix since none is set. An id 100 higher must fault with
        /// FileNotFoundException.
        /// </summary>
        [Fact]
        public async Task TranslateFileByFileLibIdTranslatesAStoredFile()
        {
            var output = await CaptureAsync(() => ClientManager.MergeTranslateFileAsync(Param(Src("b.txt"), Path.Combine(Dir, "first")), null));
            var fileId = long.Parse(Regex.Match(output, @"Stored file (\d+): b\.txt").Groups[1].Value);
            Directory.CreateDirectory(Out);

            var tgtPath = await ClientManager.TranslateFileByFileLibId(fileId, Out, default, default, default);

            Assert.Equal(Path.Combine(Out, "b.txt"), tgtPath);
            Assert.Equal("[ZH] l1\n[ZH] l2\n[ZH] l3", File.ReadAllText(tgtPath));
            await Assert.ThrowsAsync<FaultException<FileNotFoundException>>(() => ClientManager.TranslateFileByFileLibId(fileId + 100, Out, default, default, default));
        }

        /// <summary>
        /// The memory entry maps "l2" to "zwei", so only the middle line is replaced and the others
        /// keep the machine prefix.
        /// </summary>
        [Fact]
        public async Task ImportMemoryLibShowsInTranslatedFile()
        {
            await ClientManager.ImportMemoryLibAsync(1, Src("memory.txt", "l2\tzwei"));

            var tgtPath = await ClientManager.MergeTranslateFileAsync(Param(Src("c.txt"), Out), null);

            Assert.Equal("[ZH] l1\nzwei\n[ZH] l3", File.ReadAllText(tgtPath));
        }

        /// <summary>
        /// A plain FileNotFoundException, not a FaultException, means the client must reject the
        /// missing file before calling the server.
        /// </summary>
        [Fact]
        public async Task MissingSourceThrows()
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => ClientManager.ToPdfAsync(Path.Combine(Dir, "missing.txt"), Out));
        }

        /// <summary>
        /// The 7 must reach the server as BlockSize. The steps must come in exactly this order,
        /// with no repeats.
        /// </summary>
        [Fact]
        public async Task PdfConvert()
        {
            var steps = new List<CS_PdfConvertStep>();
            await ClientManager.PdfConvertAsync(Src("a.pdf"), Out, LanguageType.EN, default, default, null, 7, s => steps.Add(s.Step));
            AssertDocument("a.docx", "PdfConvert", "\"BlockSize\":7");
            Assert.Equal(new[] { CS_PdfConvertStep.Convert, CS_PdfConvertStep.Download, CS_PdfConvertStep.Finish }, steps);
        }

        [Fact]
        public async Task ToPdf()
        {
            await ClientManager.ToPdfAsync(Src("a.docx"), Out);
            AssertDocument("a.pdf", "ToPdf", "\"FileName\":\"a.docx\"");
        }

        [Fact]
        public async Task PdfToImagePdf()
        {
            await ClientManager.PdfToImagePdfAsync(Src("a.pdf"), Out);
            AssertDocument("a.pdf", "PdfToImagePdf", "");
        }

        /// <summary>
        /// Pages {3, 1} give l3 then l1, so the list order is kept and page n is line n of the
        /// source.
        /// </summary>
        [Fact]
        public async Task ExtractPdfPages()
        {
            await ClientManager.ExtractPdfPagesAsync(Src("a.pdf"), Out, new List<int> { 3, 1 });
            AssertDocument("a.pdf", "ExtractPdfPages", "", "l3", "l1");
        }

        [Fact]
        public async Task PdfRotate()
        {
            await ClientManager.PdfRotateAsync(Src("a.pdf"), Out, new List<PdfPageRotate> { new PdfPageRotate { PageNum = 2, Angle = 90 } });
            AssertDocument("a.pdf", "PdfRotate", "{\"PageNum\":2,\"Angle\":90}");
        }

        /// <summary>
        /// Each requested page becomes its own file, named with the source name plus "_" and the
        /// page number.
        /// </summary>
        [Fact]
        public async Task SplitPdf()
        {
            await ClientManager.SplitPdfAsync(Src("a.pdf"), Out, new List<int> { 1, 3 });
            AssertDocument("a_1.pdf", "SplitPdf", "", "l1");
            AssertDocument("a_3.pdf", "SplitPdf", "", "l3");
        }

        [Fact]
        public async Task MergePdfKeepsListOrder()
        {
            await ClientManager.MergePdfAsync(new List<string> { Src("b.pdf", "b1"), Src("a.pdf", "a1", "a2") }, Out);
            AssertDocument("MergePdf.pdf", "MergePdf", "", "b1", "a1", "a2");
        }

        [Fact]
        public async Task MergeWord()
        {
            await ClientManager.MergeWordAsync(new List<string> { Src("b.docx", "b1"), Src("a.docx", "a1") }, Out);
            AssertDocument("MergeWord.docx", "MergeWord", "", "b1", "a1");
        }

        [Fact]
        public async Task SplitWord()
        {
            await ClientManager.SplitWordAsync(Src("a.docx"), Out, new List<int> { 2 });
            AssertDocument("a_2.docx", "SplitWord", "", "l2");
        }

        /// <summary>
        /// Three source lines are expected to count as three pages.
        /// </summary>
        [Fact]
        public async Task GetWordPageCount()
        {
            Assert.Equal(3, await ClientManager.GetWordPageCountAsync(Src("a.docx"), Out));
        }

        [Fact]
        public async Task EncryptPdf()
        {
            await ClientManager.EncryptPdfAsync(Src("a.pdf"), Out, "open", "modify");
            AssertDocument("a.pdf", "EncryptPdf", "\"OpenPwd\":\"open\",\"ModifyPwd\":\"modify\"");
        }

        /// <summary>
        /// With a null modify password only OpenPwd is checked in the parameters.
        /// </summary>
        [Fact]
        public async Task DecryptPdf()
        {
            await ClientManager.DecryptPdfAsync(Src("a.pdf"), Out, "open", null);
            AssertDocument("a.pdf", "DecryptPdf", "\"OpenPwd\":\"open\"");
        }

        [Fact]
        public async Task Compare()
        {
            await ClientManager.CompareAsync(Src("a.pdf"), Out, 2, "word");
            AssertDocument("a.pdf", "Compare", "\"Sensitivity\":2,\"Type\":\"word\"");
        }
    }
}
