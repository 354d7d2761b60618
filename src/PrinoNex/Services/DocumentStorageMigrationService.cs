using System.IO;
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
