// Stand-in for the client half of the NetRpc / NetRpc.Grpc packages, written from
// ClientManager's calls. It speaks plain HTTP/2 to Host:Port: TLS is not reproduced, since no
// local server can hold a certificate of the root in PublicKey and SslTargetName.
using Grpc.Core;
using Grpc.Net.Client;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetRpc.Grpc
{
    public class GrpcClientOptions
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string PublicKey { get; set; }
        public string SslTargetName { get; set; }
    }

    public static class NetRpcManager
    {
        public static ClientProxy<T> CreateClientProxy<T>(GrpcClientOptions options, int timeoutInterval, int heartbeatInterval) where T : class
        {
            return new ClientProxy<T>(options, timeoutInterval, heartbeatInterval);
        }
    }
}

namespace NetRpc
{
    public interface IClientProxy : IDisposable
    {
    }

    public class EventArgsT<T> : EventArgs
    {
        public EventArgsT(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// An exception thrown by the server, rebuilt on the client as Detail.
    /// </summary>
    public class FaultException<TException> : Exception where TException : Exception
    {
        public FaultException(TException detail) : base(detail.Message, detail)
        {
            Detail = detail;
        }

        public TException Detail { get; }
    }

    public class CallProxy : DispatchProxy
    {
        internal Func<MethodInfo, object[], object> Handler { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args) => Handler(targetMethod, args);
    }

    public sealed class ClientProxy<T> : IClientProxy where T : class
    {
        private static readonly MethodInfo CallMethod = typeof(ClientProxy<T>).GetMethod(nameof(CallAsync), BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly GrpcChannel _channel;
        private readonly CallInvoker _invoker;
        private readonly int _timeoutInterval;
        private readonly int _heartbeatInterval;
        private Timer _timer;
        private bool _isConnected;

        internal ClientProxy(GrpcClientOptions options, int timeoutInterval, int heartbeatInterval)
        {
            _channel = GrpcChannel.ForAddress($"http://{options.Host}:{options.Port}",
                new GrpcChannelOptions { MaxReceiveMessageSize = null, MaxSendMessageSize = null });
            _invoker = _channel.CreateCallInvoker();
            _timeoutInterval = timeoutInterval;
            _heartbeatInterval = heartbeatInterval;
            Proxy = DispatchProxy.Create<T, CallProxy>();
            ((CallProxy)(object)Proxy).Handler = (method, args) =>
            {
                var type = method.ReturnType.IsGenericType ? method.ReturnType.GetGenericArguments()[0] : typeof(object);
                return CallMethod.MakeGenericMethod(type).Invoke(this, new object[] { method, args });
            };
        }

        public event EventHandler Connected;
        public event EventHandler DisConnected;
        public event EventHandler<EventArgsT<Exception>> ExceptionInvoked;
        public event Func<IClientProxy, Task> Heartbeat;

        public T Proxy { get; }

        /// <summary>
        /// Sent with every call.
        /// </summary>
        public Dictionary<string, object> AdditionHeader { get; set; } = new Dictionary<string, object>();

        public async Task HeartbeatAsync()
        {
            try
            {
                foreach (var handler in Heartbeat?.GetInvocationList() ?? Array.Empty<Delegate>())
                    await ((Func<IClientProxy, Task>)handler)(this);
                SetConnected(true);
            }
            catch
            {
                SetConnected(false);
                throw;
            }
        }

        public void StartHeartbeat(bool isImmediate)
        {
            _timer?.Dispose();
            _timer = new Timer(async _ =>
            {
                try
                {
                    await HeartbeatAsync();
                }
                catch
                {
                }
            }, null, isImmediate ? 0 : _heartbeatInterval, _heartbeatInterval);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _channel.Dispose();
        }

        private void SetConnected(bool isConnected)
        {
            if (_isConnected == isConnected)
                return;
            _isConnected = isConnected;
            (isConnected ? Connected : DisConnected)?.Invoke(this, EventArgs.Empty);
        }

        private async Task<TResult> CallAsync<TResult>(MethodInfo method, object[] args)
        {
            try
            {
                var parameters = method.GetParameters();
                var json = new string[args.Length];
                byte[] upload = null;
                Delegate callback = null;
                var token = CancellationToken.None;
                for (var i = 0; i < args.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    if (type == typeof(Stream))
                        upload = await ReadAllAsync((Stream)args[i]);
                    else if (typeof(Delegate).IsAssignableFrom(type))
                        callback = (Delegate)args[i];
                    else if (type == typeof(CancellationToken))
                        token = (CancellationToken)args[i];
                    else
                        json[i] = JsonSerializer.Serialize(args[i], type, Wire.Json);
                }
                var header = AdditionHeader?.ToDictionary(p => p.Key, p => p.Value?.ToString());
                var options = new CallOptions(deadline: DateTime.UtcNow.AddMilliseconds(_timeoutInterval), cancellationToken: token);
                using var call = _invoker.AsyncServerStreamingCall(Wire.Call, null, options, Wire.Pack(new Request(method.Name, json, header, upload)));
                while (await call.ResponseStream.MoveNext(token))
                {
                    var reply = Wire.Unpack<Reply>(call.ResponseStream.Current);
                    if (reply.Callback != null)
                        callback?.DynamicInvoke(JsonSerializer.Deserialize(reply.Callback, callback.GetType().GetGenericArguments()[0], Wire.Json));
                    else if (reply.FaultType != null)
                        throw Fault(reply);
                    else
                    {
                        var result = JsonSerializer.Deserialize<TResult>(reply.Result, Wire.Json);
                        if (reply.Stream != null)
                            Wire.StreamProperty(typeof(TResult)).SetValue(result, new MemoryStream(reply.Stream));
                        return result;
                    }
                }
                throw new RpcException(new Status(StatusCode.Internal, "The call ended without a result."));
            }
            catch (Exception e)
            {
                ExceptionInvoked?.Invoke(this, new EventArgsT<Exception>(e));
                throw;
            }
        }

        private static async Task<byte[]> ReadAllAsync(Stream stream)
        {
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }

        private static Exception Fault(Reply reply)
        {
            Exception detail;
            try
            {
                detail = (Exception)Activator.CreateInstance(Type.GetType(reply.FaultType, true), reply.FaultMessage);
            }
            catch
            {
                detail = new Exception(reply.FaultMessage);
            }
            return (Exception)Activator.CreateInstance(typeof(FaultException<>).MakeGenericType(detail.GetType()), detail);
        }
    }
}
