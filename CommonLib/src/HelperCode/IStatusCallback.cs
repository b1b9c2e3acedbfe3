namespace CommonLib.HelperCode
{

    //
    // Summary:
    //     This interface describes the methods to callback a parent window's status bar
    //     (or equivalent system).
    public interface IStatusCallback
    {
        void Message(string message);
        void Progress(int progress);
    }

}
