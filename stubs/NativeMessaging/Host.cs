// Stands in for the NativeMessaging package's Host (not served): the browser's native-messaging
// channel on stdin/stdout. Each message, both ways, is a 4-byte little-endian length followed by
// that many bytes of UTF-8 JSON.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NativeMessaging
{
    public abstract class Host
    {
        readonly bool SendConfirmationReceipt;
        readonly object WriteLock = new object();
        readonly Stream Input = Console.OpenStandardInput();
        readonly Stream Output = Console.OpenStandardOutput();

        public Host(bool sendConfirmationReceipt = true)
        {
            SendConfirmationReceipt = sendConfirmationReceipt;
        }

        /// <summary>Name the browser's host manifest gives this host.</summary>
        public abstract string Hostname { get; }

        protected abstract void ProcessReceivedMessage(JObject data);

        /// <summary>Writes one framed message; safe from several threads, replies never interleave.</summary>
        protected void SendMessage(JObject data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            lock (WriteLock)
            {
                Output.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                Output.Write(bytes, 0, bytes.Length);
                Output.Flush();
            }
        }

        /// <summary>Reads and handles message after message until stdin ends.</summary>
        public void Listen()
        {
            byte[] length;
            while ((length = ReadExactly(4)) != null)
            {
                byte[] bytes = ReadExactly(BitConverter.ToInt32(length, 0));
                if (bytes == null)
                {
                    return;
                }
                // Strings stay strings: no date parsing of values such as file names.
                var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes))) { DateParseHandling = DateParseHandling.None };
                JObject data = JObject.Load(reader);
                if (SendConfirmationReceipt)
                {
                    SendMessage(new JObject { ["Received"] = data });
                }
                ProcessReceivedMessage(data);
            }
        }

        // Null when stdin ends first.
        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = Input.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }
}
