// The cloud account actions on the cloud service stand-in, and EIGCResolver through the
// nslookup stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;
using Xunit;

public class CloudTests
{
	/// <summary>
	/// The account NewService registers, with the matching hash; tests change the name, hash or
	/// game in a copy of it to make the service refuse.
	/// </summary>
	static readonly UnigueUserID Alice = new UnigueUserID("alice", "hash-a", "game");

	static CloudServices NewService()
	{
		// Both resets come first, so the singleton handed back is a fresh service with no users,
		// links or provisioning left over from an earlier test.
		Engine.Reset();
		CloudServices.Reset();
		CloudServices cloud = CloudServices.GetInstance();
		cloud.AddUser("alice", "hash-a");
		return cloud;
	}

	// as the game runs a cloud action: one Update a frame until it is done
	static T Run<T>(T action) where T : DefaultCloudAction
	{
		// Update runs before each 0.1 s frame, for at most 200 frames (20 s of game time). The
		// action is returned whether done or not, so a caller can always read its status.
		for (int i = 0; i < 200 && !action.isDone; ++i)
		{
			action.Update();
			Engine.Frame(0.1f);
		}
		return action;
	}

	[Fact]
	public void EachActionSendsItsRequestAndHandsOverTheAnswer()
	{
		// With 0.3 s of latency each answer arrives a few frames after its request, so every
		// action has to keep polling across several Updates.
		NewService().latency = 0.3f;
		var answers = new List<string>();

		ProvisionEigcUser provision = Run(new ProvisionEigcUser(Alice, answers.Add, 5f));
		GetEigcData data = Run(new GetEigcData(Alice, answers.Add));
		IsEigcUserProvisioned query = Run(new IsEigcUserProvisioned(Alice, answers.Add));
		object[] handedBack = null;
		// The password action's callback gets its result plus the four values given at
		// construction, which are checked to come back unchanged and in order.
		GetEigcPassword password = Run(new GetEigcPassword(Alice, "hash-a", (json, key, user, realm, client) => handedBack = new object[] { json, key, user, realm, client },
			"\"nonce\":x", "game_alice", "eigc.localhost", new uLink.NetworkPlayer(7)));
		UnprovisionEigcUser unprovision = Run(new UnprovisionEigcUser(Alice, answers.Add));

		foreach (DefaultCloudAction a in new DefaultCloudAction[] { provision, data, query, password, unprovision })
			Assert.Equal(DefaultCloudAction.E_Status.Success, a.status);
		// Each of the other four OnDone callbacks appended its own result exactly once, in the
		// order the actions ran.
		Assert.Equal(new[] { provision.result, data.result, query.result, unprovision.result }, answers);
		Assert.Equal("game_alice", (string)JsonMapper.ToObject(data.result)["username"]);
		Assert.True((bool)JsonMapper.ToObject(query.result)["provisioned"]);
		Assert.False((bool)JsonMapper.ToObject(unprovision.result)["provisioned"]);
		Assert.Equal(new object[] { password.result, "\"nonce\":x", "game_alice", "eigc.localhost", new uLink.NetworkPlayer(7) }, handedBack);
		Assert.Equal(16, ((string)JsonMapper.ToObject(password.result)["password"]).Length);
	}

