/*
 * Builds a draft note from the invoice and the suggested number, copies its fields into the form,
 * and keeps its deposit lines in a separate observable collection bound to the grid. Adding,
 * removing or editing a line recalculates the summary from that collection. Save commits any open
 * row edit and checks the number and the lines in a fixed order. Only after every check passes
 * does it write the form back into the draft and expose it as Note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex;

/// <summary>
/// Edits a packaging note started from an invoice: its number, date, notes and deposit lines.
/// Note holds the result once DialogResult is true; the caller saves it and writes its PDF.
/// </summary>
public partial class PackagingNoteWindow : Window
{
    /// <summary>
    /// Built once in the constructor. Its recipient and invoice number are only displayed, while
    /// Save writes the number, date, notes and lines into it.
    /// </summary>
    private readonly NotaOpakowaniowa _draft;
    /// <summary>
    /// Adding or removing rows changes only this collection. The draft's Pozycje is replaced from
    /// it on Save.
    /// </summary>
    private readonly ObservableCollection<PozycjaKaucji> _lines;

    /// <summary>
    /// Stays null when the window is closed without a successful Save.
    /// </summary>
    public NotaOpakowaniowa? Note { get; private set; }

    /// <summary>
    /// Read from the settings once per window; its first entry is the default package type of a new
    /// line.
    /// </summary>
    public List<string> PackageTypes { get; }

    public PackagingNoteWindow(Faktura source, string suggestedNumber)
    {
        PackageTypes = AppSettings.Load().DepositPackageTypes.ToList();
        InitializeComponent();
        _draft = PackagingNoteBuilder.FromInvoice(source, suggestedNumber);
        _lines = new ObservableCollection<PozycjaKaucji>(_draft.Pozycje);
        txtNumber.Text = _draft.Numer;
        dpIssueDate.SelectedDate = _draft.DataWystawienia;
        txtInvoice.Text = _draft.NumerFaktury;
        // The NIP is appended in brackets only when the recipient has one; otherwise the name
        // alone is shown.
        txtRecipient.Text = string.IsNullOrWhiteSpace(_draft.Odbiorca.NIP)
            ? _draft.Odbiorca.Nazwa
            : $"{_draft.Odbiorca.Nazwa} (NIP: {_draft.Odbiorca.NIP})";
        // Because the grid is bound to the observable collection, added and removed lines appear
        // at once.
        gridLines.ItemsSource = _lines;
        // Shows the totals of the lines taken from the invoice before any edit.
        RefreshSummary();
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        // A new line starts with quantity 1 and the first configured package type. With no types
        // configured it gets an empty type, which Save rejects until one is chosen.
        _lines.Add(new PozycjaKaucji { Ilosc = 1, RodzajOpakowania = PackageTypes.FirstOrDefault() ?? string.Empty });
        // Selecting the new row lets Remove take it out straight away.
        gridLines.SelectedItem = _lines.Last();
        RefreshSummary();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected nothing is removed, but the summary is still recalculated.
        if (gridLines.SelectedItem is PozycjaKaucji line) _lines.Remove(line);
        RefreshSummary();
    }

    private void GridLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) =>
        // Queued so that it runs after the edit has been committed to the line.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshSummary);

    /// <summary>The line's value is shown again once its row is committed; a row still being edited cannot be refreshed.</summary>
    private void GridLines_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The grid's ItemCollection implements IEditableCollectionView. The check runs at
            // Background priority, after the row's commit has finished.
            var view = (IEditableCollectionView)gridLines.Items;
            if (!view.IsEditingItem && !view.IsAddingNew) gridLines.Items.Refresh();
        });

    private void RefreshSummary()
    {
        // The totals and the document type come from a temporary note holding only the current
        // lines, so they are computed the same way as for the saved note.
        var note = new NotaOpakowaniowa { Pozycje = _lines.ToList() };
        txtSummary.Text = $"Wydano: {note.RazemWydano:N2} zł · Zwrócono: {note.RazemZwrocono:N2} zł · Saldo: {note.Saldo:N2} zł — {note.TypDokumentu}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits the row still being edited, so a value typed into an open cell is seen by the
        // checks and saved.
        gridLines.CommitEdit(DataGridEditingUnit.Row, true);
        // Only the first failing rule is reported, in this order: empty number, no lines, a line
        // without a type, then quantity or deposit. For example, a quantity of 0 fails, while a
        // deposit of 0 passes.
        string? problem = string.IsNullOrWhiteSpace(txtNumber.Text) ? "Podaj numer rozliczenia."
            : _lines.Count == 0 ? "Dodaj co najmniej jedną pozycję opakowań."
            : _lines.Any(x => string.IsNullOrWhiteSpace(x.RodzajOpakowania)) ? "Każda pozycja musi mieć rodzaj opakowania."
            : _lines.Any(x => x.Ilosc <= 0 || x.KaucjaJednostkowa < 0) ? "Ilość musi być większa od zera, a kaucja nie może być ujemna."
            : null;
        if (problem != null)
        {
            // The window stays open with its edits, because DialogResult is left unset.
            MessageBox.Show(this, problem, "Rozliczenie opakowań", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _draft.Numer = txtNumber.Text.Trim();
        // With no date picked, the note is dated today.
        _draft.DataWystawienia = dpIssueDate.SelectedDate ?? DateTime.Today;
        _draft.Uwagi = txtNotes.Text.Trim();
        _draft.Pozycje = _lines.ToList();
        Note = _draft;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
