/*
 * Checks text translation, corpus analysis, domain and language lists, sharing, and chat links
 * through ClientManager against the fixture's host, logged in as one account before each test.
 * Some results are read only from console lines the host prints, so those tests wrap calls in
 * CaptureAsync and parse or search the captured text.
 */
using Core.ClientService.DataContract;
using Core.ClientService.Model;
using Core.Model;
using NetRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Core.ClientService.Client.Tests
{
    public class TextJobTests : LoggedInTests
    {
        public TextJobTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Every call writes the same a.txt in the test's folder, overwriting any earlier content.
        /// </summary>
        private string Src(string text)
        {
            var path = Path.Combine(Dir, "a.txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task TranslateTextsUsesPairsAddedToMemory()
        {
            await ClientManager.AddCorpusPairsAsync(new ImportCorpusPairs { Pairs = new List<CorpusPair> { new CorpusPair { Src = "Hello", Tgt = "你好" } } });
            // "Hello" comes from the pair just added, while "World" has no pair and comes back
            // marked with the target language.
            Assert.Equal("你好\n[ZH] World", await ClientManager.TranslateTextsAsync("Hello\nWorld", LanguageType.EN, LanguageType.ZH, default));
        }

        [Fact]
        public async Task TranslateTextsNoLoginNeedsNoSession()
        {
            await ClientManager.ConnectAsync();
            Assert.Equal("[EN] 你好", await ClientManager.TranslateTextsNoLoginAsync("你好", LanguageType.ZH, LanguageType.EN, default));
        }

        [Fact]
        public async Task GetTranslateTextsLang()
        {
            // Any Chinese character makes the text count as ZH, while plain Latin text counts as
            // EN.
            Assert.Equal(LanguageType.ZH, await ClientManager.GetTranslateTextsLang("Say 你好"));
            Assert.Equal(LanguageType.EN, await ClientManager.GetTranslateTextsLang("Say hello"));
        }

        [Fact]
        public async Task CorpusAnalyzeCountsNonEmptyLines()
        {
            // Of "one", " ", "two" and the empty tail after the final newline, only the two lines
            // with text count.
            Assert.Equal(2, (await ClientManager.CorpusAnalyzeAsync(Src("one\n \ntwo\n"))).SentenceCount);
        }

        [Fact]
        public async Task CorpusPairAnalyze()
        {
            var result = await ClientManager.CorpusPairAnalyzeAsync(Src("a\tA\nno tab\nb\tB\n"));
            // The line without a tab yields no pair and is skipped.
            Assert.Equal(new[] { "a=A", "b=B" }, result.Pairs.Select(p => p.Src + "=" + p.Tgt));
        }

        [Fact]
        public async Task DomainTypesAndTheCurrentOne()
        {
            Assert.Equal(new[] { "General", "Medical" }, (await ClientManager.GetDomainTypesListAsync()).Select(d => d.Name));
            await ClientManager.SetUserCurrentDomainTypeAsync((int)DomainType.Medical);
            Assert.Equal(DomainType.Medical, (await ClientManager.GetUserDomainTypesAsync()).Single(d => d.IsCurrent).DomainType);
            // 99 is no domain type, and the host's argument error reaches the client as a
            // FaultException.
            await Assert.ThrowsAsync<FaultException<ArgumentException>>(() => ClientManager.SetUserCurrentDomainTypeAsync(99));
        }

        [Fact]
        public async Task GetUserLanguageTypeList()
        {
            Assert.Equal(new[] { "ZH", "EN" }, (await ClientManager.GetUserLanguageTypeListAsync()).Select(l => l.Name));
        }

        [Fact]
        public async Task ShareTranslateFileOfAStoredFile()
        {
            var output = await CaptureAsync(() => ClientManager.MergeTranslateFileAsync(new TranslateParam { SrcFullPath = Src("x"), TgtDir = Dir }, null));
            // The stored file's id only appears in the host's console line, so it is read from the
            // captured output.
            var fileId = long.Parse(Regex.Match(output, @"Stored file (\d+): a\.txt").Groups[1].Value);

            output = await CaptureAsync(() => ClientManager.ShareTranslateFile(fileId, "x@example.com"));

            Assert.Contains($"Mail to x@example.com: the translation of file {fileId}, a.txt", output);
            // An id that was never stored ends in a file-not-found fault.
            await Assert.ThrowsAsync<FaultException<FileNotFoundException>>(() => ClientManager.ShareTranslateFile(fileId + 100, "x@example.com"));
        }

        [Fact]
        public async Task ShareTranslate()
        {
            var output = await CaptureAsync(() => ClientManager.ShareTranslate(Src("one\ntwo\n"), "x@example.com", LanguageType.EN, null));
            // "2 lines" counts the two lines written to the source file.
            Assert.Contains("Mail to x@example.com: a.txt, EN to , 2 lines", output);
        }

        [Fact]
        public async Task CreateChatUrlForAnAccountOnly()
        {
            var baseAddress = $"http://localhost:{Server.WebPort}";
            // A link is the base address, "/chat/" and 32 hex characters, and a wrong password
            // makes the HTTP call fail instead of returning a link.
            Assert.Matches($"^{baseAddress}/chat/[0-9a-f]{{32}}$", await ClientManager.CreateChatUrl(baseAddress, "alice", "alice-pwd"));
            await Assert.ThrowsAsync<HttpRequestException>(() => ClientManager.CreateChatUrl(baseAddress, "alice", "wrong"));
        }
    }
}
