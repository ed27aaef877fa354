/*
 * Tracks changes to files. Each tracked file entity has an ordered list of snapshots, and changed
 * ranges (offset and length pairs) are appended to a current log. When a snapshot is taken, that
 * log is renamed to the snapshot's data file. Entities on local volumes are listed in one XML
 * config under the storage folder. Entities on paths under \ClusterStorage\Volume are kept in
 * config files beside the tracked file and reloaded on lookup. A global lock guards the entity
 * lists and config saves, and per-entity locks guard each entity's writer and data files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Xml.Serialization;
using System.Reflection;

namespace LorreTro.CBT.Service
{
    public static class Storage
    {
        /// <summary>
        /// These are flag values for the Win32 MoveFileEx call. Only MOVEFILE_DELAY_UNTIL_REBOOT is
        /// used, with a null destination, which makes Windows delete the path at the next restart.
        /// </summary>
        [Flags]
        private enum MoveFileFlags : int
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020,
        }

        static string _storageName = "Storage";
        static string _entitiesConfig = "entities.config";

        /// <summary>
        /// This global lock guards the entity lists, the snapshot bookkeeping and config writes.
        /// Where both locks are held, syncModel is taken first, as in Shutdown; other methods
        /// release it before taking an entity lock.
        /// </summary>
        static object syncModel = new object();
        /// <summary>
        /// Holds one lock object per entity id, guarding that entity's open writer and the renaming
        /// or deletion of its data files; entries are added on load or creation and never removed.
        /// </summary>
        static ConcurrentDictionary<Guid, object> syncObjects = new ConcurrentDictionary<Guid, object>();
        /// <summary>
        /// Holds the open append writer on each entity's current change log, keyed by entity id;
        /// GetWriter creates it lazily, and it is removed whenever the log is closed for a rename
        /// or delete.
        /// </summary>
        static ConcurrentDictionary<Guid, BinaryWriter> entityWriters = new ConcurrentDictionary<Guid, BinaryWriter>();
        /// <summary>
        /// Entities on local volumes, loaded from ConfigurationFile by the static constructor and
        /// written whole by SaveModel.
        /// </summary>
        static List<FileEntity> files = null;
        /// <summary>
        /// Entities on cluster storage paths, merged in from their config files each time
        /// GetFileEntity(string) is called for such a path.
        /// </summary>
        static List<FileEntity> clusteredFiles = new List<FileEntity>();
        /// <summary>
        /// Maps each known snapshot id to its entity id; DeleteSnapshot and EnumerateRecords find
        /// the entity only through this map.
        /// </summary>
        static ConcurrentDictionary<Guid, Guid> snapshot2FileEntity = new ConcurrentDictionary<Guid, Guid>();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Local entities keep their data files in per-entity subfolders of this folder beside the
        /// running assembly.
        /// </summary>
        public static string StorageFolder
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _storageName);
            }
        }

        public static string ConfigurationFile
        {
            get
            {
                return Path.Combine(StorageFolder, _entitiesConfig);
            }
        }

        static XmlSerializer _xsEntities = new XmlSerializer(typeof(List<FileEntity>));

        /// <summary>
        /// Loads the local entity list, registering a lock per entity and a map entry for each
        /// snapshot not marked deleted. A missing folder or file starts an empty list, creating the
        /// folder if needed. Any other failure goes through the Default exception policy and also
        /// starts empty.
        /// </summary>
        static Storage()
        {
            try
            {
                using (var file = File.OpenRead(ConfigurationFile))
                {
                    files = _xsEntities.Deserialize(file) as List<FileEntity>;
                }

                foreach (var entity in files)
                {
                    syncObjects[entity.Id] = new object();

                    if (entity.Snapshots != null)
                    {
                        foreach (var snapshot in entity.Snapshots)
                        {
                            if (!snapshot.isDeleted)
                            {
                                snapshot2FileEntity[snapshot.Id] = entity.Id;
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                //It is normal execution if StorageFolder doesn't exists

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile));
                files = new List<FileEntity>();
            }
            catch (FileNotFoundException)
            {
                //It is normal execution if file doesn't exists

                files = new List<FileEntity>();
            }
            catch (Exception ex)
            {
                ExceptionPolicy.HandleException(ex, "Default");

                files = new List<FileEntity>();
            }
        }

        /// <summary>
        /// Disposes every open writer under its entity lock, then clears the dictionary and sets it
        /// to null. The null check is repeated inside syncModel so that concurrent calls dispose
        /// each writer only once. Because the field becomes null, no call that opens or closes a
        /// writer may follow.
        /// </summary>
        public static void Shutdown()
        {
            if (entityWriters != null)
            {
                lock (syncModel)
                {
                    if (entityWriters != null)
                    {
                        foreach (var item in entityWriters)
                        {
                            lock (syncObjects[item.Key])
                            {
                                item.Value.Dispose();
                            }
                        }

                        entityWriters.Clear();
                        entityWriters = null;
                    }
                }
            }
        }

        /// <summary>
        /// Records the snapshot in the model, then closes the current change log and renames it
        /// from &lt;entityId&gt;.dat to &lt;snapshotId&gt;.dat, so that file holds the changes
        /// written since the previous snapshot. GetWriter runs first so the log exists to be
        /// renamed. For a first snapshot S1 it creates an empty log that becomes an empty S1.dat,
        /// since WriteData ignores entities with no snapshots. A null entity returns Guid.Empty.
        /// </summary>
        public static Guid CreateSnapshot(FileEntity entity)
        {
            if (entity == null)
            {
                return Guid.Empty;
            }

            Guid snapshotId;
            BinaryWriter writer;

            lock (syncModel)
            {
                snapshotId = Guid.NewGuid();
                // Appending keeps the list in creation order, which EnumerateRecords and
                // DeleteSnapshot depend on.
                entity.Snapshots.Add(new SnapshotInfo() { Id = snapshotId, dateTime = DateTime.Now, isDeleted = false });

                snapshot2FileEntity[snapshotId] = entity.Id;

                SaveModel(entity);
            }

            lock (syncObjects[entity.Id])
            {
                writer = GetWriter(entity);
                writer.Dispose();

                // Dropping the disposed writer makes the next GetWriter open a fresh log under the
                // entity id.
                entityWriters.TryRemove(entity.Id, out writer);

                File.Move(GetEntityFilePath(entity, entity.Id), GetEntityFilePath(entity, snapshotId));
            }

            return snapshotId;
        }

        /// <summary>
        /// Returns true when no snapshots remain and the entity was removed entirely; entityId
        /// receives the owning entity. An unknown snapshot id throws KeyNotFoundException from the
        /// map lookup.
        /// </summary>
        public static bool DeleteSnapshot(Guid snapshotId, out Guid entityId)
        {
            entityId = snapshot2FileEntity[snapshotId];

            FileEntity entity = GetFileEntity(entityId);

            bool deleteEntity = false;

            lock (syncModel)
            {
                snapshot2FileEntity.TryRemove(snapshotId, out entityId);

                var index = entity.Snapshots.FindIndex(p => p.Id == snapshotId);
                if (index == -1)
                {
                    throw new Exception("DeleteSnapshot: internal error");
                }

                // Data file i holds the changes made before snapshot i, so EnumerateRecords never
                // reads the oldest snapshot's file. Deleting the oldest frees its file at once.
                // The loop then keeps removing following snapshots already marked deleted, since
                // each becomes the oldest in turn. Example: with [A, B(deleted), C], deleting A
                // removes A and B with their files and leaves [C].
                if (index == 0)
                {
                    do
                    {
                        var s = entity.Snapshots[0].Id;
                        
                        entity.Snapshots.RemoveAt(0);

                        try
                        {
                            File.Delete(GetEntityFilePath(entity, s));
                        }
                        catch (IOException)
                        {
                            // A file still in use cannot be deleted now, so Windows is asked to
                            // delete it at the next restart.
                            MoveFileEx(GetEntityFilePath(entity, s), null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                        }
                    }
                    while (entity.Snapshots.Count > 0 && entity.Snapshots[0].isDeleted);
                    
                    if (entity.Snapshots.Count == 0)
                    {
                        deleteEntity = true;
                    }
                }
                else
                {
                    // A snapshot past the oldest only gets a mark, because its file still holds
                    // changes needed by ranges that start before it.
                    entity.Snapshots[index].isDeleted = true;
                }

                SaveModel(entity);
            }

            // With no snapshots left, the current log and the entity's folder are removed under
            // the entity lock. Then the entity is dropped from both lists and the config is saved
            // again.
            if (deleteEntity)
            {
                lock (syncObjects[entityId])
                {
                    // GetWriter returns the open writer or opens one, so the handle is closed
                    // before the log file is deleted.
                    var writer = GetWriter(entity);
                    writer.Dispose();

                    entityWriters.TryRemove(entityId, out writer);

                    File.Delete(GetEntityFilePath(entity, entityId));

                    try
                    {
                        // Deletes the per-entity folder recursively; on IOException the folder is
                        // scheduled for deletion at the next restart instead.
                        Directory.Delete(Path.GetDirectoryName(GetEntityFilePath(entity, entityId)), true);
                    }
                    catch (IOException)
                    {
                        MoveFileEx(Path.GetDirectoryName(GetEntityFilePath(entity, entityId)), null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                    }
                }

                lock (syncModel)
                {
                    files.RemoveAll(p => p.Id == entity.Id);
                    clusteredFiles.RemoveAll(p => p.Id == entity.Id);

                    // For a clustered entity, filtering by ConfigPath keeps the other entities
                    // sharing that config file.
                    SaveModel(entity);
                }
            }

            return deleteEntity;
        }

        /// <summary>
        /// Lazily yields the pairs recorded after startSnapshotId up to and including
        /// endSnapshotId. Example: with [A, B, C], start A and end C read B.dat, then C.dat. All
        /// files are opened before the first pair, and the readers go into the caller's list, so
        /// the caller can dispose any left open if it stops early. As an iterator, even the
        /// same-entity check runs only when enumeration starts.
        /// </summary>
        public static IEnumerable<Tuple<ulong, uint>> EnumerateRecords(Guid startSnapshotId, Guid endSnapshotId, IList<BinaryReader> snapshotReaders)
        {
            if (snapshot2FileEntity[startSnapshotId] != snapshot2FileEntity[endSnapshotId])
            {
                throw new ArgumentException("EnumerateRecords: error - snapshots must belong the same entity");
            }

            snapshotReaders.Clear();

            var entity = GetFileEntity(snapshot2FileEntity[startSnapshotId]);

            // Adding one skips the start snapshot's own file, which holds changes made before it.
            // When end is not after start, no file is opened and nothing is yielded.
            int startIndex = entity.Snapshots.FindIndex(p => p.Id == startSnapshotId) + 1;
            int endIndex = entity.Snapshots.FindIndex(p => p.Id == endSnapshotId);
            for (int i = startIndex; i < endIndex + 1; i++)
            {
                try
                {
                    var file = File.Open(GetEntityFilePath(entity, entity.Snapshots[i].Id), FileMode.Open, FileAccess.Read, FileShare.Read);
                    snapshotReaders.Add(new BinaryReader(file));
                }
                catch (Exception ex)
                {
                    // A snapshot file that cannot be opened is reported and ends the call, since
                    // a result without its records would be incomplete.
                    ExceptionPolicy.HandleException(ex, "Default");
                    throw;
                }
            }

            foreach (var reader in snapshotReaders)
            {
                // Each record is 12 bytes, an 8-byte offset then a 4-byte length, as WriteData
                // writes them. A trailing partial record also raises EndOfStreamException and is
                // skipped.
                while (true)
                {
                    ulong offset;
                    uint length;

                    try
                    {
                        offset = reader.ReadUInt64();
                        length = reader.ReadUInt32();
                    }
                    catch (System.IO.EndOfStreamException)
                    {
                        reader.Dispose();
                        break;
                    }

                    yield return new Tuple<ulong, uint>(offset, length);
                }
            }
        }

        /// <summary>
        /// Returns the entity's writer for its current log, opening &lt;entityId&gt;.dat for append
        /// on first use. The second lookup inside the entity lock stops two threads from both
        /// opening the file. FileShare.ReadWrite lets other handles open the file while the writer
        /// holds it.
        /// </summary>
        private static BinaryWriter GetWriter(FileEntity entity)
        {
            BinaryWriter writer;
            if (!entityWriters.TryGetValue(entity.Id, out writer))
            {
                lock (syncObjects[entity.Id])
                {
                    if (!entityWriters.TryGetValue(entity.Id, out writer))
                    {
                        var fs = File.Open(GetEntityFilePath(entity, entity.Id), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        fs.Position = fs.Length;
                        writer = new BinaryWriter(fs);
                        entityWriters[entity.Id] = writer;
                    }
                }
            }
            return writer;
        }

        /// <summary>
        /// Appends one 12-byte record to the entity's current log. Unknown entities, and those
        /// without a snapshot, are skipped silently, because changes made before the first snapshot
        /// fall in no range. With flush false, the record may stay buffered until a later flush or
        /// dispose.
        /// </summary>
        public static void WriteData(Guid entityId, ulong offset, uint length, bool flush = true)
        {
            FileEntity fileEntity;

            lock (syncModel)
            {
                fileEntity = GetFileEntity(entityId);

                // If the snapshot has been already created

                if (fileEntity == null || fileEntity.Snapshots.Count == 0)
                {
                    return;
                }
            }

            lock (syncObjects[entityId])
            {
                var writer = GetWriter(fileEntity);

                writer.Seek(0, SeekOrigin.End);

                writer.Write(offset);
                writer.Write(length);

                if (flush)
                {
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Appends a batch under a single hold of the entity lock. The sequence is enumerated
        /// twice, by Count for the log line and again for writing, so it must give the same items
        /// both times.
        /// </summary>
        public static void WriteData(Guid entityId, IEnumerable<ChangeRecord> records, bool flush = true)
        {
            FileEntity fileEntity;

            lock (syncModel)
            {
                fileEntity = GetFileEntity(entityId);

                // If the snapshot has been already created

                if (fileEntity == null || fileEntity.Snapshots.Count == 0)
                {
                    return;
                }
            }

            Logger.Write(String.Format("WriteData for {0}, n = {1}", entityId, records.Count()));

            lock (syncObjects[entityId])
            {
                var writer = GetWriter(fileEntity);

                writer.Seek(0, SeekOrigin.End);

                // uint.MaxValue marks that no fileIndex has been seen yet; the first record sets
                // it and every later one must match. A mismatch throws after the earlier records
                // are already written.
                uint fileIndex = uint.MaxValue;

                foreach (var item in records)
                {
                    if (fileIndex == uint.MaxValue)
                    {
                        fileIndex = item.fileIndex;
                    }

                    if (fileIndex != item.fileIndex)
                    {
                        throw new Exception("WriteData: wrong array of ChangeRecord, all records must point the same fileIndex.");
                    }

                    writer.Write(item.offset);
                    writer.Write(item.length);
                }

                if (flush)
                {
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Passing the entity's own id gives its current log; a snapshot id gives that snapshot's
        /// file. Clustered entities keep files in CBT\&lt;entityId&gt; beside the tracked file,
        /// others in &lt;StorageFolder&gt;\&lt;entityId&gt;. The folder is created if missing, so
        /// every call may touch the disk.
        /// </summary>
        private static string GetEntityFilePath(FileEntity entity, Guid idSnapshot)
        {
            if (entity.IsClustered)
            {
                var folderForEntity = Path.Combine(Path.GetDirectoryName(entity.FilePath), "CBT", entity.Id.ToString());
                if (!Directory.Exists(folderForEntity))
                {
                    Directory.CreateDirectory(folderForEntity);
                }
                return Path.Combine(folderForEntity, idSnapshot.ToString() + ".dat");
            }
            else
            {
                var folderForEntity = Path.Combine(StorageFolder, entity.Id.ToString());
                if (!Directory.Exists(folderForEntity))
                {
                    Directory.CreateDirectory(folderForEntity);
                }
                return Path.Combine(folderForEntity, idSnapshot.ToString() + ".dat");
            }
        }

        /// <summary>
        /// Matches the path case-insensitively and takes the last match. For cluster paths it first
        /// reads every *.config in the folder of the path's ConfigPath and adds any entities from
        /// that config not already read. It then merges them into clusteredFiles, replacing entries
        /// by id and registering locks and snapshot mappings.
        /// </summary>
        public static FileEntity GetFileEntity(string path)
        {
            if (IsClusterStorage(path))
            {
                var update = new List<FileEntity>();

                var configFilePath = (new FileEntity() { FilePath = path }).ConfigPath;

                // Lookup for *.config

                var configFileFolder = Path.GetDirectoryName(configFilePath);
                if (!Directory.Exists(configFileFolder))
                {
                    return null;
                }

                foreach (var item in Directory.EnumerateFiles(configFileFolder, "*.config", SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        using (var file = File.OpenRead(item))
                        {
                            update.AddRange(_xsEntities.Deserialize(file) as List<FileEntity>);
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        break;
                    }
                }

                // Load / Update

                try
                {
                    if (File.Exists(configFilePath))
                    {
                        using (var file = File.OpenRead(configFilePath))
                        {
                            update.AddRange((_xsEntities.Deserialize(file) as List<FileEntity>).Where(q => !update.Any(r => r.Id == q.Id)));
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                finally
                {
                    lock (syncModel)
                    {
                        clusteredFiles.RemoveAll(p => update.Any(q => q.Id == p.Id));

                        clusteredFiles.AddRange(update);

                        update.ForEach(p => syncObjects.TryAdd(p.Id, new object()));

                        update.ForEach(p => p.Snapshots.ForEach(q => snapshot2FileEntity[q.Id] = p.Id));
                    }
                }

                lock (syncModel)
                {
                    return clusteredFiles.Where(p => string.Compare(p.FilePath, path, true) == 0).LastOrDefault();
                }
            }
            else
            {
                lock (syncModel)
                {
                    return files.Where(p => string.Compare(p.FilePath, path, true) == 0).LastOrDefault();
                }
            }
        }

        /// <summary>
        /// Tests the text after the first two characters. For example,
        /// C:\ClusterStorage\Volume1\disk.vhdx gives true and C:\Data\disk.vhdx gives false; null
        /// and paths shorter than three characters give false.
        /// </summary>
        public static bool IsClusterStorage(string path)
        {
            if (path == null || path.Length < 3)
            {
                return false;
            }

            return path.Substring(2).StartsWith(@"\ClusterStorage\Volume", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Searches the local list first and then clusteredFiles, taking the last match in each;
        /// returns null if neither has it.
        /// </summary>
        private static FileEntity GetFileEntity(Guid entityId)
        {
            lock (syncModel)
            {
                return files.LastOrDefault(p => p.Id == entityId) ?? clusteredFiles.LastOrDefault(p => p.Id == entityId);
            }
        }

        /// <summary>
        /// The path lookup runs only to refresh clusteredFiles from disk. The returned array is a
        /// copy taken under the lock, so callers can enumerate it while the lists change.
        /// </summary>
        public static IEnumerable<FileEntity> GetFileEntities(string pathVhd)
        {
            if (pathVhd != null)
            {
                // For CSV will load only custom FileEntity

                GetFileEntity(pathVhd);
            }

            lock (syncModel)
            {
                return files.Concat(clusteredFiles).ToArray();
            }
        }

        /// <summary>
        /// Throws if the file does not exist or is already tracked. The duplicate check and the add
        /// run under one hold of syncModel, so two calls for the same path cannot both add it.
        /// </summary>
        public static FileEntity CreateFileEntity(string path)
        {
            if (!File.Exists(path))
            {
                throw new ArgumentException("Can not create FileEntity. The specified path not exists.");
            }

            FileEntity fileEntity;

            lock (syncModel)
            {
                if (GetFileEntity(path) != null)
                {
                    throw new InvalidOperationException(string.Format("Can not create FileEntity. The specified path '{0}' is already in list of files.", path));
                }

                fileEntity = new FileEntity() { Id = Guid.NewGuid(), FilePath = path, Snapshots = new List<SnapshotInfo>(), Metadata = new List<KeyValueItem>() };

                syncObjects[fileEntity.Id] = new object();

                if (fileEntity.IsClustered)
                {
                    clusteredFiles.Add(fileEntity);
                }
                else
                {
                    files.Add(fileEntity);
                }

                SaveModel(fileEntity);
            }

            return fileEntity;
        }

        /// <summary>
        /// Replaces the config file on disk. A local entity causes the whole local list to be
        /// written to ConfigurationFile. A clustered one writes only the clustered entities sharing
        /// its ConfigPath, so each config file holds just its own group.
        /// </summary>
        public static void SaveModel(FileEntity entity)
        {
            if (entity.IsClustered)
            {
                var d = Path.GetDirectoryName(entity.ConfigPath);
                if (!Directory.Exists(d))
                {
                    Directory.CreateDirectory(d);
                }
                
                lock (syncModel)
                {
                    using (var file = File.Create(entity.ConfigPath))
                    {
                        _xsEntities.Serialize(file, clusteredFiles.Where(p => p.ConfigPath == entity.ConfigPath).ToList());
                    }
                }
            }
            else
            {
                lock (syncModel)
                {
                    using (var file = File.Create(ConfigurationFile))
                    {
                        _xsEntities.Serialize(file, files);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every earlier entry with the same name, matched case-sensitively, and then
        /// saves the model.
        /// </summary>
        internal static bool SetMetadata(string pathVhd, string name, string value)
        {
            var entity = GetFileEntity(pathVhd);
            if (entity != null)
            {
                if (entity.Metadata == null)
                {
                    entity.Metadata = new List<KeyValueItem>();
                }

                entity.Metadata.RemoveAll(p => p.Key == name);

                entity.Metadata.Add(new KeyValueItem() { Key = name, Value = value });

                SaveModel(entity);
            }

            // True when the file has an entity and the value was saved; false otherwise.
            return entity != null;
        }

        /// <summary>
        /// Returns the value of the last entry with that name, or null when the path has no entity,
        /// no metadata or no such name.
        /// </summary>
        internal static string GetMetadata(string pathVhd, string name)
        {
            var entity = GetFileEntity(pathVhd);
            if (entity != null && entity.Metadata != null)
            {
                var kv = entity.Metadata.LastOrDefault(p => p.Key == name);
                
                if (kv != null)
                {
                    return kv.Value;
                }
            }

            return null;
        }
    }
}
