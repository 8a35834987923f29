/*
 * Tests the voice chat options page. It covers how premium status locks and unlocks the controls,
 * how switches and sliders write into GuiOptions and reach the voice engine, the calibration run
 * by the test-voice button, and what Hide removes. Each test calls Reset first, so the page starts
 * from default options, no premium and no stored calibration flag. Page finds or creates the page
 * component. C looks up a control in that page's layout by name. Disabled reads the disabled flags
 * of the five controls in a fixed order, so assertions can compare them as one array.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class OptionsTests
{
	/// <summary>
	/// Names of the controls in the page layout. Disabled reads them in the order Enable, Mute,
	/// Input, Output, TestVoice, which every five-element assertion below follows.
	/// </summary>
	const string Enable = "Enable_Switch", Mute = "MuteInput_Switch", Input = "InputVolume_Slider", Output = "OutputVolume_Slider";
	const string TestVoice = "TestVoice_Button", Hint = "Hint_Label", Lock = "Lock_Label";

	/// <summary>A new scene with options at their defaults, no premium, never calibrated.</summary>
	static void Reset()
	{
		// VoiceTest.Reset runs first because it resets the engine and the stored voice options;
		// the premium flag, user name and calibration keys are set after it.
		VoiceTest.Reset();
		CloudUser.instance.SetPremiumAccountActive(false);
		CloudUser.instance.userName = Scenes.ClientUserName;
		GuiFrontendIngame.IsVisible = false;
		// The calibration flag is stored per user under
		// "<user>.GuiPageOptionsVoiceChat.Calibrated". Both users these tests use are cleared, so
		// a calibration left by an earlier test cannot skip the first-calibration path.
		foreach (string user in new[] { Scenes.ClientUserName, "player2" })
			PlayerPrefs.DeleteKey(user + ".GuiPageOptionsVoiceChat.Calibrated");
	}

	/// <summary>
	/// Reuses an existing GameObject and component of that name, so repeated calls in one scene
	/// return the same page. A different name gives a second, independent page on the same stored
	/// options.
	/// </summary>
	static GuiPageOptionsVoiceChat Page(string name = "OptionsVoiceChat")
	{
		GameObject go = GameObject.Find(name) ?? new GameObject(name);
		return go.GetComponent<GuiPageOptionsVoiceChat>() ?? go.AddComponent<GuiPageOptionsVoiceChat>();
	}

	static T C<T>(GuiScreen page, string name) where T : GUIBase_Control, new()
	{
		return GuiBaseUtils.GetControl<T>(page.Layout, name, true);
	}

	/// <summary>
	/// Returns IsDisabled for Enable, Mute, the input slider, the output slider and TestVoice, in
	/// that order.
	/// </summary>
	static bool[] Disabled(GuiScreen page)
	{
		return new GUIBase_Control[] { C<GUIBase_Switch>(page, Enable), C<GUIBase_Switch>(page, Mute), C<GUIBase_Slider>(page, Input),
			C<GUIBase_Slider>(page, Output), C<GUIBase_Button>(page, TestVoice) }.Select(c => c.IsDisabled).ToArray();
	}

	[Fact]
	public void WithoutPremium_AllLocked_PremiumUnlocksPerOptions()
	{
		Reset();
		// the Host's client scene: voice chat switched off (all that no premium allows), the locked page, a quit
		Scenes.BuildClientScene(true);
		// The recorder logs and then forwards each event to the real listener, so recording does
		// not change behaviour. An empty log afterwards shows that voice chat never started
		// without premium.
		VoiceRecorder session = new VoiceRecorder { next = EigcSessionListenerImpl.Instance };
		VoiceChatManager.Instance.SessionListener = session;
		// Runs at most 10 frames and stops as soon as the scene asks to quit.
		for (int i = 0; i < 10 && !Engine.QuitRequested; i++)
			Engine.Frame(VoiceTest.Frame);
		Assert.True(Engine.QuitRequested);
		Assert.Empty(session.Log);
		Assert.Contains("Lock_Label", GUILayout.Labels);

		// Second half: voice chat is stored as on, but there is still no premium.
		Reset();
		GuiOptions.eigcEnable = true;
		VoiceTest.ClientScene(false);
		GuiPageOptionsVoiceChat page = Page();
		page.Show();
		Engine.Frame(VoiceTest.Frame);

		// Without premium every control is disabled even though eigcEnable is true. Slide
		// returning false shows that the slider refuses input.
		Assert.Equal(new[] { true, true, true, true, true }, Disabled(page));
		Assert.False(C<GUIBase_Slider>(page, Input).Slide(1));
		// The pair is hint visibility, then lock visibility.
		Assert.Equal(new[] { false, true }, new[] { C<GUIBase_Label>(page, Hint).Widget.Visible, C<GUIBase_Label>(page, Lock).Widget.Visible });
		Assert.Contains("Lock_Label", GUILayout.Labels);

		// The page unlocks without another Show, so it must listen for premium changes while it is
		// shown; the Hide test checks that it stops listening.
		CloudUser.instance.SetPremiumAccountActive(true);
		// the enable switch can be used while voice chat exists
		Assert.Equal(new[] { false, false, false, false, false }, Disabled(page));
		Assert.Equal(new[] { true, false }, new[] { C<GUIBase_Label>(page, Hint).Widget.Visible, C<GUIBase_Label>(page, Lock).Widget.Visible });
		Assert.Equal(TextDatabase.instance[2010045], C<GUIBase_Label>(page, Hint).Text);
	}

	[Fact]
	public void Switches_StoreOptions_VoiceChatStartsWithThem()
	{
		Reset();
		CloudUser.instance.SetPremiumAccountActive(true);
		GuiPageOptionsVoiceChat page = Page();        // no voice chat in this scene
		page.Show();
		// Premium but no voice chat in the scene: only the enable switch can be used.
		Assert.Equal(new[] { false, true, true, true, true }, Disabled(page));
		// Toggle returns true when the switch accepts the change. Switching on stores eigcEnable
		// and enables the other controls.
		Assert.True(C<GUIBase_Switch>(page, Enable).Toggle());
		Assert.True(GuiOptions.eigcEnable);
		Assert.Equal(new[] { false, false, false, false, false }, Disabled(page));
		Assert.True(C<GUIBase_Switch>(page, Mute).Toggle());
		Assert.True(GuiOptions.eigcMicrophoneMute);
		// With the microphone muted the test-voice button stays disabled and the hint is empty.
		Assert.True(C<GUIBase_Button>(page, TestVoice).IsDisabled);
		Assert.Equal("", C<GUIBase_Label>(page, Hint).Text);

		// Input maps to 70 + 40·v and output to 90 + 40·v. So 0.25 later gives input level 80, and
		// 0.75 gives output level 120.
		C<GUIBase_Slider>(page, Input).Slide(0.25f);
		C<GUIBase_Slider>(page, Output).Slide(0.75f);

		// the Host's client scene starts voice chat, which takes the stored mute and volumes
		Engine.Reset();
		// The stored options must outlive Engine.Reset, which the assertions below rely on.
		Scenes.BuildClientScene(true);
		MiveVan.Client engine = MiveVan.Client.Instance;
		// Waits at most 10 frames for voice chat to connect.
		for (int i = 0; i < 10 && VoiceChatManager.Instance.IsConnected == false; i++)
			Engine.Frame(VoiceTest.Frame);
		// Fetched again because the new scene holds a new page object.
		page = Page();
		Assert.True(C<GUIBase_Switch>(page, Mute).Value);
		// Mute true and levels 80 and 120, from the slider values 0.25 and 0.75 stored before the
		// reset.
		Assert.Equal(new object[] { true, 80, 120 }, new object[] { engine.GetActiveInputDevice().IsMuted, engine.GetActiveInputDevice().Level, engine.GetActiveOutputDevice().Level });
		// Toggling mute while connected changes both the stored option and the live input device.
		C<GUIBase_Switch>(page, Mute).Toggle();
		Assert.False(GuiOptions.eigcMicrophoneMute);
		Assert.False(engine.GetActiveInputDevice().IsMuted);
	}

	[Fact]
	public void Sliders_MapToInputAndOutputLevels()
	{
		Reset();
		GuiOptions.eigcEnable = true;
		CloudUser.instance.SetPremiumAccountActive(true);
		VoiceTest.ClientScene(false);
		GuiPageOptionsVoiceChat page = Page();
		page.Show();
		MiveVan.Client engine = MiveVan.Client.Instance;
		// For each v both sliders are moved, then the input and output levels are read in pairs.
		int[] levels = new[] { 0f, 0.5f, 1f }.SelectMany(v => {
			C<GUIBase_Slider>(page, Input).Slide(v);
			C<GUIBase_Slider>(page, Output).Slide(v);
			return new[] { engine.GetActiveInputDevice().Level, engine.GetActiveOutputDevice().Level };
		}).ToArray();
		// Input = 70 + 40·v and output = 90 + 40·v: 0 gives 70/90, 0.5 gives 90/110 and 1 gives
		// 110/130.
		Assert.Equal(new[] { 70, 90, 90, 110, 110, 130 }, levels);
		Assert.Equal(1f, GuiOptions.eigcOutputVolume);
	}

	[Fact]
	public void TestVoice_Calibrates_AndEnablingCalibratesOncePerUser()
	{
		Reset();
		GuiOptions.eigcEnable = true;
		CloudUser.instance.SetPremiumAccountActive(true);
		// Voice chat is started first so that Show finds it connected. The log is cleared so that
		// only calibration messages are counted.
		VoiceMessages messages = VoiceTest.ClientScene(true);
		messages.Log.Clear();
		GuiPageOptionsVoiceChat page = Page();
		page.Show();                                    // voice chat enabled and connected: first calibration
		Engine.Frame(VoiceTest.Frame);
		// While calibration runs the button is disabled and a press is refused.
		Assert.True(C<GUIBase_Button>(page, TestVoice).IsDisabled);
		Assert.False(C<GUIBase_Button>(page, TestVoice).Press());
		// Calibration mutes receive and then transmit on conferences 2, 3 and 1, in that order.
		Assert.Equal(new[] { "RxMuted 2", "TxMuted 2", "RxMuted 3", "TxMuted 3", "RxMuted 1", "TxMuted 1" }, messages.Log);

		// 5 s of recording in the engine (real time), 6 s of waiting in the game
		for (int i = 0; i < 65 && C<GUIBase_Button>(page, TestVoice).IsDisabled; i++)
		{
			// The engine records in real time while Engine.Frame only advances game time, so each
			// step sleeps as well. The loop allows up to 65 × 0.1 s.
			Thread.Sleep(100);
			Engine.Frame(0.1f);
		}
		// One more frame lets the page apply the calibration result.
		Engine.Frame(VoiceTest.Frame);
		// the built-in microphone reaches the target voice level at input level 100: slider 0.75
		Assert.Equal(100, MiveVan.Client.Instance.GetActiveInputDevice().Level);
		// Input level 100 maps back through (100 − 70) / 40 to slider 0.75.
		Assert.Equal(0.75f, GuiOptions.eigcInputVolume);
		Assert.Equal(0.75f, C<GUIBase_Slider>(page, Input).Value);
		Assert.False(C<GUIBase_Button>(page, TestVoice).IsDisabled);
		// After the six mute messages come the matching six unmute messages, in the same
		// conference order.
		Assert.Equal(new[] { "RxUnmuted 2", "TxUnmuted 2", "RxUnmuted 3", "TxUnmuted 3", "RxUnmuted 1", "TxUnmuted 1" }, messages.Log.Skip(6));

		// A second page for the same user finds the calibration flag already stored.
		GuiPageOptionsVoiceChat again = Page("OptionsAgain");
		again.Show();                                   // same user: no second calibration
		Assert.False(C<GUIBase_Button>(again, TestVoice).IsDisabled);
		// Pressing the button starts a calibration by hand.
		Assert.True(C<GUIBase_Button>(again, TestVoice).Press());
		Assert.True(C<GUIBase_Button>(again, TestVoice).IsDisabled);

		// A user with no stored calibration flag, with voice chat switched off.
		CloudUser.instance.userName = "player2";
		GuiOptions.eigcEnable = false;
		GuiPageOptionsVoiceChat other = Page("OptionsOtherUser");
		other.Show();
		Assert.True(C<GUIBase_Switch>(other, Enable).Toggle());   // switched on by the player: this user's first calibration
		Assert.True(C<GUIBase_Button>(other, TestVoice).IsDisabled);
	}

	[Fact]
	public void Hide_UnregistersDelegatesAndPremiumHandler()
	{
		Reset();
		VoiceTest.ClientScene(false);
		GuiPageOptionsVoiceChat page = Page();
		page.Show();
		// Hide must remove the control delegates and the premium handler.
		page.Hide();

		Assert.False(C<GUIBase_Switch>(page, Enable).Toggle());
		// SetValue changes the control directly, but with the handlers gone nothing reaches
		// GuiOptions.
		C<GUIBase_Switch>(page, Enable).SetValue(true);
		C<GUIBase_Slider>(page, Output).SetValue(1);
		Assert.False(GuiOptions.eigcEnable);
		// The output volume stays at the default 0.5 set by Reset.
		Assert.Equal(0.5f, GuiOptions.eigcOutputVolume);
		CloudUser.instance.SetPremiumAccountActive(true);
		// The premium change no longer reaches the hidden page, so its lock label stays visible.
		Assert.True(C<GUIBase_Label>(page, Lock).Widget.Visible);
	}
}
