/*
 * Holds one DICOM data element: its tag, VR, value-multiplicity bounds, raw value bytes in a
 * disposable KDicomValueBuffer, and child elements that form a sequence tree. A value arrives in
 * one of three ways: copied from a span or stream by SetValue, loaded on first GetValue through a
 * deferred reader, or appended by the typed AddValue* methods, which route through AddValueString
 * or AddValueBinary into ValueAlloc to grow the buffer. The typed GetValue* readers decode the
 * bytes using the byte order recorded when the value was stored. SetValue reads exactly the
 * current length, so SetLength must come first. Dispose frees the buffer and disposes children,
 * after which any method that calls EnsureAlive throws ObjectDisposedException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrineNia.KDicom
{
public sealed class KDicomElement : IDisposable
{
  public List<KDicomElement> Children { get; } = new();
  public Encoding TextEncoding { get; set; } = Encoding.Latin1;
  public KD_TRANSFER_SYNTAX TransferSyntax { get; set; } = KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE;
  /// <summary>
  /// Stays -1 until SetDeferredValue records the stream position of a value that has not been
  /// loaded yet.
  /// </summary>
  public long ImagePosition { get; set; } = -1;
  public IKDicomValueContext? Context { get; }
  public bool IsDisposed => disposed;

  /// <summary>
  /// Owns the value bytes and may be longer than length. Replace clears deferredValue, and
  /// SetDeferredValue sets it only after Replace, so a deferred reader and a loaded buffer never
  /// coexist.
  /// </summary>
  private KDicomValueBuffer? buffer;
  private Func<KDicomValueBuffer>? deferredValue;
  private bool disposed;
  /// <summary>
  /// Byte length of the value. SetValue reads exactly this many bytes, and GetValue returns this
  /// many bytes from the front of buffer.
  /// </summary>
  private uint length;
  private uint itemLevel;
  private KD_TAG mask;
  private KDicomElement? parent;
  /// <summary>
  /// An attached context's encoding takes precedence over the element's own TextEncoding.
  /// </summary>
  private Encoding EncodingForValue => Context?.TextEncoding ?? TextEncoding;
  /// <summary>
  /// A vm of -1 means the values have not been counted yet, and CheckVM lets it pass. A maxVM of -1
  /// means there is no upper bound.
  /// </summary>
  private int vm = -1, minVM = 1, maxVM = 1;
  private bool bigEndian;
  /// <summary>
  /// FFFF,FFFF acts as a "no tag" sentinel; the constructor compares the dictionary's answer
  /// against it to detect unknown attributes.
  /// </summary>
  private KD_TAG tag = new(0xFFFF, 0xFFFF);
  private KD_VR_ENUM vr = KD_VR_ENUM.UN;
  private string vrCode = "UN";

  public KDicomElement(IKDicomValueContext? context = null) => Context = context;
  public KDicomElement(ushort group, ushort element, KDicomQuery? query = null,
    IKDicomValueContext? context = null) : this(context)
  {
    tag = new(group, element);
    // An unknown tag gets the sentinel mask, minVM 1 and an unbounded maxVM, but still takes
    // whatever VR text the lookup returned.
    var a = (query ?? KDicomQuery.Default).GetAttribute(tag);
    bool missing = a.tag == new KD_TAG(0xFFFF, 0xFFFF);
    mask = missing ? new(0xFFFF, 0xFFFF) : a.mask;
    SetchVR(a.VR); minVM = missing ? 1 : a.minVM; maxVM = missing ? -1 : a.maxVM;
  }

  public void SetTag(KD_TAG value) => tag = value;
  public KD_TAG GetTag() => tag;
  public void SetMask(KD_TAG value) => mask = value;
  public KD_TAG GetMask() => mask;
  public KD_VR_ENUM GetVR() => vr;
  public void SetVR(KD_VR_ENUM value) { EnsureAlive(); vr = value; vrCode = value.ToString(); }
  public string GetchVR() => vrCode;
  /// <summary>
  /// SetVR stores the enum name, and the assignment that follows replaces it with the caller's
  /// exact text, so GetchVR returns the string that was passed in.
  /// </summary>
  public void SetchVR(string value) { SetVR(KDicomQuery.ParseVR(value)); vrCode = value; }
  internal bool IsBigEndian => bigEndian;
  public bool IsValueDeferred => deferredValue is not null;

  /// <summary>
  /// Records the length without a buffer, so the read delegate first runs inside GetValue. VM is
  /// estimated from the byte count: 12 bytes of US gives 6. String VRs give 1 because their text is
  /// not loaded yet. Only bigEndian is set here; TransferSyntax is left unchanged.
  /// </summary>
  internal void SetDeferredValue(uint count, long position, KD_TRANSFER_SYNTAX syntax,
    Func<KDicomValueBuffer> read)
  {
    EnsureAlive(); Replace(null, checked((int)count));
    deferredValue = read; ImagePosition = position;
    bigEndian = syntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG;
    vm = count == 0 ? 0 : UnitSize > 0 ? checked((int)count) / UnitSize : 1;
  }

  public uint GetLength() => length;
  public void SetLength(uint value) { EnsureAlive(); length = value; }
  public void SetVM(int value) => vm = value;
  public int GetVM() => vm;
  public int GetMinVM() => minVM;
  public void SetMinVM(int value) => minVM = value;
  public int GetMaxVM() => maxVM;
  public void SetMaxVM(int value) => maxVM = value;
  public void SetItemLevel(uint value) => itemLevel = value;
  public uint GetItemLevel() => itemLevel;
  public KDicomElement? GetParent() => parent;
  public void SetParent(KDicomElement? value) => parent = value;
  /// <summary>
  /// Walking up the parent chain from this element rejects a child that is this element or one of
  /// its ancestors, which would create a cycle. A child that already has a parent is refused. The
  /// new child's item level is this element's level plus one, checked for overflow.
  /// </summary>
  public void AddChild(KDicomElement child)
  {
    EnsureAlive(); child.EnsureAlive();
    for (var p = this; p is not null; p = p.parent)
      if (ReferenceEquals(p, child)) throw new InvalidOperationException("Cyclic DICOM sequence.");
    if (child.parent is not null || Children.Contains(child))
      throw new InvalidOperationException("Element already has an owner.");
    Children.Add(child); child.parent = this; child.itemLevel = checked(itemLevel + 1);
  }

  public bool IsString() => vr is KD_VR_ENUM.AE or KD_VR_ENUM.AS or KD_VR_ENUM.CS or
    KD_VR_ENUM.DA or KD_VR_ENUM.DS or KD_VR_ENUM.DT or KD_VR_ENUM.IS or KD_VR_ENUM.LO or
    KD_VR_ENUM.LT or KD_VR_ENUM.PN or KD_VR_ENUM.SH or KD_VR_ENUM.ST or KD_VR_ENUM.TM or
    KD_VR_ENUM.UC or KD_VR_ENUM.UI or KD_VR_ENUM.UT;
  /// <summary>
  /// LT, ST and UT hold a single text value, so a backslash inside them is not a value separator.
  /// </summary>
  private bool SingleText => vr is KD_VR_ENUM.LT or KD_VR_ENUM.ST or KD_VR_ENUM.UT;
  /// <summary>
  /// Fixed byte width of one value. Zero marks variable-length or byte-stream VRs, for which VM is
  /// not derived from the length.
  /// </summary>
  private int UnitSize => vr switch
  {
    KD_VR_ENUM.SS or KD_VR_ENUM.US => 2,
    KD_VR_ENUM.AT or KD_VR_ENUM.FL or KD_VR_ENUM.SL or KD_VR_ENUM.UL => 4,
    KD_VR_ENUM.FD => 8, _ => 0
  };
  /// <summary>
  /// Width of the units that are byte-swapped for big-endian values. AT is swapped as two 16-bit
  /// halves and OW as 16-bit words; for example, FD reverses all 8 bytes.
  /// </summary>
  private int SwapSize => vr is KD_VR_ENUM.AT or KD_VR_ENUM.OW ? 2 : UnitSize;
  /// <summary>
  /// &amp;&amp; binds tighter than ||, so an empty or uncounted vm always passes. With minVM 1 and
  /// maxVM 3, a vm of 4 fails.
  /// </summary>
  public bool CheckVM() => vm <= 0 || vm >= minVM && (maxVM == -1 || vm <= maxVM);
  private void EnsureAlive() => ObjectDisposedException.ThrowIf(disposed, this);

  /// <summary>
  /// Empty values return an empty span without touching the buffer. A deferred reader runs once and
  /// is then dropped. The result is a slice of buffer.Bytes, so it reflects the element's current
  /// storage.
  /// </summary>
  public ReadOnlySpan<byte> GetValue()
  {
    EnsureAlive();
    if (length == 0) return default;
    if (deferredValue is not null) { buffer = deferredValue(); deferredValue = null; }
    if (buffer is null || length > buffer.Length)
      throw new InvalidDataException("DICOM value has not been read.");
    return buffer.Bytes[..checked((int)length)];
  }

  /// <summary>
  /// Returns fixed-size slot number index. With size 2 and index 3 the offset is 6, and the value
  /// needs at least 8 bytes. Comparing against Length - size avoids overflowing offset + size. A
  /// size of 0 returns the whole value, and only for index 0.
  /// </summary>
  public ReadOnlySpan<byte> GetValueBinary(int index, int size)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(index); ArgumentOutOfRangeException.ThrowIfNegative(size);
    var value = GetValue();
    if (size == 0)
      return index == 0 ? value : throw new ArgumentOutOfRangeException(nameof(index));
    int offset = checked(index * size);
    if (offset > value.Length - size) throw new ArgumentOutOfRangeException(nameof(index));
    return value.Slice(offset, size);
  }

  /// <summary>
  /// Copies only the first length bytes and ignores any extra input; shorter input throws. Zero
  /// length leaves no buffer. The value count is recomputed afterwards.
  /// </summary>
  public void SetValue(ReadOnlySpan<byte> value, KD_TRANSFER_SYNTAX syntax)
  {
    EnsureAlive();
    int count = checked((int)length);
    if (value.Length < count) throw new EndOfStreamException("Incomplete DICOM value.");
    var next = count == 0 ? null : new KDicomValueBuffer(count);
    if (next is not null) value[..count].CopyTo(next.Bytes);
    Replace(next, count);
    bigEndian = syntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG;
    TransferSyntax = syntax;
    CountValues();
  }
  public void SetValue(BinaryReader reader, KD_TRANSFER_SYNTAX syntax) => SetValue(reader.BaseStream, syntax);
  /// <summary>
  /// When the read fails, the new buffer is disposed and Replace is never reached, so the element
  /// keeps its previous value and length.
  /// </summary>
  public void SetValue(Stream stream, KD_TRANSFER_SYNTAX syntax)
  {
    EnsureAlive();
    int count = checked((int)length);
    var next = count == 0 ? null : new KDicomValueBuffer(count);
    try { if (next is not null) stream.ReadExactly(next.Bytes); }
    catch { next?.Dispose(); throw; }
    Replace(next, count);
    bigEndian = syntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG;
    TransferSyntax = syntax;
    CountValues();
  }

  /// <summary>
  /// Strings are split on backslash, so "A\B\C" counts 3. Binary values divide by UnitSize, so UL
  /// with 8 bytes counts 2. OB, OW and similar VRs count as 1.
  /// </summary>
  private void CountValues()
  {
    if (length == 0) { vm = 0; return; }
    if (IsString()) { vm = SingleText ? 1 : GetText().Split('\\').Length; return; }
    vm = UnitSize > 0 ? checked((int)length) / UnitSize : 1;
  }
  /// <summary>
  /// The new buffer is installed before the old one is disposed, and any pending deferred read is
  /// dropped so it cannot later overwrite this value. vm is left for the caller to update.
  /// </summary>
  private void Replace(KDicomValueBuffer? next, int count)
  {
    var old = buffer; buffer = next; deferredValue = null;
    length = checked((uint)count); old?.Dispose();
  }
  /// <summary>
  /// Fills the new buffer with the low byte of padding but leaves vm unchanged.
  /// </summary>
  public bool AllocMem(int count, int padding)
  {
    EnsureAlive(); if (count <= 0) return false;
    var next = new KDicomValueBuffer(count); next.Bytes.Fill((byte)padding); Replace(next, count);
    return true;
  }
  public void FreeMem() { EnsureAlive(); Replace(null, 0); vm = 0; }

  /// <summary>
  /// Appends one value slot of count bytes and returns it for the caller to fill. Trailing NUL or
  /// space padding is stripped from existing text, and a backslash is added when values already
  /// exist. The total is rounded up to even: old "AB" plus 3 bytes gives used 3 and next
  /// (3+3+1)&amp;~1 = 6. The old bytes are copied before Replace disposes their buffer.
  /// </summary>
  public Span<byte> ValueAlloc(int count, int padding)
  {
    EnsureAlive(); if (count <= 0) return default;
    var old = GetValue(); int start = old.Length;
    if (IsString()) while (start > 0 && old[start - 1] is 0 or 0x20) start--;
    int separator = IsString() && vm > 0 ? 1 : 0;
    int used = checked(start + separator);
    int next = checked(used + count + 1) & ~1;
    var value = new KDicomValueBuffer(next); value.Bytes.Fill((byte)padding);
    old[..start].CopyTo(value.Bytes);
    if (separator != 0) value.Bytes[start] = (byte)'\\';
    // Math.Max treats an uncounted vm of -1 as zero existing values.
    Replace(value, next); vm = Math.Max(0, vm) + 1;
    return value.Bytes.Slice(used, count);
  }

  /// <summary>
  /// Encodes the string and truncates it to maximum bytes; a negative maximum means no limit. Only
  /// the bytes the encoder reports as written are appended, so a multibyte character that does not
  /// fit is dropped rather than split.
  /// </summary>
  public bool AddValueString(string value, int maximum, int padding = 0)
  {
    EnsureAlive(); if (string.IsNullOrEmpty(value)) return false;
    int bytes = EncodingForValue.GetByteCount(value);
    int count = maximum < 0 ? bytes : Math.Min(bytes, maximum); if (count == 0) return false;
    using var output = new KDicomValueBuffer(count);
    EncodingForValue.GetEncoder().Convert(value, output.Bytes, true, out _, out int used, out _);
    if (used == 0) return false;
    output.Bytes[..used].CopyTo(ValueAlloc(used, padding));
    return true;
  }
  /// <summary>
  /// Input is expected in little-endian order, as the AddValue* helpers write it. Each SwapSize
  /// unit is reversed when the context's or element's syntax is EXPLICIT_BIG, but tags in groups
  /// below 8 stay little-endian. Appending in a byte order different from the stored one throws,
  /// and so does a byte count that is not a whole number of units, such as 6 bytes of FL.
  /// </summary>
  public bool AddValueBinary(ReadOnlySpan<byte> value, int count)
  {
    if (count < 0 || count > value.Length) throw new ArgumentOutOfRangeException(nameof(count));
    EnsureAlive(); if (count == 0) return false;
    bool big = (Context?.TransferSyntax ?? TransferSyntax) == KD_TRANSFER_SYNTAX.EXPLICIT_BIG && tag.group >= 8;
    if (buffer is not null && bigEndian != big && SwapSize > 1)
      throw new InvalidOperationException("Cannot change byte order while appending values.");
    int unit = SwapSize;
    if (unit > 1 && count % unit != 0) throw new InvalidDataException("Incomplete binary value.");
    KDicomValueBuffer? copy = null;
    try
    {
      // The clone is essential when value aliases this element's current buffer.
      if (buffer is not null && value.Overlaps(buffer.Bytes)) { copy = new KDicomValueBuffer(count); value[..count].CopyTo(copy.Bytes); value = copy.Bytes; }
      var target = ValueAlloc(count, 0);
      value[..count].CopyTo(target);
      // Reverses each unit in place: US 0x1234, written as 34 12, becomes 12 34.
      if (big && unit > 1) for (int i = 0; i < count; i += unit) target.Slice(i, unit).Reverse();
      bigEndian = big; return true;
    }
    finally { copy?.Dispose(); GC.KeepAlive(this); }
  }
  /// <summary>
  /// Returns true when there is nothing to delete and false when index is out of range. Removing
  /// the only value frees the buffer.
  /// </summary>
  public bool DeleteValue(uint index)
  {
    EnsureAlive(); if (vm <= 0) return true; if (index >= vm) return false;
    if (vm == 1) { FreeMem(); return true; }
    if (IsString())
    {
      var values = GetText().Split('\\').ToList(); values.RemoveAt((int)index);
      int next = values.Count; string text = string.Join('\\', values);
      byte[] encoded = EncodingForValue.GetBytes(text);
      int count = (encoded.Length + 1) & ~1;
      var output = new KDicomValueBuffer(Math.Max(2, count));
      output.Bytes.Fill(vr == KD_VR_ENUM.UI ? (byte)0 : (byte)' '); encoded.CopyTo(output.Bytes);
      Replace(output, Math.Max(2, count)); vm = next; return true;
    }
    // Variable-width VRs take their unit as length divided by vm. For US with 6 bytes, deleting
    // index 1 keeps bytes 0..2 and 4..6.
    var value = GetValue(); int unit = UnitSize > 0 ? UnitSize : value.Length / vm;
    int start = checked((int)index * unit), length = value.Length - unit;
    var result = new KDicomValueBuffer(length);
    value[..start].CopyTo(result.Bytes); value[(start + unit)..].CopyTo(result.Bytes.Slice(start));
    Replace(result, length); vm--; return true;
  }

  /// <summary>
  /// The context's locale decoding is used when a context is attached. Trailing NUL and space
  /// padding is removed. KeepAlive keeps this element reachable until decoding has finished.
  /// </summary>
  private string GetText()
  {
    try
    {
      var raw = GetValue();
      return (Context is null ? EncodingForValue.GetString(raw) : Context.GetLocaleString(raw)).TrimEnd('\0', ' ');
    }
    finally { GC.KeepAlive(this); }
  }

  /// <summary>
  /// A negative or out-of-range index yields "" rather than throwing. Each value is trimmed, so
  /// index 1 of "A \ B" is "B".
  /// </summary>
  public string GetValueString(int index)
  {
    if (index < 0) return "";
    string text = GetText();
    if (SingleText) return index == 0 ? text.Trim() : "";
    var values = text.Split('\\');
    return index < values.Length ? values[index].Trim() : "";
  }

  public void Dispose()
  {
    // A repeated call does nothing. Children are disposed recursively, but this element is not
    // removed from its parent's Children list.
    if (disposed) return; disposed = true;
    buffer?.Dispose(); buffer = null; deferredValue = null; length = 0; vm = 0;
    foreach (var child in Children) child.Dispose();
    Children.Clear(); parent = null;
  }

  /// <summary>
  /// Each VR-named reader forwards to GetValueString; the vm parameter is a value index.
  /// </summary>
  public string GetValueAE(int vm) => GetValueString(vm);
  public string GetValueCS(int vm) => GetValueString(vm);
  public string GetValueDS(int vm) => GetValueString(vm);
  public string GetValueIS(int vm) => GetValueString(vm);
  public string GetValueLO(int vm = 0) => GetValueString(vm);
  public string GetValueLT(int vm) => GetValueString(vm);
  public string GetValueSH(int vm) => GetValueString(vm);
  public string GetValueST(int vm) => GetValueString(vm);
  public string GetValueUI(int vm = 0) => GetValueString(vm);
  public string GetValueUT(int vm) => GetValueString(vm);
  public string GetValueUC(int vm) => GetValueString(vm);
  public ReadOnlySpan<byte> GetValueOB() => GetValue();
  /// <summary>
  /// The bytes are reinterpreted as 16-bit words, and a trailing odd byte is dropped. When the
  /// stored order matches the machine order the cast view is returned; otherwise the words are
  /// copied into a swapped array.
  /// </summary>
  public ReadOnlySpan<ushort> GetValueOW()
  {
    var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(GetValue());
    if (bigEndian != BitConverter.IsLittleEndian) return words;
    var result = new ushort[words.Length];
    BinaryPrimitives.ReverseEndianness(words, result);
    return result;
  }
  /// <summary>
  /// An empty value returns 0 for any index. On a non-empty value, an out-of-range index throws
  /// from GetValueBinary.
  /// </summary>
  public ushort GetValueUS(int vm)
  {
    if (GetValue().IsEmpty) return 0;
    var raw = GetValueBinary(vm, sizeof(ushort));
    return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(raw) : BinaryPrimitives.ReadUInt16LittleEndian(raw);
  }
  /// <summary>
  /// Reinterprets the bits, so 0xFFFF reads as -1.
  /// </summary>
  public short GetValueSS(int vm) => (short)GetValueUS(vm);
  public uint GetValueUL(int vm)
  {
    if (GetValue().IsEmpty) return 0;
    var raw = GetValueBinary(vm, sizeof(uint));
    return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(raw) : BinaryPrimitives.ReadUInt32LittleEndian(raw);
  }
  public int GetValueSL(int vm) => (int)GetValueUL(vm);
  /// <summary>
  /// Reinterprets the 32 bits as an IEEE single-precision value.
  /// </summary>
  public float GetValueFL(int vm) => BitConverter.Int32BitsToSingle(GetValueSL(vm));
  public double GetValueFD(int vm)
  {
    if (GetValue().IsEmpty) return 0;
    var raw = GetValueBinary(vm, sizeof(double));
    return BitConverter.Int64BitsToDouble(bigEndian ? BinaryPrimitives.ReadInt64BigEndian(raw) :
      BinaryPrimitives.ReadInt64LittleEndian(raw));
  }
  /// <summary>
  /// Reads group, then element, each as a 16-bit half in stored order. There is no empty-value
  /// check here, so an empty value throws.
  /// </summary>
  public KD_TAG GetValueAT(int vm)
  {
    var raw = GetValueBinary(vm, 4);
    return bigEndian
      ? new KD_TAG(BinaryPrimitives.ReadUInt16BigEndian(raw), BinaryPrimitives.ReadUInt16BigEndian(raw[2..]))
      : new KD_TAG(BinaryPrimitives.ReadUInt16LittleEndian(raw), BinaryPrimitives.ReadUInt16LittleEndian(raw[2..]));
  }
  /// <summary>
  /// Parses a fixed-width digit run and returns 0 when the run falls outside the text or is not
  /// numeric. Number("123456", 2, 2) is 34.
  /// </summary>
  private static int Number(string text, int start, int count) =>
    start < 0 || start + count > text.Length ||
    !int.TryParse(text.AsSpan(start, count), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
    ? 0 : result;
  /// <summary>
  /// The last character selects the unit, and the digits before it form the number: "030W" is 30
  /// weeks. Text without a letter, such as "012", counts as years.
  /// </summary>
  public KD_AS GetValueAS(int vm)
  {
    string text = GetValueString(vm);
    if (text.Length == 0) return new KD_AS(0, KD_AS_ENUM.YEAR);
    var unit = text[^1] switch { 'D' => KD_AS_ENUM.DAY, 'W' => KD_AS_ENUM.WEEK, 'M' => KD_AS_ENUM.MONTH, _ => KD_AS_ENUM.YEAR };
    return new KD_AS(Number(text, 0, char.IsLetter(text[^1]) ? text.Length - 1 : text.Length), unit);
  }
  /// <summary>
  /// Dots are removed first so both compact and dotted forms parse. Missing parts read as 0.
  /// </summary>
  public KD_DA GetValueDA(int vm) { string t = GetValueString(vm).Replace(".", ""); return new KD_DA(Number(t, 0, 4), Number(t, 4, 2), Number(t, 6, 2)); }
  /// <summary>
  /// The fraction is scaled to six digits, so ".5" becomes 500000. Digits beyond the sixth are
  /// ignored, and missing hour, minute or second fields read as 0.
  /// </summary>
  private static KD_TM ParseTime(string text)
  {
    int dot = text.IndexOf('.');
    int digits = dot < 0 ? 0 : Math.Min(6, text.Length - dot - 1);
    int fraction = dot < 0 ? 0 : Number(text, dot + 1, digits);
    for (int i = digits; i < 6; i++) fraction *= 10;
    return new(Number(text, 0, 2), Number(text, 2, 2), Number(text, 4, 2), fraction);
  }
  public KD_TM GetValueTM(int vm) => ParseTime(GetValueString(vm).Replace(":", ""));
  public KD_DT GetValueDT(int vm)
  {
    // The first '+' or '-' starts the UTC offset, whose next four digits give hours and minutes:
    // "+0530" yields sign 1, 5 hours and 30 minutes. Characters after the 8-digit date are parsed
    // as time.
    string text = GetValueString(vm); int sign = text.IndexOfAny(['+', '-']);
    string date = sign < 0 ? text : text[..sign];
    var d = new KD_DA(Number(date, 0, 4), Number(date, 4, 2), Number(date, 6, 2));
    var t = date.Length > 8 ? ParseTime(date[8..]) : default;
    return new(d, t, sign < 0 ? 0 : text[sign] == '+' ? 1 : -1, sign < 0 ? 0 : Number(text, sign + 1, 2), sign < 0 ? 0 : Number(text, sign + 3, 2));
  }
  /// <summary>
  /// Splits caret-separated components; missing ones become "" and those beyond the fifth are
  /// ignored.
  /// </summary>
  public KD_PN ParsingPN(string text)
  {
    var parts = text.Split('^');
    string P(int i) => i < parts.Length ? parts[i] : "";
    return new() { family = P(0), given = P(1), middle = P(2), prefix = P(3), suffix = P(4) };
  }
  public KD_PN GetValuePN(int vm)
  {
    // '=' separates up to three name groups, and multi is set whenever more than one group is
    // present. Groups beyond the third are ignored.
    var groups = GetValueString(vm).Split('=');
    var result = ParsingPN(groups[0]); result.multi = groups.Length > 1;
    if (groups.Length > 1) { var value = ParsingPN(groups[1]); result.family2 = value.family; result.given2 = value.given; result.middle2 = value.middle; result.prefix2 = value.prefix; result.suffix2 = value.suffix; }
    if (groups.Length > 2) { var value = ParsingPN(groups[2]); result.family3 = value.family; result.given3 = value.given; result.middle3 = value.middle; result.prefix3 = value.prefix; result.suffix3 = value.suffix; }
    return result;
  }
  /// <summary>
  /// Each VR writer caps the byte length and pads with 32, a space. UI removes spaces and pads with
  /// NUL.
  /// </summary>
  public bool AddValueAE(string value) => AddValueString(value, 16, 32);
  public bool AddValueCS(string value) => AddValueString(value, 16, 32);
  public bool AddValueDS(string value) => AddValueString(value, 16, 32);
  public bool AddValueIS(string value) => AddValueString(value, 12, 32);
  public bool AddValueLO(string value) => AddValueString(value, 64, 32);
  public bool AddValueLT(string value) => AddValueString(value, 10240, 32);
  public bool AddValueSH(string value) => AddValueString(value, 16, 32);
  public bool AddValueST(string value) => AddValueString(value, 1024, 32);
  public bool AddValueUI(string value) => AddValueString(value.Replace(" ", ""), 128, 0);
  public bool AddValueUT(string value) => AddValueString(value, -1, 32);
  public bool AddValueUC(string value) => AddValueString(value, -1, 32);
  public bool AddValueOB(ReadOnlySpan<byte> value, int count) => AddValueBinary(value, count);
  /// <summary>
  /// Passes the words' in-memory bytes, which AddValueBinary treats as little-endian. A count
  /// beyond the span's length throws from the slice.
  /// </summary>
  public bool AddValueOW(ReadOnlySpan<ushort> value, int count) => AddValueBinary(
    System.Runtime.InteropServices.MemoryMarshal.AsBytes(value[..count]), checked(count * sizeof(ushort)));
  public bool AddValueOW(string path, int offset)
  {
    using var file = File.OpenRead(path);
    if (offset < 0 || offset > file.Length) throw new ArgumentOutOfRangeException(nameof(offset));
    // Reads from offset to the end of the file, dropping a trailing odd byte: 101 remaining bytes
    // become 100.
    file.Position = offset; int count = checked((int)(file.Length - offset)); count -= count % sizeof(ushort);
    if (count == 0) return false;
    using var buffer = new KDicomValueBuffer(count); file.ReadExactly(buffer.Bytes); return AddValueBinary(buffer.Bytes, count);
  }
  public bool AddValueUS(ushort value)
  {
    Span<byte> raw = stackalloc byte[2];
    // Written little-endian because AddValueBinary expects that order and does any swapping
    // itself.
    BinaryPrimitives.WriteUInt16LittleEndian(raw, value);
    return AddValueBinary(raw, 2);
  }
  public bool AddValueSS(short value) => AddValueUS((ushort)value);
  public bool AddValueUL(uint value)
  {
    Span<byte> raw = stackalloc byte[4];
    BinaryPrimitives.WriteUInt32LittleEndian(raw, value);
    return AddValueBinary(raw, 4);
  }
  public bool AddValueSL(int value) => AddValueUL((uint)value);
  public bool AddValueFL(float value) => AddValueSL(BitConverter.SingleToInt32Bits(value));
  public bool AddValueFD(double value)
  {
    Span<byte> raw = stackalloc byte[8];
    BinaryPrimitives.WriteInt64LittleEndian(raw, BitConverter.DoubleToInt64Bits(value));
    return AddValueBinary(raw, 8);
  }
  public bool AddValueAT(KD_TAG value)
  {
    // Group, then element, as two 16-bit little-endian halves, matching the 2-byte swap unit used
    // for AT.
    Span<byte> raw = stackalloc byte[4];
    BinaryPrimitives.WriteUInt16LittleEndian(raw, value.group);
    BinaryPrimitives.WriteUInt16LittleEndian(raw[2..], value.element);
    return AddValueBinary(raw, 4);
  }
  /// <summary>
  /// Pads the number to 3 digits and adds the unit letter: 45 months becomes "045M". A 4-digit
  /// number produces 5 characters and is cut back to 4.
  /// </summary>
  public bool AddValueAS(KD_AS value) => AddValueString(FormattableString.Invariant(
    $"{value.num:000}{(value.type == KD_AS_ENUM.DAY ? 'D' : value.type == KD_AS_ENUM.WEEK ? 'W' :
      value.type == KD_AS_ENUM.MONTH ? 'M' : 'Y')}"), 4, 32);
  public bool AddValueDA(KD_DA value) => AddValueString(FormattableString.Invariant(
    $"{value.year:0000}{value.month:00}{value.day:00}"), 8, 32);
  /// <summary>
  /// Fields outside their range become 0, and the fraction is appended only when non-zero, as six
  /// digits: 500000 gives ".500000".
  /// </summary>
  public bool AddValueTM(KD_TM value)
  {
    int H = value.hour is >= 0 and <= 23 ? value.hour : 0;
    int M = value.min is >= 0 and <= 59 ? value.min : 0;
    int S = value.sec is >= 0 and <= 59 ? value.sec : 0;
    int F = value.fraction is >= 0 and <= 999999 ? value.fraction : 0;
    string text = FormattableString.Invariant($"{H:00}{M:00}{S:00}");
    if (F != 0) text += FormattableString.Invariant($".{F:000000}");
    return AddValueString(text, 16, 32);
  }
  public bool AddValueDT(KD_DT value)
  {
    // Always writes the dot and six fraction digits, 21 characters in all. The offset is added
    // only when sign is non-zero and brings the total to 26, exactly the cap. Unlike TM, the
    // fields here are not range-checked.
    string text = FormattableString.Invariant(
      $"{value.date.year:0000}{value.date.month:00}{value.date.day:00}{value.time.hour:00}{value.time.min:00}{value.time.sec:00}.{value.time.fraction:000000}");
    if (value.sign != 0) text += FormattableString.Invariant(
      $"{(value.sign < 0 ? '-' : '+')}{value.offset_hour:00}{value.offset_min:00}");
    return AddValueString(text, 26, 32);
  }
  public bool AddValuePN(KD_PN value)
  {
    // Trailing empty components are trimmed, so family "A" with every other component empty gives
    // "A".
    static string JoinComponents(params string[] parts) => string.Join('^', parts).TrimEnd('^');
    string text = JoinComponents(value.family, value.given, value.middle, value.prefix, value.suffix);
    if (value.multi) text += "=" + JoinComponents(value.family2, value.given2, value.middle2, value.prefix2, value.suffix2) +
      "=" + JoinComponents(value.family3, value.given3, value.middle3, value.prefix3, value.suffix3);
    // Trimming trailing '=' drops empty second and third groups.
    return AddValueString(text.TrimEnd('='), -1, 32);
  }
  /// <summary>
  /// Only sets the VR; sequence items are attached through AddChild.
  /// </summary>
  public bool AddValueSQ() { EnsureAlive(); SetVR(KD_VR_ENUM.SQ); return true; }
}
}
