// The client utilities: purchase journals, hashes, the Facebook wrapper over the Prime31
// stand-in, DataLogger, CubeRotator and FinalBoss.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

public class UtilitiesTests
{
	[Fact]
	public void PurchaseJournalKeepsPendingPurchasesAcrossARestart()
	{
		Engine.Reset();
		// Clearing the count key makes the journal start empty; the "test.purch#" prefix keeps
		// these keys apart from others.
		PlayerPrefs.DeleteKey("test.purch#numPendingInAppPurchases");
		InAppPurchaseJournal journal = new InAppPurchaseJournal("test.purch#");
		journal.Init();
		journal.AddPendingPurchase("first");
		journal.AddPendingPurchase("second");
		journal.AddRecoverdPendingPurchase("recovered");

		// Reload plus a new journal stands for a restart, so only what the journal wrote through
		// PlayerPrefs comes back.
		PlayerPrefs.Reload();
		InAppPurchaseJournal restarted = new InAppPurchaseJournal("test.purch#");
		restarted.Init();
		// Pending purchases come back newest first, with recovered ones after them: second, first,
		// recovered.
		Assert.Equal(new[] { "second", "first", "recovered" }, Enumerable.Range(0, restarted.NumPendingPurchases()).Select(restarted.GetPendingPurchaseInfo));
		// Deleting index 1 ("first") leaves two entries, and the key at index 2 is gone after the
		// next restart.
		Assert.True(restarted.DeletePendingPurchase(1));

		PlayerPrefs.Reload();
		restarted = new InAppPurchaseJournal("test.purch#");
		restarted.Init();
		Assert.Equal(2, restarted.NumPendingPurchases());
		Assert.Equal("recovered", restarted.GetPendingPurchaseInfo(1));
		Assert.False(PlayerPrefs.HasKey("test.purch#2"));
	}

	/// <summary>
	/// Reloads PlayerPrefs and builds and inits a new journal, so each call sees only persisted
	/// state.
	/// </summary>
	static InAppTransactionJournal RestartedTransactionJournal()
	{
		PlayerPrefs.Reload();
		InAppTransactionJournal journal = new InAppTransactionJournal();
		journal.Init();
		return journal;
	}

	[Fact]
	public void TransactionJournalKeepsTheLast100IdsAcrossARestart()
	{
		Engine.Reset();
		// Clears the count and the last record index so the stored ring of ids starts empty.
		PlayerPrefs.DeleteKey("inAppTrans#numCompletedInAppTransactions");
		PlayerPrefs.DeleteKey("inAppTrans#lastRecIdx");
		PlayerPrefs.Save();
		InAppTransactionJournal journal = RestartedTransactionJournal();
		journal.AddCompleteTransaction("GPA.0");

		journal = RestartedTransactionJournal();
		Assert.True(journal.Contains("GPA.0"));
		// Empty and null ids are never reported as contained.
		Assert.False(journal.Contains(""));
		Assert.False(journal.Contains(null));
		Assert.Equal(1, journal.NumCompleteTransactions());

		// Together with GPA.0 this makes 101 ids, so the oldest one, GPA.0, is dropped: the
		// journal keeps at most 100.
		for (int i = 1; i <= 100; ++i)
			Assert.True(journal.AddCompleteTransaction("GPA." + i));
		Assert.True(journal.AddCompleteTransaction("GPA.50")); // already there: nothing overwritten

		journal = RestartedTransactionJournal();
		Assert.False(journal.Contains("GPA.0"));
		Assert.True(journal.Contains("GPA.1"));
		Assert.True(journal.Contains("GPA.100"));
		Assert.Equal(100, journal.NumCompleteTransactions());
	}

