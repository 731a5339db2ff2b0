// Stand-in for the translation server and the chat web app: ClientServiceHost <grpcPort> <webPort>.
using ClientServiceHost;

await ServiceHost.Create(int.Parse(args[0]), int.Parse(args[1])).RunAsync();
