/*
 * Base response type whose Error string every derived result here inherits.
 */
namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class Result
    {
        public string Error;
    }
}
