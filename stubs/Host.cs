// Stand-in for the Unity engine's frame loop and for the clients, and no more: it creates the
// ServerScript, calls its messages by name as the engine does, and reads what the clients do as
// typed commands, one a line, until the input ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Host {
	private const string usage = "commands: connect | drop N | send N NAME ARGS... | wait S";
	private const BindingFlags messages = BindingFlags.Instance | BindingFlags.NonPublic;

	public static void Main(){
		run(Console.In);
	}

	public static void run(TextReader input){
		ServerScript server = new ServerScript();
		HashSet<NetworkPlayer> connected = new HashSet<NetworkPlayer>();
		int clients = 0;
		Network.disconnect = player => {
			if(connected.Remove(player)){
				call(server, "OnPlayerDisconnected", player);
			}
		};
		Time.time = 0;
		call(server, "Start");
		string line;
		while((line = input.ReadLine()) != null){
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			int n;
			float seconds;
			if(words.Length == 1 && words[0] == "connect"){
				NetworkPlayer player = new NetworkPlayer(++clients);
				connected.Add(player);
				call(server, "OnPlayerConnected", player);
			}
			else if(words.Length == 2 && words[0] == "wait" && float.TryParse(words[1], out seconds)){
				// Frames of 0.125 s, exact in binary, so steps fall every nine frames without drift.
				for(int frame = 0; frame < Math.Round(seconds * 8); frame++){
					Time.time += 0.125f;
					call(server, "Update");
				}
			}
			else if(words.Length >= 2 && (words[0] == "drop" || words[0] == "send") && int.TryParse(words[1], out n)){
				NetworkPlayer player = new NetworkPlayer(n);
				if(!connected.Contains(player)){
					Console.WriteLine("client " + n + " is not connected");
				}
				else if(words[0] == "drop" && words.Length == 2){
					Network.disconnect(player);
				}
				else if(words[0] == "drop" || !send(server, player, words)){
					Console.WriteLine(usage);
				}
			}
			else{
				Console.WriteLine(usage);
			}
		}
	}

	// Calls one of the server's messages by name, as the engine does.
	private static void call(ServerScript server, string name, params object[] args){
		typeof(ServerScript).GetMethod(name, messages).Invoke(server, args);
	}

	// Calls the server's [RPC] method named by the third word: an int takes the next word, a
	// string the rest of the line, and a NetworkMessageInfo gets the sender.
	private static bool send(ServerScript server, NetworkPlayer sender, string[] words){
		MethodInfo method = typeof(ServerScript).GetMethods(messages).FirstOrDefault(m => words.Length >= 3 && m.Name == words[2] && m.IsDefined(typeof(RPC)));
		if(method == null){
			return false;
		}
		List<object> args = new List<object>();
		int next = 3;
		foreach(ParameterInfo parameter in method.GetParameters()){
			int value;
			if(parameter.ParameterType == typeof(NetworkMessageInfo)){
				args.Add(new NetworkMessageInfo{ sender = sender });
			}
			else if(parameter.ParameterType == typeof(string)){
				args.Add(string.Join(" ", words.Skip(next)));
				next = words.Length;
			}
			else if(next < words.Length && int.TryParse(words[next++], out value)){
				args.Add(value);
			}
			else{
				return false;
			}
		}
		if(next < words.Length){
			return false;
		}
		method.Invoke(server, args.ToArray());
		return true;
	}
}
