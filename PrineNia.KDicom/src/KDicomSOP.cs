/*
 * Holds one DIMSE message as properties and converts it to and from the group 0000 command set,
 * which is always implicit VR little endian. EncodeCommandset builds a temporary dataset and
 * writes only the fields that have values. It then prefixes the Command Group Length, which it
 * measures by encoding twice. DecodeCommandset validates the received bytes and records whether a
 * dataset follows. Response derives a reply from a request. OwnsDataset decides whether NewDataset
 * and Dispose dispose the attached dataset, while ReceivedFile is always disposed.
 */
namespace PrineNia.KDicom;

/// <summary>
/// A decoded DIMSE message or received C-STORE/C-FIND/C-MOVE dataset.
/// </summary>
public sealed class KDicomSOP : IDisposable
{
    public KD_DIMSE Command {
        get;
        set;
    }
    public ushort MessageId {
        get;
        set;
    }
    public byte ContextId {
        get;
        set;
    }
    public string AffectedClassUid {
        get;
        set;
    } = "";

    public string AffectedInstanceUid {
        get;
        set;
    } = "";

    public string RequestedClassUid {
        get;
        set;
    } = "";

    public string RequestedInstanceUid {
        get;
        set;
    } = "";

    public ushort? Priority {
        get;
        set;
    }
    public ushort Status {
        get;
        set;
    }
    public string MoveDestination {
        get;
        set;
    } = "";

    public string MoveOriginAE {
        get;
        set;
    } = "";

    public ushort? EventType {
        get;
        set;
    }
    public ushort? ActionType {
        get;
        set;
    }
    public ushort? Remaining {
        get;
        set;
    }
    public ushort? Completed {
        get;
        set;
    }
    public ushort? Failed {
        get;
        set;
    }
    public ushort? Warnings {
        get;
        set;
    }
    public ushort? MoveOriginMessageId {
        get;
        set;
    }
    public IReadOnlyList<KD_TAG> AttributeIdentifiers {
        get;
        set;
    } = Array.Empty<KD_TAG>();
    public string DatasetPath {
        get;
        set;
    } = "";

    public KDicomDS? Dataset {
        get;
        set;
    }
    internal bool ExpectsDataset {
        get;
        private set;
    }
    /// <summary>
    /// The high bit of the command field marks a response, e.g. 0x8020 (C_FIND_RP) is a response
    /// and 0x0020 is not.
    /// </summary>
    public bool IsResponse => (Command & (KD_DIMSE)0x8000) != 0;
    /// <summary>
    /// Only 0xFF00 and 0xFF01 count as pending; every other status, success included, returns
    /// false.
    /// </summary>
    public bool IsPending => Status is 0xFF00 or 0xFF01;
    /// <summary>
    /// Either an in-memory dataset or a file path counts. EncodeCommandset uses this to choose the
    /// CommandDataSetType value.
    /// </summary>
    public bool HasDataset => Dataset is not null || DatasetPath.Length > 0;
    internal bool OwnsDataset {
        get;
        set;
    }
    internal FileStream? ReceivedFile {
        get;
        set;
    }

    /// <summary>
    /// The previous dataset is disposed only if this instance created it, so a dataset assigned
    /// from outside stays alive. The new one is always marked as owned.
    /// </summary>
    public KDicomDS NewDataset()
    {
        if (OwnsDataset)
            Dataset?.Dispose();
        OwnsDataset = true;
        return Dataset = new KDicomDS();
    }

    /// <summary>
    /// Dataset is cleared even when it was not owned, so a caller-supplied dataset is detached but
    /// not disposed.
    /// </summary>
    public void Dispose()
    {
        if (OwnsDataset)
            Dataset?.Dispose();
        Dataset = null;
        ReceivedFile?.Dispose();
        ReceivedFile = null;
    }

