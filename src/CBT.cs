/*
 * Exposes the service operations by passing snapshot calls to the shared CBTHandler and record,
 * entity and metadata calls to Storage. Every operation hands a failure to the "Default" exception
 * policy. All of them except DeleteSnapshot then rethrow; DeleteSnapshot returns false instead.
 */
using 
System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Linq; using System.ServiceModel; using System.Text; using System.IO; using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling; 

namespace LorreTro.CBT.Service { public class CBT : ICBT { 
    public Guid DoSnapshot(string path) { try { return CBTHandler.Instance.DoSnapshot(path); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); throw; } } 
    public bool DeleteSnapshot(Guid snapshotId) { try { return CBTHandler.Instance.DeleteSnapshot(snapshotId); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); return false; } } 
    /// <summary>
    /// ToArray runs the whole enumeration inside the try, so an error raised while reading records
    /// is handled here and not after the method returns; each tuple's first item becomes the offset
    /// and its second the length.
    /// </summary>
    public IEnumerable<Record> GetRecords(Guid startSnapshotId, Guid endSnapshotId) { try { var streams = new List<BinaryReader>(); return Storage.EnumerateRecords(startSnapshotId, endSnapshotId, streams).Select(p => new Record(){offset = p.Item1, length = p.Item2}).ToArray(); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); throw; } } 
    public IEnumerable<FileEntity> GetAllEntities(string pathVhd) { try { return Storage.GetFileEntities(pathVhd); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); throw; } } 
    public bool SetMetadata(string pathVhd, string name, string value) { try { return Storage.SetMetadata(pathVhd, name, value); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); throw; } } 
    public string GetMetadata(string pathVhd, string name) { try { return Storage.GetMetadata(pathVhd, name); } catch (Exception x) { ExceptionPolicy.HandleException(x, "Default"); throw; } } }}
