/*
 * Page size choices: A4 is 0, Letter is 1.
 */
namespace CommonLib.HelperCode
{

    public enum PageTypes
    {
        A4,
        Letter
    }
}
