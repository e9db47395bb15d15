// Drives the server through the host with typed commands, as a user does, and reads what it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Checks the server only through what it prints: run feeds typed commands to Host.run and captures
/// the console as lines. fight builds the usual opening of two connects and one frame, turns each
/// step's presses into send commands followed by a nine-frame wait, and keeps only the P1 and P2
/// state lines. after cuts a capture to start at a given line, so a test can assert the exact order
/// of what follows an event. Each [Fact] asserts exact lines, so any change to the server's wording
/// or output order shows up here.
/// </summary>
public class ServerTests {
	private static string[] run(params string[] commands){
		StringWriter output = new StringWriter();
		// Output is redirected before Host.run so that the Start message's line is captured too.
		Console.SetOut(output);
		Host.run(new StringReader(string.Join("\n", commands)));
		// Splitting on '\n' with empty entries removed drops the trailing newline's empty piece.
		return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
	}

	// Pairs two players, then each step's presses ("1:3 2:2" is P1 PUNCH, P2 JUMP) are sent and
	// the step runs; returns the P1 and P2 lines logged at each step.
	private static string[] fight(params string[] steps){
		// "wait 0.125" is one frame (0.125 * 8 rounds to 1), enough for the server to pair the
		// first two players.
		List<string> commands = new List<string>{ "connect", "connect", "wait 0.125" };
		foreach(string step in steps){
			foreach(string press in step.Split(' ', StringSplitOptions.RemoveEmptyEntries)){
				// A press "1:3" becomes "1 3", then "1 keyPress 3", so the command is "send 1
				// keyPress 3"; Insert(1) relies on the player number being one digit.
				commands.Add("send " + press.Replace(':', ' ').Insert(1, " keyPress"));
			}
			// 1.125 s is nine frames, so exactly one step runs after each step's presses are sent.
			commands.Add("wait 1.125");
		}
		return run(commands.ToArray()).Where(l => l.StartsWith("P1{") || l.StartsWith("P2{")).ToArray();
	}

	private static string[] after(string[] lines, string line){
		// The matched line is kept as the first element; if it never appears, the result is empty
		// and the test's Equal fails.
		return lines.SkipWhile(l => l != line).ToArray();
	}

	[Fact]
	public void startOpensTheServer(){
		Assert.Equal(new[]{ "server on port 21125, 20 connections" }, run());
	}

	[Fact]
	public void connectingPlayersAreToldTheirPlaceInLine(){
		// Skip(1) drops the line that Start prints.
		Assert.Equal(new[]{ "to 1: placeInLine(1)", "to 2: placeInLine(2)", "to 3: placeInLine(3)" }, run("connect", "connect", "connect").Skip(1));
	}

	[Fact]
	public void firstTwoArePairedAndTheOthersToldTheirNewPlaces(){
		string[] lines = run("connect", "connect", "connect", "connect", "wait 1.25");
		// Skip(5) passes the Start line and the four placeInLine lines sent on connect.
		Assert.Equal(new[]{ "to 3: placeInLine(1)", "to 4: placeInLine(2)", "Starting Game!" }, lines.Skip(5).Take(3));
		Assert.Contains("to 1: updateState(0, 50, 0, 0, 0, 50, 0, 0)", lines);
		Assert.Contains("to 2: updateState(0, 50, 0, 0, 0, 50, 0, 0)", lines);
	}

	[Fact]
	public void keyPressSetsTheNextActionAndStrangersAreClosed(){
		string[] lines = run("connect", "connect", "connect", "wait 0.125", "send 1 keyPress 2", "send 1 keyPress 3", "send 2 keyPress 3", "send 2 keyPress 7", "send 3 keyPress 1", "wait 1.125");
		Assert.Contains("Got an action from P1:PUNCH", lines);
		Assert.Equal(new[]{ "Someone is sending actions who isn't playing yet...", "closed 3", "A player in the waiting queue disconnected..." }, after(lines, "Someone is sending actions who isn't playing yet...").Take(3));
		Assert.Contains("P1{Action:PUNCH State:PUNCH Index:0 Health:50}", lines);
		Assert.Contains("P2{Action:NONE State:NEUTRAL Index:0 Health:49}", lines);
	}

	[Fact]
	public void chatIsLoggedWithItsSenderAndStrangersAreClosed(){
		string[] lines = run("connect", "connect", "connect", "wait 0.125", "send 2 chat good game", "send 3 chat hi");
		Assert.Equal(new[]{ "Got chat from P2:good game", "Someone is sending chat who isn't playing yet...", "closed 3" }, after(lines, "Got chat from P2:good game").Take(3));
	}

	[Fact]
	public void sendersWhileNoMatchIsOnAreClosedOnce(){
		string[] lines = run("connect", "connect", "send 1 keyPress 2", "send 2 chat hi");
		Assert.Equal(new[]{ "Someone is sending actions when a game isn't being played yet...", "closed 1", "A player in the waiting queue disconnected...",
			"Someone is sending chat when a game isn't being played yet...", "closed 2", "A player in the waiting queue disconnected..." }, lines.Skip(3));
	}

