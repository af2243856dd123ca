using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>What an operation did to the document before it failed. <see cref="None"/>: nothing.</summary>
    public sealed class PrisarenEffects
    {
        public static PrisarenEffects None { get; } = new PrisarenEffects();

        private PrisarenEffects()
        {
        }

        public override string ToString()
        {
            return "None";
        }
    }

    /// <summary>An error reported to the caller of an operation. Immutable.</summary>
    public sealed class PrisarenError
    {
        private static readonly IReadOnlyDictionary<string, string> NoDetails = new Dictionary<string, string>();

        public PrisarenError(PrisarenErrorCode code, string message, IReadOnlyDictionary<string, string> details = null,
            PrisarenEffects plan = null, PrisarenEffects effects = null,
            object arg6 = null, object arg7 = null, object arg8 = null, object arg9 = null,
            object arg10 = null, object arg11 = null, object arg12 = null, object arg13 = null)
            : this(code, message, details, plan, effects, null)
        {
        }

        private PrisarenError(PrisarenErrorCode code, string message, IReadOnlyDictionary<string, string> details,
            PrisarenEffects plan, PrisarenEffects effects, string reasonCode)
        {
            Code = code;
            Message = message ?? string.Empty;
            Details = details ?? NoDetails;
            Plan = plan;
            Effects = effects;
            ReasonCode = reasonCode;
        }

        public PrisarenErrorCode Code { get; }
        public string Message { get; }
        public IReadOnlyDictionary<string, string> Details { get; }

        /// <summary>The effects on the pending plan, when the error arose while planning.</summary>
        public PrisarenEffects Plan { get; }

        /// <summary>The effects on the document.</summary>
        public PrisarenEffects Effects { get; }

        /// <summary>The machine-readable reason, e.g. <c>FIELD_ABSENT</c>; null when none was given.</summary>
        public string ReasonCode { get; }

        public PrisarenError WithReasonCode(string reasonCode)
        {
            return new PrisarenError(Code, Message, Details, Plan, Effects, reasonCode);
        }

        public override string ToString()
        {
            return Code + (ReasonCode != null ? " (" + ReasonCode + ")" : string.Empty) + ": " + Message;
        }
    }

    /// <summary>An operation failed with a <see cref="PrisarenError"/>.</summary>
    public class PrisarenOperationException : Exception
    {
        public PrisarenOperationException(PrisarenError error)
            : base((error ?? throw new ArgumentNullException(nameof(error))).Message)
        {
            Error = error;
        }

        public PrisarenOperationException(PrisarenErrorCode code, string message)
            : this(new PrisarenError(code, message))
        {
        }

        public PrisarenOperationException(PrisarenErrorCode code, string message, IReadOnlyDictionary<string, string> details)
            : this(new PrisarenError(code, message, details))
        {
        }

        public PrisarenError Error { get; }
    }

    /// <summary>The shape of reason codes: UPPER_SNAKE_CASE, e.g. <c>FIELD_WRITE_UNPROVEN</c>.</summary>
    public static class PrisarenReasonCodes
    {
        private static readonly Regex Shape = new Regex("^[A-Z][A-Z0-9]*(_[A-Z0-9]+)*$", RegexOptions.CultureInvariant);

        /// <summary>Throws <see cref="ArgumentException"/> when <paramref name="code"/> is not a reason code.</summary>
        public static void Require(string code, string paramName)
        {
            if (code == null) throw new ArgumentNullException(paramName);
            if (!Shape.IsMatch(code))
            {
                throw new ArgumentException("'" + code + "' is not a reason code: use UPPER_SNAKE_CASE such as FIELD_ABSENT.", paramName);
            }
        }
    }
}
