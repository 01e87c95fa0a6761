/*
 * The outcomes a refresh or install can end in; Program maps each to the console's exit code.
 */
namespace ProjectTD.QaLauncher
{
    internal enum Outcome
    {
        Ready,
        ReadyOffline,
        Restarting,
        NeedCode,
        Failed
    }
}
