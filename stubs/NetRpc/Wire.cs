// Part of the stand-in for the NetRpc / NetRpc.Grpc packages: the wire that client and server
// share. One server-streaming gRPC method over byte[]: the request holds the method name, the
// arguments as JSON, the headers and the uploaded stream's bytes; the answer is a message per
// progress callback, then the result (or the fault) with the returned stream's bytes.
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace NetRpc.Grpc
{
    internal record Request(string Method, string[] Args, Dictionary<string, string> Header, byte[] Stream);

    internal record Reply(string Callback = null, string Result = null, string FaultType = null, string FaultMessage = null, byte[] Stream = null);

    internal static class Wire
    {
        private static readonly Marshaller<byte[]> Bytes = Marshallers.Create(b => b, b => b);

        public static readonly Method<byte[], byte[]> Call = new(MethodType.ServerStreaming, "NetRpc", "Call", Bytes, Bytes);

        // Stream properties travel as the message's bytes, not as JSON.
        public static readonly JsonSerializerOptions Json = new()
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { DropStreams } }
        };

        public static byte[] Pack<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, Json);

        public static T Unpack<T>(byte[] message) => JsonSerializer.Deserialize<T>(message, Json);

        public static PropertyInfo StreamProperty(Type type) => type.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Stream));

        private static void DropStreams(JsonTypeInfo info)
        {
            for (var i = info.Properties.Count - 1; i >= 0; i--)
                if (typeof(Stream).IsAssignableFrom(info.Properties[i].PropertyType))
                    info.Properties.RemoveAt(i);
        }
    }
}
