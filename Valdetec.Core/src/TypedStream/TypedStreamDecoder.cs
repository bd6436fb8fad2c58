/*
 * Decodes a byte archive into a list of root values by walking it once with a single cursor,
 * `_index`. `Decode` builds a fresh decoder, and `Parse` checks the header. It then repeatedly
 * resolves a type run, either declared after a Start marker or referenced by pointer, and hands it
 * to `ReadTypes`, which reads one value per field. Class names and declared runs are appended to
 * `_typesTable`, and objects, class values and embedded runs to `_objectTable`. Later pointer
 * bytes are indices into these tables, so reads must stay in stream order. Peeks through
 * `CurrentByte` and `NextByte` spend a read budget, and `ConsumeDecodedValues` spends a separate
 * value budget; exhausting either, or reading past the end, throws `TypedStreamFormatException`.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Core.TypedStream;

/// <summary>Decodes version-4 <c>streamtyped</c> archives into typed values.</summary>
public sealed class TypedStreamDecoder
{
    /// <summary>
    /// Bytes 0x81 and 0x82 prefix 2- and 4-byte little-endian integers. 0x84 to 0x86 delimit
    /// definitions. Pointer bytes count from 0x92 upward.
    /// </summary>
    private const byte Int16Marker = 0x81;
    private const byte Int32Marker = 0x82;
    private const byte DecimalMarker = 0x83;
    private const byte Start = 0x84;
    private const byte Empty = 0x85;
    private const byte End = 0x86;
    private const byte ReferenceTag = 0x92;
    /// <summary>
    /// Checked in `ReadTypeDeclaration` before the declared size is cast to `int`.
    /// </summary>
    private const int MaximumTypeDeclarationBytes = 65536;
    /// <summary>
    /// Shared by the class-chain recursion in `ReadClass` and the embedded-data nesting counter.
    /// </summary>
    private const int MaximumDepth = 256;

    // Every read (header, class names, type runs, object slots, strings) draws from
    // a finite budget, and the values decoded are capped too. Together they bound
    // CPU and memory against adversarial archives: without the read budget, backward
    // reference chains (or a long run of object markers) make the parser loop and
    // allocate far beyond the stream size. XCStringList archives hold thousands of
    // ~40-byte strings per megabyte, hence the generous but finite caps.
    private const int MaximumByteReads = 1_000_000;
    /// <summary>
    /// Spent through `ConsumeDecodedValues` for fields, table entries, spliced members and root
    /// values alike.
    /// </summary>
    private const int MaximumDecodedValues = 131_072;

    /// <summary>
    /// No BOM, and `throwOnInvalidBytes` is true, so malformed UTF-8 raises
    /// `DecoderFallbackException`, which `ReadExactString` converts.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly byte[] _stream;
    /// <summary>
    /// Holds declared field runs and also class names, each as a one-field Text run. Both therefore
    /// share one index space for the pointers read in `GetTypes`.
    /// </summary>
    private readonly List<TypedStreamFieldType[]> _typesTable = [];
    /// <summary>
    /// Targets of object pointers. Slots may briefly hold `Pending` until `ReadTypes` fills them
    /// in.
    /// </summary>
    private readonly List<TypedStreamValue> _objectTable = [];
    /// <summary>
    /// Types-table indices already mirrored into `_objectTable` as `TypeRun`. A repeated embedded
    /// reference to the same run therefore adds only one entry.
    /// </summary>
    private readonly HashSet<int> _seenEmbeddedTypes = [];
    private int _index;
    /// <summary>
    /// Index of the `_objectTable` slot reserved by the latest Object field. `ReadTypes` resolves
    /// it after its field loop; null means no slot is waiting.
    /// </summary>
    private int? _placeholder;
    private int _embeddedDepth;
    private int _remainingByteReads = MaximumByteReads;
    private int _remainingDecodedValues = MaximumDecodedValues;

    private TypedStreamDecoder(byte[] stream)
    {
        _stream = stream;
    }

    /// <summary>Decodes a complete archive, discarding data outside the root objects.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="TypedStreamFormatException">The archive is malformed or unsupported.</exception>
    public static IReadOnlyList<TypedStreamValue> Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new TypedStreamDecoder(data).Parse();
    }

    private List<TypedStreamValue> Parse()
    {
        List<TypedStreamValue> root = [];
        ValidateHeader();

        while (_index < _stream.Length)
        {
            if (CurrentByte() == End)
            {
                _index++;
                continue;
            }

            // End markers were consumed above, so null here means the pointer pointed outside
            // `_typesTable`. `ReadPointer` has still advanced the cursor, so the loop keeps
            // moving.
            TypedStreamFieldType[]? types = GetTypes();
            if (types is null)
            {
                continue;
            }

            TypedStreamValue? value = ReadTypes(types);
            if (value is not null)
            {
                ConsumeDecodedValues(1);
                root.Add(value);
            }
        }

        return root;
    }

    /// <summary>
    /// A valid header is the bytes 0x04, then 0x0B followed by the 11 signature bytes, then 0x81
    /// 0xE8 0x03. The last three bytes decode as the 16-bit value 0x03E8 = 1000.
    /// </summary>
    private void ValidateHeader()
    {
        ulong version = ReadUnsignedInt();
        string signature = ReadString();
        long serialization = ReadSignedInt();
        if (version != 4 || signature != "streamtyped" || serialization != 1000)
        {
            throw new TypedStreamFormatException("Not a version-4 streamtyped archive.");
        }
    }

    /// <summary>
    /// A marker byte selects a wider little-endian read. Any other byte is itself the value,
    /// sign-extended from 8 bits.
    /// </summary>
    private long ReadSignedInt()
    {
        byte value;
        while (true)
        {
            value = CurrentByte();
            switch (value)
            {
                case Int16Marker:
                    _index++;
                    return BinaryPrimitives.ReadInt16LittleEndian(ReadExact(2));
                case Int32Marker:
                    _index++;
                    return BinaryPrimitives.ReadInt32LittleEndian(ReadExact(4));
            }

            // Bytes up to 0x92, control markers included, are returned directly. For example, 0x05
            // gives 5 and 0x90 gives -112.
            if (value <= ReferenceTag)
            {
                break;
            }

            // Integers in this position always end at the closing End marker, so skipping
            // invalid filler bytes can never swallow real data.
            if (NextByte() == End)
            {
                break;
            }

            _index++;
        }

        // A byte above 0x92 gets here only when End follows it. For example, 0xF0 0x86 yields -16
        // and leaves the cursor on the End byte.
        _index++;
        return unchecked((sbyte)value);
    }

    /// <summary>
    /// Unlike `ReadSignedInt`, no filler is skipped: any non-marker byte is returned as 0–255.
    /// `ReadClass` relies on this to see values from 0x92 up as references.
    /// </summary>
    private ulong ReadUnsignedInt()
    {
        switch (CurrentByte())
        {
            case Int16Marker:
                _index++;
                return BinaryPrimitives.ReadUInt16LittleEndian(ReadExact(2));
            case Int32Marker:
                _index++;
                return BinaryPrimitives.ReadUInt32LittleEndian(ReadExact(4));
        }

        byte value = CurrentByte();
        _index++;
        return value;
    }

    /// <summary>
    /// For an integer marker, `ReadSignedInt` reads the marker itself and the integer is widened to
    /// float. 0x83 is followed by a raw little-endian IEEE single.
    /// </summary>
    private float ReadFloat()
    {
        byte marker = CurrentByte();
        if (marker is Int16Marker or Int32Marker)
        {
            return ReadSignedInt();
        }

        if (marker == DecimalMarker)
        {
            _index++;
            return BinaryPrimitives.ReadSingleLittleEndian(ReadExact(4));
        }

        // Any other leading byte is consumed as a prefix, and the value after it is read as a
        // signed integer.
        _index++;
        return ReadSignedInt();
    }

    /// <summary>
    /// Same layout as `ReadFloat`, except the 0x83 form carries 8 bytes.
    /// </summary>
    private double ReadDouble()
    {
        byte marker = CurrentByte();
        if (marker is Int16Marker or Int32Marker)
        {
            return ReadSignedInt();
        }

        if (marker == DecimalMarker)
        {
            _index++;
            return BinaryPrimitives.ReadDoubleLittleEndian(ReadExact(8));
        }

        _index++;
        return ReadSignedInt();
    }

    /// <summary>
    /// The size is compared against the remaining length rather than computing `_index + size`, so
    /// the check itself cannot overflow. The span aliases `_stream`; callers that keep the bytes
    /// copy them, as the Array case does with `ToArray`. These reads do not spend the byte budget.
    /// </summary>
    private ReadOnlySpan<byte> ReadExact(int size)
    {
        if (size < 0 || size > _stream.Length - _index)
        {
            throw new TypedStreamFormatException(
                $"Read of {size} bytes at offset {_index} falls outside the {_stream.Length}-byte archive.");
        }

        ReadOnlySpan<byte> value = _stream.AsSpan(_index, size);
        _index += size;
        return value;
    }

    /// <summary>
    /// The check is done in `ulong` before the `int` cast. A length of 0xFFFFFFFF therefore throws
    /// here instead of turning into -1 inside `ReadExact`.
    /// </summary>
    private string ReadExactString(ulong length)
    {
        if (length > (ulong)Math.Max(0, _stream.Length - _index))
        {
            throw new TypedStreamFormatException($"String of {length} bytes at offset {_index} falls outside the archive.");
        }

        try
        {
            return StrictUtf8.GetString(ReadExact((int)length));
        }
        catch (DecoderFallbackException exception)
        {
            throw new TypedStreamFormatException("Archived string is not valid UTF-8.", exception);
        }
    }

    private byte ByteAt(int index)
    {
        // Decrements before the bounds check, so every peek costs one unit, including repeated
        // peeks of the same byte.
        if (--_remainingByteReads < 0)
        {
            throw new TypedStreamFormatException("Archive exceeds the parsing budget.");
        }

        // The unsigned comparison rejects negative and too-large offsets in one test. `NextByte`
        // on the final byte therefore throws instead of returning a sentinel.
        if ((uint)index >= (uint)_stream.Length)
        {
            throw new TypedStreamFormatException($"Offset {index} falls outside the {_stream.Length}-byte archive.");
        }

        return _stream[index];
    }

    private byte CurrentByte() => ByteAt(_index);

    private byte NextByte() => ByteAt(_index + 1);

    private void ConsumeDecodedValues(int count)
    {
        // The budget is reduced only after the check, so it never goes below zero, and a negative
        // count cannot refund it.
        if (count < 0 || count > _remainingDecodedValues)
        {
            throw new TypedStreamFormatException("Archive decodes into more values than the budget allows.");
        }

        _remainingDecodedValues -= count;
    }

    /// <summary>
    /// Reads a length-prefixed byte string of field codes. A declaration like "[16c]" becomes a
    /// single Array field of 16 bytes; the text after the digits is not examined.
    /// </summary>
    private TypedStreamFieldType[] ReadTypeDeclaration()
    {
        ulong declaredSize = ReadUnsignedInt();
        if (declaredSize > MaximumTypeDeclarationBytes)
        {
            throw new TypedStreamFormatException("Type declaration exceeds the supported size.");
        }

        ReadOnlySpan<byte> declaration = ReadExact((int)declaredSize);
        if (declaration.Length > 0 && declaration[0] == (byte)'[')
        {
            int length = 0;
            int position = 1;
            while (position < declaration.Length && declaration[position] is >= (byte)'0' and <= (byte)'9')
            {
                int digit = declaration[position] - '0';
                // This guarantees `length * 10 + digit` stays within `int.MaxValue`. For example,
                // 214748364 followed by digit 8 throws, while digit 7 still fits.
                if (length > (int.MaxValue - digit) / 10)
                {
                    throw new TypedStreamFormatException("Array declaration overflows.");
                }

                length = (length * 10) + digit;
                position++;
            }

            // Both "[" alone and "[0…" end up here.
            if (length == 0)
            {
                throw new TypedStreamFormatException("Array declaration has no length.");
            }

            return [new TypedStreamFieldType(TypedStreamFieldKind.Array, length, null, 0)];
        }

        // Otherwise each byte becomes one field, so a four-byte declaration yields four fields and
        // an empty declaration yields none.
        TypedStreamFieldType[] types = new TypedStreamFieldType[declaration.Length];
        for (int index = 0; index < declaration.Length; index++)
        {
            types[index] = TypedStreamFieldType.FromByte(declaration[index]);
        }

        return types;
    }

    /// <summary>
    /// Returns the byte minus 0x92, wrapped to 0–255: 0x92 gives 0, 0x95 gives 3, and a low byte
    /// such as 0x05 wraps to 115. Bytes 0x80 to 0x91 are rejected.
    /// </summary>
    private int ReadPointer()
    {
        byte value = CurrentByte();
        _index++;
        if (value is >= 0x80 and < ReferenceTag)
        {
            throw new TypedStreamFormatException($"Invalid reference pointer 0x{value:x2}.");
        }

        return unchecked((byte)(value - ReferenceTag));
    }

    /// <summary>
    /// Start begins a class definition, Empty ends a superclass chain, and any other byte is a
    /// pointer. Values come back subclass first, followed by each superclass.
    /// </summary>
    private (int? Pointer, List<TypedStreamValue> Values) ReadClass(int depth = 0)
    {
        if (depth > MaximumDepth)
        {
            throw new TypedStreamFormatException("Class inheritance nests deeper than the supported limit.");
        }

        List<TypedStreamValue> values = [];
        switch (CurrentByte())
        {
            case Start:
                break;
            case Empty:
                _index++;
                return (null, values);
            default:
                return (ReadPointer(), values);
        }

        // Consecutive Start bytes are collapsed before the name length is read.
        while (CurrentByte() == Start)
        {
            _index++;
        }

        ulong length = ReadUnsignedInt();
        // A length of 0x92 or more is a reference into `_typesTable`. For example, a length byte
        // of 0x93 returns index 1 with no values.
        if (length >= ReferenceTag)
        {
            return ((int)(length - ReferenceTag), values);
        }

        string name = ReadExactString(length);
        ulong version = ReadUnsignedInt();
        // Registering the name here is what lets a later length byte of 0x92 or more refer back to
        // this class.
        _typesTable.Add([new TypedStreamFieldType(TypedStreamFieldKind.Text, 0, name, 0)]);
        ConsumeDecodedValues(1);
        values.Add(new TypedStreamValue.ClassValue(new TypedStreamClass(name, version)));
        // Only the superclass's values are kept; its pointer result is discarded. A superclass
        // given as a reference therefore contributes nothing.
        List<TypedStreamValue> super = ReadClass(depth + 1).Values;
        ConsumeDecodedValues(super.Count);
        values.AddRange(super);
        return (null, values);
    }

    /// <summary>
    /// A Start byte either resolves to an existing object by pointer or appends the class values to
    /// `_objectTable` and returns null. An out-of-range pointer also yields null through `TableAt`.
    /// </summary>
    private TypedStreamValue? ReadObject()
    {
        switch (CurrentByte())
        {
            case Start:
                (int? putClassAt, List<TypedStreamValue> classValues) = ReadClass();
                if (putClassAt is { } pointer)
                {
                    return TableAt(_objectTable, pointer);
                }

                ConsumeDecodedValues(classValues.Count);
                _objectTable.AddRange(classValues);
                return null;
            case Empty:
                _index++;
                return null;
            default:
                return TableAt(_objectTable, ReadPointer());
        }
    }

    private string ReadString() => ReadExactString(ReadUnsignedInt());

    /// <summary>
    /// Skips the field's lead byte, then reads a type run flagged as embedded, so its declaration
    /// is also recorded in `_objectTable`.
    /// </summary>
    private TypedStreamValue? ReadEmbeddedData()
    {
        // Nested data is host-controllable (an NSCoder pickled inside another coder);
        // parser depth is a stack resource, so it has its own limit.
        if (_embeddedDepth >= MaximumDepth)
        {
            throw new TypedStreamFormatException("Embedded data nests deeper than the supported limit.");
        }

        _embeddedDepth++;
        try
        {
            _index++;
            TypedStreamFieldType[]? types = GetTypes(embedded: true);
            return types is null ? null : ReadTypes(types);
        }
        finally
        {
            // Runs even when decoding throws, so the depth count always matches the actual
            // nesting.
            _embeddedDepth--;
        }
    }

    private TypedStreamFieldType[]? GetTypes(bool embedded = false)
    {
        switch (CurrentByte())
        {
            case Start:
                _index++;
                TypedStreamFieldType[] declared = ReadTypeDeclaration();
                if (embedded)
                {
                    ConsumeDecodedValues(1);
                    _objectTable.Add(new TypedStreamValue.TypeRun(declared));
                    // `_typesTable.Count` is the index the declaration receives on the next line.
                    // A later pointer to the same run is therefore not mirrored again.
                    _seenEmbeddedTypes.Add(_typesTable.Count);
                }

                _typesTable.Add(declared);
                return declared;
            // The End byte is left for the caller to consume.
            case End:
                return null;
        }

        // A run of identical bytes collapses to its last byte. For example, 0x92 0x92 0x93 skips
        // the first 0x92 and reads pointer 0.
        while (CurrentByte() == NextByte())
        {
            _index++;
        }

        int pointer = ReadPointer();
        TypedStreamFieldType[]? types = pointer >= 0 && pointer < _typesTable.Count ? _typesTable[pointer] : null;
        if (embedded && types is not null && _seenEmbeddedTypes.Add(pointer))
        {
            ConsumeDecodedValues(1);
            _objectTable.Add(new TypedStreamValue.TypeRun(types));
        }

        return types;
    }

    /// <summary>
    /// Charges one value per field up front, then reads the fields in order. Each read advances the
    /// shared cursor.
    /// </summary>
    private TypedStreamValue? ReadTypes(TypedStreamFieldType[] foundTypes)
    {
        ConsumeDecodedValues(foundTypes.Length);
        List<TypedStreamMember> current = [];
        bool embeddedData = false;

        foreach (TypedStreamFieldType field in foundTypes)
        {
            switch (field.Kind)
            {
                case TypedStreamFieldKind.Utf8String:
                    current.Add(new TypedStreamMember.Text(ReadString()));
                    break;

                case TypedStreamFieldKind.EmbeddedData:
                    if (ReadEmbeddedData() is { } nested)
                    {
                        // A non-null nested value ends this run early, and the remaining fields
                        // are left unread.
                        return nested;
                    }

                    break;

                case TypedStreamFieldKind.Object:
                    embeddedData = true;
                    // Reserves the slot before reading, so objects defined inside this field are
                    // appended after it.
                    _placeholder = _objectTable.Count;
                    ConsumeDecodedValues(1);
                    _objectTable.Add(TypedStreamValue.Pending.Instance);
                    if (ReadObject() is not { } next)
                    {
                        break;
                    }

                    switch (next)
                    {
                        case TypedStreamValue.Archived archived:
                            // A referenced object with no members adds nothing, and reading
                            // continues.
                            if (archived.Members is not { Count: > 0 })
                            {
                                ConsumeDecodedValues(archived.Members.Count);
                                current.AddRange(archived.Members);
                                break;
                            }

                            _placeholder = null;
                            // `ReadObject` adds table entries only on the path that returns null.
                            // The last entry is therefore still the slot reserved above, and that
                            // slot is dropped in favour of the existing object.
                            _objectTable.RemoveAt(_objectTable.Count - 1);
                            return next;
                        case TypedStreamValue.ClassValue classValue:
                            current.Add(new TypedStreamMember.ClassRef(classValue.Class));
                            break;
                        case TypedStreamValue.Loose loose:
                            ConsumeDecodedValues(loose.Members.Count);
                            current.AddRange(loose.Members);
                            break;
                    }

                    break;

                case TypedStreamFieldKind.SignedInt:
                    current.Add(new TypedStreamMember.SignedInteger(ReadSignedInt()));
                    break;

                case TypedStreamFieldKind.UnsignedInt:
                    current.Add(new TypedStreamMember.UnsignedInteger(ReadUnsignedInt()));
                    break;

                case TypedStreamFieldKind.Float:
                    current.Add(new TypedStreamMember.SinglePrecision(ReadFloat()));
                    break;

                case TypedStreamFieldKind.Double:
                    current.Add(new TypedStreamMember.DoublePrecision(ReadDouble()));
                    break;

                case TypedStreamFieldKind.Array:
                    current.Add(new TypedStreamMember.Bytes(ReadExact(field.ArrayLength).ToArray()));
                    break;

                case TypedStreamFieldKind.Unknown:
                    current.Add(new TypedStreamMember.UnknownByte(field.Raw));
                    break;

                case TypedStreamFieldKind.Text:
                    current.Add(new TypedStreamMember.Text(field.Text ?? string.Empty));
                    break;
            }
        }

        if (_placeholder is { } slot)
        {
            if (current.Count > 0)
            {
                if (current[^1] is TypedStreamMember.ClassRef classRef)
                {
                    // `_placeholder` stays set here. A later call that reaches this block without
                    // reserving a new slot then appends its members through the Archived branch
                    // below.
                    _objectTable[slot] = new TypedStreamValue.Archived(classRef.Value, []);
                }
                else
                {
                    // `ReadObject` appends inline class values right after the reserved slot. For
                    // example, with slot 3 pending and a `ClassValue` at slot 4, slot 3 becomes
                    // `Archived` with that class and the collected members.
                    if (slot + 1 < _objectTable.Count && _objectTable[slot + 1] is TypedStreamValue.ClassValue classValue)
                    {
                        _objectTable[slot] = new TypedStreamValue.Archived(classValue.Class, current);
                        _placeholder = null;
                        return _objectTable[slot];
                    }

                    if (_objectTable[slot] is TypedStreamValue.Archived archived)
                    {
                        ConsumeDecodedValues(current.Count);
                        _objectTable[slot] = new TypedStreamValue.Archived(archived.Class, [.. archived.Members, .. current]);
                        _placeholder = null;
                        return _objectTable[slot];
                    }

                    // With no class available, the members are stored without one.
                    _objectTable[slot] = new TypedStreamValue.Loose(current);
                    _placeholder = null;
                    return _objectTable[slot];
                }
            }
        }

        // Runs containing an Object field return null unless they resolved a slot above, because
        // their data lives in `_objectTable`.
        return current.Count > 0 && !embeddedData ? new TypedStreamValue.Loose(current) : null;
    }

    /// <summary>
    /// An out-of-range index yields null instead of throwing, so dangling references become missing
    /// values.
    /// </summary>
    private static TypedStreamValue? TableAt(List<TypedStreamValue> table, int index) =>
        index >= 0 && index < table.Count ? table[index] : null;
}

/// <summary>Triggered when an archive does not follow the supported streamtyped layout.</summary>
public sealed class TypedStreamFormatException : Exception
{
    /// <summary>Creates an exception with a message describing the structural problem.</summary>
    public TypedStreamFormatException(string message) : base(message)
    {
    }

    /// <summary>Creates an exception without a message.</summary>
    public TypedStreamFormatException()
    {
    }

    /// <summary>Creates an exception with a message and the exception that caused it.</summary>
    public TypedStreamFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
