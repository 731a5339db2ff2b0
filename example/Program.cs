using Core.ClientService.Client;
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
            ClientManager.Init(args[0], int.Parse(args[1]), Path.Combine(Path.GetTempPath(), "ClientManagerExample"));
            await ClientManager.ConnectAsync();
            var login = await ClientManager.LoginAsync(args[2], args[3], default);
            Console.WriteLine("Logged in as " + login.UserName);
            ClientManager.Close();
        }
    }
}