	[Fact]
	public void HashesGiveTheirPinnedValues()
	{
		// pinned values: python3 hashlib on the steps in Md5Maker's comments
		Md5Maker md5 = new Md5Maker();
		// Quoted and unquoted fields give the same hash, and fields past the fifth do not change
		// it.
		Assert.Equal("88cf0744e80983831176ce7a889973a2", md5.CalculateAutorizationHash("\"abc\":def:\"ghi\":jkl:mno:extra", "alice", "secret", "eigc.localhost"));
		Assert.Equal("88cf0744e80983831176ce7a889973a2", md5.CalculateAutorizationHash("abc:def:ghi:jkl:mno", "alice", "secret", "eigc.localhost"));
		Assert.Equal("2033a0c61fd5a0083a8e3ee95c07381c", md5.CalculateAutorizationHash("\"x\":y", "alice", "secret", "eigc.localhost"));

		// pinned values: a python3 port of SecretHash with C#'s 64-bit long arithmetic
		var hash = typeof(Md5Maker).Assembly.GetType("SecretHash").GetMethod("Hash");
		// SecretHash is found by reflection in Md5Maker's assembly and invoked as a static method
		// over the ASCII bytes of the string.
		Func<string, long> secretHash = s => (long)hash.Invoke(null, new object[] { Encoding.ASCII.GetBytes(s) });
		Assert.Equal(1188787352346006850L, secretHash("abc"));
		// "abc" and "cba" hash differently, so byte order matters.
		Assert.Equal(-4158711027295322864L, secretHash("cba"));
		Assert.Equal(4305571294645075510L, secretHash("GPA.1234-5678-9012-34567"));
	}

	[Fact]
	public void FacebookWrapperLogsInAndReauthorizesThroughThePlugin()
	{
		Engine.Reset();
		FacebookAndroid.logout();
		Assert.False(FacebookWrapper.IsLoggedIn());
		var answers = new List<string>();

		FacebookWrapper.Init("app-1");
		// A second Init is ignored, and AppID keeps the first value.
		FacebookWrapper.Init("app-2");
		Assert.Equal("app-1", FacebookWrapper.AppID);
		Assert.False(FacebookWrapper.IsLoggedIn());
		FacebookWrapper.LogIn(new[] { "email" }, (error, result) => answers.Add("login 1: " + error));
		// Two log-ins are queued before one frame. Only the first permission set is granted, yet
		// both callbacks report an empty error.
		FacebookWrapper.LogIn(new[] { "user_friends" }, (error, result) => answers.Add("login 2: " + error));
		Engine.Frame(0.1f);
		Assert.True(FacebookWrapper.IsLoggedIn());
		Assert.Equal(new object[] { "email" }, FacebookAndroid.getSessionPermissions());

		FacebookWrapper.ReauthorizateToRead(new[] { "user_friends" }, (error, result) => answers.Add("read: " + error));
		Engine.Frame(0.1f);
		FacebookWrapper.ReauthorizateToWrite(new[] { "publish_actions" }, (error, result) => answers.Add("write: " + error));
		Engine.Frame(0.1f);
		// A read reauthorization asking for "publish_stream" is refused with a non-null error and
		// adds no permission.
		FacebookWrapper.ReauthorizateToRead(new[] { "publish_stream" }, (error, result) => answers.Add("refused: " + (error != null)));
		Engine.Frame(0.1f);
		Assert.Equal(new object[] { "email", "user_friends", "publish_actions" }, FacebookAndroid.getSessionPermissions());

		FacebookWrapper.LogIn(new[] { "email" }, (error, result) => answers.Add("login 3: " + error));
		// Logging out before the frame ends the pending log-in, whose callback gets the internal
		// LogOut error.
		FacebookWrapper.LogOut();
		Engine.Frame(0.1f);
		Assert.False(FacebookWrapper.IsLoggedIn());
		Assert.Equal(new[] { "login 1: ", "login 2: ", "read: ", "write: ", "refused: True", "login 3: Internal: Application called 'LogOut'!" }, answers);
		FacebookWrapper.Done();
	}

