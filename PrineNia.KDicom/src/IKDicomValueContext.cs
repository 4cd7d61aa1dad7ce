/*
 * Supplies the text encoding and transfer syntax for interpreting values; string decoding defaults
 * to that encoding.
 */
using System;
using System.Text;
namespace PrineNia.KDicom;
public interface IKDicomValueContext {
    Encoding TextEncoding { get; }
    KD_TRANSFER_SYNTAX TransferSyntax { get; }
    string GetLocaleString(ReadOnlySpan<byte> value) => TextEncoding.GetString(value);
}
