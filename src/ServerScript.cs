using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Server for a two-player match: queues connecting players, pairs the first two, and advances one
/// simulation step per moveTime second.
/// </summary>
public class ServerScript : MonoBehaviour {
	
	/// <summary>
	/// The numeric values travel over RPC, so keyPress accepts 0..3 and reordering these changes
	/// what clients send and receive.
	/// </summary>
	private enum ACTION{ NONE, DUCK, JUMP, PUNCH};
	private enum STATE{ NEUTRAL, DUCK, JUMP, DUCK_PUNCH, JUMP_PUNCH, PUNCH};
	private enum DAMAGE{ NONE, LOW, MID, HIGH};
	/// <summary>
	/// idx counts steps spent in the current state; 0 is the step on which a punch state deals
	/// damage.
	/// </summary>
	private class PlayerState{
		public int health;
		public STATE state;
		public ACTION nextAction;
		public int idx;
		public bool hitMissed;
		public NetworkPlayer net;

		public void reset(){
			health = 50;
			state = STATE.NEUTRAL;
			nextAction = ACTION.NONE;
			idx = 0;
			hitMissed = false;
		}
	};
	
	private bool playing = false;
	private float startTime;
	private float lastMoveTime;
	private List<NetworkPlayer> players = new List<NetworkPlayer>();
	private float maxGameTime = 240f;
	private float moveTime = 1f;
	private PlayerState p1 = new PlayerState();
	private PlayerState p2 = new PlayerState();
	/// <summary>
	/// 0 while both are connected, 1 or 2 for which player dropped, so Update skips closing that
	/// player's connection.
	/// </summary>
	private int disconnectGame = 0;
	private ACTION p1Action;
	private ACTION p2Action;
	
	// Use this for initialization
	void Start () {
		Network.InitializeServer(20, 21125, false);
	}
	
	// Update is called once per frame
	void Update () {
		if(playing){
			if(Time.time - startTime > maxGameTime || p1.health <= 0 || p2.health <= 0 || disconnectGame != 0){
				Debug.Log("Game Over");
				// A double knockout with unequal negative health logs Draw and also a winner,
				// since the later checks are not exclusive.
				if((p1.health <= 0 && p2.health <= 0) || p1.health == p2.health){
					Debug.Log("Draw");
				}
				if(p1.health < p2.health){
					Debug.Log("P2 wins!");
				}
				if(p2.health < p1.health){
					Debug.Log("P1 wins!");
				}
				playing = false;

				if(disconnectGame != 1){
					Network.CloseConnection(p1.net, true);
				}
				if(disconnectGame != 2){
					Network.CloseConnection(p2.net, true);
				}
				return;
			}
			// Pending actions are taken and cleared each step, so a key press counts for one step
			// only and the last press within a step wins.
			if(Time.time - lastMoveTime > moveTime){
				p1Action = p1.nextAction;
				p1.nextAction = ACTION.NONE;
				p2Action = p2.nextAction;
				p2.nextAction = ACTION.NONE;
				simulateFrame();
				// Each player receives its own fields first, so the two calls list p1 and p2 in
				// opposite order.
				networkView.RPC("updateState", p1.net, (int)p1Action, p1.health, (int)p1.state, p1.idx, (int)p2Action, p2.health, (int)p2.state, p2.idx);
				networkView.RPC("updateState", p2.net, (int)p2Action, p2.health, (int)p2.state, p2.idx, (int)p1Action, p1.health, (int)p1.state, p1.idx);
				lastMoveTime = Time.time;
				Debug.Log(".");
				Debug.Log(".");
				Debug.Log(".");
				Debug.Log("Time:" + (Time.time-startTime));
				Debug.Log("P1{Action:"+p1Action+" State:"+p1.state+" Index:"+p1.idx+" Health:"+ p1.health+"}");
				Debug.Log("P2{Action:"+p2Action+" State:"+p2.state+" Index:"+p2.idx+" Health:"+ p2.health+"}");
			}			
		}
		else{
			if(players.Count >= 2){
				p1.net = players[0];
				p2.net = players[1];
				p1.reset();
				p2.reset();
				// The first two in the queue become p1 and p2; everyone still waiting is told their
				// new place, counting from 1.
				players.RemoveRange(0,2);
				for(int i = 0; i < players.Count; i++){
					networkView.RPC("placeInLine", players[i], i + 1);
				}
				playing = true;
				lastMoveTime = Time.time;
				startTime = Time.time;
				disconnectGame = 0;
				Debug.Log("Starting Game!");
			}
		}
	}

	void OnPlayerConnected(NetworkPlayer player) {
		players.Add(player);
		// The place sent is the queue length right after adding, which is this player's position
		// counting from 1.
		networkView.RPC("placeInLine", player, players.Count);
	}

	[RPC]
	void placeInLine(int i){
		Debug.Log("The server shouldn't get this message");
	}

