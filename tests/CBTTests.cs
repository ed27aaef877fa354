using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The service's state is process-wide (the handler, Storage and the driver), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreTro.CBT.Service.Tests
{
    /// <summary>
    /// The service's jobs through CBT, the class the host creates, with the driver stand-in
    /// watching the folder that App.config names.
    /// </summary>
    public class CBTTests
    {
        static CBTTests()
        {
            // Each run starts with no stored entities, no saved driver state and no watched files.
            foreach (var name in new[] { "Storage", "Watched" })
            {
                if (Directory.Exists(Disk.InFolder(name)))
                    Directory.Delete(Disk.InFolder(name), true);
            }
            File.Delete(Disk.InFolder("Engine.state"));
        }

        [Fact]
        public void DoSnapshot_GivesANewIdEachTime_AndFaultsForAMissingPath()
        {
            var path = Disk.Create(4096);
            var cbt = new CBT();

            var s1 = cbt.DoSnapshot(path);
            var s2 = cbt.DoSnapshot(path);

            Assert.NotEqual(Guid.Empty, s1);
            Assert.NotEqual(s1, s2);
            Assert.Throws<ArgumentException>(() => cbt.DoSnapshot(Disk.InFolder("Watched", "missing.vhd")));
        }

        [Fact]
        public void GetRecords_ReturnsTheBlocksWrittenAfterTheStartUpToTheEndSnapshot()
        {
            var path = Disk.Create(20000);
            var cbt = new CBT();
            var s1 = cbt.DoSnapshot(path);
            Disk.Write(path, 5000);
            Disk.Write(path, 17000);
            Disk.WaitForScan();
            var s2 = cbt.DoSnapshot(path);
            Disk.Write(path, 0);
            Disk.WaitForScan();
            var s3 = cbt.DoSnapshot(path);

            Assert.Equal(new[] { Tuple.Create(4096UL, 4096U), Tuple.Create(16384UL, 3616U) }, Disk.Regions(cbt.GetRecords(s1, s2)));
            Assert.Equal(new[] { Tuple.Create(0UL, 4096U) }, Disk.Regions(cbt.GetRecords(s2, s3)));
            Assert.Equal(3, cbt.GetRecords(s1, s3).Count());
            Assert.Empty(cbt.GetRecords(s3, s1));

            // A snapshot file that cannot be opened fails the call instead of leaving its records out.
            var entityId = cbt.GetAllEntities(path).Single(p => p.FilePath == path).Id;
            File.Delete(Disk.InFolder("Storage", entityId.ToString(), s2 + ".dat"));
            Assert.Throws<FileNotFoundException>(() => cbt.GetRecords(s1, s3));
        }

        [Fact]
        public void ARecordReportedWhileASnapshotIsTaken_IsStored()
        {
            var path = Disk.Create(4096);
            var cbt = new CBT();
            cbt.DoSnapshot(path);
            var record = new ChangeRecord { fileIndex = Engine.GetAllMonitoredFiles().Single(p => p.path == path).fileIndex, length = 1 };
            var snapshots = 0;
            var stored = true;
            var driver = new Thread(() => { while (Volatile.Read(ref snapshots) < 1000) stored &= CBTHandler.Instance.ProcessChangeRecord(record); });
            driver.Start();
            for (; snapshots < 1000; Interlocked.Increment(ref snapshots))
                cbt.DoSnapshot(path);
            driver.Join();

            Assert.True(stored);
        }

        [Fact]
        public void DeleteSnapshot_KeepsALaterSnapshotsRecords_AndTheLastOneDropsTheEntity()
        {
            var path = Disk.Create(8192);
            var cbt = new CBT();
            var s1 = cbt.DoSnapshot(path);
            Disk.Write(path, 0);
            Disk.WaitForScan();
            var s2 = cbt.DoSnapshot(path);
            var s3 = cbt.DoSnapshot(path);

            // A snapshot that is not the oldest is only marked deleted: its records still span the range.
            Assert.True(cbt.DeleteSnapshot(s2));
            Assert.Equal(new[] { Tuple.Create(0UL, 4096U) }, Disk.Regions(cbt.GetRecords(s1, s3)));

            Assert.True(cbt.DeleteSnapshot(s1));
            Assert.Contains(cbt.GetAllEntities(path), p => p.FilePath == path);
            Assert.True(cbt.DeleteSnapshot(s3));
            Assert.DoesNotContain(cbt.GetAllEntities(path), p => p.FilePath == path);
            Assert.False(Disk.IsMonitored(path));
            Assert.False(cbt.DeleteSnapshot(s3));
        }

        [Fact]
        public void SetMetadata_StoresTheValueOnlyForAFileWithAnEntity()
        {
            var path = Disk.Create(4096);
            var cbt = new CBT();
            cbt.DoSnapshot(path);

            Assert.True(cbt.SetMetadata(path, "owner", "alice"));
            Assert.True(cbt.SetMetadata(path, "owner", "bob"));
            Assert.Equal("bob", cbt.GetMetadata(path, "owner"));

            var other = Disk.Create(4096);
            Assert.False(cbt.SetMetadata(other, "owner", "alice"));
            Assert.Null(cbt.GetMetadata(other, "owner"));
        }

        [Fact]
        public void AWriteToAFileWithoutSnapshots_SwitchesItsMonitoringOff()
        {
            var path = Disk.Create(4096);
            Assert.True(Disk.IsMonitored(path));

            Disk.Write(path, 0);
            Disk.WaitForScan();

            Assert.False(Disk.IsMonitored(path));
        }

        [Fact]
        public void AStartWithAnUnreadableConfig_TracksFilesAnew()
        {
            var run = AppDomain.CreateDomain("run with an unreadable config", null, AppDomain.CurrentDomain.SetupInformation);
            run.DoCallBack(ServiceRun.StartWithAnUnreadableConfig);
            Assert.NotEqual(Guid.Empty, (Guid)run.GetData("s1"));
            AppDomain.Unload(run);
        }

        [Fact]
        public void AfterARestart_AWriteWhileStoppedIsInTheNextSnapshot_AndAFileWithoutEntityIsSwitchedOff()
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            var first = AppDomain.CreateDomain("first run", null, setup);
            first.DoCallBack(ServiceRun.SnapshotAndStop);
            var path = (string)first.GetData("path");
            var s1 = (Guid)first.GetData("s1");
            var other = (string)first.GetData("other");
            AppDomain.Unload(first);

            Disk.Write(path, 9000);

            var second = AppDomain.CreateDomain("second run", null, setup);
            second.SetData("path", path);
            second.SetData("s1", s1);
            second.SetData("other", other);
            second.DoCallBack(ServiceRun.StartAndSnapshot);
            Assert.Equal(new[] { Tuple.Create(8192UL, 4096U) }, (Tuple<ulong, uint>[])second.GetData("records"));
            Assert.False((bool)second.GetData("otherMonitored"));
            AppDomain.Unload(second);
        }
    }

    /// <summary>
    /// One run of the service in an AppDomain of its own, so a restart starts from fresh statics
    /// as a new process would; the handler's Dispose is what the service's stop does.
    /// </summary>
    static class ServiceRun
    {
        public static void SnapshotAndStop()
        {
            var domain = AppDomain.CurrentDomain;
            var path = Disk.Create(12288);
            domain.SetData("path", path);
            domain.SetData("other", Disk.Create(4096));
            domain.SetData("s1", new CBT().DoSnapshot(path));
            CBTHandler.Instance.Dispose();
        }

        public static void StartWithAnUnreadableConfig()
        {
            Directory.CreateDirectory(Disk.InFolder("Storage"));
            File.WriteAllText(Disk.InFolder("Storage", "entities.config"), "not xml");
            AppDomain.CurrentDomain.SetData("s1", new CBT().DoSnapshot(Disk.Create(4096)));
            CBTHandler.Instance.Dispose();
        }

        public static void StartAndSnapshot()
        {
            var domain = AppDomain.CurrentDomain;
            var cbt = new CBT();
            // The handler's constructor drains the driver's cached records on the thread pool.
            var handler = CBTHandler.Instance;
            Thread.Sleep(1000);
            var s2 = cbt.DoSnapshot((string)domain.GetData("path"));
            domain.SetData("records", Disk.Regions(cbt.GetRecords((Guid)domain.GetData("s1"), s2)));
            domain.SetData("otherMonitored", Disk.IsMonitored((string)domain.GetData("other")));
            CBTHandler.Instance.Dispose();
        }
    }

    /// <summary>
    /// Disk files in the folder the driver stand-in watches.
    /// </summary>
    static class Disk
    {
        public static string InFolder(params string[] names)
        {
            return Path.Combine(new[] { Path.GetDirectoryName(typeof(CBT).Assembly.Location) }.Concat(names).ToArray());
        }

        /// <summary>
        /// Puts a file of zeros into the watched folder and waits until the driver knows it. The
        /// handler comes first, as at the service's start: it wires the driver's callbacks, and
        /// the driver makes the folder.
        /// </summary>
        public static string Create(int length)
        {
            var handler = CBTHandler.Instance;
            var path = InFolder("Watched", Guid.NewGuid() + ".vhd");
            File.WriteAllBytes(path, new byte[length]);
            for (int i = 0; i < 100 && !Engine.GetAllMonitoredFiles().Any(p => p.path == path); i++)
                Thread.Sleep(100);
            return path;
        }

        public static void Write(string path, long offset)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.Position = offset;
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
        }

        /// <summary>
        /// The driver looks at the folder about once a second.
        /// </summary>
        public static void WaitForScan()
        {
            Thread.Sleep(2500);
        }

        public static bool IsMonitored(string path)
        {
            return Engine.GetAllMonitoredFiles().Single(p => p.path == path).isMonitored;
        }

        public static Tuple<ulong, uint>[] Regions(System.Collections.Generic.IEnumerable<Record> records)
        {
            return records.Select(p => Tuple.Create(p.offset, p.length)).ToArray();
        }
    }
}
