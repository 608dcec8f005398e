/*
 * Contract for a message endpoint that starts or connects using a string argument, receives
 * messages as text or bytes, broadcasts or sends to one client, and looks up or removes clients by
 * id or reference.
 */
using System.Net.Sockets;

namespace FensaVo.Driver
{
	internal interface IComm
	{
		string Name { get; set; }
		int Start(string args);
		int Connect(string args);
		void Close();

		string GetMsgAsString();
		byte[] GetMsgAsBytes();
		string GetLastMsgAsString();
		byte[] GetLastMsgAsBytes();
		void Broadcast(string msg);
		void Broadcast(byte[] msg);
		void SendTo(ICommClient target, string msg);
		void SendTo(ICommClient target, byte[] msg);

		object Tag { get; set; }
		ICommClient[] GetClients();
		ICommClient GetClient(int id);
		void RemoveClient(ICommClient client);
		void RemoveClient(int id);
	}
	internal interface ICommClient
	{
		int Id { get; }
	}
}
