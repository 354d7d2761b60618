using System;
using System.IO;
using System.Linq;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// A move of the document folders is first copied into a pending folder in the company's folder;
/// the originals stay in place until the copy is complete. An interrupted move therefore leaves
/// only that pending folder, a partial copy, which is removed at the next start.
/// </summary>
public static class DocumentStorageMigrationService
{
    private const string PendingFolderName = "Dokumenty.pending";

    /// <summary>
    /// Moves the active company's documents when its save path changes: copied into the pending
    /// folder, then put under the new path, and only then removed from the old one. Nothing is
    /// moved when the old place holds none; a new place that already holds documents is refused.
    /// </summary>
    public static void MoveDocuments(string? oldSavePath, string? newSavePath)
    {
        string source = DocumentStorageService.GetCompanyRoot(oldSavePath);
        string target = DocumentStorageService.GetCompanyRoot(newSavePath);
        if (!Directory.Exists(source) || string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            throw new InvalidOperationException("W wybranym folderze są już dokumenty tej firmy: " + target);
        }

        string pending = Path.Combine(CompanyManager.ActiveCompanyFolder, PendingFolderName);
        if (Directory.Exists(pending))
        {
            Directory.Delete(pending, true);
        }

        Copy(source, pending);
        if (Directory.Exists(target))
        {
            Directory.Delete(target);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A folder moves only within its drive; elsewhere the complete copy is copied on.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(pending)), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(pending, target);
        }
        else
        {
            Copy(pending, target);
            Directory.Delete(pending, true);
        }

        try
        {
            Directory.Delete(source, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The documents are complete in the new place; a file still open keeps an old copy.
        }
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, folder)));
        }

        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
        }
    }

    /// <summary>Removes the pending folder if there is one; errors are dropped, so the start goes on.</summary>
    public static void TryCleanupPendingFolder()
    {
        try
        {
            string pending = Path.Combine(CompanyManager.ActiveCompanyFolder, PendingFolderName);
            if (Directory.Exists(pending))
            {
                Directory.Delete(pending, true);
            }
        }
        catch
        {
            // Tried again at the next start.
        }
    }
}
