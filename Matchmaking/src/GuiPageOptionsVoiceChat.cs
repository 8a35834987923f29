/*
 * Drives the voice chat options page. On show it binds the switches, sliders and test button to
 * handlers and subscribes to premium-account changes; on hide it unbinds them. Each handler stores
 * its value in GuiOptions and, where possible, forwards it to the VoiceChatManager.
 * RefreshControls then derives the hint text, visibility and enabled state from premium status,
 * the enable and mute options and m_IsCalibrating. Calibration runs as a coroutine that opens the
 * team and proximity conferences and runs a voice quality test. It reads the measured input level
 * back into the slider and GuiOptions, then closes the conferences again.
 */
using UnityEngine;
using System.Collections;
using MiveVan;

[AddComponentMenu("GUI/Frontend/OptionPages/GuiPageOptionsVoiceChat")]
public class GuiPageOptionsVoiceChat : GuiScreen
{
    private static readonly string HINT_LABEL = "Hint_Label";
    private static readonly string LOCK_LABEL = "Lock_Label";
    private static readonly string ENABLE_SWITCH = "Enable_Switch";
    private static readonly string MUTEINPUT_SWITCH = "MuteInput_Switch";
    private static readonly string INPUTVOLUME_SLIDER = "InputVolume_Slider";
    private static readonly string OUTPUTVOLUME_SLIDER = "OutputVolume_Slider";
    private static readonly string TESTVOICE_BUTTON = "TestVoice_Button";

    /// <summary>
    /// Length of the voice quality test in seconds; the coroutine waits one second longer than
    /// this.
    /// </summary>
    private static readonly float VOICECALIBRATION_TIME = 5.0f;

    private VoiceChatManager m_VoiceChatManager;
    /// <summary>
    /// True while the calibration coroutine runs; RefreshControls uses it to choose the hint and to
    /// disable the test button.
    /// </summary>
    private bool m_IsCalibrating;
    private Conference m_Proximity = new Conference(Client.ProximityConferenceID, 0);

    protected override void OnViewShow()
    {
        base.OnViewShow();

        // premium account changed
        CloudUser.premiumAcctChanged += OnUserPremiumAcctChanged;

        // switch delegates
        RegisterSwitchDelegate(ENABLE_SWITCH, OnEnableChanged);
        RegisterSwitchDelegate(MUTEINPUT_SWITCH, OnMuteInputChanged);

        // slider delegates
        RegisterSliderDelegate(INPUTVOLUME_SLIDER, OnInputVolumeChanged);
        RegisterSliderDelegate(OUTPUTVOLUME_SLIDER, OnOutputVolumeChanged);

        // button delegates
        RegisterButtonDelegate(TESTVOICE_BUTTON, null, OnTestVoicePressed);

        m_VoiceChatManager = VoiceChatManager.Instance;

        RefreshControls();
    }

    protected override void OnViewHide()
    {
        // unregister delegates
        RegisterSwitchDelegate(ENABLE_SWITCH, null);
        RegisterSwitchDelegate(MUTEINPUT_SWITCH, null);
        RegisterSliderDelegate(INPUTVOLUME_SLIDER, null);
        RegisterSliderDelegate(OUTPUTVOLUME_SLIDER, null);
        RegisterButtonDelegate(TESTVOICE_BUTTON, null, null);

        // premium account changed
        CloudUser.premiumAcctChanged -= OnUserPremiumAcctChanged;

        base.OnViewHide();
    }

