using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

// The channel to the file-dialog object that opens this host as a dialog. The dialog creates a
// named memory-mapped file, a named mutex and a named event; either side writes a message into the
// map under the mutex, then sets the event for the other side.
//
// Layout of the map (little-endian):
//   offset 0: int32  header (RenreniaMessageHeader)
//   offset 4: int32  length of the content in UTF-16 characters (at most MaxContentLength)
//   offset 8: the content, UTF-16, 2 bytes per character: room for 100000 characters
//
// Named kernel objects reach other processes only on Windows; under Mono TryInitialize finds none
// and the host runs as no dialog.
namespace ProcessCommunicator
{
    public enum RenreniaMessageHeader
    {
        INPUT_PARAMS,
        RESULT_OK,
        RESULT_CANCEL,
        BACK_AND_FORTH
    }

    public class ProcessMessage
    {
        public RenreniaMessageHeader header;
        public string content;
    }

    public class ProcessCommunicatorClient
    {
        public const int MaxContentLength = 100000;
        const int ContentOffset = 8;
        public const long MapSize = ContentOffset + 2L * MaxContentLength;

        readonly string mapName;
        readonly string mutexName;
        readonly string eventName;

        MemoryMappedFile map;
        MemoryMappedViewAccessor view;
        Mutex mutex;
        EventWaitHandle signal;

        public ProcessCommunicatorClient(string mapName, string mutexName, string eventName)
        {
            this.mapName = mapName;
            this.mutexName = mutexName;
            this.eventName = eventName;
        }

        /// <summary>Opens the map, mutex and event the dialog made; false when one is missing.</summary>
        public bool TryInitialize()
        {
            try
            {
                mutex = Mutex.OpenExisting(mutexName);
                signal = EventWaitHandle.OpenExisting(eventName);
                map = MemoryMappedFile.OpenExisting(mapName);
                view = map.CreateViewAccessor(0, MapSize);
                return true;
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException || ex is FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the dialog's event, then reads the message under the mutex; -1 waits without
        /// end. Null when either wait runs out.
        /// </summary>
        public ProcessMessage ReadMessage(int timeoutMs)
        {
            if (!signal.WaitOne(timeoutMs) || !mutex.WaitOne(timeoutMs))
            {
                return null;
            }
            try
            {
                var content = new char[view.ReadInt32(4)];
                view.ReadArray(ContentOffset, content, 0, content.Length);
                return new ProcessMessage { header = (RenreniaMessageHeader)view.ReadInt32(0), content = new string(content) };
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>Writes the message under the mutex; false when the mutex is not had in time.</summary>
        public bool WriteMessage(RenreniaMessageHeader header, string content, int timeoutMs)
        {
            if (!mutex.WaitOne(timeoutMs))
            {
                return false;
            }
            try
            {
                view.Write(0, (int)header);
                view.Write(4, content.Length);
                view.WriteArray(ContentOffset, content.ToCharArray(), 0, content.Length);
                return true;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>Tells the dialog that a message is waiting.</summary>
        public void SetEvent()
        {
            signal.Set();
        }
    }
}
