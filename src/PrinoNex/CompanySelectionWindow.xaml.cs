/*
 * Lets the user pick, add, archive or restore a company, with every change done through
 * CompanyManager and read back from disk. LoadLists fills both lists from the registry and the
 * archive folder, and it runs again only after archiving a company that is not active. Every other
 * successful action closes the dialog with DialogResult true. Validation messages and failures
 * from CompanyManager are shown in a message box, and the dialog then stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PrinoNex.Models;

namespace PrinoNex;

/// <summary>
/// Chooses, adds, archives or restores a company. DialogResult is true once the active company
/// has changed, and the caller then rebuilds its main window for it.
/// </summary>
public partial class CompanySelectionWindow : Window
{
    public CompanySelectionWindow()
    {
        InitializeComponent();
        LoadLists();
    }

    /// <summary>
    /// Each read of CompanyManager.Companies loads the registry afresh and returns new objects. The
    /// active entry is therefore found by comparing ids, because the previous selection's object
    /// would never be equal by reference.
    /// </summary>
    private void LoadLists()
    {
        string activeId = CompanyManager.ActiveCompany.Id;
        var companies = CompanyManager.Companies;
        lstCompanies.ItemsSource = companies;
        lstCompanies.SelectedItem = companies.FirstOrDefault(c => c.Id == activeId);
        lstArchived.ItemsSource = CompanyManager.GetArchivedCompanies();
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, the button does nothing and the dialog stays open.
        if (lstCompanies.SelectedItem is not CompanyProfile company) return;
        // Choosing the company that is already active changes nothing, so no rebuild is asked for.
        if (company.Id == CompanyManager.ActiveCompany.Id) { DialogResult = false; return; }
        CompanyManager.SwitchTo(company.Id);
        DialogResult = true;
    }

    private void Companies_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose_Click(sender, e);

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Only the digits are kept, so "123-456-78-90" becomes "1234567890" (10 digits) and
        // passes.
        string nip = new(txtNewNip.Text.Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(txtNewName.Text))
        {
            MessageBox.Show(this, "Podaj nazwę firmy.", "Nowa firma", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty NIP is allowed. Any other length than 10 is refused before anything is written.
        if (nip.Length != 0 && nip.Length != 10)
        {
            MessageBox.Show(this, "NIP musi zawierać dokładnie 10 cyfr.", "Nowa firma", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // AddCompany also makes the new company active, which is why the dialog reports a change.
        CompanyManager.AddCompany(txtNewName.Text, nip);
        DialogResult = true;
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (lstCompanies.SelectedItem is not CompanyProfile company) return;
        if (MessageBox.Show(this, $"Zarchiwizować firmę {company}? Jej dane zostaną przeniesione do archiwum i można je później przywrócić.",
                "Archiwizacja firmy", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // This is read before archiving, because ArchiveCompany moves the active id to another
        // company and the comparison would then fail.
        bool wasActive = company.Id == CompanyManager.ActiveCompany.Id;
        try
        {
            CompanyManager.ArchiveCompany(company.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Archiwizacja firmy", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Archiving the active company makes another one active, which the main window must follow.
        if (wasActive) { DialogResult = true; return; }
        // The dialog stays open, so both lists are reloaded to drop the archived company and show
        // its archive entry.
        LoadLists();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (lstArchived.SelectedItem is not ArchivedCompanyInfo archived) return;
        try
        {
            // A company whose id is already listed makes this throw, and nothing is moved. On
            // success the restored company becomes active.
            CompanyManager.RestoreArchivedCompany(archived.FolderName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Przywracanie firmy", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