	void OnPlayerDisconnected(NetworkPlayer player) {
		// Queued players are checked first; a match player is never in the queue, since pairing
		// removed them.
		for(int i = 0; i < players.Count; i++){
			if(players[i] == player){
				Debug.Log("A player in the waiting queue disconnected...");
				players.RemoveAt(i);
				return;
			}
		}

		if(playing){
			if(p1.net == player){
				Debug.Log("P1 disconnected....ending game");
				disconnectGame = 1;
			}
			else if(p2.net == player){
				Debug.Log("P2 disconnected....ending game");
				disconnectGame = 2;
			}
		}
	}

	[RPC]
	void updateState(int myAction, int myHealth, int myState, int myIndex, int theirAction, int theirHealth, int theirState, int theirIndex){
		Debug.Log("The server shouldn't receive state...");
	}

	[RPC]
	void keyPress(int a, NetworkMessageInfo n){
		if(!playing){
			Debug.Log("Someone is sending actions when a game isn't being played yet...");
			Network.CloseConnection(n.sender, true);			
			return;
		}
		if(n.sender == p1.net){
			// Out-of-range values become NONE instead of casting to an undefined ACTION.
			if(a < 0 || a > 3){
				p1.nextAction = ACTION.NONE;
			}
			else{
				p1.nextAction = (ACTION) a;
				Debug.Log("Got an action from P1:" + p1.nextAction);
			}
		}
		else if(n.sender == p2.net){
			if(a < 0 || a > 3){
				p2.nextAction = ACTION.NONE;
			}
			else{
				p2.nextAction = (ACTION) a;
				Debug.Log("Got an action from P2:" + p2.nextAction);
			}
		}
		else{
			Debug.Log("Someone is sending actions who isn't playing yet...");
			Network.CloseConnection(n.sender, true);			
		}
	}

	[RPC]
	void chat(string s, NetworkMessageInfo n){
		if(!playing){
			Debug.Log("Someone is sending chat when a game isn't being played yet...");
			Network.CloseConnection(n.sender, true);			
			return;
		}
		if(n.sender == p1.net){
			Debug.Log("Got chat from P1:" + s);
		}
		else if(n.sender == p2.net){
			Debug.Log("Got chat from P2:" + s);
		}
		else{
			Debug.Log("Someone is sending chat who isn't playing yet...");
			Network.CloseConnection(n.sender, true);			
		}
	}

	void simulateFrame(){
		// Both states advance before any damage is worked out, so hits are judged on the new
		// states of both fighters at once.
		updateState(p1, p1Action);
		updateState(p2, p2Action);
		DAMAGE p1Damage = getDamage(p1);
		DAMAGE p2Damage = getDamage(p2);
		// Each call reads the target's state and writes only health and the dealer's hitMissed, so
		// the order of these two calls does not change the result.
		dealDamage(p1Damage, p2, p1);
		dealDamage(p2Damage, p1, p2);
	}

	void updateState(PlayerState p, ACTION a){
		switch(p.state){
		case STATE.NEUTRAL:
			runNeutral(p, a);
			break;
		case STATE.PUNCH:
			runPunch(p, a);
			break;
		case STATE.JUMP:
			runJump(p, a);
			break;
		case STATE.JUMP_PUNCH:
			runJumpPunch(p, a);
			break;
		case STATE.DUCK:
			runDuck(p, a);
			break;
		case STATE.DUCK_PUNCH:
			runDuckPunch(p, a);
			break;
		default:
			Debug.Log("Unsupported State: " + p.state);
			break;
		}
	}

	//Just punch, jump punch, and duck punch can deal damage
	DAMAGE getDamage(PlayerState p){
		if(p.state == STATE.PUNCH && p.idx == 0){
			return DAMAGE.MID;
		}
		if(p.state == STATE.JUMP_PUNCH && p.idx == 0){
			return DAMAGE.HIGH;
		}
		if(p.state == STATE.DUCK_PUNCH && p.idx == 0){
			return DAMAGE.LOW;
		}
		return DAMAGE.NONE;
	}
	/// <summary>
	/// HIGH misses only a duck on its first step, MID misses only a jump or duck on its first step,
	/// and LOW misses only a jump on its first step. Each hit costs 1 health, so a fresh 50 takes
	/// 50 hits.
	/// </summary>
	void dealDamage(DAMAGE d, PlayerState p, PlayerState dealer){
		if(d == DAMAGE.HIGH){
			if(p.state == STATE.NEUTRAL || p.state == STATE.PUNCH ||
			   p.state == STATE.JUMP || p.state == STATE.JUMP_PUNCH ||
			   (p.state == STATE.DUCK && p.idx != 0) || (p.state == STATE.DUCK_PUNCH && p.idx != 0)){
				p.health = p.health - 1;
				dealer.hitMissed = false;
			}
			else{
				dealer.hitMissed = true;
				Debug.Log("Jump punch MISSED!!!");
			}
		}
		else if(d == DAMAGE.MID){
			if(p.state == STATE.NEUTRAL || p.state == STATE.PUNCH ||
			   (p.state == STATE.JUMP && p.idx != 0) || (p.state == STATE.JUMP_PUNCH && p.idx != 0) ||
			   (p.state == STATE.DUCK && p.idx != 0) || (p.state == STATE.DUCK_PUNCH && p.idx != 0)){
				p.health = p.health - 1;
				dealer.hitMissed = false;
			}
			else{
				dealer.hitMissed = true;
				Debug.Log("Mid punch MISSED!!!");
			}
		}
		else if(d == DAMAGE.LOW){
			if(p.state == STATE.NEUTRAL || p.state == STATE.PUNCH ||
			   (p.state == STATE.JUMP && p.idx != 0) || (p.state == STATE.JUMP_PUNCH && p.idx != 0) ||
			   p.state == STATE.DUCK || p.state == STATE.DUCK_PUNCH){
				p.health = p.health - 1;
				dealer.hitMissed = false;
			}
			else{
				dealer.hitMissed = true;
				Debug.Log("Duck punch MISSED!!!");
			}
		}
	}

