/*
 * Payment response that adds no fields and carries only the inherited Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class PayResult : Result
    {
    }
}
