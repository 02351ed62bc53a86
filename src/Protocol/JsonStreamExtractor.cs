using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MELRELIX.Protocol
{
    /// <summary>
    /// Cuts the complete top-level JSON objects out of a byte stream that arrives in pieces. Bytes
    /// outside an object are dropped, and braces inside JSON strings do not count.
    /// </summary>
    internal sealed class JsonStreamExtractor : IDisposable
    {
        private readonly int maxObjectBytes;
        private readonly long staleFragmentMilliseconds;
        private readonly List<byte> pending = new List<byte>();
        private readonly Stopwatch sinceLastAppend = Stopwatch.StartNew();
        private int depth;
        private bool inString;
        private bool escaped;

        public JsonStreamExtractor(int maxObjectBytes, int staleFragmentMilliseconds)
        {
            this.maxObjectBytes = maxObjectBytes;
            this.staleFragmentMilliseconds = staleFragmentMilliseconds;
        }

        public List<byte[]> Append(byte[] bytes)
        {
            List<byte[]> objects = new List<byte[]>();
            // A fragment the device broke off is dropped once new bytes come after a pause, so it
            // does not swallow the next object.
            if (sinceLastAppend.ElapsedMilliseconds > staleFragmentMilliseconds)
            {
                Reset();
            }
            sinceLastAppend.Restart();

            foreach (byte b in bytes)
            {
                if (depth == 0 && b != (byte)'{')
                {
                    continue;
                }

                pending.Add(b);
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (b == (byte)'\\')
                    {
                        escaped = true;
                    }
                    else if (b == (byte)'"')
                    {
                        inString = false;
                    }
                }
                else if (b == (byte)'"')
                {
                    inString = true;
                }
                else if (b == (byte)'{')
                {
                    depth++;
                }
                else if (b == (byte)'}' && --depth == 0)
                {
                    objects.Add(pending.ToArray());
                    pending.Clear();
                }

                if (pending.Count > maxObjectBytes)
                {
                    Reset();
                }
            }

            return objects;
        }

        public void Reset()
        {
            pending.Clear();
            depth = 0;
            inString = false;
            escaped = false;
        }

        public void Dispose()
        {
            Reset();
        }
    }
}
