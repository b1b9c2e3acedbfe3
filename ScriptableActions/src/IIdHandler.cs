/*
 * Pairs a settable integer Id and Name with a read-only NameOrId.
 */
namespace ScriptableActions
{
    public interface IIdHandler
    {
        int Id { get; set; }
        string Name { get; set; }
        string NameOrId { get; }
    }
}
