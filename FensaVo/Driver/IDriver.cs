/*
 * Plain integer value structs. GPSValue carries only X and Z, while the vpl structs pair a life or
 * temp reading with x, y and z coordinates.
 */
using FensaVo.Common.IO.SharedMemory;

namespace FensaVo.Driver
{
    public struct GPSValue
    {
        public int X;
		public int Z;
    }

	#region VPL
    public struct vpl_vector3
    {
        public int x;
        public int y;
        public int z;
    }
    public struct vpl_vector2
    {
        public int x;
        public int y;
    }
    public struct vpl_life
    {
        public int life;
        public int x;
        public int y;
        public int z;
    }
    public struct vpl_temp
    {
        public int temp;
        public int x;
        public int y;
        public int z;
    }
	#endregion
}