	[Fact]
	public void FailedActionsCallNoOnDone()
	{
		CloudServices cloud = NewService();
		bool called = false;
		StringWriter log = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(log); // EigcLog's lines tell which OnFailed ran

		GetEigcData unknown = Run(new GetEigcData(new UnigueUserID("bob", "hash-a", "game"), j => called = true));
		IsEigcUserProvisioned wrongHash = Run(new IsEigcUserProvisioned(new UnigueUserID("alice", "hash-b", "game"), j => called = true));
		GetEigcPassword wrongPassword = Run(new GetEigcPassword(Alice, "hash-b", (j, k, u, r, c) => called = true, "k", "u", "r", new uLink.NetworkPlayer(1)));
		cloud.latency = 3f;
		// A 3 s latency against a 1 s time-out means the action gives up first. The elapsed game
		// time asserted below shows it stopped about 1 s after starting, not when the answer came.
		float start = Time.time;
		ProvisionEigcUser slow = Run(new ProvisionEigcUser(Alice, j => called = true, 1f));
		// Restored before the asserts, so a failing assert still leaves the console writing to the
		// real output.
		Console.SetOut(console);

		Assert.False(called);
		// wrongPassword puts the right hash in the user but "hash-b" as the password hash, and
		// that alone gets the same refusal.
		Assert.Equal(new[] { "unknown user", "wrong password hash", "wrong password hash", "timeout" },
			new[] { unknown.failInfo, wrongHash.failInfo, wrongPassword.failInfo, slow.failInfo });
		Assert.All(new DefaultCloudAction[] { unknown, wrongHash, wrongPassword, slow }, a => Assert.Equal(DefaultCloudAction.E_Status.Failed, a.status));
		Assert.Null(slow.result);
		foreach (string action in new[] { "GetEigcData", "IsEigcUserProvisioned", "GetEigcPassword", "ProvisionEigcUser" })
			Assert.Contains(action + "::OnFailed()", log.ToString());
		Assert.InRange(Time.time - start, 1f, 1.5f);
	}

	[Fact]
	public void ProvisioningAndTheProvisionedQueryAgree()
	{
		NewService();
		// Same name and hash under another game; provisioning is kept per game, so this user stays
		// unprovisioned.
		UnigueUserID otherGame = new UnigueUserID("alice", "hash-a", "SG");
		Func<UnigueUserID, bool> provisioned = user => (bool)JsonMapper.ToObject(Run(new IsEigcUserProvisioned(user, j => {})).result)["provisioned"];

		Assert.False(provisioned(Alice));
		// Data of a user that was never provisioned is refused; after unprovisioning, the password
		// is refused the same way.
		Assert.Equal("not provisioned", Run(new GetEigcData(Alice, j => {})).failInfo);
		Assert.Equal(DefaultCloudAction.E_Status.Success, Run(new ProvisionEigcUser(Alice, j => {})).status);
		Assert.True(provisioned(Alice));
		Assert.False(provisioned(otherGame));
		Assert.Equal("already provisioned", Run(new ProvisionEigcUser(Alice, j => {})).failInfo);
		Assert.Equal(DefaultCloudAction.E_Status.Success, Run(new UnprovisionEigcUser(Alice, j => {})).status);
		Assert.False(provisioned(Alice));
		Assert.Equal("not provisioned", Run(new UnprovisionEigcUser(Alice, j => {})).failInfo);
		Assert.Equal("not provisioned", Run(new GetEigcPassword(Alice, "hash-a", (j, k, u, r, c) => {}, "k", "u", "r", new uLink.NetworkPlayer(1))).failInfo);
	}

	/// <summary>
	/// Skips the service: the operation comes back finished at once with an answer fixed at
	/// construction, so parsing of malformed text can be tested.
	/// </summary>
	class GetUserAnsweredWith : GetUserLinkedWithID
	{
		readonly string m_Answer;
		public GetUserAnsweredWith(string answer) : base(Alice, E_UserAcctKind.Facebook, "fb-1") { m_Answer = answer; }
		protected override CloudServices.AsyncOpResult GetCloudAsyncOp() { return new CloudServices.AsyncOpResult(true, m_Answer, 0f, null); }
	}

