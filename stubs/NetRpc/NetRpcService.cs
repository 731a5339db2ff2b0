// Stand-in for the server half of the NetRpc / NetRpc.Grpc packages: serves an object that
// implements a contract interface over the wire of Wire.cs, with Grpc.AspNetCore.Server. Plain
// HTTP/2, no TLS. Register it with AddGrpc, AddSingleton(new NetRpcService(...)) and
// MapGrpcService<NetRpcService>().
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetRpc.Grpc
{
    /// <summary>
    /// The headers of the call being served, readable by the service.
    /// </summary>
    public static class CallContext
    {
        private static readonly AsyncLocal<Dictionary<string, string>> CurrentHeader = new AsyncLocal<Dictionary<string, string>>();

        public static Dictionary<string, string> Header
        {
            get => CurrentHeader.Value;
            internal set => CurrentHeader.Value = value;
        }
    }

    [BindServiceMethod(typeof(NetRpcService), nameof(BindService))]
    public class NetRpcService
    {
        private static readonly MethodInfo CallbackMethod = typeof(NetRpcService).GetMethod(nameof(Callback), BindingFlags.NonPublic | BindingFlags.Static);
        private readonly Type _contract;
        private readonly object _service;

        public NetRpcService(Type contract, object service)
        {
            _contract = contract;
            _service = service;
        }

        public static void BindService(ServiceBinderBase binder, NetRpcService service)
        {
            binder.AddMethod(Wire.Call, service == null ? null : new ServerStreamingServerMethod<byte[], byte[]>(service.Call));
        }

        public virtual async Task Call(byte[] message, IServerStreamWriter<byte[]> writer, ServerCallContext context)
        {
            var request = Wire.Unpack<Request>(message);
            CallContext.Header = request.Header ?? new Dictionary<string, string>();
            var pending = Task.CompletedTask;
            Action<string> send = json => pending = pending.ContinueWith(_ => writer.WriteAsync(Wire.Pack(new Reply(Callback: json)))).Unwrap();
            Reply reply;
            try
            {
                var method = _contract.GetMethod(request.Method) ?? throw new MissingMethodException(_contract.Name, request.Method);
                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    if (type == typeof(Stream))
                        args[i] = new MemoryStream(request.Stream ?? Array.Empty<byte>());
                    else if (typeof(Delegate).IsAssignableFrom(type))
                        args[i] = CallbackMethod.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { send });
                    else if (type == typeof(CancellationToken))
                        args[i] = context.CancellationToken;
                    else
                        args[i] = JsonSerializer.Deserialize(request.Args[i], type, Wire.Json);
                }
                var task = (Task)method.Invoke(_service, args);
                await task;
                var result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                var stream = result == null ? null : (Stream)Wire.StreamProperty(result.GetType())?.GetValue(result);
                var bytes = new MemoryStream();
                stream?.CopyTo(bytes);
                reply = new Reply(Result: JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object), Wire.Json), Stream: stream == null ? null : bytes.ToArray());
            }
            catch (Exception e)
            {
                var fault = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                reply = new Reply(FaultType: fault.GetType().AssemblyQualifiedName, FaultMessage: fault.Message);
            }
            await pending;
            await writer.WriteAsync(Wire.Pack(reply));
        }

        private static Action<T> Callback<T>(Action<string> send)
        {
            return value => send(JsonSerializer.Serialize(value, Wire.Json));
        }
    }
}
