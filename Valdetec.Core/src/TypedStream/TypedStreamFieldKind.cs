/*
 * Internal enum naming the kinds of field a typed stream can hold, stored in one byte.
 */
namespace Valdetec.Core.TypedStream;

internal enum TypedStreamFieldKind : byte
{
    Utf8String,
    EmbeddedData,
    Object,
    SignedInt,
    UnsignedInt,
    Float,
    Double,
    Text,
    Array,
    Unknown
}
