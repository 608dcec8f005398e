/*
 * Decodes command responses, either from a network stream whose bytes may arrive in pieces or from
 * a raw buffer. The static fields hold state shared across calls: ms collects received bytes,
 * RemainLen counts the bytes not yet parsed, LastWritePos marks where parsing resumes, and m_cmdid
 * holds an id whose parameters are still incomplete. Each frame is a 2-byte id, then a 2-byte
 * parameter length, then parameters decoded according to the id. An incomplete frame yields Empty,
 * and a later call finishes it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace FensaVo.Driver {
	public struct CommandResponse {
		public ushort CmdID;
		public object Arg;
		public bool Success;

		/// <summary>
		/// Returned whenever no complete response is available; its CmdID is 0, its Arg is null and
		/// its Success is false.
		/// </summary>
		public static readonly CommandResponse Empty = new CommandResponse();

		private static Stream ms = new MemoryStream(1024);
		private static ushort m_cmdid = 0;
		private static int RemainLen = 0;
		private static int LastWritePos = 0;
        /// <summary>
        /// Arg is compared with object ==, so a response equals Empty only when its CmdID is 0, its
        /// Arg is null and its Success is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is CommandResponse)) return false;

            CommandResponse t = (CommandResponse)obj;
            return t.CmdID == this.CmdID && t.Arg == this.Arg && t.Success == this.Success;
        }
		/// <summary>
		/// Appends everything currently readable, then parses at most one response. Example: 6
		/// bytes arrive (an id, length 4, two payload bytes). After reading the id and the length,
		/// RemainLen is 2, which is less than 4, so parsing steps back to the length field and
		/// returns Empty with RemainLen 4. When 2 more bytes arrive, the length is reread and the
		/// Int32 is decoded. RemainLen then reaches 0 and the buffer restarts at position 0.
		/// </summary>
		public static CommandResponse GetResponse(NetworkStream ns)
		{
			if (ns.CanRead)
			{
				// 新数据接在还没解析的数据之后，解析从上次读到的位置开始
				LastWritePos = (int)ms.Position;
				ms.Position = LastWritePos + RemainLen;
				do
				{
					byte[] buf = BufferPool.GetBytes();
					int recvCount = 0;
					try
					{
						// A zero-byte read or any read failure means the peer has gone: the
						// message is printed and the process kills itself after 500 ms.
						recvCount = ns.Read(buf, 0, 512);
						if (recvCount == 0)
						{
							throw new EndOfStreamException();
						}
					}
					catch (Exception e)
					{
						Console.WriteLine("服务已经断开,正在终止控制程序..." + e.ToString());
						Thread.Sleep(500);
						Process.GetCurrentProcess().Kill();
					}
					ms.Write(buf, 0, recvCount);
					RemainLen += recvCount;
					BufferPool.Release(buf);
				} while (ns.DataAvailable);
			}
			ms.Position = LastWritePos;
			if (m_cmdid == 0)
			{
				if (RemainLen >= 2)
				{
					m_cmdid = IRQ_BinaryRW.ReadUShort(ms);
					RemainLen -= 2;
					// An id of 0 is never accepted; the 32 bytes starting at the frame start go
					// into the exception text.
					if (m_cmdid == 0)
					{
						ms.Position = LastWritePos;
						StringBuilder buf = new StringBuilder();
						for (int i = 0; i < 32; i++)
						{
							buf.Append(ms.ReadByte().ToString() + " ");
						}
						throw new Exception("错误.数据:" + buf.ToString());
						
					}
				}
				else
				{
					return Empty;
				}
			}

			int remainParamLen = 0;
			if (RemainLen >= 2)
			{
				remainParamLen = IRQ_BinaryRW.ReadUShort(ms);
				RemainLen -= 2;
			}
			else
			{
				return Empty;
			}

			if (RemainLen >= remainParamLen)
			{
				CommandResponse cr = BufferPool.GetCommandResponse();
				switch (m_cmdid)
				{
					#region m_cmdid
					case IRQ_Ctl_Commands.GetDist:
					case IRQ_Ctl_Commands.GetLight:
					case IRQ_Ctl_Commands.GetGray:
					case IRQ_Ctl_Commands.GetColor:
					case IRQ_Ctl_Commands.IsTouch:
					case IRQ_Ctl_Commands.GetMotor:
					case IRQ_Ctl_Commands.GetEleScale:
					case IRQ_Ctl_Commands.GetPress:
					case IRQ_Ctl_Commands.GetLinearV:
					case IRQ_Ctl_Commands.GetLinearVAcc:
					case IRQ_Ctl_Commands.GetAngularV:
					case IRQ_Ctl_Commands.GetAngularVAcc:
					case IRQ_Ctl_Commands.GetPortAsInt:
					case IRQ_Ctl_Commands.GetGamePauseTime:
						{
							cr.Arg = IRQ_BinaryRW.ReadInt32(ms);
						} break;
					case IRQ_Ctl_Commands.GetPortAsBytes:
						{
							cr.Arg = IRQ_BinaryRW.ReadBytes4(ms);
						} break;
					case IRQ_Ctl_Commands.GetPortAsFloat:
						{
							cr.Arg = IRQ_BinaryRW.ReadFloat(ms);
						} break;
					case IRQ_Ctl_Commands.GetPortAsLong:
						{
							cr.Arg = IRQ_BinaryRW.ReadLong64(ms);
						} break;
					case IRQ_Ctl_Commands.GetPortAsString:
						{
							ushort len = IRQ_BinaryRW.ReadUShort(ms);
							cr.Arg = IRQ_BinaryRW.ReadString(ms, len, Encoding.UTF8);
						} break;
					// Ids 9998 and 9999 do not decode a typed value. For 9999, a leading 0 byte
					// means success and is followed by a ushort that is stored in Arg.
					case 9998:
						{
							cr.CmdID = m_cmdid;
							cr.Success = true;
						} break;
					case 9999:
						{
							cr.CmdID = m_cmdid;
							int code = ms.ReadByte();//读取0
							if (code == 0)
							{
								cr.Success = true;
								ushort realcmd = IRQ_BinaryRW.ReadUShort(ms);
								cr.Arg=realcmd;
							}
							else
							{
								cr.Success = false;
							}
						} break;
					case IRQ_Ctl_Commands.HasObst:
					default:
						{
							cr.Arg = IRQ_BinaryRW.ReadInt32(ms);
						} break;
					#endregion
				}
				cr.CmdID = m_cmdid;
				m_cmdid = 0;
				RemainLen -= remainParamLen;
				// Once every received byte has been consumed, writing restarts at offset 0 instead
				// of after the old data.
				if (RemainLen == 0)
				{
					ms.Position = 0; 
				}

				return cr;
			}
			else
			{
				// 参数还没收全：退回参数长度，下次收到后再读
				ms.Position -= 2;
				RemainLen += 2;
				return Empty;
			}

		}

		/// <summary>
		/// Parses one response from buf at offset and advances offset past what it reads. There is
		/// no bounds check, so the whole frame must already be in buf. It shares m_cmdid with the
		/// stream overload and returns Empty while that overload has a command pending.
		/// </summary>
		public static unsafe CommandResponse GetResponse(byte* buf, ref int offset)
		{
			if (m_cmdid == 0)
			{
				{
					m_cmdid = IRQ_BinaryRW.ReadUShort(buf, ref offset);
					if (m_cmdid == 0)
					{
						throw new Exception("错误.数据:");

					}
				}
			}
			else
			{
				return Empty;
			}

			int remainParamLen = IRQ_BinaryRW.ReadUShort(buf, ref offset);//指令参数的长度
			CommandResponse cr = BufferPool.GetCommandResponse();
			switch (m_cmdid)
			{
				#region m_cmdid
				case IRQ_Ctl_Commands.GetDist:
				case IRQ_Ctl_Commands.GetLight:
				case IRQ_Ctl_Commands.GetGray:
				case IRQ_Ctl_Commands.GetColor:
				case IRQ_Ctl_Commands.IsTouch:
				case IRQ_Ctl_Commands.GetMotor:
				case IRQ_Ctl_Commands.GetEleScale:
				case IRQ_Ctl_Commands.GetPress:
				case IRQ_Ctl_Commands.GetLinearV:
				case IRQ_Ctl_Commands.GetLinearVAcc:
				case IRQ_Ctl_Commands.GetAngularV:
				case IRQ_Ctl_Commands.GetAngularVAcc:
				case IRQ_Ctl_Commands.GetPortAsInt:
				case IRQ_Ctl_Commands.GetGamePauseTime:
				case IRQ_Ctl_Commands.GetHostBattery:
					{
						cr.Arg = IRQ_BinaryRW.ReadInt32(buf, ref offset);
					} break;
				case IRQ_Ctl_Commands.GetPortAsFloat:
					{
						cr.Arg = IRQ_BinaryRW.ReadFloat(buf, ref offset);
					} break;
				case IRQ_Ctl_Commands.GetPortAsLong:
					{
						cr.Arg = IRQ_BinaryRW.ReadLong64(buf, ref offset);
					} break;
				case IRQ_Ctl_Commands.GetPortAsString:
					{
						cr.Arg = IRQ_BinaryRW.ReadString2(buf, ref offset, Encoding.UTF8);
					} break;
				case IRQ_Ctl_Commands.GetPortAsBytes:
					{
						// Here the declared parameter length gives the byte count, whereas the
						// stream overload always reads four bytes.
						cr.Arg = IRQ_BinaryRW.ReadBytes(buf, ref offset, remainParamLen);
					} break;
				case 9998:
					{
						cr.CmdID = m_cmdid;
						cr.Success = true;
					} break;
				case 9999:
					{
						cr.CmdID = m_cmdid;
						int code = buf[offset];//读取第一个0
						offset++;
						if (code == 0)
						{
							cr.Success = true;
							ushort realcmd = IRQ_BinaryRW.ReadUShort(buf, ref offset);
							cr.Arg = realcmd;
						}
						else
						{
							cr.Success = false;
						}
					} break;
				case IRQ_Ctl_Commands.HasObst:
				default:
					{
						cr.Arg = IRQ_BinaryRW.ReadInt32(buf, ref offset);
					} break;
				#endregion
			}
			cr.CmdID = m_cmdid;
			m_cmdid = 0;

			return cr;
		}
	}
}
