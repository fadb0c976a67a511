using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Akte.Business.RConnect.Processor;

/// <summary>
/// The tenant's working area of the message queue: &lt;LmqPath&gt;\&lt;tenant&gt;\ with one folder per
/// ProcessResult, the locks in Lock\ and the unpacked messages in Temp\.
/// </summary>
class FileOperations
{
    internal enum ProcessResult { Process, Processed, FailedProcess }

    private const string HeaderEntryName = "header.xml";
    private readonly string _organizationId;
    private FileStream _areaLock;

    internal FileOperations(string organizationId)
    {
        _organizationId = organizationId;
    }

    // LmqPath is known only after RConnectPrepare, so the folders are resolved on use.
    private string Folder(string name)
    {
        var path = Path.Combine(Static.LmqPath, _organizationId, name);
        Directory.CreateDirectory(path);
        return path;
    }

    private string LockFile(Guid messageId) => Path.Combine(Folder("Lock"), messageId + ".lock");

    /// <summary>Locks the working area; a second processor for the tenant fails here. A lock file left by a process
    /// that has ended (Mono keeps it when a process is killed) is taken over.</summary>
    internal void Lock()
    {
        var file = Path.Combine(Folder("Lock"), "processor.lock");
        var owner = File.Exists(file) ? File.ReadAllText(file) : "";
        if (owner != "" && !IsAlive(owner)) File.Delete(file);
        _areaLock = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        var pid = System.Text.Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString());
        _areaLock.Write(pid, 0, pid.Length);
        _areaLock.Flush();
    }

    internal void Unlock()
    {
        _areaLock?.Dispose();
        _areaLock = null;
    }

    internal IEnumerable<string> GetFailedMessages() => Directory.GetFiles(Folder(ProcessResult.FailedProcess.ToString()), "*.zip").OrderBy(f => f).ToList();

    internal IEnumerable<string> GetMessagesForProcessing() => Directory.GetFiles(Folder(ProcessResult.Process.ToString()), "*.zip").OrderBy(f => f).ToList();

    internal void MoveMessage(string zipName, ProcessResult target)
    {
        var destination = Path.Combine(Folder(target.ToString()), Path.GetFileName(zipName));
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(zipName, destination);
    }

    /// <summary>Moves the zip to the folder of its result; a zip already gone is left alone.</summary>
    internal void MoveOrDeleteMessage(string zipName, ProcessResult result)
    {
        if (File.Exists(zipName)) MoveMessage(zipName, result);
    }

    internal void Delete(string file)
    {
        if (!string.IsNullOrEmpty(file) && File.Exists(file)) File.Delete(file);
    }

    internal void Delete(List<string> files) => files.ForEach(Delete);

    /// <summary>Extracts header.xml and the content entry (the first other file) of a message zip into temp files
    /// in the working area's Temp folder.</summary>
    internal void UnZip(string zipName, out string headerTempFileName, out string tempFileName)
    {
        headerTempFileName = null;
        tempFileName = null;
        using (var zip = ZipFile.Read(zipName))
        {
            var header = zip.FirstOrDefault(e => string.Equals(e.FileName, HeaderEntryName, StringComparison.OrdinalIgnoreCase));
            var content = zip.FirstOrDefault(e => !e.IsDirectory && e != header);
            if (header == null || content == null)
                throw new InvalidDataException($"Die Nachricht {zipName} enthält nicht Header und Inhalt.");
            headerTempFileName = Extract(header);
            tempFileName = Extract(content);
        }
    }

    private string Extract(ZipEntry entry)
    {
        var temp = Path.Combine(Folder("Temp"), Guid.NewGuid() + ".tmp");
        using (var stream = File.Create(temp)) entry.Extract(stream);
        return temp;
    }

    /// <summary>True while a living process holds the message's lock.</summary>
    internal bool IsLocked(Guid messageId)
    {
        var file = LockFile(messageId);
        return File.Exists(file) && IsAlive(File.ReadAllText(file));
    }

    private static bool IsAlive(string processId)
    {
        try
        {
            return !Process.GetProcessById(int.Parse(processId)).HasExited;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal void Lock(Guid messageId) => File.WriteAllText(LockFile(messageId), Process.GetCurrentProcess().Id.ToString());

    /// <summary>Releases this process's lock of the message; another process's lock stays.</summary>
    internal void Unlock(Guid messageId)
    {
        var file = LockFile(messageId);
        if (File.Exists(file) && File.ReadAllText(file) == Process.GetCurrentProcess().Id.ToString()) File.Delete(file);
    }
}