    protected override void OnViewReset()
    {
        // update dialog entries
        GuiBaseUtils.GetControl<GUIBase_Switch>(Layout, ENABLE_SWITCH, true).SetValue(GuiOptions.eigcEnable);
        GuiBaseUtils.GetControl<GUIBase_Switch>(Layout, MUTEINPUT_SWITCH, true).SetValue(GuiOptions.eigcMicrophoneMute);
        GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, INPUTVOLUME_SLIDER, true).SetValue(GuiOptions.eigcInputVolume);
        GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, OUTPUTVOLUME_SLIDER, true).SetValue(GuiOptions.eigcOutputVolume);

        base.OnViewReset();
    }

    /// <summary>
    /// Covers destruction without a prior hide; removing a handler that is not subscribed has no
    /// effect.
    /// </summary>
    protected override void OnViewDestroy()
    {
        // premium account changed
        CloudUser.premiumAcctChanged -= OnUserPremiumAcctChanged;

        base.OnViewDestroy();
    }

    private void OnEnableChanged(bool state)
    {
        GuiOptions.eigcEnable = state;

        if (state)
        {
            // Calibration only happens when voice chat is being turned on, and
            // ForceCalibrateVoiceChat limits it further to once per user.
            ForceCalibrateVoiceChat();
        }

        RefreshControls();
    }

    private void OnMuteInputChanged(bool state)
    {
        GuiOptions.eigcMicrophoneMute = state;

        // The mute choice is always stored but only sent to the manager while connected.
        if (m_VoiceChatManager != null && m_VoiceChatManager.IsConnected)
        {
            m_VoiceChatManager.MuteInput(GuiOptions.eigcMicrophoneMute);
        }

        RefreshControls();
    }

    private void OnInputVolumeChanged(float value)
    {
        GuiOptions.eigcInputVolume = value;

        if (m_VoiceChatManager != null)
        {
            int range = 40;
            // Maps the 0..1 slider to a manager level of 70..110: 0.5 gives 70 + 20 = 90, and the
            // cast truncates, so 0.33 gives 70 + 13 = 83.
            int inputLevel = (int)(range * GuiOptions.eigcInputVolume);
            m_VoiceChatManager.SetInputVolume(70 + inputLevel);
        }
    }

    private void OnOutputVolumeChanged(float value)
    {
        GuiOptions.eigcOutputVolume = value;

        if (m_VoiceChatManager != null)
        {
            int range = 40;
            int outputLevel = (int)(range * GuiOptions.eigcOutputVolume);
            // Uses the same 40-step range as input but starts at 90, so output levels run from 90
            // to 130; 0.5 gives 110.
            m_VoiceChatManager.SetOutputVolume(90 + outputLevel);
        }
    }

    private void OnTestVoicePressed(bool inside)
    {
        if (inside)
        {
            CalibrateVoiceChat();
        }
    }

    private void OnUserPremiumAcctChanged(bool state)
    {
        RefreshControls();
    }

    private void RefreshControls()
    {
        // Without an active premium account everything is locked: the hint is hidden, the lock
        // label is shown and every control is disabled.
        var voiceLocked = !CloudUser.instance.isPremiumAccountActive;

        if (!voiceLocked)
        {
            // hint
            string hintText;
            if (m_IsCalibrating)
            {
                hintText = TextDatabase.instance[2010050];
            } else if (!GuiOptions.eigcEnable || GuiOptions.eigcMicrophoneMute)
            {
                // When voice is off or muted, a hint shows only while GuiFrontendIngame is
                // visible; otherwise the label is cleared.
                hintText = GuiFrontendIngame.IsVisible ? TextDatabase.instance[2010046] : string.Empty;
            } else
            {
                hintText = TextDatabase.instance[2010045];
            }
            GuiBaseUtils.GetControl<GUIBase_Label>(Layout, HINT_LABEL, true).SetNewText(hintText);
        }

        // visible state
        GuiBaseUtils.GetControl<GUIBase_Label>(Layout, HINT_LABEL, true).Widget.Show(!voiceLocked, true);
        GuiBaseUtils.GetControl<GUIBase_Label>(Layout, LOCK_LABEL, true).Widget.Show(voiceLocked, true);

        // enable state
        GuiBaseUtils.GetControl<GUIBase_Switch>(Layout, ENABLE_SWITCH, true).IsDisabled = voiceLocked;
        // The mute and volume controls also depend on voice chat being enabled.
        GuiBaseUtils.GetControl<GUIBase_Switch>(Layout, MUTEINPUT_SWITCH, true).IsDisabled = voiceLocked || !GuiOptions.eigcEnable;
        GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, INPUTVOLUME_SLIDER, true).IsDisabled = voiceLocked || !GuiOptions.eigcEnable;
        GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, OUTPUTVOLUME_SLIDER, true).IsDisabled = voiceLocked || !GuiOptions.eigcEnable;

        // Testing needs unlocked, enabled and unmuted voice with no calibration already running,
        // so a second press cannot start an overlapping test.
        var isCalibrateButtonEnabled = !voiceLocked && !m_IsCalibrating && GuiOptions.eigcEnable && !GuiOptions.eigcMicrophoneMute;
        GuiBaseUtils.GetControl<GUIBase_Button>(Layout, TESTVOICE_BUTTON, true).IsDisabled = !isCalibrateButtonEnabled;

    }

    private void ForceCalibrateVoiceChat()
    {
        if (m_VoiceChatManager == null)
        {
            return;
        }

        // When not connected nothing happens and the flag stays unset, so a later enable can still
        // calibrate.
        if (!m_VoiceChatManager.IsConnected)
        {
            return;
        }

        // perform calibration only if haven't done so before
        if (PlayerPrefs.GetInt(ConstructKey("Calibrated"), 0) == 0)
        {
            // The per-user key, such as <userName>.GuiPageOptionsVoiceChat.Calibrated, is set to 1
            // as soon as the coroutine starts, so a run that is cut short still counts as done.
            CalibrateVoiceChat();
            PlayerPrefs.SetInt(ConstructKey("Calibrated"), 1);
        }
    }

    private void CalibrateVoiceChat()
    {
        StartCoroutine(CalibrateVoiceChat_Coroutine(VOICECALIBRATION_TIME));
    }

    IEnumerator CalibrateVoiceChat_Coroutine(float calibrationTime)
    {
        m_IsCalibrating = true;
        // Refreshing here shows the calibrating hint and disables the test button for the whole
        // run.
        RefreshControls();

        // Receive and transmit are turned on for each active team conference and for the proximity
        // conference for the length of the test, and the same set is turned off after it.
        if (m_VoiceChatManager != null && m_VoiceChatManager.Conference != null)
        {
            if (Client.Instance.IsConferenceActive(Client.Instance.TeamChatGood))
            {
                m_VoiceChatManager.Conference.ConferenceRx(Client.Instance.TeamChatGood, true);
                m_VoiceChatManager.Conference.ConferenceTx(Client.Instance.TeamChatGood, true);
            }
            if (Client.Instance.IsConferenceActive(Client.Instance.TeamChatBad))
            {
                m_VoiceChatManager.Conference.ConferenceRx(Client.Instance.TeamChatBad, true);
                m_VoiceChatManager.Conference.ConferenceTx(Client.Instance.TeamChatBad, true);
            }
            m_VoiceChatManager.Conference.ConferenceRx(m_Proximity, true);
            m_VoiceChatManager.Conference.ConferenceTx(m_Proximity, true);
        }

        // The test length is passed in milliseconds, so 5 seconds becomes 5000.
        MiveVan.Client.Instance.StartVoiceQualityTest((int)(calibrationTime * 1000.0f));

        // wait for calibration, with an additional second of padding
        yield return new WaitForSeconds(calibrationTime + 1.0f);

        // get resulting level
        float newInputValue = MiveVan.Client.Instance.GetActiveInputDevice().Level;
        // The measured level is mapped back to slider space and written to both the slider and
        // GuiOptions.eigcInputVolume.
        GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, INPUTVOLUME_SLIDER, true).SetValue(inputVolumeToSliderValue(newInputValue));
        Layout.GetWidget(INPUTVOLUME_SLIDER, true).SetModify(false, true);
        GuiOptions.eigcInputVolume = inputVolumeToSliderValue(newInputValue);

        if (m_VoiceChatManager != null && m_VoiceChatManager.Conference != null)
        {
            if (Client.Instance.IsConferenceActive(Client.Instance.TeamChatGood))
            {
                m_VoiceChatManager.Conference.ConferenceRx(Client.Instance.TeamChatGood, false);
                m_VoiceChatManager.Conference.ConferenceTx(Client.Instance.TeamChatGood, false);
            }
            if (Client.Instance.IsConferenceActive(Client.Instance.TeamChatBad))
            {
                m_VoiceChatManager.Conference.ConferenceRx(Client.Instance.TeamChatBad, false);
                m_VoiceChatManager.Conference.ConferenceTx(Client.Instance.TeamChatBad, false);
            }
            // Rx & Tx for proximity need to be explicitly set
            m_VoiceChatManager.Conference.ConferenceRx(m_Proximity, false);
            m_VoiceChatManager.Conference.ConferenceTx(m_Proximity, false);
        }

        m_IsCalibrating = false;
        RefreshControls();
    }

    private float inputVolumeToSliderValue(float targetVolume)
    {
        // Inverse of the input mapping, clamped to [0.01, 1]: level 86 gives 0.4, level 60 gives
        // -0.25 and becomes 0.01, and level 120 gives 1.25 and becomes 1.
        float value = (targetVolume - 70.0f) / 40.0f;
        if (value > 1.0f)
        {
            value = 1.0f;
        }
        else if (value < 0.01f)
        {
            value = 0.01f;
        }

        return value;
    }

    private static string ConstructKey(string key)
    {
        // The user-name prefix keeps the setting separate for each user name on the same device.
        return string.Format("{0}.GuiPageOptionsVoiceChat.{1}", CloudUser.instance.userName, key);
    }
}
