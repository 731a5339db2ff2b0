/*
 * Puts an uber-trace-id header of the form id:last-16-of-id:0:1, built from a new GUID, into a
 * shared dictionary and removes it on Dispose, so a using block bounds its life.
 */
using System;
using System.Collections.Generic;

namespace Lib.Base
{
    public class UberTraceId : IDisposable
    {
        private const string Key = "uber-trace-id";
        private readonly Dictionary<string, object> _header;

        public UberTraceId(Dictionary<string, object> header)
        {
            _header = header;
            var id = Guid.NewGuid().ToString("N");
            _header[Key] = $"{id}:{id.Substring(16)}:0:1";
        }

        public void Dispose()
        {
            _header.Remove(Key);
        }
    }
}
