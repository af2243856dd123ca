using System;
using System.IO;
using System.Linq.Expressions;
using tasks;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// Constructs empty models of one parser type and writes and reads them
    /// through <c>tasks.TaskRecordCodec</c>.
    /// </summary>
    internal sealed class ParserAccess
    {
        private readonly Func<object> _create;

        public ParserAccess(Type type)
        {
            Type = type ?? throw new ArgumentNullException("type");
            // Construction fails early for types the codec cannot handle, before any accessor is
            // compiled.
            if (!TaskRecordCodec.Supports(type))
                throw new InvalidOperationException(type.Name
                    + " has no standalone codec in tasks.TaskRecordCodec; add it there "
                    + "rather than resolving the parser's internal Read/Write by name.");

            // Expression.New needs a parameterless constructor and throws here when the type has
            // none.
            _create = Expression.Lambda<Func<object>>(
                Expression.Convert(Expression.New(type), typeof(object))).Compile();
        }

        /// <summary>The parser model type this access serializes.</summary>
        public Type Type { get; }

        /// <summary>One blank model (the parser's parameterless public constructor).</summary>
        public object NewGraph() { return _create(); }

        /// <summary>Writes graph at the given format version.</summary>
        public byte[] Write(int version, object graph)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the writer flushes it without closing ms before
                // ToArray.
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                    TaskRecordCodec.Write(Type, version, writer, graph);
                return ms.ToArray();
            }
        }

        /// <summary>Reads graph at the given format version and reports consumed bytes.</summary>
        public object Read(int version, byte[] bytes, out int consumed)
        {
            object graph = NewGraph();
            using (var ms = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(ms))
            {
                TaskRecordCodec.Read(Type, version, reader, graph);
                // The position is the number of bytes the codec read. The checked cast cannot
                // overflow for a byte array.
                consumed = checked((int)ms.Position);
            }
            return graph;
        }

        /// <summary>Reads graph and throws unless every supplied byte was consumed.</summary>
        public object ReadExactly(int version, byte[] bytes)
        {
            object graph = Read(version, bytes, out int consumed);
            // Leftover bytes mean the reader and writer disagree on the format at this version.
            if (consumed != bytes.Length)
                throw new InvalidDataException("Reader consumed " + consumed + " of " + bytes.Length + " written bytes.");
            return graph;
        }
    }
}
