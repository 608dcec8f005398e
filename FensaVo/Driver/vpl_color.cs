/*
 * Value type of four int fields a, r, g and b, all set by the constructor with no range check.
 */
namespace FensaVo.Driver
{
    public struct vpl_color
    {
        public int a;
        public int r;
        public int g;
        public int b;
        public vpl_color(int ca, int cr, int cg, int cb)
        {
            a  = ca;
            r = cr;
            g = cg;
            b = cb;
        }
    }
}
