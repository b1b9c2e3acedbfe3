/*
 * Identifies an EIC object by client, farm, field and name, plus a read-only object type.
 */
namespace JdEicHelpers
{
    public interface IEicObject
    {
        string Client { get; set; }
        string Farm { get; set; }
        string Field { get; set; }
        string Name { get; set; }
        string EicObjectType { get; }
    }
}
