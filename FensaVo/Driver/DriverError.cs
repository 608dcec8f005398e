/*
 * Driver failure codes, numbered from 1 to 4.
 */
namespace FensaVo.Driver
{
	public enum DriverError
	{
		ERR_GetLocalIP = 1,
        ERR_Connect = 2,
        ERR_Hand = 3,
        Err_ConnectTimeOut=4,
	}
}
