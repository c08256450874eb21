/*
 * Builds the name of a local named pipe and carries JSON requests and responses over it. The name
 * is a hash of the lowercased base directory plus the current user's SID, so each install and user
 * pair gets its own pipe. Every message is a 4-byte length prefix followed by that many bytes of
 * UTF-8 JSON, capped at 65536 bytes in both directions. Call connects, sends a Command/Data
 * object, reads one reply frame, then either throws its Error value or converts its Result to T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Obrevel
{
    public static class AgentPipe
    {
        public static string Name
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // Lowercasing the path means two spellings of the same folder that differ only
                    // in case give the same hash.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant() + WindowsIdentity.GetCurrent().User.Value));
                    // Only the first 24 hex characters are kept, which is the first 12 bytes of
                    // the hash.
                    return "Obrevel.Agent." + BitConverter.ToString(h).Replace("-", "").Substring(0, 24);
                }
            }
        }

        public static byte[] Read(Stream stream, int size)
        {
            // This is the same limit WriteFrame enforces, so a corrupt length prefix fails here
            // instead of allocating a huge buffer.
            if (size < 0 || size > 65536)
            {
                throw new IOException("Invalid IPC size");
            }

            byte[] data = new byte[size];
            int offset = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full; a return of 0 means the peer closed mid-frame.
            while (offset < size)
            {
                int length = stream.Read(data, offset, size - offset);
                if (length == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += length;
            }

            return data;
        }

        public static string ReadFrame(Stream stream)
        {
            // The prefix uses the machine's byte order, matching BitConverter.GetBytes in
            // WriteFrame.
            int length = BitConverter.ToInt32(Read(stream, 4), 0);
            return Encoding.UTF8.GetString(Read(stream, length));
        }

        public static void WriteFrame(Stream stream, object value)
        {
            byte[] data = Encoding.UTF8.GetBytes(Json.Serializer.Serialize(value));
            if (data.Length > 65536)
            {
                throw new IOException("IPC response too large");
            }

            byte[] length = BitConverter.GetBytes(data.Length);
            stream.Write(length, 0, 4);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public static T Call<T>(string command, object data = null, int timeout = 4000)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", AgentPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                pipe.Connect(timeout);
                // After timeout milliseconds the timer disposes the pipe, so a blocked write or
                // read fails instead of hanging; finally stops the timer once the exchange ends.
                Timer close = new Timer(delegate
                {
                    try { pipe.Dispose(); } catch { }
                }, null, timeout, Timeout.Infinite);
                try
                {
                    AgentPipe.WriteFrame(pipe, Json.Obj("Command", command, "Data", data));
                    Dictionary<string, object> response = Json.Serializer.Deserialize<Dictionary<string, object>>(AgentPipe.ReadFrame(pipe));
                    if (response.ContainsKey("Error"))
                    {
                        throw new Exception(Convert.ToString(response["Error"]));
                    }

                    // Serializing Result and deserializing it again turns the loosely typed
                    // dictionary value into T.
                    return Json.Serializer.Deserialize<T>(Json.Serializer.Serialize(response["Result"]));
                }
                finally
                {
                    close.Dispose();
                }
            }
        }
    }
}
