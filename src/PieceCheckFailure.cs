/*
 * Records why a content piece failed its check and writes it out as one line of key=value pairs.
 * The exception fields and the hash are added only when set. ErrorCode is derived from HResult and
 * is null when there is none, and a raw-too-long reason marks the byte count as a lower bound.
 */
using System.Globalization;

namespace ProjectTD.QaLauncher
{
    /// <summary>
    /// Why a verified content piece was rejected. For "raw-too-long" the actual raw byte count
    /// is the observed minimum.
    /// </summary>
    internal sealed class PieceCheckFailure
    {
        public string Reason;
        public string Stage;
        public string ActualSha256;
        public long ExpectedRawBytes;
        public long ActualRawBytes;
        public string ExceptionType;
        public int? HResult;

        /// <summary>
        /// The cast to uint shows negative HResults as eight hex digits: -2147024891 becomes
        /// 0x80070005.
        /// </summary>
        public string ErrorCode => HResult.HasValue ? "0x" + ((uint)HResult.Value).ToString("X8", CultureInfo.InvariantCulture) : null;

        public override string ToString() =>
            "reason=" + Reason +
            " stage=" + Stage +
            " rawBytes=" + ActualRawBytes + "/" + ExpectedRawBytes +
            (Reason == "raw-too-long" ? " (observed minimum)" : "") +
            (ExceptionType != null ? " exception=" + ExceptionType + " hresult=" + ErrorCode : "") +
            (ActualSha256 != null ? " actualSha256=" + ActualSha256 : "");
    }
}