    /// <summary>
    /// Sets the response bit on the request's command, e.g. C_FIND_RQ 0x0020 becomes 0x8020. The
    /// copied MessageId is later encoded under tag 0x0120, because the result is a response. The
    /// affected UIDs fall back to the requested ones, which covers N-service requests that carry
    /// only requested UIDs.
    /// </summary>
    public static KDicomSOP Response(KDicomSOP request, ushort status = 0) => new() {
        Command = (KD_DIMSE)((ushort)request.Command | 0x8000),
        MessageId = request.MessageId,
        ContextId = request.ContextId,
        Status = status,
        AffectedClassUid = request.AffectedClassUid.Length > 0 ? request.AffectedClassUid : request.RequestedClassUid,
        AffectedInstanceUid = request.AffectedInstanceUid.Length > 0 ? request.AffectedInstanceUid : request.RequestedInstanceUid,
        EventType = request.EventType,
        ActionType = request.ActionType
    };

    internal byte[] EncodeCommandset()
    {
        using var ds = new KDicomDS();
        Str(2, AffectedClassUid);
        Str(3, RequestedClassUid);
        U(0x0100, (ushort)Command);
        // Responses and C-CANCEL put the message ID in 0x0120; all other requests use 0x0110.
        // DecodeCommandset applies the same rule.
        U((IsResponse || Command == KD_DIMSE.C_CANCEL_RQ) ? (ushort)0x0120 : (ushort)0x0110, MessageId);
        Str(0x0600, MoveDestination, true);
        U(0x0700, Priority);
        // 0x0101 signals that no dataset follows. Any dataset, including one given only by
        // DatasetPath, is signalled with 0.
        U(0x0800, HasDataset ? (ushort)0 : (ushort)0x0101);
        if (IsResponse)
            U(0x0900, Status);
        Str(0x1000, AffectedInstanceUid);
        Str(0x1001, RequestedInstanceUid);
        U(0x1002, EventType);
        U(0x1008, ActionType);
        U(0x1020, Remaining);
        U(0x1021, Completed);
        U(0x1022, Failed);
        U(0x1023, Warnings);
        Str(0x1030, MoveOriginAE, true);
        U(0x1031, MoveOriginMessageId);
        // All tags go into one AT element (0000,1005), one value per tag, in list order.
        if (AttributeIdentifiers.Count > 0)
        {
            var e = ds.AddElement(0, 0x1005);
            e.SetVR(KD_VR_ENUM.AT);
            foreach (var tag in AttributeIdentifiers)
                e.AddValueAT(tag);
        }
        using var body = new MemoryStream();
        // The first pass only measures the elements. Its byte count excludes the group length
        // element, which is the value that element must carry.
        ds.EncodeMain(body, false, KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE);
        {
            var e = ds.AddElement(0, 0);
            e.SetVR(KD_VR_ENUM.UL);
            e.AddValueUL((uint)body.Length);
        }
        // The stream is emptied so the returned bytes hold only the second pass, which now
        // includes (0000,0000).
        body.SetLength(0);
        ds.EncodeMain(body, false, KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE);
        return body.ToArray();

        // Null values are skipped, so optional fields such as Priority or the sub-operation
        // counters are omitted rather than written as zero.
        void U(ushort tag, ushort? value) {
            if (!value.HasValue)
                return;
            var e = ds.AddElement(0, tag);
            e.SetVR(KD_VR_ENUM.US);
            e.AddValueUS(value.Value);
        }
        // Empty strings are skipped. The ae flag selects AE, used for the move destination and
        // originator AE, and every other string is written as UI.
        void Str(ushort tag, string value, bool ae = false) {
            if (value.Length == 0)
                return;
            var e = ds.AddElement(0, tag);
            e.SetVR(ae ? KD_VR_ENUM.AE : KD_VR_ENUM.UI);
            if (ae)
                e.AddValueAE(value);
            else
                e.AddValueUI(value);
        }
    }

