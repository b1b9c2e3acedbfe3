/*
 * Base request type supplying the Token field that the derived parameter classes share.
 */
namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public class UserParameters
    {
        public string Token;
    }
}
