/*
 * Turns a PrisarenValue into the exact .NET object a root column stores, or throws a
 * PrisarenOperationException naming the table and column. ToStored picks a branch from the
 * column's storage type code and routes integers through Integral and floats through Floating.
 * Integral coerces any integer type to a long and checks it against the type's bounds. Range,
 * Invalid, Describe and Show build the refusal messages.
 */
using System;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
	/// <summary>
	/// Coerces a value to the STORED NET TYPE of its root column. Nothing here turns anything into
	/// anything: a wrong kind, a fraction, or a number out of range is refused in words that NAME the
	/// column and the type it stores — never a raw conversion exception, never a changed value.
	/// </summary>
	static class TaskRootValues
	{
		/// <summary>
		/// The stored .NET value of the column; an enum is stored through its underlying type.
		/// <paramref name="physical"/> is that same value in PrisarenValue terms.
		/// </summary>
		public static object ToStored(string table, string column, Type type, PrisarenValue value, out PrisarenValue physical)
		{
			// An enum column is checked against its underlying integer type and rewrapped as the
			// enum at the end.
			Type storage = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
			string name = "Column '" + column + "' of " + table;
			object stored;
			switch (Type.GetTypeCode(storage))
			{
				// Only a Bool value or the Int64 values 0 and 1 are accepted; any other Int64,
				// such as 2, is refused.
				case TypeCode.Boolean:
					if (value.Kind == PrisarenValueKind.Bool) stored = value.AsBool;
					else if (value.Kind == PrisarenValueKind.Int64 && (value.AsInt64 == 0 || value.AsInt64 == 1)) stored = value.AsInt64 == 1;
					else throw Invalid(table, column, name + " is a flag: it accepts true or false (or 1 or 0); the value supplied is " + Show(value) + ".");
					break;
				case TypeCode.Single:
				case TypeCode.Double:
					stored = Floating(table, column, storage, value, name);
					break;
				// Each narrow integer shares Integral with its own bounds, so the unchecked cast
				// never truncates. For example, Int64 300 on a Byte column fails the 0-to-255
				// check inside Integral.
				case TypeCode.SByte: stored = unchecked((sbyte)Integral(table, column, value, sbyte.MinValue, sbyte.MaxValue, storage, name)); break;
				case TypeCode.Byte: stored = unchecked((byte)Integral(table, column, value, byte.MinValue, byte.MaxValue, storage, name)); break;
				case TypeCode.Int16: stored = unchecked((short)Integral(table, column, value, short.MinValue, short.MaxValue, storage, name)); break;
				case TypeCode.UInt16: stored = unchecked((ushort)Integral(table, column, value, ushort.MinValue, ushort.MaxValue, storage, name)); break;
				case TypeCode.Int32: stored = unchecked((int)Integral(table, column, value, int.MinValue, int.MaxValue, storage, name)); break;
				case TypeCode.UInt32: stored = unchecked((uint)Integral(table, column, value, uint.MinValue, uint.MaxValue, storage, name)); break;
				case TypeCode.Int64:
					stored = Integral(table, column, value, long.MinValue, long.MaxValue, storage, name);
					break;
				// A UInt64 value is kept whole. Any other kind goes through Integral with bounds 0
				// to long.MaxValue, so negative numbers are refused before the cast.
				case TypeCode.UInt64:
					stored = value.Kind == PrisarenValueKind.UInt64
						? (object)value.AsUInt64
						: checked((ulong)Integral(table, column, value, 0, long.MaxValue, storage, name));
					break;
				// Decimal, Char, String, DateTime and every other storage type code land here and
				// are refused.
				default:
					throw Invalid(table, column, name + " is not a number or a flag; no write of it is proven.");
			}
			// The physical value is built from the final object, so for an enum it is built from
			// the enum rather than the raw integer.
			if (type.IsEnum) stored = Enum.ToObject(type, stored);
			physical = TaskGraphMutator.ToValue(stored);
			return stored;
		}

		/// <summary>
		/// Every numeric kind is brought to a long first, and then the caller's minimum and maximum
		/// are applied. The caller may then cast without checking.
		/// </summary>
		private static long Integral(string table, string column, PrisarenValue value, long minimum, long maximum,
			Type storage, string what)
		{
			long number;
			switch (value.Kind)
			{
				case PrisarenValueKind.Int64: number = value.AsInt64; break;
				case PrisarenValueKind.UInt64:
					// A UInt64 above long.MaxValue cannot be held as a long, so it is refused as
					// out of range and not wrapped to a negative number.
					if (value.AsUInt64 > long.MaxValue) throw Range(table, column, value, minimum, maximum, storage, what);
					number = (long)value.AsUInt64;
					break;
				case PrisarenValueKind.Double:
					double f = value.AsDouble;
					// A double is accepted only if it is finite and whole. For example, 3.0
					// becomes 3, while 3.5, NaN or infinity is refused with a request to round
					// explicitly.
					if (double.IsNaN(f) || double.IsInfinity(f) || Math.Truncate(f) != f
						|| f < long.MinValue || f > long.MaxValue)
						throw Invalid(table, column, what + " stores a whole number (" + Describe(storage)
							+ "); the value supplied is " + Show(value) + ". Round it explicitly.");
					number = (long)f;
					break;
				case PrisarenValueKind.Decimal:
					decimal d = value.AsDecimal;
					// The same whole-number rule applies to decimals. For example, 7.00m passes
					// and 7.25m is refused.
					if (decimal.Truncate(d) != d || d < long.MinValue || d > long.MaxValue)
						throw Invalid(table, column, what + " stores a whole number (" + Describe(storage)
							+ "); the value supplied is " + Show(value) + ". Round it explicitly.");
					number = (long)d;
					break;
				default:
					throw Invalid(table, column, what + " stores a whole number (" + Describe(storage)
						+ "); the value supplied is " + Show(value) + ".");
			}
			if (number < minimum || number > maximum) throw Range(table, column, value, minimum, maximum, storage, what);
			return number;
		}

		private static object Floating(string table, string column, Type storage, PrisarenValue value, string what)
		{
			double number;
			switch (value.Kind)
			{
				case PrisarenValueKind.Double: number = value.AsDouble; break;
				case PrisarenValueKind.Int64: number = value.AsInt64; break;
				case PrisarenValueKind.UInt64: number = value.AsUInt64; break;
				case PrisarenValueKind.Decimal: number = (double)value.AsDecimal; break;
				default: throw Invalid(table, column, what + " stores a number (" + Describe(storage)
					+ "); the value supplied is " + Show(value) + ".");
			}
			// Every accepted kind is widened to double first, so NaN and infinity are checked once
			// for all of them.
			if (double.IsNaN(number) || double.IsInfinity(number))
				throw Invalid(table, column, what + " stores a finite number; the value supplied is " + Show(value) + ".");
			if (storage == typeof(double)) return number;
			// Any value a double holds beyond the float range is refused, for example 1e39, rather
			// than being cast to float infinity.
			if (Math.Abs(number) > float.MaxValue)
				throw Invalid(table, column, what + " is a 32-bit float; " + Show(value) + " is outside its range.");
			return (float)number;
		}

		/// <summary>
		/// The message shows the bounds as the column's storage type allows them. A UInt64 column
		/// taking a non-UInt64 value shows 0 to long.MaxValue.
		/// </summary>
		private static PrisarenOperationException Range(string table, string column, PrisarenValue value,
			long minimum, long maximum, Type storage, string what)
		{
			return Invalid(table, column, what + " is stored as " + Describe(storage) + " and accepts "
				+ minimum.ToString(CultureInfo.InvariantCulture) + " to " + maximum.ToString(CultureInfo.InvariantCulture)
				+ "; the value supplied is " + Show(value) + ".");
		}

		private static PrisarenOperationException Invalid(string table, string column, string message)
		{
			// Every refusal here is built by TaskRootCollectionsMutator.Invalid.
			return TaskRootCollectionsMutator.Invalid(table, column, message);
		}

		private static string Describe(Type storage)
		{
			switch (Type.GetTypeCode(storage))
			{
				case TypeCode.Boolean: return "flag";
				case TypeCode.SByte: return "signed 8-bit integer";
				case TypeCode.Byte: return "unsigned 8-bit integer";
				case TypeCode.Int16: return "signed 16-bit integer";
				case TypeCode.UInt16: return "unsigned 16-bit integer";
				case TypeCode.Int32: return "signed 32-bit integer";
				case TypeCode.UInt32: return "unsigned 32-bit integer";
				case TypeCode.Int64: return "signed 64-bit integer";
				case TypeCode.UInt64: return "unsigned 64-bit integer";
				case TypeCode.Single: return "32-bit float";
				case TypeCode.Double: return "64-bit float";
				default: return storage.Name;
			}
		}

		private static string Show(PrisarenValue value)
		{
			// A string value is quoted as text. Every other value is shown as its kind followed by
			// its ToString form.
			return value.Kind == PrisarenValueKind.String ? "the text '" + value.AsString + "'" : value.Kind + " " + value.ToString();
		}
	}
}
