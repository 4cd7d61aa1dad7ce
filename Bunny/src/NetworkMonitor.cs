/*
 * Keeps one row of connection statistics per attached DICOM socket, for display. Attach gives each
 * socket an id from a counter, adds a "Connecting" row, and subscribes to socket events. Each
 * event handler replaces that row with a changed copy through Update. Every read and write of the
 * list happens under the same lock, and Snapshot returns a copy of the list for callers to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using PrineNia.KDicom;

using NLog;

namespace Bunny;

public sealed record NetworkConnection(int SocketId, string IpAddress, long PduData, int ImageCount, int WorklistCount, string Connection);

public sealed class NetworkMonitor
{
    readonly object gate = new();

    readonly List<NetworkConnection> connections = [];

    int sequence;

    public void Attach(KDicomSocket socket)
    {
        var id = 0;

        lock (gate)
        {
            id = ++sequence;

            // Once the list holds 500 rows, the first Closed or Rejected row is removed before the
            // new one is added. Only one row goes per call, and if none qualify the list grows
            // past 500.
            if (connections.Count >= 500)
            {
                var index = connections.FindIndex(static row => row.Connection is "Closed" or "Rejected");

                if (index >= 0)
                {
                    connections.RemoveAt(index);
                }
            }

            connections.Add(new NetworkConnection(id, "", 0, 0, 0, "Connecting"));
        }

        socket.Activity += activity =>
        {
            // An unparsable or missing peer address keeps the earlier IP. "Connection closed"
            // leaves a Rejected row as Rejected, so the rejection still shows after the socket
            // closes.
            Update(row => row with
            {
                IpAddress = IPEndPoint.TryParse(socket.PeerAddress ?? "", out var endpoint) ? endpoint.Address.ToString() : row.IpAddress,
                Connection = activity switch
                {
                    "Association accepted" => "Connected",
                    "Association rejected" => "Rejected",
                    "Connection closed" => row.Connection is "Rejected" ? "Rejected" : "Closed",
                    _ => row.Connection
                }
            });

            LogManager.GetCurrentClassLogger().Info("Socket {0}; peer {1}; {2}.", id, socket.PeerAddress, activity);
        };

        socket.PduDataReceived += bytes => Update(row => row with { PduData = row.PduData + bytes });

        socket.MessageTransferred += (sending, message) =>
        {
            // Only messages this side sends are counted, so images are counted by their store
            // responses with status zero.
            if (!sending)
            {
                return;
            }

            if (message.Command == KD_DIMSE.C_STORE_RP && message.Status == 0)
            {
                Update(row => row with { ImageCount = row.ImageCount + 1 });
            }
            else if (message.Command == KD_DIMSE.C_FIND_RP && message.AffectedClassUid == "1.2.840.10008.5.1.4.31" && message.IsPending)
            {
                Update(row => row with { WorklistCount = row.WorklistCount + 1 });
            }
        };

        // The row is looked up by id on each call, so events that arrive after the row was removed
        // change nothing. The change function runs while the lock is held.
        void Update(Func<NetworkConnection, NetworkConnection> change)
        {
            lock (gate)
            {
                var index = connections.FindIndex(row => row.SocketId == id);

                if (index >= 0)
                {
                    connections[index] = change(connections[index]);
                }
            }
        }
    }

    public NetworkConnection[] Snapshot()
    {
        lock (gate)
        {
            return connections.ToArray();
        }
    }
}
