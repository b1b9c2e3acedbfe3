/*
 * VTG fix modes: 1 is no fix, 2 is 2D, 3 is 3D.
 */
namespace CommonLib.Comms
{
    public enum VTGFixMode
    {
        Nofix = 1,
        Fix2D = 2,
        Fix3D = 3
    }
}
