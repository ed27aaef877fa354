/*
 * Describes one tracked file with its snapshots and metadata, and works out which configuration
 * file its data belongs in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LorreTro.CBT.Service
{
    public class FileEntity
    {
        public Guid Id { get; set; }
        public string FilePath { get; set; }
        public List<SnapshotInfo> Snapshots { get; set; }
        public List<KeyValueItem> Metadata { get; set; }


        public bool IsClustered
        {
            get { return Storage.IsClusterStorage(this.FilePath); }
        }

        public string ConfigPath
        {
            get
            {
                // On cluster storage the config sits beside the file, so C:\V\disk.vhdx maps to
                // C:\V\CBT\disk.config; otherwise the shared Storage.ConfigurationFile is used.
                if (IsClustered)
                    return Path.Combine(Path.GetDirectoryName(this.FilePath), "CBT", Path.GetFileNameWithoutExtension(FilePath) + ".config");
                else
                    return Storage.ConfigurationFile;
            }
        }
    }
}
