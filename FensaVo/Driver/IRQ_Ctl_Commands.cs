/*
 * Ushort command ids shared with the host. CommandResponse switches on them to choose how each
 * reply's parameters are decoded.
 */
namespace FensaVo.Driver
{
	internal static class IRQ_Ctl_Commands
	{
		/// <summary>
		/// CommandResponse decodes typed port reads as follows: 100 as Int32, 101 as float, 102 as
		/// a 64-bit long, 103 as a UTF-8 string and 105 as bytes.
		/// </summary>
		internal const ushort GetPortAsInt = 100;
		internal const ushort GetPortAsFloat = 101;
		internal const ushort GetPortAsLong = 102;
		internal const ushort GetPortAsString = 103;
		internal const ushort GetPortAsBytes = 105;

		/// <summary>
		/// Query ids that CommandResponse does not list, such as GetTime, GetJoint, GetCompass,
		/// GetVideo, GetGPS and GetGyro, fall to its default branch and are read as one Int32.
		/// </summary>
		internal const ushort GetTime = 1;
		internal const ushort GetJoint = 2;
		internal const ushort GetDist = 3;
		internal const ushort GetLight = 4;//获取指定颜色光强
		internal const ushort GetGray = 5;
		internal const ushort GetColor = 6;
		internal const ushort IsTouch = 7;//获取碰撞触控值
		internal const ushort GetCompass = 8;
		internal const ushort HasObst = 9;
		internal const ushort GetMotor = 10;
		internal const ushort GetVideo = 12;
		internal const ushort GetEleScale = 13;//获取电量相对值(0~100)
		internal const ushort GetPress = 14;//获取按压值
		internal const ushort GetLinearV = 15;//线速度
		internal const ushort GetLinearVAcc = 16;//线加速度
		internal const ushort GetAngularV = 17;//角速度
		internal const ushort GetAngularVAcc = 18;//角加速度
		internal const ushort GetGPS = 19;//获取定位坐标
        internal const ushort GetGyro = 20;//获取陀螺仪坐标
		/// <summary>
		/// Only the buffer overload of GetResponse lists this id; the stream overload reaches the
		/// same Int32 read through its default branch.
		/// </summary>
		internal const ushort GetHostBattery = 71;//获取电池值(0~48000)
		/// <summary>
		/// Control commands from 1024 upward have no case in CommandResponse, so any reply to them
		/// is read as an Int32, apart from GetGamePauseTime, which is listed explicitly.
		/// </summary>
		internal const ushort SetMotor = 1024;//设置马达
		internal const ushort SetMotors = 1025;//设置多个马达
		internal const ushort StopMotor = 1026;
		internal const ushort StopMotors = 1027;
		internal const ushort StopAllMotor = 1028;
		internal const ushort Sleep = 1031;//睡眠
		internal const ushort GetGamePauseTime = 1032;//获暂停已暂停时间(单位ms)
		internal const ushort NoUse0 = 1033;
		internal const ushort PlayMusic = 1034;//播放音乐
		internal const ushort PlayPause = 1035;//暂停播放(如果已是暂停状态，无任何效果)
		internal const ushort PlayResume = 1036;//恢复播放(如果已是播放状态，无任何效果)
		internal const ushort PlayStop = 1037;//停止播放(如果播放完毕，再次停止无任何效果)
		internal const ushort Print = 1038;//打印
		internal const ushort NoUse1 = 1039;
        internal const ushort SetValue = 1040;//下发首个算子的设置,但具体算子内容由下位机负责分发
        internal const ushort SetLED = 1041;//开启,关闭LED灯
        internal const ushort Speak = 1042;//语音播放
        internal const ushort Play = 1043;//音乐播放 或 停播
		internal const ushort SetHand = 1044;//手型控制
		internal const ushort SetPen = 1045;//笔控制

		internal const ushort SetDigit = 1074;//算子数据
	}
}