	//Get the corresponding state of an action
	STATE getStateFromAction(ACTION a){
		if(a == ACTION.NONE){
			return STATE.NEUTRAL;
		}
		else if(a == ACTION.PUNCH){
			return STATE.PUNCH;
		}
		else if(a == ACTION.JUMP){
			return STATE.JUMP;
		}
		else if(a == ACTION.DUCK){
			return STATE.DUCK;
		}
		else{
			Debug.Log("Can't get state: Unknown Action");
			return STATE.NEUTRAL;
		}
	}

	//Update the state of the player. Only neutral and punch should have a busy wait.
	//Every other state should have a fixed length of two frames to complete
	//Busy wait is allowed due to the designers not considering the possibility that 
	//a user might have consecutive actions. (punch, punch, punch) 
	//Punch and jump cannot be used for an unlimited amount of time.
	void runNeutral(PlayerState p, ACTION a){
		p.state = getStateFromAction(a);
		p.idx = 0;
	}
	void runPunch(PlayerState p, ACTION a){
		// hitMissed was set on the previous step when this punch was judged; a hit lets the next
		// action start now, while a miss adds two recovery steps.
		if(p.idx == 0){
			//Need to poll to see if we hit
			if(p.hitMissed){
				p.idx = p.idx + 1;
			}
			else{
				p.state = getStateFromAction(a);
				p.idx = 0;
			}
		}
		else if(p.idx == 1){//Need to let punch motion play out
			p.idx = p.idx + 1;
		}
		else{//After we have played out the motion, send the player to the next appropriate state.
			p.state = getStateFromAction(a);
			p.idx = 0;
		}
	}
	void runJump(PlayerState p, ACTION a){
		if(p.idx == 0){
			// A punch on the first jump step turns into a jump punch, whose damage step is idx 0
			// on the next state advance.
			if(a == ACTION.PUNCH){
				p.state = STATE.JUMP_PUNCH;
				p.idx = 0;
			}
			else{
				p.idx = p.idx + 1;
			}
		}
		else{
			p.state = getStateFromAction(a);
			p.idx = 0;
		}
	}
	void runJumpPunch(PlayerState p, ACTION a){
		// Damage was judged at idx 0, so the hit or miss check waits until idx 1.
		if(p.idx == 0){
			p.idx = p.idx + 1;
		}
		else if(p.idx == 1){
			//Need to poll to see if we hit
			if(p.hitMissed){
				p.idx = p.idx + 1;
			}
			else{
				p.state = getStateFromAction(a);
				p.idx = 0;
			}
		}
		else{//After we have played out the motion, send the player to the next appropriate state.
			p.state = getStateFromAction(a);
			p.idx = 0;
		}
	}
	void runDuck(PlayerState p, ACTION a){
		if(p.idx == 0){
			if(a == ACTION.PUNCH){
				p.state = STATE.DUCK_PUNCH;
				p.idx = 0;
			}
			else{
				p.idx = p.idx + 1;
			}
		}
		else{
			p.state = getStateFromAction(a);
			p.idx = 0;
		}
	}
	void runDuckPunch(PlayerState p, ACTION a){
		if(p.idx == 0){
			p.idx = p.idx + 1;
		}
		else if(p.idx == 1){
			//Need to poll to see if we hit
			if(p.hitMissed){
				p.idx = p.idx + 1;
			}
			else{
				p.state = getStateFromAction(a);
				p.idx = 0;
			}
		}
		else{//After we have played out the motion, send the player to the next appropriate state.
			p.state = getStateFromAction(a);
			p.idx = 0;
		}
	}
}
