using System;
using System.Globalization;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>
    /// The run-time kind of a <see cref="PrisarenValue"/>. Later spellings of the same kind are
    /// aliases of one member, so code written against either name sees the same value.
    /// </summary>
    public enum PrisarenValueKind
    {
        Null = 0,
        Absent,
        Integer,
        Int64 = Integer,
        Int = Integer,
        UInt64,
        UnsignedInteger = UInt64,
        Double,
        Float = Double,
        Decimal,
        Boolean,
        Bool = Boolean,
        Text,
        String = Text,
    }

    /// <summary>
    /// One cell value. <c>default(PrisarenValue)</c> is NULL. Equality is by kind and value, so
    /// an Integer 1 and a Double 1 differ.
    /// </summary>
    public readonly struct PrisarenValue : IEquatable<PrisarenValue>
    {
        private readonly PrisarenValueKind _kind;
        private readonly long _bits;        // Integer, UInt64 (as bits), Double (as bits), Boolean
        private readonly object _reference; // Text (string), Decimal (boxed)

        private PrisarenValue(PrisarenValueKind kind, long bits, object reference)
        {
            _kind = kind;
            _bits = bits;
            _reference = reference;
        }

        public static PrisarenValue Null { get { return default(PrisarenValue); } }

        /// <summary>A value the source does not have at all, as distinct from a stored NULL.</summary>
        public static PrisarenValue Absent { get { return new PrisarenValue(PrisarenValueKind.Absent, 0, null); } }

        public static PrisarenValue FromInt64(long value) { return new PrisarenValue(PrisarenValueKind.Integer, value, null); }

        public static PrisarenValue FromUInt64(ulong value) { return new PrisarenValue(PrisarenValueKind.UInt64, unchecked((long)value), null); }

        public static PrisarenValue FromDouble(double value) { return new PrisarenValue(PrisarenValueKind.Double, BitConverter.DoubleToInt64Bits(value), null); }

        public static PrisarenValue FromDecimal(decimal value) { return new PrisarenValue(PrisarenValueKind.Decimal, 0, value); }

        public static PrisarenValue FromBool(bool value) { return new PrisarenValue(PrisarenValueKind.Boolean, value ? 1 : 0, null); }

        /// <summary>Text; a null string is the NULL value.</summary>
        public static PrisarenValue FromString(string value)
        {
            return value == null ? Null : new PrisarenValue(PrisarenValueKind.Text, 0, value);
        }

        public PrisarenValueKind Kind { get { return _kind; } }

        public bool IsNull { get { return _kind == PrisarenValueKind.Null; } }

        public bool IsAbsent { get { return _kind == PrisarenValueKind.Absent; } }

        public long AsInt64 { get { Require(PrisarenValueKind.Integer); return _bits; } }

        public ulong AsUInt64 { get { Require(PrisarenValueKind.UInt64); return unchecked((ulong)_bits); } }

        public double AsDouble { get { Require(PrisarenValueKind.Double); return BitConverter.Int64BitsToDouble(_bits); } }

        public decimal AsDecimal { get { Require(PrisarenValueKind.Decimal); return (decimal)_reference; } }

        public bool AsBool { get { Require(PrisarenValueKind.Boolean); return _bits != 0; } }

        public string AsString { get { Require(PrisarenValueKind.Text); return (string)_reference; } }

        private void Require(PrisarenValueKind kind)
        {
            if (_kind != kind)
            {
                throw new InvalidOperationException("The value is " + _kind + ", not " + kind + ".");
            }
        }

        public bool Equals(PrisarenValue other)
        {
            if (_kind != other._kind) return false;
            switch (_kind)
            {
                case PrisarenValueKind.Text:
                    return string.Equals((string)_reference, (string)other._reference, StringComparison.Ordinal);
                case PrisarenValueKind.Decimal:
                    return (decimal)_reference == (decimal)other._reference;
                case PrisarenValueKind.Double:
                    return AsDouble.Equals(other.AsDouble);
                default:
                    return _bits == other._bits;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is PrisarenValue && Equals((PrisarenValue)obj);
        }

        public override int GetHashCode()
        {
            int hash;
            switch (_kind)
            {
                case PrisarenValueKind.Text: hash = StringComparer.Ordinal.GetHashCode((string)_reference); break;
                case PrisarenValueKind.Decimal: hash = ((decimal)_reference).GetHashCode(); break;
                case PrisarenValueKind.Double: hash = AsDouble.GetHashCode(); break;
                default: hash = _bits.GetHashCode(); break;
            }
            return unchecked(hash * 31 + (int)_kind);
        }

        /// <summary>
        /// The plain invariant text of the value: integers as digits, text unquoted, booleans as
        /// true/false, NULL as NULL. It does not depend on the current culture.
        /// </summary>
        public override string ToString()
        {
            switch (_kind)
            {
                case PrisarenValueKind.Integer: return _bits.ToString(CultureInfo.InvariantCulture);
                case PrisarenValueKind.UInt64: return unchecked((ulong)_bits).ToString(CultureInfo.InvariantCulture);
                case PrisarenValueKind.Double: return AsDouble.ToString("R", CultureInfo.InvariantCulture);
                case PrisarenValueKind.Decimal: return ((decimal)_reference).ToString(CultureInfo.InvariantCulture);
                case PrisarenValueKind.Boolean: return _bits != 0 ? "true" : "false";
                case PrisarenValueKind.Text: return (string)_reference;
                case PrisarenValueKind.Absent: return "ABSENT";
                default: return "NULL";
            }
        }
    }
}
