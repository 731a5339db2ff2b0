/*
 * Runs the client end to end from the command line. It sets up ClientManager with the host, the
 * port and a work folder under the temp directory, connects, logs in, translates two English lines
 * into Chinese, translates the file given as the fifth argument into a translated subfolder,
 * prints that file and closes the manager, awaiting each call before the next.
 */
using Core.ClientService.Client;
using Core.ClientService.Model;
using Core.Model;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Example host port user password file
        /// </summary>
        public static async Task Main(string[] args)
        {
            // Arguments are read by position with no checks, so fewer than five of them, or a port
            // that is not a number, throws.
            ClientManager.Init(args[0], int.Parse(args[1]), Path.Combine(Path.GetTempPath(), "ClientManagerExample"));
            await ClientManager.ConnectAsync();
            var login = await ClientManager.LoginAsync(args[2], args[3], default);
            Console.WriteLine("Logged in as " + login.UserName);
            Console.WriteLine(await ClientManager.TranslateTextsAsync("Hello\nWorld", LanguageType.EN, LanguageType.ZH, default));
            // The progress format 0 rounds to a whole number, so 37.6 prints as 38%.
            var tgtPath = await ClientManager.MergeTranslateFileAsync(
                new TranslateParam { SrcFullPath = args[4], TgtDir = Path.Combine(Path.GetTempPath(), "ClientManagerExample", "translated"), TgtLanguageType = LanguageType.ZH },
                step => Console.WriteLine($"{step.Step} {step.Progress:0}%"));
            Console.WriteLine("Translated into " + tgtPath + ":");
            Console.WriteLine(File.ReadAllText(tgtPath));
            ClientManager.Close();
        }
    }
}
