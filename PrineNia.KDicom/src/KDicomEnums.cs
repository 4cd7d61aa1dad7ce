/*
 * Enumerations used across the library for DICOM services, LUT mapping kinds, query/retrieve roots
 * and levels, value representations, DIMSE command codes, transfer syntaxes, age-string units and
 * the implicit/explicit VR choice.
 */
namespace PrineNia.KDicom;

public enum KD_SERVICE
{
    VERIFICATION = 0,
    STORAGE = 1,
    QUERY_RETRIEVE = 2,
    MODALITY_WORKLIST = 3,
    PRINT_MANAGEMENT = 4,
    MPPS = 5,
    STORAGE_COMMITMENT = 6
}

public enum KDicomLutType
{
    /// <summary>
    /// Linear mapping
    /// </summary>
    Linear,

    /// <summary>
    /// Rescale slope/ intecept mapping
    /// </summary>
    Modality,

    /// <summary>
    /// Value of interest (VOI) LUT mapping
    /// </summary>
    Voi
}

public enum KD_QR_ROOT
{
    PATIENT_ROOT,
    STUDY_ROOT,
    PATIENT_STUDY_ONLY_ROOT,
    MODALITY_WORKLIST_ROOT,
}

public enum KD_QR_LEVEL
{
    PATIENT_LEVEL,
    STUDY_LEVEL,
    SERIES_LEVEL,
    IMAGE_LEVEL,
}

public enum KD_VR_ENUM
{
    AE,
    AS,
    AT,
    CS,
    DA,
    DS,
    DT,
    FL,
    FD,
    IS, // integer string
    LO, // long string
    LT,
    OB, // other binary
    OW, // other word
    PN, // person name
    SH,
    SL,
    SQ, // sequence
    SS,
    ST,
    TM,
    UC,
    UI,
    UL,
    UN,
    US,
    UT,


    /// <summary>
    /// NF sits after the standard two-letter codes and marks a VR that is not set.
    /// </summary>
    NF, // not defined
}

/// <summary>
/// Each response code is its request code with bit 0x8000 set (C_ECHO_RQ 0x0030 becomes C_ECHO_RP
/// 0x8030). KDicomSOP.IsResponse and KDicomSOP.Response depend on this pairing. C_CANCEL_RQ has no
/// response member.
/// </summary>
public enum KD_DIMSE : ushort
{
    C_STORE_RQ = 0x0001,
    C_GET_RQ = 0x0010,
    C_FIND_RQ = 0x0020,
    C_MOVE_RQ = 0x0021,
    C_ECHO_RQ = 0x0030,
    C_CANCEL_RQ = 0x0FFF,
    N_EVENT_REPORT_RQ = 0x0100,
    N_GET_RQ = 0x0110,
    N_SET_RQ = 0x0120,
    N_ACTION_RQ = 0x0130,
    N_CREATE_RQ = 0x0140,
    N_DELETE_RQ = 0x0150,
    C_STORE_RP = 0x8001,
    C_GET_RP = 0x8010,
    C_FIND_RP = 0x8020,
    C_MOVE_RP = 0x8021,
    C_ECHO_RP = 0x8030,
    N_EVENT_REPORT_RP = 0x8100,
    N_GET_RP = 0x8110,
    N_SET_RP = 0x8120,
    N_ACTION_RP = 0x8130,
    N_CREATE_RP = 0x8140,
    N_DELETE_RP = 0x8150
}

/// <summary>
/// KDicomSOP always encodes and decodes command sets with IMPLICIT_LITTLE, whatever syntax the
/// dataset that follows uses.
/// </summary>
public enum KD_TRANSFER_SYNTAX
{
    IMPLICIT_LITTLE,
    EXPLICIT_LITTLE,
    EXPLICIT_BIG,
    JPEG_BASELINE,
    JPEG_EXTENDED_2_4,
    JPEG_EXTENDED_3_5,
    JPEG_SPECTRAL_6_8,
    JPEG_SPECTRAL_7_9,
    JPEG_FULL_10_12,
    JPEG_FULL_11_13,
    JPEG_LOSSLESS_14,
    JPEG_LOSSLESS_15,
    JPEG_EXTENDED_16_18,
    JPEG_EXTENDED_17_19,
    JPEG_SPECTRAL_20_22,
    JPEG_SPECTRAL_21_23,
    JPEG_FULL_24_26,
    JPEG_FULL_25_27,
    JPEG_LOSSLESS_28,
    JPEG_LOSSLESS_29,
    JPEG_LOSSLESS_FIRST_14,
    RLE,
    JPEG_2000_IMAGE_COMPRESSON_LOSSLESS_ONLY,
    JPEG_2000_IMAGE_COMPRESSON,
    UNKNOWN_TRANSFER_SYNTAX,
    TS_AUTO
}


public enum KD_AS_ENUM
{
    DAY,
    MONTH,
    WEEK,
    YEAR
}

public enum KD_TRANSFER_VR
{
    IMPLICIT,
    EXPLICIT
}
