/*
 * Tests of client helper rules that need no server: picking a free file or folder name, merging
 * one folder into another, copying a stream to disk with progress events, and folding a sub-step's
 * progress into an outer step. xUnit builds a new class instance for each test, so each test works
 * in its own new temp folder.
 */
using Core.ClientService.DataContract;
using Core.ClientService.Model;
using Lib.Base;
using Lib.Transfer;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Core.ClientService.Client.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Created once per instance, and so once per test, so files left by one test never affect
        /// another.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void FreeNameSkipsTakenFilesAndFolders()
        {
            var file = Path.Combine(_dir, "report.docx");
            // A path that does not exist yet comes back unchanged.
            Assert.Equal(file, file.GetNotExistFilePath());
            File.WriteAllText(file, "");
            // A folder with the first numbered name counts as taken just like a file, so numbering
            // moves on to "(2)", inserted before the extension.
            Directory.CreateDirectory(Path.Combine(_dir, "report (1).docx"));
            Assert.Equal(Path.Combine(_dir, "report (2).docx"), file.GetNotExistFilePath());

            var dir = Path.Combine(_dir, "a.b");
            Directory.CreateDirectory(dir);
            // For a folder, the suffix goes after the whole name "a.b", not before ".b".
            Assert.Equal(Path.Combine(_dir, "a.b (1)"), dir.GetNotExistDirPath());
        }

        [Fact]
        public void CopyFolderMergesIntoExistingFolder()
        {
            var src = Path.Combine(_dir, "src");
            var tgt = Path.Combine(_dir, "tgt");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(tgt);
            File.WriteAllText(Path.Combine(src, "sub", "a.txt"), "new");
            File.WriteAllText(Path.Combine(src, "b.txt"), "b");
            Directory.CreateDirectory(Path.Combine(tgt, "sub"));
            File.WriteAllText(Path.Combine(tgt, "sub", "a.txt"), "old");
            File.WriteAllText(Path.Combine(tgt, "keep.txt"), "keep");

            // Merge rules checked below: a file already in the target is overwritten, a new file
            // is added, and a file only in the target is kept.
            DirectoryHelper.CopyFolder(src, tgt);

            Assert.Equal("new", File.ReadAllText(Path.Combine(tgt, "sub", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(tgt, "b.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(tgt, "keep.txt")));
        }

        [Fact]
        public async Task TransferWritesStreamIntoNewFolderWithProgressTo100()
        {
            var data = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
            // Neither "new" nor "deeper" exists yet, so the transfer has to create the folders.
            var target = Path.Combine(_dir, "new", "deeper", "out.bin");
            var transfer = new SimpleTransfer(
                new TransferPath(
                    new SourcePath(new StreamPath(new MemoryStream(data), data.Length, 100)),
                    new TargetPath(new LocalDiskPath(target, false, false), true)),
                NullLogger.Instance, 0);
            var progress = new List<double>();
            transfer.Progress += (sender, args) => progress.Add(OtherExtensions.GetProgressPercent(args.CurrSize, args.TotalSize));

            await transfer.TransferAsync(CancellationToken.None);

            Assert.Equal(data, File.ReadAllBytes(target));
            // The expected 40, 80 and 100 are 100, 200 and 250 of the 250 bytes, one event each.
            Assert.Equal(new[] { 40.0, 80.0, 100.0 }, progress);
        }

        [Fact]
        public void ProgressOfPartsAndStepsAddsUp()
        {
            var seen = new List<StepInfo<CS_MergeTranslateStep>>();
            Action<StepInfo<CS_MergeTranslateStep>> cb = seen.Add;
            // Sub-step Download, half done.
            var sub = new StepInfo { Step = (int)CS_TranslateStep.Download, Progress = 50 }.To<CS_TranslateStep>();

            // The argument 4 yields the Translate step, and part 2 with a sub-step at 50 percent
            // is expected to report 62.5.
            cb.Set(Prog.Get_CS_MergeTranslateStep(4), 2, sub);
            cb.Set(CS_MergeTranslateStep.Upload, sub);

            // Set leaves the sub-step's own step as it was.
            Assert.Equal(CS_TranslateStep.Download, sub.Step);
            Assert.Equal((CS_MergeTranslateStep.Translate, 62.5), (seen[0].Step, seen[0].Progress));
            // With a plain outer step, the sub-step's 50 percent passes through unchanged.
            Assert.Equal((CS_MergeTranslateStep.Upload, 50.0), (seen[1].Step, seen[1].Progress));
        }
    }
}
