/*
 * Two mutable record structs, one holding an integer with a KD_AS_ENUM, the other a year, month
 * and day.
 */
namespace PrineNia.KDicom;
public record struct KD_AS(int num, KD_AS_ENUM type) : IEquatable<KD_AS>{
 public int num{readonly get;set;}=num;
 public KD_AS_ENUM type{readonly get;set;}=type;
}
public record struct KD_DA(int year, int month, int day) : IEquatable<KD_DA>{
 public int year{readonly get;set;}=year;
 public int month{readonly get;set;}=month;
 public int day{readonly get;set;}=day;
}
