using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using NLog;

namespace Bunny;

/// <summary>One slot in the worklist.</summary>
public sealed record WorklistItem
{
    public string Name { get; init; } = "";              // Patient Name (0010,0010).
    public string PatientId { get; init; } = "";         // Patient ID (0010,0020).
    public DateTime? BirthDate { get; init; }            // Birth Date (0010,0030), null when unset.
    public string Sex { get; init; } = "M";              // Sex (0010,0040).
    public string StationAE { get; init; } = "ROOM1";    // Scheduled Station AE Title (0040,0001).
    public string Modality { get; init; } = "OT";        // Scheduled Procedure Modality (0008,0060).
    public string StepDescription { get; init; } = "";   // Scheduled Procedure Step Description (0040,0007).
    public string StationName { get; init; } = "100W";   // Scheduled Station Name (0040,0010).
    public string AccessionNumber { get; init; } = "";   // Accession Number (0008,0050).
    public string Physician { get; init; } = "";         // Requesting Physician (0032,1032).
    public string PatientLocation { get; init; } = "";
    public string ProcedureDescription { get; init; } = ""; // Requested Procedure Description (0032,1060).
    public string ProcedureComments { get; init; } = ""; // Requested Procedure Comments (0040,1400).
    public string InstitutionResidence { get; init; } = "";
    public DateTime StudyDate { get; init; }             // Scheduled Procedure Step Start Date (0040,0002).
    public string StudyInstanceUid { get; init; } = "";
    public string Mpps { get; init; } = "";              // Performed Procedure Step ID (0040,0253).

    /// <summary>
    /// A version 4 GUID's 16 bytes read as an unsigned integer give a decimal UID under the 2.25
    /// root; unsigned keeps it from ever being negative.
    /// </summary>
    public static string NewUid() => "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true);
}

/// <summary>Worklist file in %LOCALAPPDATA%\Coreware\Bunny\worklist.json. Missing file means an empty list.</summary>
public static class WorklistStore
{
    private static readonly object Gate = new();
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Per-user path under LocalApplicationData; the folder is created on first save.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syterel", "Bunny", "worklist.json");
    public static List<WorklistItem> Load()
    {
        // The same gate as Save, so a load never reads while a save in this process is swapping
        // the file.
        lock (Gate)
        {
            // A file holding JSON null fails loudly rather than reading as an empty list; a
            // missing file still yields an empty list.
            var items = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<WorklistItem>>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("Invalid worklist data.")
                : [];
            Log.Debug("Worklist loaded; items {0}.", items.Count);
            return items;
        }
    }

    /// <summary>Write the file atomically.</summary>
    public static void Save(IEnumerable<WorklistItem> items)
    {
        lock (Gate)
        {
            // Materialize once so the count logged matches exactly what was serialized, even for a
            // lazy sequence.
            var itemsArray = items.ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(itemsArray));
            // The rename replaces any existing file, so readers see either the old list or the
            // whole new one, never a half-written file.
            File.Move(temp, FilePath, true);
            Log.Info("Worklist saved; items {0}.", itemsArray.Length);
        }
    }
}