    /// <summary>
    /// Throws InvalidDataException on any structural problem instead of returning a partial
    /// message.
    /// </summary>
    internal static KDicomSOP DecodeCommandset(ReadOnlySpan<byte> bytes, byte context)
    {
        using var ds = new KDicomDS();
        if (!ds.LoadDSBuff(bytes, KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE))
            throw new InvalidDataException(ds.LastError);
        // Rejects any element outside group 0000 and any tag that appears twice; comparing the
        // distinct tag count with the element count detects duplicates.
        if (ds.Elements.Any(e => e.GetTag().group != 0) ||
            ds.Elements.Select(e => e.GetTag()).Distinct().Count() != ds.Elements.Count)
            throw new InvalidDataException("Invalid command set.");
        var groupLength = ds.GetElement(0, 0);
        // In implicit VR the group length element takes 12 bytes (4 tag, 4 length, 4 value), so
        // its value must equal the remaining bytes. For example, a 100-byte command set must
        // declare 88.
        if (groupLength is null || groupLength.GetLength() != 4 || (long)groupLength.GetValueUL(0) != bytes.Length - 12)
            throw new InvalidDataException("Invalid Command Group Length.");

        ushort? U(ushort tag) {
            var e = ds.GetElement(0, tag);
            if (e is null)
                return null;
            // US fields must be exactly 2 bytes. A missing element yields null, which the callers
            // below either allow or turn into an exception.
            if (e.GetLength() != 2)
                throw new InvalidDataException("Invalid command US value length.");
            return e.GetValueUS(0);
        }
        // Absent UI elements read as an empty string, matching the property defaults.
        string S(ushort tag) => ds.GetElement(0, tag)?.GetValueUI(0) ?? "";
        var fieldValue = U(0x0100);
        if (!fieldValue.HasValue)
            throw new InvalidDataException("Missing Command Field.");
        var command = (KD_DIMSE)fieldValue.Value;
        // Codes that fit in ushort but are not KD_DIMSE members, such as 0x0040, are rejected
        // here.
        if (!Enum.IsDefined(command))
            throw new InvalidDataException("Unsupported DIMSE command.");
        var response = (command & (KD_DIMSE)0x8000) != 0;
        // Status is mandatory only for responses, and requests get 0. ExpectsDataset is true for
        // any dataset type other than 0x0101, not only for 0.
        var sop = new KDicomSOP
        {
            Command = command,
            ContextId = context,
            MessageId = U(response || command == KD_DIMSE.C_CANCEL_RQ ? (ushort)0x0120 : (ushort)0x0110) ?? throw new InvalidDataException("Missing Message ID."),
            AffectedClassUid = S(2),
            RequestedClassUid = S(3),
            AffectedInstanceUid = S(0x1000),
            RequestedInstanceUid = S(0x1001),
            Priority = U(0x0700),
            Status = response ? U(0x0900) ?? throw new InvalidDataException("Missing response status.") : (ushort)0,
            MoveDestination = ds.GetElement(0, 0x0600)?.GetValueAE(0) ?? "",
            MoveOriginAE = ds.GetElement(0, 0x1030)?.GetValueAE(0) ?? "",
            EventType = U(0x1002),
            ActionType = U(0x1008),
            Remaining = U(0x1020),
            Completed = U(0x1021),
            Failed = U(0x1022),
            Warnings = U(0x1023),
            MoveOriginMessageId = U(0x1031),
            ExpectsDataset = (U(0x0800) ?? throw new InvalidDataException("Missing dataset type.")) != 0x0101
        };
        // Checked after construction because 0 passes the presence check in the initializer.
        if (sop.MessageId == 0)
            throw new InvalidDataException("Message ID must be nonzero.");
        var identifiers = ds.GetElement(0, 0x1005);
        if (identifiers is not null)
        {
            // Each AT value takes 4 bytes, so a 12-byte element yields 3 tags. A length that is
            // not a multiple of 4 is rejected.
            if (identifiers.GetLength() % 4 != 0)
                throw new InvalidDataException("Invalid Attribute Identifier List.");
            sop.AttributeIdentifiers = Enumerable.Range(0, (int)identifiers.GetLength() / 4)
                .Select(identifiers.GetValueAT).ToArray();
        }
        return sop;
    }
}