	[Fact]
	public void aStepSendsEachPlayerItsOwnFieldsFirst(){
		// Eight frames (wait 1) must not yet produce a step, which pins the step at the ninth
		// frame.
		string[] lines = run("connect", "connect", "wait 0.125", "send 1 keyPress 3", "wait 1");
		Assert.DoesNotContain(lines, l => l.Contains("updateState"));
		lines = run("connect", "connect", "wait 0.125", "send 1 keyPress 3", "wait 1.125");
		// Skip(5) passes the opening lines, so the list begins at the first step's output.
		Assert.Equal(new[]{ "to 1: updateState(3, 50, 5, 0, 0, 49, 0, 0)", "to 2: updateState(0, 49, 0, 0, 3, 50, 5, 0)", ".", ".", ".", "Time:1.125",
			"P1{Action:PUNCH State:PUNCH Index:0 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:49}" }, lines.Skip(5));
	}

	[Fact]
	public void dropsLeaveTheLineOrEndTheMatch(){
		string[] lines = run("connect", "connect", "connect", "drop 3", "connect", "connect", "wait 0.125", "wait 1", "drop 1", "wait 0.125");
		// lines[4] follows the Start line and the three placeInLine lines, so the drop is logged
		// right after them.
		Assert.Equal("A player in the waiting queue disconnected...", lines[4]);
		Assert.Contains("to 4: placeInLine(1)", lines);
		// after returns everything to the end, so nothing may be printed after "closed 2".
		Assert.Equal(new[]{ "P1 disconnected....ending game", "Game Over", "Draw", "closed 2" }, after(lines, "P1 disconnected....ending game"));
	}

	[Fact]
	public void matchEndsOnAKnockoutOrAfter240SecondsAndTheNextTwoArePaired(){
		List<string> commands = new List<string>{ "connect", "connect", "connect", "connect", "wait 0.125" };
		// Fifty punches, one a step, take P2 from 50 health to 0.
		for(int i = 0; i < 50; i++){
			commands.Add("send 1 keyPress 3");
			commands.Add("wait 1.125");
		}
		// Eleven more frames leave room for the knockout to be logged.
		commands.Add("wait 1.375");
		string[] lines = run(commands.ToArray());
		Assert.Contains("P2{Action:NONE State:NEUTRAL Index:0 Health:0}", lines);
		Assert.Equal(new[]{ "Game Over", "P1 wins!", "closed 1", "closed 2", "Starting Game!", "to 3: updateState(0, 50, 0, 0, 0, 50, 0, 0)" }, after(lines, "Game Over").Take(6));
		// 240.125 s is 1921 frames and must not end the match; 240.25 s is 1922 frames and must
		// end it, so these two runs bracket the time limit by one frame.
		lines = run("connect", "connect", "wait 240.125");
		Assert.DoesNotContain("Game Over", lines);
		lines = run("connect", "connect", "wait 240.25");
		Assert.Equal(new[]{ "Game Over", "Draw", "closed 1", "closed 2" }, after(lines, "Game Over"));
	}

	[Fact]
	public void clientSideMessagesAreNotExpected(){
		// Skip(2) passes the Start line and the placeInLine line; send accepts these names only
		// because the server defines them as [RPC] methods, with eight int arguments for
		// updateState.
		Assert.Equal(new[]{ "The server shouldn't get this message", "The server shouldn't receive state..." }, run("connect", "send 1 placeInLine 1", "send 1 updateState 0 0 0 0 0 0 0 0").Skip(2));
	}

	[Fact]
	public void punchThatMissesAJumpOnItsFirstStepRecoversForTwoSteps(){
		Assert.Equal(new[]{
			"P1{Action:JUMP State:JUMP Index:0 Health:50}", "P2{Action:PUNCH State:PUNCH Index:0 Health:50}",
			"P1{Action:NONE State:JUMP Index:1 Health:50}", "P2{Action:PUNCH State:PUNCH Index:1 Health:50}",
			"P1{Action:NONE State:NEUTRAL Index:0 Health:50}", "P2{Action:PUNCH State:PUNCH Index:2 Health:50}",
			"P1{Action:NONE State:NEUTRAL Index:0 Health:49}", "P2{Action:PUNCH State:PUNCH Index:0 Health:50}" }, fight("1:2 2:3", "2:3", "2:3", "2:3"));
	}

	[Fact]
	public void jumpPunchHitsAStandingPlayerAndMissesADuckOnItsFirstStep(){
		Assert.Equal(new[]{
			"P1{Action:JUMP State:JUMP Index:0 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:50}",
			"P1{Action:PUNCH State:JUMP_PUNCH Index:0 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:49}",
			"P1{Action:NONE State:JUMP_PUNCH Index:1 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:49}",
			"P1{Action:JUMP State:JUMP Index:0 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:49}",
			"P1{Action:PUNCH State:JUMP_PUNCH Index:0 Health:50}", "P2{Action:DUCK State:DUCK Index:0 Health:49}" }, fight("1:2", "1:3", "", "1:2", "1:3 2:1"));
	}

	[Fact]
	public void duckPunchThatMissesAJumpOnItsFirstStepRecoversForTwoSteps(){
		Assert.Equal(new[]{
			"P1{Action:DUCK State:DUCK Index:0 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:50}",
			"P1{Action:PUNCH State:DUCK_PUNCH Index:0 Health:50}", "P2{Action:JUMP State:JUMP Index:0 Health:50}",
			"P1{Action:NONE State:DUCK_PUNCH Index:1 Health:50}", "P2{Action:NONE State:JUMP Index:1 Health:50}",
			"P1{Action:NONE State:DUCK_PUNCH Index:2 Health:50}", "P2{Action:NONE State:NEUTRAL Index:0 Health:50}" }, fight("1:1", "1:3 2:2", "", ""));
	}
}
