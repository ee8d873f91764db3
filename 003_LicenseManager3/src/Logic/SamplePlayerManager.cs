/*
 * Plays short samples: text spoken by the first installed voice for the text's detected language,
 * or an MP3 file. Text is synthesized into an in-memory WAV, and SpeakCompleted starts its
 * playback. Each new playback stops and disposes the previous player and audio source, and the
 * player's PlaybackStopped is passed on to listeners.
 */
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;

namespace LicenseManager3.Logic
{
    public class SamplePlayerManager
    {
        private static readonly Lazy<SamplePlayerManager> _instance = new Lazy<SamplePlayerManager>(() => new SamplePlayerManager());
        public static SamplePlayerManager Instance => _instance.Value;

        SpeechSynthesizer _sampleSynth = new SpeechSynthesizer();
        WaveOutEvent _player;
        MemoryStream _currentSampleWav;
        IWaveProvider _playerAudio;

        public ILogging? Log { get; set; }

        public event EventHandler? PlaybackStopped;

        private SamplePlayerManager()
        {
            _sampleSynth.SpeakCompleted += _sampleSynth_SpeakCompleted;
        }

        /// <summary>
        /// When no voice matches, PlaybackStopped is raised at once so that listeners are not left
        /// waiting for playback.
        /// </summary>
        public void StartPlayText(string text)
        {
            _currentSampleWav = new MemoryStream();
            var lang = LanguageHelper.ParseLanguage(text);
            var voice = this.GetLanguageVoices(lang).FirstOrDefault();
            if (voice == null)
            {
                Log?.LogInfo("No voice to play the sample text", lang);
                OnPlaybackStopped();
                return;
            }
            _sampleSynth.SelectVoice(voice.Name);
            _sampleSynth.SetOutputToWaveStream(_currentSampleWav);
            _sampleSynth.SpeakAsync(text);
        }

        /// <summary>
        /// Plays the synthesized WAV from its start; the handler does not check for cancellation or
        /// errors.
        /// </summary>
        private void _sampleSynth_SpeakCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            _currentSampleWav.Position = 0;
            StartPlay(new WaveFileReader(_currentSampleWav));
        }

        /// <summary>
        /// Matches the two-letter ISO language of each voice's culture, so "he" matches he-IL, and
        /// skips voices whose names start with "personal_".
        /// </summary>
        public SapiVoice[] GetLanguageVoices(string languageCode)
        {
            var voiceList = new List<SapiVoice>();
            var installedVoices = _sampleSynth.GetInstalledVoices();

            foreach (var installed in installedVoices)
            {
                var voiceInfo = installed.VoiceInfo;

                if (voiceInfo.Culture.TwoLetterISOLanguageName == languageCode && voiceInfo.Name.StartsWith("personal_") == false)
                {
                    voiceList.Add(new SapiVoice()
                    {
                        Name = voiceInfo.Name,
                        Token = voiceInfo
                    });
                }
            }

            return voiceList.ToArray();
        }

        public void StartPlay(string fileToPlay)
        {
            StartPlay(new Mp3FileReader(fileToPlay));
        }

        /// <summary>
        /// The old handler is detached before Stop, so replacing a sample does not raise
        /// PlaybackStopped.
        /// </summary>
        private void StartPlay(IWaveProvider audio)
        {
            if (_player != null)
            {
                _player.PlaybackStopped -= _player_PlaybackStopped;
                _player.Stop();
                _player.Dispose();
            }
            (_playerAudio as IDisposable)?.Dispose();
            _playerAudio = audio;

            _player = new WaveOutEvent();
            _player.PlaybackStopped += _player_PlaybackStopped;
            _player.Init(audio);
            _player.Play();
        }

        /// <summary>
        /// With raiseStop false the handler is detached first, so the stop is silent; otherwise
        /// Stop leads to PlaybackStopped for listeners.
        /// </summary>
        public void StopPlay(bool raiseStop = true)
        {
            if (_player != null)
            {
                if(!raiseStop)
                    _player.PlaybackStopped -= _player_PlaybackStopped;
                _player.Stop();
                _player.Dispose();
            }
            (_playerAudio as IDisposable)?.Dispose();
            _playerAudio = null;
        }

        private void _player_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            OnPlaybackStopped();
        }

        private void OnPlaybackStopped()
        {
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
