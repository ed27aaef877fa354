/*
 * Keeps the link between the change-tracking engine's file indexes, file paths and storage entity
 * ids, and writes each change the engine reports into storage for the matching entity. The
 * singleton's constructor attaches the engine callbacks and decides which files the engine should
 * monitor, based on which entities storage knows. It then drains records the engine cached before
 * startup. DoSnapshot and DeleteSnapshot add or remove id mappings and switch monitoring on or
 * off, while ProcessChangeRecord fills the maps lazily for indexes it has not seen, under the
 * shared sync lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace LorreTro.CBT.Service
{
    public class CBTHandler : IDisposable
    {
        static object sync = new object();
        static CBTHandler _Instance = null;

        /// <summary>
        /// id2FileIndex and fileIndex2Id are inverses and are always set or removed together;
        /// path2FileIndex is only ever added to.
        /// </summary>
        Dictionary<string, uint> path2FileIndex;
        Dictionary<Guid, uint> id2FileIndex;
        Dictionary<uint, Guid> fileIndex2Id;

        public static CBTHandler Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (sync)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new CBTHandler();
                        }
                    }
                }
                return _Instance;
            }
        }

        CBTHandler()
        {
            path2FileIndex = new Dictionary<string, uint>();
            fileIndex2Id = new Dictionary<uint, Guid>();
            id2FileIndex = new Dictionary<Guid, uint>();
            // The callbacks are attached only after the dictionaries exist, because
            // ProcessChangeRecord reads and writes them and may be called from this point on.
            Engine.OnChangeRecord = ProcessChangeRecord;
            Engine.OnError = ProcessError;

            var files = Engine.GetAllMonitoredFiles();
            foreach (var file in files)
                path2FileIndex[file.path] = file.fileIndex;
            {
                // The first pass decides monitoring. A file with no storage entity is switched
                // off, and a file with an entity that the engine isn't monitoring is switched on.
                // Monitored files that have an entity are left out, so SetMonitoring is skipped
                // when nothing needs to change.
                var filesToActivate = new Dictionary<uint, Boolean>();
                foreach (var file in files)
                {
                    var fileEntity = Storage.GetFileEntity(file.path);
                    if (fileEntity == null)
                        filesToActivate[file.fileIndex] = false;
                    else if (!file.isMonitored)
                        filesToActivate[file.fileIndex] = true;
                }
                if (filesToActivate.Count > 0)
                    Engine.SetMonitoring(filesToActivate);
                // The second pass maps the entity id for every file that has an entity, which
                // decides which files the drain below covers.
                foreach (var file in files)
                {
                    var fileEntity = Storage.GetFileEntity(file.path);
                    if (fileEntity != null)
                    {
                        id2FileIndex[fileEntity.Id] = file.fileIndex;
                        fileIndex2Id[file.fileIndex] = fileEntity.Id;
                    }

                }


                foreach (var kvp in id2FileIndex)
                {
                    // One pool work item per mapped file keeps asking the engine for cached
                    // records of that index and writes each batch to the entity's storage until an
                    // empty batch comes back; a failure is logged and ends only that file's loop.
                    WaitCallback worker = (o) =>
                    {
                        var fileIndexItem = (KeyValuePair<Guid, uint>)o;
                        try
                        {
                            while (true)
                            {
                                var records = Engine.GetCachedRecords(fileIndexItem.Value, 1);
                                if (records.Count <= 0)
                                    break;

                                Storage.WriteData(fileIndexItem.Key, records, true);
                            }
                        }
                        catch (Exception x)
                        {
                            ExceptionPolicy.HandleException(x, "Default");
                        }
                    };

                    ThreadPool.QueueUserWorkItem(worker, kvp);
                }
            }
        }

        public void Dispose()
        {
            Engine.OnChangeRecord = null;
            Engine.OnError = null;
            Engine.Shutdown();
            Storage.Shutdown();
            lock (sync)
            {
                if (_Instance != null)
                {
                    _Instance = null;
                }
            }
        }

        public bool ProcessChangeRecord(ChangeRecord record)
        {
            try
            {
                Guid id;

                lock (sync)
                {
                    // An unknown index is resolved by asking the engine for its path and storage
                    // for an entity. If either is missing, monitoring of that index is switched
                    // off and the record is dropped, but it is still reported as handled.
                    if (!fileIndex2Id.TryGetValue(record.fileIndex, out id))
                    {
                        var file = Engine.GetMonitoredFiles(new uint[] { record.fileIndex }).SingleOrDefault();
                        var fileEntity = file != null ? Storage.GetFileEntity(file.path) : null;
                        if (file != null)
                        {

                            path2FileIndex[file.path] = file.fileIndex;
                            if (fileEntity != null)
                            {
                                id = fileEntity.Id;
                                fileIndex2Id[record.fileIndex] = id;
                                id2FileIndex[id] = record.fileIndex;
                            }
                        }

                        if (fileEntity == null)
                        {
                            Engine.SetMonitoring(new Dictionary<uint, Boolean>() { { record.fileIndex, false } });
                            return true;
                        }
                    }
                }

                // Storage is written outside the lock, using the id found in the map or resolved
                // just above.
                Storage.WriteData(id, record.offset, record.length, true);
                return true;
            }
            catch (Exception x)
            {
                ExceptionPolicy.HandleException(x, "Default");
            }

            return false;
        }

        public void ProcessError(string msg, int hr)
        {
            Exception exception = new COMException(msg, hr);
            ExceptionPolicy.HandleException(exception, "Default");
        }


        public Guid DoSnapshot(string path)
        {
            // Creates the entity on the first snapshot of a path, then the snapshot itself; the id
            // maps are updated and monitoring is switched on only when the engine already listed
            // this path.
            FileEntity fileEntity = Storage.GetFileEntity(path);
            if (fileEntity == null)
                fileEntity = Storage.CreateFileEntity(path);
            var id = Storage.CreateSnapshot(fileEntity);
            uint fileIndex;
            lock (sync)
            {
                if (path2FileIndex.TryGetValue(path, out fileIndex))
                {
                    id2FileIndex[fileEntity.Id] = fileIndex;
                    fileIndex2Id[fileIndex] = fileEntity.Id;
                    Engine.SetMonitoring(new Dictionary<uint, Boolean> { { fileIndex, true } });
                }
            }

            return id;
        }

        public bool DeleteSnapshot(Guid snapshotId)
        {
            Guid fileEntityId;
            if (Storage.DeleteSnapshot(snapshotId, out fileEntityId))
            {
                // UInt32.MaxValue marks that no mapping existed, so SetMonitoring runs outside the
                // lock only for a mapping that was actually removed; the method returns true even
                // when storage deleted nothing.
                uint fileIndex = UInt32.MaxValue;
                lock (sync)
                {
                    uint foundIndex;
                    if (id2FileIndex.TryGetValue(fileEntityId, out foundIndex))
                    {
                        fileIndex = foundIndex;
                        id2FileIndex.Remove(fileEntityId);
                        fileIndex2Id.Remove(fileIndex);
                    }
                }
                if (fileIndex != UInt32.MaxValue)
                    Engine.SetMonitoring(new Dictionary<uint, Boolean>() { { fileIndex, false } });
            }
            return true;
        }

    }

}
