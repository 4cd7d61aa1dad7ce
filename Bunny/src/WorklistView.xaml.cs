/*
 * A WPF control that lets the user view, add, modify, generate and delete patient study entries in
 * a list shown in ItemsGrid and persisted through WorklistStore. The entries live in a single
 * observable collection bound to the grid. ReadForm validates the edit fields and turns them into
 * a new WorklistItem. Every edit runs inside Change, which blocks edits after a failed load and
 * turns exceptions into a status message. Each edit saves the complete new list first and mutates
 * the bound collection only afterwards, so a failed save leaves the displayed rows as they were.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Bunny;

public partial class WorklistView : UserControl
{

    /// <summary>
    /// The only in-memory copy of the list; save calls are built from it, so its order is the order
    /// passed to WorklistStore, with new entries at the top.
    /// </summary>
    private readonly ObservableCollection<WorklistItem> items = [];
    /// <summary>
    /// Loaded can fire again when the control is re-added to the visual tree; this flag stops the
    /// stored entries from being added a second time.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Once set, Change refuses every edit, so an empty or partly loaded list can never be saved
    /// over the stored data.
    /// </summary>
    private bool loadFailed;
    /// <summary>Initializes the control and binds the worklist data.</summary>
    /// <remarks>Loads saved worklist items when the control is added to the visual tree and displays load failures.</remarks>
    public WorklistView()
    {
        InitializeComponent();
        ItemsGrid.ItemsSource = items;
        Loaded += (_, _) =>
        {
            if (loaded) return;
            loaded = true;
            // Entries are added one at a time, so if Load throws partway through, the rows already
            // added stay visible while edits are blocked.
            try { foreach (var item in WorklistStore.Load()) items.Add(item); }
            catch (Exception ex)
            {
                loadFailed = true;
                ReportError(ex, "Could not load worklist. Changes are disabled to protect the saved data.");
            }
        };
    }
    /// <summary>
    /// Throws ArgumentException with a user-facing message on invalid input. When modifying,
    /// existing supplies the UID to keep, the time of day and Mpps, and is skipped in the duplicate
    /// check.
    /// </summary>
    private WorklistItem ReadForm(WorklistItem? existing = null)
    {
        if (string.IsNullOrWhiteSpace(PatientName.Text) || string.IsNullOrWhiteSpace(PatientId.Text)) throw new ArgumentException("Name and ID are required.");
        DateTime? birthDate = null;
        if (!string.IsNullOrWhiteSpace(BirthDate.Text))
        {
            // The format must match exactly: "1980-05-03" parses, while "1980-5-3" and
            // "03/05/1980" are rejected.
            if (!DateTime.TryParseExact(BirthDate.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedBirthDate))
                throw new ArgumentException("Enter a valid Birth Date in yyyy-MM-dd format.");
            if (parsedBirthDate > DateTime.Today) throw new ArgumentException("Birth Date cannot be in the future.");
            birthDate = parsedBirthDate;
        }
        if (string.IsNullOrWhiteSpace(Modality.Text)) throw new ArgumentException("Modality is required.");
        // With AutoUid checked, a modified entry keeps its UID and a new entry gets NewUid,
        // ignoring the StudyUid text; unchecked, the typed text is used.
        var uid = AutoUid.IsChecked == true ? existing?.StudyInstanceUid ?? WorklistItem.NewUid() : StudyUid.Text.Trim();
        if (uid.Length == 0 || uid.Length > 64 || uid.Split('.').Any(part => part.Length == 0 || part.Any(c => c is < '0' or > '9') || part.Length > 1 && part[0] == '0'))
            throw new ArgumentException("Enter a valid numeric Study Instance UID (up to 64 characters).");
        if (items.Any(item => item != existing && item.StudyInstanceUid == uid)) throw new ArgumentException("Study Instance UID already exists.");
        // Selection index 1 means yesterday; any other index means today.
        var studyDate = DateTime.Today.AddDays(StudyDate.SelectedIndex == 1 ? -1 : 0);
        return new()
        {
            Name = PatientName.Text.Trim(),
            PatientId = PatientId.Text.Trim(),
            BirthDate = birthDate,
            Sex = ((ComboBoxItem)Sex.SelectedItem).Content.ToString()!,
            StationAE = StationAE.Text.Trim(),
            Modality = Modality.Text.Trim(),
            StepDescription = StepDescription.Text.Trim(),
            StationName = StationName.Text.Trim(),
            AccessionNumber = Accession.Text.Trim(),
            Physician = Physician.Text.Trim(),
            PatientLocation = PatientLocation.Text.Trim(),
            ProcedureDescription = ProcedureDescription.Text.Trim(),
            ProcedureComments = ProcedureComments.Text.Trim(),
            InstitutionResidence = InstitutionResidence.Text.Trim(),
            StudyDate = studyDate.Add(existing?.StudyDate.TimeOfDay ?? DateTime.Now.TimeOfDay),
            StudyInstanceUid = uid,
            Mpps = existing?.Mpps ?? ""
        };
    }
    /// <summary>
    /// ArgumentException messages come from validation and are shown as they are. Any other
    /// exception gets the generic save message, and all exceptions are logged through ReportError.
    /// </summary>
    private void Change(Action action)
    {
        if (loadFailed) { Status.Text = "Changes are disabled because the saved worklist could not be loaded."; return; }
        try { action(); }
        catch (Exception ex) { ReportError(ex, ex is ArgumentException ? ex.Message : "Could not save worklist. No list changes were applied."); }
    }

    /// <summary>Adds a worklist item from the edit form.</summary>
    /// <remarks>Saves the new item first and inserts it at the top of the list.</remarks>
    private void Add_Click(object sender, RoutedEventArgs e) => Change(() =>
    {
        var item = ReadForm();
        // Saving before inserting means that a throwing Save leaves the grid unchanged.
        WorklistStore.Save(items.Prepend(item));
        items.Insert(0, item);
        // Shows the UID actually stored, which differs from the typed text when it was generated
        // automatically.
        StudyUid.Text = item.StudyInstanceUid;
        Status.Text = "Worklist item added.";
        LogManager.GetCurrentClassLogger().Info("Worklist item added.");
    });

    /// <summary>Replaces the selected worklist item with the edit form values.</summary>
    /// <remarks>Updates persistence before replacing the row and keeps the updated row selected.</remarks>
    private void Modify_Click(object sender, RoutedEventArgs e) => Change(() =>
    {
        if (ItemsGrid.SelectedItem is not WorklistItem selected) return;
        // The index is taken before validation so the replacement keeps the row's position.
        var index = items.IndexOf(selected);
        var modified = ReadForm(selected);
        var updated = items.ToList();
        updated[index] = modified;
        WorklistStore.Save(updated);
        items[index] = modified;
        // Replacing the object removes the old row from the selection, so reselecting it keeps
        // Modify and Delete enabled and refills the form from the stored values.
        ItemsGrid.SelectedItem = modified;
        Status.Text = "Worklist item updated.";
        LogManager.GetCurrentClassLogger().Info("Worklist item updated.");
    });

    /// <summary>Generates random worklist data and stores new patient and study identifiers.</summary>
    /// <remarks>Rejects duplicates against existing items and generated records; saves the 10 created items only if the complete batch validates.</remarks>
    private void Generate_Click(object sender, RoutedEventArgs e) => Change(() =>
    {
        string[] firstNames = { "James", "Mary", "Robert", "Patricia", "John", "Jennifer", "Michael", "Linda", "David", "Elizabeth", "William", "Barbara", "Richard", "Susan", "Joseph", "Jessica", "Thomas", "Sarah", "Charles", "Karen", "Daniel", "Nancy", "Matthew", "Lisa", "Anthony", "Emily", "Mark", "Emma", "Andrew", "Olivia", "Alex", "Taylor" };
        string[] lastNames = { "Smith", "Johnson", "Williams", "Brown", "Jones", "Miller", "Davis", "Wilson", "Anderson", "Taylor", "Thomas", "Moore", "Martin", "Jackson", "Thompson", "White", "Harris", "Clark", "Lewis", "Robinson", "Walker", "Young", "Allen", "King", "Wright", "Scott", "Green", "Baker", "Adams", "Nelson", "Hill", "Carter" };
        // Both sets start with the existing identifiers, and Unique adds each new value, so
        // generated IDs clash neither with old entries nor with each other.
        var patientIds = items.Select(item => item.PatientId).ToHashSet(StringComparer.Ordinal);
        var accessions = items.Select(item => item.AccessionNumber).ToHashSet(StringComparer.Ordinal);
        var generated = new List<WorklistItem>(10);
        // These values are shared by all ten records. Fields not set here, such as Modality, come
        // from the current form, so an empty Modality makes the first ReadForm throw and nothing
        // is saved.
        BirthDate.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Physician.Text = "John Doe";
        // ReadForm runs each generated record, with a fresh UID, through the normal validation.
        // Nothing is saved unless all 10 records pass.
        for (var i = 0; i < 10; i++) { PatientName.Text = firstNames[Random.Shared.Next(firstNames.Length)] + " " + lastNames[Random.Shared.Next(lastNames.Length)]; PatientId.Text = Unique(patientIds); Accession.Text = Unique(accessions); Sex.SelectedIndex = Random.Shared.Next(3); StudyUid.Text = WorklistItem.NewUid(); generated.Add(ReadForm()); }
        // Places the new batch ahead of the existing entries, matching the insertion order below.
        WorklistStore.Save(generated.Concat(items));
        // Inserting in reverse at position 0 keeps the batch order: g0,g1,g2 are inserted as g2,
        // then g1, then g0, giving g0,g1,g2 followed by the older rows.
        for (var i = generated.Count - 1; i >= 0; i--) items.Insert(0, generated[i]);
        StudyUid.Text = generated[^1].StudyInstanceUid;
        Status.Text = "10 worklist items generated.";
        LogManager.GetCurrentClassLogger().Info("Worklist auto-generation completed; items 10.");
    });

    /// <summary>Deletes the selected worklist item.</summary>
    /// <remarks>Updates persistence before removing the row from the view.</remarks>
    private void Delete_Click(object sender, RoutedEventArgs e) => Change(() =>
    {
        if (ItemsGrid.SelectedItem is not WorklistItem selected) return;
        var updated = items.ToList();
        // Works on a copy so the bound collection changes only after Save succeeds.
        updated.Remove(selected);
        WorklistStore.Save(updated);
        items.Remove(selected);
        Status.Text = "Worklist item deleted.";
        LogManager.GetCurrentClassLogger().Info("Worklist item deleted.");
    });

    /// <summary>Deletes all worklist items after confirmation.</summary>
    /// <remarks>Does nothing when the worklist is empty or the confirmation is cancelled.</remarks>
    private void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (items.Count == 0) return;
        // The dialog is shown before Change, so it still appears after a failed load, and Change
        // then refuses the deletion.
        if (MessageBox.Show(Window.GetWindow(this), "Delete all worklist items?", "Bunny", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Change(() =>
        {
            WorklistStore.Save([]);
            items.Clear();
            Status.Text = "All worklist items deleted.";
            LogManager.GetCurrentClassLogger().Info("All worklist items deleted.");
        });
    }

    /// <summary>Synchronizes worklist action controls and the edit form with the selected item.</summary>
    /// <remarks>Enables Modify and Delete only for valid selections and fills the edit fields from the selected item.</remarks>
    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        var selected = ItemsGrid.SelectedItem is WorklistItem;
        // Set before the early return, so clearing the selection disables both buttons.
        ModifyButton.IsEnabled = DeleteButton.IsEnabled = selected;
        if (ItemsGrid.SelectedItem is not WorklistItem item) return;
        PatientName.Text = item.Name;
        PatientId.Text = item.PatientId;
        BirthDate.Text = item.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        // "F" maps to index 1, "O" to index 2, and any other value to index 0.
        Sex.SelectedIndex = item.Sex == "F" ? 1 : item.Sex == "O" ? 2 : 0;
        StationAE.Text = item.StationAE;
        Modality.Text = item.Modality;
        StepDescription.Text = item.StepDescription;
        StationName.Text = item.StationName;
        Accession.Text = item.AccessionNumber;
        Physician.Text = item.Physician;
        PatientLocation.Text = item.PatientLocation;
        ProcedureDescription.Text = item.ProcedureDescription;
        ProcedureComments.Text = item.ProcedureComments;
        InstitutionResidence.Text = item.InstitutionResidence;
        // Any date before today maps to index 1, so an entry dated three days ago is saved as
        // yesterday if it is then modified.
        StudyDate.SelectedIndex = item.StudyDate.Date < DateTime.Today ? 1 : 0;
        StudyUid.Text = item.StudyInstanceUid;
    }

    private void ReportError(Exception ex, string message) { LogManager.GetCurrentClassLogger().Error(ex, "Worklist operation failed."); Status.Text = message; }
    /// <summary>
    /// Draws 10-digit values from 1000000000 up to 9999999999 and retries until HashSet.Add
    /// succeeds, which both rejects a used value and records the new one.
    /// </summary>
    static string Unique(HashSet<string> used) { string value; do value = System.Random.Shared.NextInt64(1000000000, 10000000000).ToString(CultureInfo.InvariantCulture); while (!used.Add(value)); return value; }
}
