using System;
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Singleton
namespace MiveVan
{
    /// <summary>
    /// Private constructor, so Instance is the only way to get a client. The five sub-interfaces
    /// are built once and the getters hand out those same objects, so all callers share them.
    /// </summary>
    public sealed class Client
    {
        PersonToPersonInterface personToPersonInterface = new PersonToPersonInterface();
        ConferenceInterface conferenceInterface = new ConferenceInterface();
        UserInterface userInterface = new UserInterface();
        SupervisionInterface supervisionInterface = new SupervisionInterface();

        QualityOfServiceInterface qualityOfServiceInterface = new QualityOfServiceInterface();

        private Client() {}

        private static Client instance = null;
        public static Client Instance
        {
            get
            {
                // Created on first access rather than at load, along with its sub-interfaces.
                if (instance == null) {
                    // Create the singleton
                    instance = new Client();
                }
                return instance;
            }
        }

        /// <summary>
        /// Initializes the client and attempts to find a vivox gateway.
        /// </summary>
        /// <param name="proxy">Address to the SIP proxy. Format is: IP:PORT</param>
        /// <param name="domainName">The Vivox domain name.</param>
        /// <param name="serverName">The name of the vxgw.</param>
        /// <param name="registrar">The name of the SIP registrar.</param>
        /// <param name="ssrc">The SSRC identifier.</param>
        /// <param name="listener">A listener object derived from ClientListener for receiving callbacks.</param>
        /// <returns>Nothing. Status is reported through ClientListener callbacks.</returns>
        public void Init(string proxy, string domainName, string serverName, string registrar, uint ssrc, ClientListener listener)
        {
            // The callback plumbing and listener are in place before the native client starts, so
            // status reported during start-up has somewhere to go. A later Init replaces the
            // listener.
            CallbackDispatcher.SetupInternalCallbacks();
            CallbackDispatcher.ClientCallbackListener = listener;
            NativeInterface.initClient(proxy, domainName, serverName, registrar, ssrc);

            return;
        }

        /// <summary>
        /// Retrieves the UserInterface object. This object is used to register and unregister users.
        /// </summary>
        /// <returns>The user interface object.</returns>
        public UserInterface GetUserInterface()
        {
            return this.userInterface;
        }

        /// <summary>
        /// Retrieves the ConferenceInterface object.
        /// </summary>
        /// <returns>The conference interface object.</returns>
        public ConferenceInterface GetConferenceInterface()
        {
            return this.conferenceInterface;
        }

        /// <summary>
        /// Retrieves the Interface P2PInterface object. This object is used to start a new Person2Person call.
        /// </summary>
        /// <returns>The Person2Person interface object.</returns>
        public PersonToPersonInterface GetPerson2PersonInterface()
        {
            return this.personToPersonInterface;
        }

        /// <summary>
        /// Retrieves the QualityOfServiceInterface object.
        /// </summary>
        /// <returns>The Quality of Service interface object.</returns>
        public QualityOfServiceInterface GetQualityOfServiceInterface()
        {
            return this.qualityOfServiceInterface;
        }

        /// <summary>
        /// Terminates the client.
        /// </summary>
        public void Terminate()
        {
            NativeInterface.terminateClient();
        }

        /// <summary>
        /// Dispatches internal eigc callback functionality. Eigc highly recommends calling this method once every frame.
        /// </summary>
        public void DispatchListeners()
        {
            while (NativeInterface.dispatchListeners() == 1);
        }

        /// <summary>
        /// Sets the maximum outgoing bandwidth. Frames exceeding this limit will be dropped. 
        /// </summary>
        public void SetMaxBandwidth(uint maxBandWidth)
        {
            NativeInterface.setMaxBandwidth(maxBandWidth);
        }


        /// <summary>
        /// Sets the sound amplification factor of generated voice data frames. 
        /// </summary>
        public void SetSoundAmplification(float amplificationFactor)
        {
            NativeInterface.setSoundAmplification(amplificationFactor);
        }

        /// <summary>
        /// Starts the voice quality test.
        /// </summary>
        /// <param name="durationOfRecording">The duration for the recording (in ms).</param>
        /// <returns>false if the test is already running; true if the test has started.</returns>
        public bool StartVoiceQualityTest(int durationOfRecording)
        {
            return NativeInterface.startVoiceQualityTest(durationOfRecording);
        }

        /// <summary>
        /// Interrupts voice quality test.
        /// </summary>
        /// <returns>false if the test was not running; true if the test has been interrupted.</returns>
        public bool InterruptVoiceQualityTest()
        {
            return NativeInterface.interruptVoiceQualityTest();
        }

        /// <summary>
        /// Retrieves all input devices.
        /// </summary>
        /// <returns>all input currently configured input devices. Note: This is not live data; the returned list is not updated automatically.</returns>
        public List<AudioDevice> GetInputDevices()
        {
            List<AudioDevice> list = new List<AudioDevice>();
            // The count is read once, so the list is a snapshot. With no devices it is empty.
            int numDevices = NativeInterface.getNumInputDevices();
            for (int i = 0; i < numDevices; i++)
            {
                MarshalledAudioDevice device = NativeInterface.getInputDevice(i);
                list.Add(new AudioDevice(device));
            }

            return list;
        }

