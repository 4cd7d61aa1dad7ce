/*
 * Lets the user rebind mouse actions through nine combo boxes: the first six choose drag actions
 * and the last three choose click actions. Each selection edits an in-memory MouseBindings draft,
 * and then every box is re-read from the draft. SaveChanges writes the draft into settings only
 * around a preferences save call, and rolls back when that call does not succeed.
 */
using System.Windows.Controls;
using PrineNia.ApplicationServices;
using PrineNia.Settings;

namespace PrineNia.Controls
{
    /// <summary>Customizes all viewer mouse bindings through a draft committed by preferences.</summary>
    public partial class SettingsMouseTab : UserControl
    {
        private PrineNiaSettings? settings;
        private MouseBindings draft = new();
        /// <summary>
        /// Set while code fills or selects items, so BindingChanged ignores those programmatic
        /// selection changes.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Builds a new array on each access, but it holds the same control references, so
        /// Array.IndexOf still finds a box's row. The order fixes rows 0–5 as drag and rows 6–8 as
        /// click.
        /// </summary>
        private ComboBox[] Selectors => new[] { Binding0, Binding1, Binding2, Binding3, Binding4, Binding5, Binding6, Binding7, Binding8 };

        public SettingsMouseTab() => InitializeComponent();

        public void LoadSettings(PrineNiaSettings value)
        {
            settings = value;
            draft = MouseBindings.Read(value);
            updating = true;
            var selectors = Selectors;
            for (int i = 0; i < selectors.Length; i++)
            {
                string[] names = i < 6 ? Enum.GetNames<MouseDragAction>() : Enum.GetNames<MouseClickAction>();
                selectors[i].ItemsSource = names
                    .Select((name, id) => new Choice(id, Localization.Text("PreferenceMouse." + name)))
                    .Where(choice => i is not (4 or 5) || choice.Id != 4)
                    .ToArray();
            }
            // Refresh also clears the updating flag set above.
            Refresh();
        }

        private void Refresh()
        {
            updating = true;
            var selectors = Selectors;
            for (int i = 0; i < selectors.Length; i++)
                selectors[i].SelectedValue = i < 6 ? draft.Drag[i] : draft.Click[i - 6];
            updating = false;
        }

        private void BindingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updating || settings is null || sender is not ComboBox combo || combo.SelectedValue is not int id) return;
            int row = Array.IndexOf(Selectors, combo);
            // For example, row 7 assigns click slot 1 (7 − 6), and row 3 assigns drag slot 3.
            draft.Assign(row < 6, row < 6 ? row : row - 6, id);
            // Re-reads every row so the boxes show whatever the draft holds after Assign.
            Refresh();
        }

        /// <summary>Persists only a successful preferences save; the prior bindings are restored on failure.</summary>
        public bool SaveChanges(Func<bool> save)
        {
            if (settings is null) return save();
            // Read before the draft is written, so a restore puts back the bindings as they stood
            // before the save.
            var prior = MouseBindings.Read(settings);
            bool ok = false;
            // If save returns false or throws, ok stays false and the finally block writes the
            // prior bindings back.
            try { draft.Write(settings); return ok = save(); }
            finally { if (!ok) prior.Write(settings); }
        }

        private sealed record Choice(int Id, string Title);
    }
}
