/*
 * Token creation response that returns the token string, plus the inherited Error.
 */
namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class CreateTokenResult : Result
    {
        public string Token;
    }
}
