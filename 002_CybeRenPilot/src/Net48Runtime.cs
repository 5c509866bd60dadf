namespace System.Runtime.CompilerServices{
// The compiler needs this for array ranges (a[1..^1]); net48's RuntimeHelpers does not have it.
internal static class RuntimeHelpers{public static T[] GetSubArray<T>(T[] array,Range range){var (o,n)=range.GetOffsetAndLength(array.Length);var r=new T[n];Array.Copy(array,o,r,0,n);return r;}}}
namespace System.Security.Cryptography{internal enum DSASignatureFormat{IeeeP1363FixedFieldConcatenation}}
