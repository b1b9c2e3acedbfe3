/*
 * Plain holder pairing a name with an id, both freely settable.
 */
namespace JdAdaptHelpers.JdCalls
{
    public class LabelId
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