        /// <summary>
        /// Sets the input device to be used for voice transmission.
        /// </summary>
        /// <param name="device">the device</param>
        public void UseInputDevice(AudioDevice device)
        {
            int numDevices = NativeInterface.getNumInputDevices();
            for (int i = 0; i < numDevices; i++)
            {
                MarshalledAudioDevice curDevice = NativeInterface.getInputDevice(i);
                // Matching is done against the native list as it is now, so the index given to
                // useInputDevice is current even if devices changed since the caller's list was
                // built. If nothing matches, nothing changes and no error is raised.
                if (device.IsEqual(curDevice))
                {
                    NativeInterface.useInputDevice(i);

                    // After switching, the level and mute state carried by the caller's
                    // AudioDevice are applied to the new input.
                    SetInputVolume(device.Level);
                    SetInputMute(device.IsMuted);

                    // Only the first matching entry is used; later duplicates are ignored.
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the currently configured input device.
        /// </summary>
        /// <returns>the currently configured device. Note: This is not live data; the returned list is not updated automatically.</returns>
        public AudioDevice GetActiveInputDevice()
        {
            // A new object on each call; later device changes do not show up in it.
            MarshalledAudioDevice device = NativeInterface.getActiveInputDevice();
            return new AudioDevice(device);
        }


        /// <summary>
        /// Retrieves all output devices.
        /// </summary>
        /// <returns>all output currently configured output devices. Note: This is not live data; the returned list is not updated automatically.</returns>
        public List<AudioDevice> GetOutputDevices()
        {
            List<AudioDevice> list = new List<AudioDevice>();
            // The count is read once, so the list is a snapshot. With no devices it is empty.
            int numDevices = NativeInterface.getNumOutputDevices();
            for (int i = 0; i < numDevices; i++)
            {
                MarshalledAudioDevice device = NativeInterface.getOutputDevice(i);
                list.Add(new AudioDevice(device));
            }

            return list;
        }

        /// <summary>
        /// Sets the output device to be used for voice transmission. 
        /// </summary>
        /// <param name="device">the device</param>
        public void UseOutputDevice(AudioDevice device)
        {
            int numDevices = NativeInterface.getNumOutputDevices();
            for (int i = 0; i < numDevices; i++)
            {
                MarshalledAudioDevice curDevice = NativeInterface.getOutputDevice(i);
                // Same rule as for input: match against the current native list, first match wins,
                // no match does nothing.
                if (device.IsEqual(curDevice))
                {
                    NativeInterface.useOutputDevice(i);

                    // The level and mute state from the caller's AudioDevice are applied to the
                    // new output.
                    SetOutputVolume(device.Level);
                    SetOutputMute(device.IsMuted);

                    break;
                }
            }
        }

        /// <summary>
        /// Gets the currently configured output device.
        /// </summary>
        /// <returns>the currently configured device. Note: This is not live data; the returned list is not updated automatically.</returns>
        public AudioDevice GetActiveOutputDevice()
        {
            // A new object on each call; later device changes do not show up in it.
            MarshalledAudioDevice device = NativeInterface.getActiveOutputDevice();
            return new AudioDevice(device);
        }

        /// <summary>
        /// Retrieves the SupervisionInterface object. This object is used to query the state of Audio Sources.
        /// </summary>
        /// <returns>The Supervision interface object.</returns>
        public SupervisionInterface GetSupervisionInterface()
        {
            return supervisionInterface;
        }

        /// <summary>
        /// Sets a property with a string value.
        /// </summary>
        /// <param name="name">the name of the property.</param>
        /// <param name="value">the string value of the property.</param>
        public void SetProperty(string name, string value)
        {
            NativeInterface.setProperty(name, value);
        }

        /// <summary>
        /// Gets the value of a given property as a string
        /// </summary>
        /// <param name="propertyName">the name of the property.</param>
        /// <returns>the string value of the property.</returns>
        public string GetProperty(string propertyName)
        {
            IntPtr buffer = Marshal.AllocHGlobal(1024);
            NativeInterface.getProperty(propertyName, buffer);
            string value = Marshal.PtrToStringAnsi(buffer);
            Marshal.FreeHGlobal(buffer);
            return value;
        }

        /// <summary>
        /// Sets the output device volume. Must be between 0 and 100.
        /// </summary>
        /// <param name="volume">the volume level.</param>
        public void SetOutputVolume(int volume)
        {
            // The value is passed through unchanged; callers must keep it in 0 to 100.
            NativeInterface.audioOutputSetVolume(volume);
        }

        /// <summary>
        /// Sets the input device volume. Must be between 0 and 100.
        /// </summary>
        /// <param name="volume">the volume level.</param>
        public void SetInputVolume(int volume)
        {
            // The value is passed through unchanged; callers must keep it in 0 to 100.
            NativeInterface.audioInputSetVolume(volume);
        }

        /// <summary>
        /// Sets input mute state.
        /// </summary>
        /// <param name="mute">true if the input is muted; false otherwise.</param>
        public void SetInputMute(bool mute)
        {
            if (mute)
            {
                // Muting switches the input off instead of setting the volume to zero.
                NativeInterface.AudioInputSwitchOff();
            }
            else
            {
                NativeInterface.AudioInputSwitchOn();
            }
        }

        /// <summary>
        /// Sets output mute state.
        /// </summary>
        /// <param name="mute">true if the output is muted; false otherwise.</param>
        public void SetOutputMute(bool mute)
        {
            if (mute)
            {
                // Muting switches the output off instead of setting the volume to zero.
                NativeInterface.AudioOutputSwitchOff();
            }
            else
            {
                NativeInterface.AudioOutputSwitchOn();
            }
        }
    }

    /** 
     * @brief A general 3D Vector
     * 
     * This vector is used for velocity and orientation in SoundSource.
     */
    public struct Vector
    {
        /// <summary>
        /// Vector and Position share a layout but are separate types, so a position cannot be
        /// passed where a velocity or orientation is expected.
        /// </summary>
        public Vector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X;
        public float Y;
        public float Z;
    }

    /** 
     * @brief A 3D vector representing a position
     * 
     * This vector has the same structure as Vector.
     */
    public struct Position
    {
        public Position(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X;
        public float Y;
        public float Z;
    }
}