	[Fact]
	public void GetUserLinkedWithIDFindsTheLinkedUser()
	{
		CloudServices cloud = NewService();
		cloud.AddUser("bob", "hash-b");
		cloud.LinkID("alice", "FacebookID", "fb-1");
		cloud.LinkID("bob", "DeviceID", "dev-2");

		// The Facebook kind looks the id up among FacebookID links and Guest among DeviceID links,
		// as set up by LinkID above.
		Assert.Equal("alice", Run(new GetUserLinkedWithID(Alice, E_UserAcctKind.Facebook, "fb-1")).username);
		Assert.Equal("bob", Run(new GetUserLinkedWithID(Alice, E_UserAcctKind.Guest, "dev-2")).username);

		// In order: a Facebook id asked as a Guest device finds no one, a JSON array and a cut-off
		// object are not the expected object, and the Normal kind makes no request at all.
		var failures = new[] {
			Run(new GetUserLinkedWithID(Alice, E_UserAcctKind.Guest, "fb-1")),
			Run(new GetUserAnsweredWith("[1, 2]")),
			Run(new GetUserAnsweredWith("{userid")),
			Run(new GetUserLinkedWithID(Alice, E_UserAcctKind.Normal, "fb-1")),
		};
		Assert.Equal(new[] { "no username received", "invalid data format", "invalid data format", "no request made" }, Array.ConvertAll(failures, a => a.failInfo));
		Assert.All(failures, a => { Assert.Equal(DefaultCloudAction.E_Status.Failed, a.status); Assert.Null(a.username); });
	}

	// Puts a copy of the nslookup stand-in with these records first on PATH while the test runs.
	static void WithRecords(string records, Action test)
	{
		// A new directory per call keeps each run's records apart; the finally block restores PATH
		// and deletes the directory even when the test fails.
		string dir = Path.Combine(Path.GetTempPath(), "nslookup-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		File.Copy(Path.Combine(AppContext.BaseDirectory, "dns", "nslookup"), Path.Combine(dir, "nslookup"));
		File.WriteAllText(Path.Combine(dir, "records"), records);
		string path = Environment.GetEnvironmentVariable("PATH");
		Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
		try { test(); }
		finally
		{
			Environment.SetEnvironmentVariable("PATH", path);
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void ResolverBuildsServerUrisFromTheTxtRecord()
	{
		Engine.Reset();
		// nohost.test has no hostname, so there is no server to build a URI for.
		WithRecords("eigc.test \"basedn=.voice.test; prefixdn=sip:;hostname=a,b,c\"\n" +
			"nohost.test \"basedn=.voice.test;prefixdn=sip:\"\n", () =>
		{
			EIGCResolver resolver = new GameObject("resolver").AddComponent<EIGCResolver>();
			var uris = new[] { "sip:a.voice.test", "sip:b.voice.test", "sip:c.voice.test" };

			// Each URI is prefixdn + host + basedn, with hosts in the record's order, and spaces
			// after ';' don't matter. The call returns one of them and keeps all three in
			// EIGCServerURIs.
			Assert.Contains(resolver.ResolveEIGCServer("eigc.test"), uris);
			Assert.Equal(uris, resolver.EIGCServerURIs);
			Assert.Null(resolver.ResolveEIGCServer("nohost.test"));
			Assert.Null(resolver.ResolveEIGCServer("missing.test"));
			// A name shaped like an nslookup option, or one carrying a shell separator, yields
			// null just like an unknown name.
			Assert.Null(resolver.ResolveEIGCServer("-type=A"));
			Assert.Null(resolver.ResolveEIGCServer("eigc.test;ls"));

			EIGCResolver async = new GameObject("async").AddComponent<EIGCResolver>();
			// Returns true at once and fills EIGCServerURIs later; the differently cased name
			// still reaches the eigc.test record.
			Assert.True(async.ResolveEIGCServerAsync("EIGC.test"));
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			// Frames keep running while waiting, for at most 30 s of real time, so the answer can
			// reach the component.
			while (clock.Elapsed.TotalSeconds < 30 && async.EIGCServerURIs.Count == 0)
			{
				Engine.Frame(0.02f);
				System.Threading.Thread.Sleep(10);
			}
			Assert.Equal(uris, async.EIGCServerURIs);
		});
	}
}
