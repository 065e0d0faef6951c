// Stand-in for the Core Audio API wrapper (the Windows audio endpoint, a device). The default render
// endpoint keeps its state in the text file named by AUDIO_ENDPOINT_STATE: "<level 0..1> <mute 0|1>",
// so a user can mute it ("0.48 1") and watch the level step. No variable: no endpoint, as on a
// machine without sound.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace CoreAudioApi
{
    public enum EDataFlow
    {
        eRender,
    }

    public enum ERole
    {
        eMultimedia,
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
        {
            string stateFile = Environment.GetEnvironmentVariable("AUDIO_ENDPOINT_STATE");
            if (string.IsNullOrEmpty(stateFile))
            {
                // E_NOTFOUND
                throw new COMException("No audio endpoint.", unchecked((int)0x80070490));
            }
            return new MMDevice(new AudioEndpointVolume(stateFile));
        }
    }

    public class MMDevice
    {
        private readonly AudioEndpointVolume m_audioEndpointVolume;

        internal MMDevice(AudioEndpointVolume audioEndpointVolume)
        {
            m_audioEndpointVolume = audioEndpointVolume;
        }

        public AudioEndpointVolume AudioEndpointVolume
        {
            get { return m_audioEndpointVolume; }
        }
    }

    public class AudioEndpointVolume
    {
        private readonly string m_stateFile;

        internal AudioEndpointVolume(string stateFile)
        {
            m_stateFile = stateFile;
        }

        // The file's two words, level and mute; what is missing reads as 0.
        private string[] State()
        {
            string text = File.Exists(m_stateFile) ? File.ReadAllText(m_stateFile) : string.Empty;
            return (text + " 0 0").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public float MasterVolumeLevelScalar
        {
            get { return float.Parse(State()[0], CultureInfo.InvariantCulture); }
            set { File.WriteAllText(m_stateFile, value.ToString("0.00", CultureInfo.InvariantCulture) + " " + State()[1] + "\n"); }
        }

        public bool Mute
        {
            get { return State()[1] == "1"; }
        }
    }
}
