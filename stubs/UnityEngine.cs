// Stand-in for the Unity engine, not the engine: only the members ServerScript calls. What the
// engine would send or do is printed as one line; stubs/Host.cs plays the frame loop and clients.
using System;

namespace UnityEngine {
	public class MonoBehaviour {
		public NetworkView networkView = new NetworkView();
	}

	public class NetworkView {
		public void RPC(string name, NetworkPlayer target, params object[] args){
			Console.WriteLine("to " + target + ": " + name + "(" + string.Join(", ", args) + ")");
		}
	}

	public struct NetworkPlayer {
		private int number;

		public NetworkPlayer(int number){
			this.number = number;
		}
		public static bool operator ==(NetworkPlayer a, NetworkPlayer b){
			return a.number == b.number;
		}
		public static bool operator !=(NetworkPlayer a, NetworkPlayer b){
			return a.number != b.number;
		}
		public override bool Equals(object o){
			return o is NetworkPlayer && (NetworkPlayer)o == this;
		}
		public override int GetHashCode(){
			return number;
		}
		public override string ToString(){
			return number.ToString();
		}
	}

	public struct NetworkMessageInfo {
		public NetworkPlayer sender;
	}

	public class RPC : Attribute {
	}

	public static class Network {
		// Set by the host: ends a player's connection, telling the server once.
		public static Action<NetworkPlayer> disconnect;

		public static void InitializeServer(int connections, int listenPort, bool useNat){
			Console.WriteLine("server on port " + listenPort + ", " + connections + " connections");
		}
		public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification){
			Console.WriteLine("closed " + target);
			disconnect(target);
		}
	}

	public static class Time {
		public static float time;
	}

	public static class Debug {
		public static void Log(object message){
			Console.WriteLine(message);
		}
	}
}
