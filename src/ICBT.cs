/*
 * Declares the WCF service contract for taking and deleting snapshots of a file, reading the
 * change records between two snapshots, listing tracked entities and storing named metadata values
 * per file.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.ServiceModel;
using System.Collections.Generic;

namespace LorreTro.CBT.Service
{
    /// <summary>
    /// Pairs a starting offset with a length, like the offset and length pairs kept in change logs.
    /// </summary>
    public struct Record
    {
        public ulong offset;
        public uint length;
    }

    [ServiceContract]
    public interface ICBT
    {
        [OperationContract]
        Guid DoSnapshot(string path);

        [OperationContract]
        bool DeleteSnapshot(Guid snapshotId);

        [OperationContract]
        IEnumerable<Record> GetRecords(Guid startSnapshotId, Guid endSnapshotId);

        [OperationContract]
        IEnumerable<FileEntity> GetAllEntities(string pathVhd);

        [OperationContract]
        bool SetMetadata(string pathVhd, string name, string value);

        [OperationContract]
        string GetMetadata(string pathVhd, string name);
    }
}
