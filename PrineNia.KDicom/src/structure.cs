/*
 * Holds parsed time, date-time and person-name values as plain mutable containers with no
 * validation. The date-time record nests a date and a time record, and the name class keeps three
 * groups of five string components beside a boolean flag.
 */
using System;
namespace PrineNia.KDicom;
public record struct KD_TM : IEquatable<KD_TM> {
    public KD_TM(int hour, int min, int sec, int fraction) {
        this.hour = hour;
        this.min = min;
        this.sec = sec;
        this.fraction = fraction;
    }
    public int hour { get; set; }
    public int min { get; set; }
    public int sec { get; set; }
    public int fraction { get; set; }

    /// <summary>
    /// Allows positional unpacking, for example var (h, m, s, f) = tm; yields the four fields in
    /// constructor order.
    /// </summary>
    public readonly void Deconstruct(out int hour, out int min, out int sec, out int fraction) {
        hour = this.hour;
        min = this.min;
        sec = this.sec;
        fraction = this.fraction;
    }
}
public record struct KD_DT : IEquatable<KD_DT> {
    /// <summary>
    /// Stores arguments unchecked, so an hour of 25 or any sign value is kept as given.
    /// </summary>
    public KD_DT(KD_DA date, KD_TM time, int sign, int offset_hour, int offset_min) {
        this.date = date;
        this.time = time;
        this.sign = sign;
        this.offset_hour = offset_hour;
        this.offset_min = offset_min;
    }

    public KD_DA date { get; set; }
    public KD_TM time { get; set; }
    public int sign { get; set; }
    public int offset_hour { get; set; }
    public int offset_min { get; set; }

    /// <summary>
    /// The nested date and time come out whole and can be deconstructed again.
    /// </summary>
    public readonly void Deconstruct(out KD_DA date, out KD_TM time, out int sign, out int offset_hour, out int offset_min) {
        date = this.date;
        time = this.time;
        sign = this.sign;
        offset_hour = this.offset_hour;
        offset_min = this.offset_min;
    }
}
public sealed class KD_PN {
    public bool multi;
    /// <summary>
    /// Every component starts empty rather than null, so callers can read or concatenate any field
    /// without null checks.
    /// </summary>
    public string family = "";
    public string given = "";
    public string middle = "";
    public string prefix = "";
    public string suffix = "";
    /// <summary>
    /// Second group repeats the first group's five components, with the same defaults.
    /// </summary>
    public string family2 = "";
    public string given2 = "";
    public string middle2 = "";
    public string prefix2 = "";
    public string suffix2 = "";
    public string family3 = "";
    public string given3 = "";
    public string middle3 = "";
    public string prefix3 = "";
    public string suffix3 = "";
}
