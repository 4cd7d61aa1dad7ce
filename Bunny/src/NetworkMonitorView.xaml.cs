/*
 * Copies each snapshot into an observable collection bound to the Connections list, changing items
 * in place rather than replacing the whole source. Refresh removes rows whose ids are gone, maps
 * the remaining ids to their positions, appends new rows, and swaps in changed ones, using record
 * value equality.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace Bunny;

public partial class NetworkMonitorView : UserControl
{
    readonly ObservableCollection<NetworkConnection> rows = [];

    public NetworkMonitorView()
    {
        InitializeComponent();
        Connections.ItemsSource = rows;
    }

    public void Refresh(NetworkConnection[] snapshot)
    {
        var current = snapshot.Select(static row => row.SocketId).ToHashSet();

        // The loop runs backwards so each removal shifts only indexes that have already been
        // checked.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            if (!current.Contains(rows[index].SocketId))
            {
                rows.RemoveAt(index);
            }
        }

        var indexes = rows.Select(static (row, index) => (Id: row.SocketId, Index: index)).ToDictionary(static pair => pair.Id, static pair => pair.Index);

        foreach (var row in snapshot)
        {
            if (!indexes.TryGetValue(row.SocketId, out var index))
            {
                rows.Add(row);
            }
            else if (rows[index] != row)
            {
                // Swapping an item clears the list's selection, so a row that was selected is
                // selected again after the swap.
                var selected = Connections.SelectedItem == (object)rows[index];
                rows[index] = row;

                if (selected)
                {
                    Connections.SelectedItem = row;
                }
            }
        }
    }
}

public sealed record PrintSlot(double X, double Y, double Width, double Height, string Path);

public sealed record PrintPage(string Id, double Width, double Height, PrintSlot[] Slots);
