/*
 * A farm record that carries only what JdItemWithId provides.
 */
namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdFarmItem : JdItemWithId
    {
    }
}
