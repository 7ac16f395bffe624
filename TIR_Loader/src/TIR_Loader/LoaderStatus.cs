/*
 * Lists the states a Loader run reports through Status, from progress to failure.
 */
namespace TIR_Loader
{
    public enum LoaderStatus
    {
        Loading,
        Prepare,
        Updating,
        Completed,
        Warning,
        Error,
        Crash
    }
}
