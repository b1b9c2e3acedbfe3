/*
 * A client record that adds nothing to what JdItemWithId provides.
 */
namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdClientItem : JdItemWithId { }
}
