// Stand-in for the interface of the file-system filter driver, which can't run here. It watches
// the folder named by the appSettings key WatchFolder and sees writes by content: about once a
// second it hashes each 4096-byte block of every file directly in that folder and reports each
// block that changed or was added.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace LorreTro.CBT.Service
{
    /// <summary>
    /// One write reported by the driver: the file's index, a byte offset into it and a length.
    /// </summary>
    public struct ChangeRecord
    {
        public uint fileIndex;
        public ulong offset;
        public uint length;
    }

    /// <summary>
    /// A file the driver knows, with its index and whether its writes are reported.
    /// </summary>
    public class MonitoredFile
    {
        public string path;
        public uint fileIndex;
        public bool isMonitored;

        /// <summary>
        /// Hash of each 4096-byte block of the file, in order, as last seen.
        /// </summary>
        internal List<string> hashes = new List<string>();
    }

    /// <summary>
    /// The driver's interface: known files, their monitoring flags, and the change records of the
    /// monitored ones, handed to OnChangeRecord or cached per file when it does not take them.
    /// </summary>
    public static class Engine
    {
        const int BlockSize = 4096;

        public static Func<ChangeRecord, bool> OnChangeRecord;
        public static Action<string, int> OnError;

        static object sync = new object();
        static List<MonitoredFile> files = null;
        static Dictionary<uint, List<ChangeRecord>> cachedRecords = new Dictionary<uint, List<ChangeRecord>>();
        static Timer timer = null;

        static string ExecutableFolder
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Paths, indexes, monitoring flags and block hashes, saved on Shutdown.
        /// </summary>
        internal static string StateFile
        {
            get { return Path.Combine(ExecutableFolder, "Engine.state"); }
        }

        static string WatchFolder
        {
            get { return Path.GetFullPath(Path.Combine(ExecutableFolder, ConfigurationManager.AppSettings["WatchFolder"])); }
        }

        public static List<MonitoredFile> GetAllMonitoredFiles()
        {
            lock (sync)
            {
                Start();
                return files.ToList();
            }
        }

        public static List<MonitoredFile> GetMonitoredFiles(uint[] fileIndexes)
        {
            lock (sync)
            {
                Start();
                return files.Where(p => fileIndexes.Contains(p.fileIndex)).ToList();
            }
        }

        public static void SetMonitoring(Dictionary<uint, Boolean> monitoring)
        {
            lock (sync)
            {
                Start();
                foreach (var file in files.Where(p => monitoring.ContainsKey(p.fileIndex)))
                    file.isMonitored = monitoring[file.fileIndex];
            }
        }

        /// <summary>
        /// Returns and removes up to max cached records of the file; an empty list when none.
        /// </summary>
        public static List<ChangeRecord> GetCachedRecords(uint fileIndex, int max)
        {
            lock (sync)
            {
                Start();
                List<ChangeRecord> cached;
                if (!cachedRecords.TryGetValue(fileIndex, out cached))
                    return new List<ChangeRecord>();
                var records = cached.Take(max).ToList();
                cached.RemoveRange(0, records.Count);
                return records;
            }
        }

        /// <summary>
        /// Stops watching and saves the state; the next use loads it again.
        /// </summary>
        public static void Shutdown()
        {
            lock (sync)
            {
                if (files == null)
                    return;
                timer.Dispose();
                timer = null;
                using (var writer = new BinaryWriter(File.Create(StateFile)))
                {
                    writer.Write(files.Count);
                    foreach (var file in files)
                    {
                        writer.Write(file.path);
                        writer.Write(file.fileIndex);
                        writer.Write(file.isMonitored);
                        writer.Write(file.hashes.Count);
                        file.hashes.ForEach(writer.Write);
                    }
                }
                files = null;
                cachedRecords.Clear();
            }
        }

        /// <summary>
        /// On first use loads the saved state, caches a record for each block of a monitored file
        /// that changed while the service was stopped, and starts watching. Called under sync.
        /// </summary>
        static void Start()
        {
            if (files != null)
                return;
            files = new List<MonitoredFile>();
            if (File.Exists(StateFile))
            {
                using (var reader = new BinaryReader(File.OpenRead(StateFile)))
                {
                    for (int n = reader.ReadInt32(); n > 0; n--)
                    {
                        var file = new MonitoredFile() { path = reader.ReadString(), fileIndex = reader.ReadUInt32(), isMonitored = reader.ReadBoolean() };
                        for (int h = reader.ReadInt32(); h > 0; h--)
                            file.hashes.Add(reader.ReadString());
                        files.Add(file);
                    }
                }
            }
            Directory.CreateDirectory(WatchFolder);
            foreach (var record in Look())
                Cache(record);
            timer = new Timer(Tick, null, 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Looks at the folder again and hands each record to OnChangeRecord outside the lock, since
        /// the handler calls back into the engine under its own lock; a record it does not take is
        /// cached.
        /// </summary>
        static void Tick(object state)
        {
            try
            {
                List<ChangeRecord> records;
                lock (sync)
                {
                    if (files == null)
                        return;
                    records = Look();
                }
                foreach (var record in records)
                {
                    var onChangeRecord = OnChangeRecord;
                    if (onChangeRecord == null || !onChangeRecord(record))
                    {
                        lock (sync)
                        {
                            Cache(record);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                ExceptionPolicy.HandleException(x, "Default");
            }
            finally
            {
                lock (sync)
                {
                    if (timer != null)
                        timer.Change(1000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Hashes every file directly in the watched folder and returns a record for each block of
        /// a monitored file that changed or was added. A file's first sight is its baseline and
        /// starts monitored; a file that can't be read goes to OnError and is skipped this round.
        /// Called under sync.
        /// </summary>
        static List<ChangeRecord> Look()
        {
            var records = new List<ChangeRecord>();
            foreach (var path in Directory.GetFiles(WatchFolder))
            {
                var hashes = new List<string>();
                long length;
                try
                {
                    using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var md5 = MD5.Create())
                    {
                        var block = new byte[BlockSize];
                        int read;
                        while ((read = stream.Read(block, 0, BlockSize)) > 0)
                            hashes.Add(Convert.ToBase64String(md5.ComputeHash(block, 0, read)));
                        length = stream.Length;
                    }
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
                {
                    OnError?.Invoke(x.Message, x.HResult);
                    continue;
                }

                var file = files.FirstOrDefault(p => p.path == path);
                if (file == null)
                {
                    files.Add(new MonitoredFile() { path = path, fileIndex = (uint)files.Count, isMonitored = true, hashes = hashes });
                    continue;
                }
                for (int i = 0; file.isMonitored && i < hashes.Count; i++)
                {
                    if (i >= file.hashes.Count || hashes[i] != file.hashes[i])
                    {
                        ulong offset = (ulong)i * BlockSize;
                        records.Add(new ChangeRecord() { fileIndex = file.fileIndex, offset = offset, length = (uint)Math.Min(BlockSize, length - (long)offset) });
                    }
                }
                file.hashes = hashes;
            }
            return records;
        }

        static void Cache(ChangeRecord record)
        {
            List<ChangeRecord> cached;
            if (!cachedRecords.TryGetValue(record.fileIndex, out cached))
                cachedRecords[record.fileIndex] = cached = new List<ChangeRecord>();
            cached.Add(record);
        }
    }
}
