// Stand-in for the maker's audio library (MCAudio) over the Windows mixer: it keeps master and
// microphone volume and mute in memory, starting at 50 and unmuted, and raises its events on a change.
namespace MCAudio
{
    public sealed class Audio
    {
        private static readonly Audio s_instance = new Audio();

        private int m_masterVolume = 50;
        private int m_microphoneVolume = 50;
        private bool m_mute;
        private bool m_microphoneMute;

        private Audio()
        {
        }

        public delegate void VolumeChangedDelegate(int volume, bool mute);

        public event VolumeChangedDelegate OnMasterVolumeChanged;
        public event VolumeChangedDelegate OnMicrophoneVolumeChanged;

        public static Audio Instance
        {
            get { return s_instance; }
        }

        public int MasterVolume
        {
            get { return m_masterVolume; }
            set { SetMaster(value, m_mute); }
        }

        public bool Mute
        {
            get { return m_mute; }
            set { SetMaster(m_masterVolume, value); }
        }

        public int MicrophoneVolume
        {
            get { return m_microphoneVolume; }
            set { SetMicrophone(value, m_microphoneMute); }
        }

        public bool MicrophoneMute
        {
            get { return m_microphoneMute; }
            set { SetMicrophone(m_microphoneVolume, value); }
        }

        private void SetMaster(int volume, bool mute)
        {
            if (volume == m_masterVolume && mute == m_mute)
            {
                return;
            }
            m_masterVolume = volume;
            m_mute = mute;
            if (OnMasterVolumeChanged != null)
            {
                OnMasterVolumeChanged(volume, mute);
            }
        }

        private void SetMicrophone(int volume, bool mute)
        {
            if (volume == m_microphoneVolume && mute == m_microphoneMute)
            {
                return;
            }
            m_microphoneVolume = volume;
            m_microphoneMute = mute;
            if (OnMicrophoneVolumeChanged != null)
            {
                OnMicrophoneVolumeChanged(volume, mute);
            }
        }
    }
}
