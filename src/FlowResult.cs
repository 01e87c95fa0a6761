/*
 * Holds an outcome and its message; Program prints both and maps Outcome to the exit code.
 */
namespace ProjectTD.QaLauncher
{
    /// <summary>The outcome a headless or GUI pass reports back for its caller's exit code.</summary>
    internal sealed class FlowResult
    {
        public Outcome Outcome;
        public string Message;
        public string Detail;
    }
}
