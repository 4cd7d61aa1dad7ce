/*
 * Answers a DICOM Modality Worklist C-FIND by checking the query, filtering items from a
 * caller-supplied provider and streaming one pending response per match, then a final status
 * response. Two tag tables drive every stage: one holds top-level patient and study keys, the
 * other holds keys inside the Scheduled Procedure Step sequence. Validate rejects non-empty keys
 * outside the tables, Matches compares query values against them, and Fill writes every listed
 * attribute. ProcedureId derives one identifier from the study UID, so both levels carry the same
 * value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PrineNia.KDicom;
namespace Bunny;

public static class WorklistService
{
    /// <summary>
    /// Each row binds a tag and VR to a getter on the item, so adding a row makes that key
    /// accepted, matched and returned at once.
    /// </summary>
    private sealed record Field(
        ushort Group,
        ushort Element,
        KD_VR_ENUM Vr,
        Func<WorklistItem, string> Value
    );

    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private static readonly Field[] PatientFields =
    [
        new(0x0008, 0x0050, KD_VR_ENUM.SH, i => i.AccessionNumber),
        new(0x0010, 0x0010, KD_VR_ENUM.PN, i => i.Name),
        new(0x0010, 0x0020, KD_VR_ENUM.LO, i => i.PatientId),
        new(0x0010, 0x0030, KD_VR_ENUM.DA, i => i.BirthDate?.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) ?? ""),
        new(0x0010, 0x0040, KD_VR_ENUM.CS, i => i.Sex),
        new(0x0020, 0x000d, KD_VR_ENUM.UI, i => i.StudyInstanceUid),
        new(0x0032, 0x1032, KD_VR_ENUM.PN, i => i.Physician),
        new(0x0032, 0x1060, KD_VR_ENUM.LO, i => i.ProcedureDescription),
        new(0x0038, 0x0300, KD_VR_ENUM.LO, i => i.PatientLocation),
        new(0x0038, 0x0400, KD_VR_ENUM.LO, i => i.InstitutionResidence),
        new(0x0040, 0x1001, KD_VR_ENUM.SH, _ => ProcedureId(_)),
        new(0x0040, 0x1400, KD_VR_ENUM.LT, i => i.ProcedureComments),
    ];

    /// <summary>
    /// Hashes the UTF-8 study UID with SHA-256 and keeps the first 8 bytes as 16 uppercase hex
    /// characters, so one UID always yields the same ID.
    /// </summary>
    private static string ProcedureId(WorklistItem item)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.StudyInstanceUid)).AsSpan(..8));
    }

    private static readonly Field[] StepFields =
    [
        new(0x0008, 0x0060, KD_VR_ENUM.CS, i => i.Modality),
        new(0x0040, 0x0001, KD_VR_ENUM.AE, i => i.StationAE),
        new(0x0040, 0x0002, KD_VR_ENUM.DA, i => i.StudyDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)),
        new(0x0040, 0x0003, KD_VR_ENUM.TM, i => i.StudyDate.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture)),
        new(0x0040, 0x0007, KD_VR_ENUM.LO, i => i.StepDescription),
        new(0x0040, 0x0009, KD_VR_ENUM.SH, _ => ProcedureId(_)),
        new(0x0040, 0x0010, KD_VR_ENUM.SH, i => i.StationName),
    ];

    public static async Task FindAsync(KDicomSocket socket, KDicomSOP request, Func<IReadOnlyList<WorklistItem>> provider, CancellationToken token)
    {
        Log.Info("Worklist C-FIND received; message {0}; calling AE {1}.", request.MessageId, socket.Associate.Calling);
        // Stays zero unless a caught failure replaces it; it is sent after any pending results.
        ushort finalStatus = 0x0000;
        int count = 0;
        try
        {
            var query = request.Dataset ?? throw new ArgumentException("Worklist query has no identifier dataset.");
            Validate(query.Elements, false);
            var items = provider();
            var codePage = BunnySettings.Load().WorklistCodePage;
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                if (Matches(query, item))
                {
                    // The status is chosen for each match: 0xff01 when the query also names keys
                    // outside the tables, which Fill will not supply, and 0xff00 otherwise.
                    using var response = KDicomSOP.Response(request, HasUnsupportedReturnKeys(query.Elements, false) ? (ushort)0xff01 : (ushort)0xff00);
                    Fill(response.NewDataset(), item, codePage);
                    await socket.SendAsync(response, token).ConfigureAwait(false);
                    count++;
                }
            }
        }
        catch (ArgumentException ex)
        {
            // Invalid queries end with this status, such as a non-empty unsupported key or more
            // than one step item; results already sent stay sent.
            finalStatus = 0xa900;
            Log.Warn(ex, "Invalid worklist query.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) // 利用できない保管先を、不正な照合要求から区別する
        {
            // Without an association the final response cannot be delivered, so the error
            // propagates instead.
            if (!socket.IsAssociated) throw;
            finalStatus = 0xa700;
            Log.Error(ex, "Could not read worklist data.");
        }
        // Sent after success and after either caught failure; cancellation and any other exception
        // skip it.
        using var final = KDicomSOP.Response(request, finalStatus);
        await socket.SendAsync(final, token).ConfigureAwait(false); // 保管先を読み終えたことを呼び出し側へ伝える
        Log.Info("Worklist C-FIND completed; message {0}; results {1}; status {2:X4}.", request.MessageId, count, finalStatus);
    }

    /// <summary>
    /// Walks the top-level elements and, one level down, the step sequence items. A key outside the
    /// matching table is tolerated only when empty, that is, a key that asks for a value to be
    /// returned.
    /// </summary>
    private static void Validate(IEnumerable<KDicomElement> elements, bool step)
    {
        foreach (var element in elements)
        {
            var tag = element.GetTag();
            if (tag.group == 0x0008 && tag.element == 0x0005) continue;
            if (!step && tag.group == 0x0040 && tag.element == 0x0100) // 検査単位から、含まれる処置ステップだけを照合する
            {
                // A second item is refused because Matches would require the single worklist step
                // to satisfy every query item.
                if (element.Children.Count > 1) throw new ArgumentException("Only one Scheduled Procedure Step query item is supported.");
                foreach (var item in element.Children) Validate(item.Children, true);
                continue;
            }
            var allowed = (step ? StepFields : PatientFields).Any(f => f.Group == tag.group && f.Element == tag.element);
            if (!allowed && (element.GetLength() > 0 || element.Children.Count > 0))
                throw new ArgumentException($"Unsupported worklist matching key ({tag.group:X4},{tag.element:X4}).");
        }
    }

    /// <summary>
    /// Same walk as Validate but ignores values: any unknown tag counts, empty or not, and only
    /// changes the pending status.
    /// </summary>
    private static bool HasUnsupportedReturnKeys(IEnumerable<KDicomElement> elements, bool step)
    {
        foreach (var element in elements)
        {
            var tag = element.GetTag();
            if (tag.group == 0x0008 && tag.element == 0x0005) continue;
            if (!step && tag.group == 0x0040 && tag.element == 0x0100)
            {
                if (element.Children.Any(i => HasUnsupportedReturnKeys(i.Children, true))) return true;
                continue;
            }
            var allowed = (step ? StepFields : PatientFields).Any(f => f.Group == tag.group && f.Element == tag.element);
            if (!allowed) return true;
        }
        return false;
    }

    /// <summary>
    /// Every patient key must match, and so must every step key for each query step item. A key
    /// absent from the query reads as empty and matches anything, as does an empty step sequence.
    /// </summary>
    public static bool Matches(KDicomDS query, WorklistItem item)
    {
        bool Scalar(IEnumerable<Field> fields, KDicomElement? parent)
        {
            return fields.All(f => Match(query.GetElement(f.Group, f.Element, parent)?.GetValueLO() ?? "", f.Value(item), f.Vr));
        }
        if (!Scalar(PatientFields, null)) return false;
        var spsQuery = query.GetElement(0x0040, 0x0100);
        return spsQuery is null || spsQuery.Children.All(i => Scalar(StepFields, i));
    }

    private static bool Match(string pattern, string value, KD_VR_ENUM vr)
    {
        // Empty or blank patterns mean universal matching.
        pattern = pattern.Trim();
        if (pattern.Length == 0) return true;
        if (vr is KD_VR_ENUM.DA or KD_VR_ENUM.TM) // DICOM の日付／時刻の範囲指定を、値全体の判断で確認する
        {
            var bounds = pattern.Split('-');
            // Exactly one hyphen makes a range, and either side may be empty. The upper bound is
            // padded with '9' to the value's length: TM value "120030" against "0800-1200"
            // compares to "120099" and matches, covering the last minute. A missing value never
            // matches a range.
            if (bounds.Length == 2) return value.Length > 0 && (bounds[0].Length == 0 || string.CompareOrdinal(value, bounds[0]) >= 0) && (bounds[1].Length == 0 || string.CompareOrdinal(value, bounds[1].PadRight(value.Length, '9')) <= 0);
        }
        // Otherwise backslash separates alternatives. In each, '*' matches any run of characters
        // and '?' one character. The part must cover the whole value, ignoring case, so "AB*\CD"
        // matches "abc" or "cd".
        return pattern.Split('\\').Any(part =>
            System.Text.RegularExpressions.Regex.IsMatch(value, "\\A" + System.Text.RegularExpressions.Regex.Escape(part).Replace("\\*", ".*").Replace("\\?", ".") + "\\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking));
    }

    /// <summary>
    /// Applies the character-set encoding before adding elements. Every table field is written even
    /// when empty, and the step fields sit inside one item of a new SQ element.
    /// </summary>
    public static void Fill(KDicomDS ds, WorklistItem item, int codePage = 65001)
    {
        WorklistEncoding.Apply(ds, codePage);
        foreach (var f in PatientFields) add(f, null);
        var step = ds.AddElement(0x0040, 0x0100);
        step.SetVR(KD_VR_ENUM.SQ);
        var dataset = ds.AddElement(0xfffe, 0xe000, step);
        foreach (var f in StepFields) add(f, dataset);
        void add(Field f, KDicomElement? parent)
        {
            var e = ds.AddElement(f.Group, f.Element, parent);
            e.SetVR(f.Vr);
            e.AddValueUT(f.Value(item));
        }
    }
}
