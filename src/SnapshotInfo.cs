/*
 * Holds one snapshot's id, its time and whether it was deleted.
 */
using System;
using System.ServiceModel;

namespace LorreTro.CBT.Service
{
    public class SnapshotInfo
    {
        public Guid Id;
        public DateTime dateTime;
        public bool isDeleted;

    }
}