	[Fact]
	public void FacebookWrapperPostsAndRequestsThroughThePlugin()
	{
		Engine.Reset();
		FacebookWrapper.Init("app-1");
		FacebookWrapper.LogIn(new[] { "email" }, (error, result) => {});
		Engine.Frame(0.1f);
		var results = new List<Dictionary<string, object>>();
		System.Action<string, object> collect = (error, result) => results.Add((Dictionary<string, object>)result);
		string dialogUrl = null;
		System.Action<string> dialog = url => dialogUrl = url;
		// The handler is removed again after the frame so that it outlives neither this test nor
		// its locals.
		FacebookManager.dialogCompletedWithUrlEvent += dialog;

		FacebookWrapper.PostMessage(new string('m', 500), collect);
		FacebookWrapper.PostImage("pic", new byte[] { 1, 2, 3 }, collect);
		FacebookWrapper.GraphRequest("me", collect);
		FacebookWrapper.ShowPostMessageDialog("http://localhost/", "Dead Zone", "caption", "http://localhost/a.png");
		Engine.Frame(0.1f);
		FacebookManager.dialogCompletedWithUrlEvent -= dialog;
		FacebookWrapper.Done();

		Assert.Equal(new[] { "me/feed POST", "me/photos POST", "me GET" }, results.Select(r => r["path"] + " " + r["method"]));
		// The 500-character message is cut to 420 characters.
		Assert.Equal(420, ((string)results[0]["message"]).Length);
		Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])results[1]["picture"]);
		// The dialog link comes back URL-encoded inside the success URL.
		Assert.StartsWith("fbconnect://success?dialog=stream.publish&link=http%3A%2F%2Flocalhost%2F", dialogUrl);
	}

	[Fact]
	public void DataLoggerPrintsNestedContainers()
	{
		Engine.Reset();
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		// The console is redirected to capture DataLogger's output and is restored in finally even
		// if Log throws.
		Console.SetOut(output);
		try { DataLogger.Log(new ArrayList { 1, new Hashtable { { "k", "v" } }, new List<int> { 5, 6 } }, ">"); }
		finally { Console.SetOut(console); }

		// Each container prints its kind and count. List entries print as " - index ... value" and
		// hashtable entries as " - key : value". Nested entries are indented four more spaces, and
		// each line ends with a space before the newline.
		Assert.Contains(">array-list [3] \n" +
			"> - 0 ... 1 \n" +
			"> - 1 ... hash-table [1] \n" +
			">     - k : v \n" +
			"> - 2 ... list-iface [2] \n" +
			">     - 0 ... 5 \n" +
			">     - 1 ... 6 \n", output.ToString());
	}

	[Fact]
	public void CubeRotatorTurnsAtItsSpeedUntilToggled()
	{
		Engine.Reset();
		CubeRotator rotator = new GameObject("cube").AddComponent<CubeRotator>();
		rotator.speed = 30;
		// 4 frames × 0.5 s at 30 degrees per second gives 60 degrees around z.
		for (int i = 0; i < 4; ++i)
			Engine.Frame(0.5f);
		Assert.Equal(60f, rotator.transform.localEulerAngles.z, 3);

		// While paused a frame adds nothing; after resuming, 0.5 s adds 15, giving 75.
		rotator.togglePauseRotation();
		Engine.Frame(0.5f);
		Assert.Equal(60f, rotator.transform.localEulerAngles.z, 3);
		rotator.togglePauseRotation();
		Engine.Frame(0.5f);
		Assert.Equal(75f, rotator.transform.localEulerAngles.z, 3);
	}

	[Fact]
	public void FinalBossBringsItsRequiredComponents()
	{
		Engine.Reset();
		GameObject boss = new GameObject("boss");
		// Adding FinalBoss alone must bring an Animation and an AudioSource with it.
		boss.AddComponent<FinalBoss>();
		Assert.NotNull(boss.GetComponent<Animation>());
		Assert.NotNull(boss.GetComponent<AudioSource>());
	}
}
