/*
 * Turns text into speech through one shared SAPI synthesizer, either playing it sentence by
 * sentence or collecting it into one MP3. A request is split into numbered sentences.
 * SpeakCompleted marks each synthesized sentence ready and starts the next, so synthesis runs
 * ahead of use. ProcessNextSentence waits for the sentence after the current one, adjusts rate and
 * pitch, then plays it or stores it for final combining. Every start, stop or synthesizer rebuild
 * bumps a session counter, so callbacks from older sessions drop out. A running voice warm-up
 * blocks the pipeline until it ends.
 */
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseManager3.Logic
{
    public class PlayerManager
    {
        /// <summary>
        /// Lazy singleton: the private constructor runs once, on first access to Instance.
        /// </summary>
        private static readonly Lazy<PlayerManager> _instance = new Lazy<PlayerManager>(() => new PlayerManager());
        public static PlayerManager Instance => _instance.Value;

        /// <summary>
        /// Guards _player and _playbackStoppedHandler, which Play and DisposePlayer change from
        /// callers' threads and from playback callbacks.
        /// </summary>
        private readonly object _playerSync = new object();
        /// <summary>
        /// Checked by _synth_SpeakCompleted so that PlayStarted is raised only in play mode, not
        /// during MP3 creation.
        /// </summary>
        private bool _mp3ModeStarted;
        private WaveOutEvent _player;
        private SpeechSynthesizer _synth;
        private PlaySentence[] _sentences = null;
        /// <summary>
        /// The sentence last handed to playback or to the MP3 list; the next order number is
        /// derived from it.
        /// </summary>
        private PlaySentence _currentPlayingSentence = null;
        /// <summary>
        /// The sentence whose synthesis is running, read by _synth_SpeakCompleted when it finishes.
        /// </summary>
        private PlaySentence _loadingSentence = null;
        /// <summary>
        /// Incremented by every start, stop and synthesizer rebuild; work carries the value it
        /// started with and quits once IsStaleSession sees a newer one.
        /// </summary>
        private int _playSessionId = 0;
        /// <summary>
        /// Session of _loadingSentence, so the completion handler can tell whether that synthesis
        /// still belongs to the current session.
        /// </summary>
        private int _loadingSessionId = 0;
        private EventHandler<StoppedEventArgs>? _playbackStoppedHandler;
        /// <summary>
        /// Starts signaled; StartWarmup resets it and sets it again when warm-up ends, so waiters
        /// block only while a warm-up runs.
        /// </summary>
        private ManualResetEvent _warmed = new ManualResetEvent(true);
        /// <summary>
        /// Names of voices whose warm-up was started; cleared when the synthesizer is recreated.
        /// </summary>
        private Dictionary<string, bool> _warmingState = new Dictionary<string, bool>();
        private object _warmingSync = new object();

        /// <summary>
        /// WAV streams of each sentence in order, used only in MP3 mode; disposed and cleared once
        /// combined.
        /// </summary>
        private List<MemoryStream> _mp3Parts = new List<MemoryStream>();

        public ILogging? Log { get; set; }
        public string? TextStateFile { get; set; }
        public ILicensing? Licensing { get; set; }
        public event EventHandler? PlayStopped;
        public event EventHandler? PlayStarted;
        public event EventHandler<Mp3CreatedArgs>? Mp3Created;
        public event EventHandler<EventArgs>? VoiceMarkedAsDownloaded;

        /// <summary>
        /// The first RecreateSynth finds no old synthesizer, so it only creates one and raises no
        /// PlayStopped.
        /// </summary>
        private PlayerManager()
        {
            RecreateSynth();
        }

        public void WaitForWarming()
        {
            _warmed.WaitOne();
        }

        /// <summary>
        /// Only voices flagged as downloaded are checked. A licensed non-Acapela voice installed
        /// under neither its name nor "PELMENEX " plus its name is registered when autoRegister is
        /// set; otherwise its flag is cleared. An unlicensed or Acapela voice keeps the flag only
        /// if it is Acapela or installed under its plain name.
        /// </summary>
        public async Task UpdateIsDownloaded(Voice[] voices, bool autoRegister = false)
        {
            // Distinct comes before ToDictionary, because two installed voices with the same name
            // would otherwise throw on a duplicate key.
            var installed = _synth.GetInstalledVoices().Select(it => it.VoiceInfo.Name).Distinct().ToDictionary(it => it, it => it);

            foreach (var voice in voices)
            {
                LogManager.Instance.LogInfo("UpdateIsDownloaded == Is downloaded", $"{voice.Name}. Downloaded? {voice.IsDownloaded}");

                if (voice.IsDownloaded)
                {
                    if (await Licensing!.IsVoiceLicensed(voice) && voice.VoiceType != VoiceType.Acapela)
                    {
                        if (voice.IsDownloaded && !installed.ContainsKey(voice.Name) && !installed.ContainsKey("PELMENEX " + voice.Name))
                        {
                            // try to register if possible
                            if (autoRegister && await Licensing.IsVoiceLicensed(voice))
                            {
                                try
                                {
                                    VoiceRegistrator.RegisterVoice(voice);
                                    voice.IsDownloaded = true;
                                    OnVoiceMarkedAsDownloaded();
                                }
                                catch (Exception err)
                                {
                                    // On a registration failure the voice keeps IsDownloaded as
                                    // true.
                                    Log!.LogError("Unable to update voice as downloaded", err);
                                }
                            }
                            else
                            {
                                voice.IsDownloaded = false;
                            }
                        }
                    }
                    else
                    {
                        // Example: an unlicensed voice "X" with no installed voice named "X" gets
                        // false; an Acapela voice keeps its current flag.
                        voice.IsDownloaded = installed.ContainsKey(voice.Name) || voice.VoiceType == VoiceType.Acapela ? voice.IsDownloaded : false;
                    }
                }
            }
        }

        private void OnVoiceMarkedAsDownloaded()
        {
            VoiceMarkedAsDownloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps downloaded voices whose NameForSapi matches an installed voice name; unlike
        /// UpdateIsDownloaded, it does not compare Name.
        /// </summary>
        public Voice[] FilterByInstalledVoices(Voice[] voices)
        {
            var installed = _synth.GetInstalledVoices().Select(it => it.VoiceInfo.Name).Distinct().ToDictionary(it => it, it => it);

            foreach (var kvp in installed)
            {
                LogManager.Instance.LogDebug("FilterByInstalledVoices", kvp.Key);
            }

            return voices.Where(it => it.IsDownloaded).Where(it => installed.ContainsKey(it.NameForSapi)).ToArray();
        }

        public string[] GetInstalledVoices()
        {
            return _synth.GetInstalledVoices().Select(it => it.VoiceInfo.Name).ToArray();
        }

        /// <summary>
        /// Allows one warm-up at a time and one per voice for each synthesizer. The lock makes the
        /// check and the reset one step for concurrent callers.
        /// </summary>
        public void StartWarmup(ISapiVoice voice)
        {
            lock (_warmingSync)
            {
                // A 1 ms wait only tests whether the event is signaled, which means no warm-up is
                // running.
                if (!_warmed.WaitOne(1))
                {
                    Log!.LogInfo("Voice warmup ignored as already smth in progress", $"Voice: [{voice.NameForSapi}]");
                    return;
                }
                    
                if (_warmingState.ContainsKey(voice.NameForSapi))
                {
                    Log!.LogInfo("Warming skipped as already done or in progress", $"Voice: [{voice.NameForSapi}]");
                    return;
                }

                // The voice is recorded before the work starts, so a failed warm-up is not retried
                // until RecreateSynth clears the state.
                _warmingState.Add(voice.NameForSapi, false);
                _warmed.Reset();

                // Speaks a short greeting into a throwaway stream on the pool. The finally block
                // releases any RunPipeline waiting on _warmed, even when speaking throws.
                Task.Run(() =>
                {
                    var text = GetWarmingText(voice.LanguageCode);
                    Log!.LogInfo("Warming", $"Voice: [{voice.NameForSapi}], text: [{text}]");

                    try
                    {
                        _synth.SelectVoice(voice.NameForSapi);
                        var speak = new MemoryStream();
                        _synth.SetOutputToWaveStream(speak);
                        _synth.Speak(text);
                        speak.Dispose();

                        Log!.LogInfo("Voice warmed", $"Voice: [{voice.NameForSapi}]");
                    }
                    catch (Exception err)
                    {
                        Log!.LogError("Unable to warmup engine", $"Voice: [{voice.NameForSapi}], error: {ExceptionHelper.GetDetails(err)}");
                    }
                    finally
                    {
                        _warmed.Set();
                    }
                });
            }
        }

        /// <summary>
        /// Returns a one-word greeting for he, ru or ar; any other code gets English.
        /// </summary>
        private string GetWarmingText(string languageCode)
        {
            if (languageCode == "he")
                return "שלום";

            if (languageCode == "ru")
                return "Привет";

            if (languageCode == "ar")
                return "مرحبا";

            return "Hello";
        }

        /// <summary>
        /// Bumping the session first makes every pending callback stale before the player and the
        /// sentence state are dropped.
        /// </summary>
        public void StopPlay()
        {
            LogManager.Instance.LogInfo("PlayerManager -> StopPlay", null);
            Interlocked.Increment(ref _playSessionId);
            DisposePlayer();
            _sentences = null;
            _currentPlayingSentence = null;
            _loadingSentence = null;

            Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Cancelling raises SpeakCompleted with Cancelled set, which the handler ignores.
                // It runs off the caller's thread, and PlayStopped fires after it.
                try { _synth.SpeakAsyncCancelAll(); } catch (Exception e) { Log!.LogError("StopPlay -> SpeakAsyncCancelAll error", e); }
                sw.Stop();
                LogManager.Instance.LogInfo("PlayerManager -> StopPlay. Completed", $"Elapsed: {sw.ElapsedMilliseconds}ms.");

                PlayStopped?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Resets playback like StopPlay, forgets warmed voices and swaps in a fresh synthesizer.
        /// </summary>
        public void RecreateSynth()
        {
            LogManager.Instance.LogInfo("PlayerManager -> RecreateSynth", null);
            Interlocked.Increment(ref _playSessionId);
            DisposePlayer();
            _sentences = null;
            _currentPlayingSentence = null;
            _loadingSentence = null;

            lock (_warmingSync)
            {
                _warmingState.Clear();
            }

            // The new synthesizer is stored before the old one is torn down, so new work never
            // reaches the instance being disposed.
            var oldSynth = _synth;
            var newSynth = new SpeechSynthesizer();
            newSynth.SpeakCompleted += _synth_SpeakCompleted;
            _synth = newSynth;

            if (oldSynth == null)
                return;

            Task.Run(() =>
            {
                try
                {
                    // Unhooking first keeps the old synthesizer's cancel from reaching the shared
                    // completion handler.
                    oldSynth.SpeakCompleted -= _synth_SpeakCompleted;
                    oldSynth.SpeakAsyncCancelAll();
                    oldSynth.Dispose();
                    LogManager.Instance.LogInfo("PlayerManager -> RecreateSynth. Old synthesizer disposed.", null);
                }
                catch (Exception e)
                {
                    Log!.LogError("RecreateSynth -> dispose old synth error", e);
                }

                PlayStopped?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Text that splits into no sentences, such as an empty string, raises Mp3Created with null
        /// at once.
        /// </summary>
        public void StartMp3Creation(PlayRequest request)
        {
            var sessionId = Interlocked.Increment(ref _playSessionId);
            _currentPlayingSentence = null;
            _mp3ModeStarted = true;
            _mp3Parts.Clear();
            // Replacing _sentences and bumping the session together make any earlier pipeline stop
            // at its next staleness check.
            _sentences = SplitSentences(request);

            if (_sentences.Length == 0)
            {
                OnMp3Completed(null);
                return;
            }

            RunPipeline(sessionId, play: false);
        }

        /// <summary>
        /// Empty text raises PlayStopped at once. A previous player stays in place until Play
        /// disposes it before the first sentence.
        /// </summary>
        public void StartPlay(PlayRequest request)
        {
            var sessionId = Interlocked.Increment(ref _playSessionId);
            _currentPlayingSentence = null;
            _mp3ModeStarted = false;
            _sentences = SplitSentences(request);

            if (_sentences.Length == 0)
            {
                OnPlayStopped();
                return;
            }

            RunPipeline(sessionId, play: true);
        }

        private void RunPipeline(int session, bool play)
        {
            // Run on thread pool (NOT the WPF UI thread) so that blocking on
            // _warmed.WaitOne here is safe: if warming ever depends on the UI
            // dispatcher, blocking the UI thread would deadlock the app.
            Task.Run(() =>
            {
                try
                {
                    // A session replaced during the warm-up wait quits without synthesizing.
                    _warmed.WaitOne();

                    if (IsStaleSession(session))
                    {
                        return;
                    }

                    // LoadNextSentence starts synthesis of sentence 0; ProcessNextSentence then
                    // blocks this pool thread until that sentence is ready.
                    LoadNextSentence(session);
                    ProcessNextSentence(play, session);
                }
                catch (Exception e)
                {
                    Log!.LogError("Play pipeline error", e);

                    // Only the current session reports an end; a stale one quits silently.
                    if (!IsStaleSession(session))
                    {
                        if (play)
                            OnPlayStopped();
                        else
                            OnMp3Completed(null);
                    }
                }
            });
        }

        private bool IsStaleSession(int session)
        {
            return session != Volatile.Read(ref _playSessionId);
        }

        private void PlayNextSentence(int session)
        {
            ProcessNextSentence(play: true, session);
        }

        private void Mp3NextSentence(int session)
        {
            ProcessNextSentence(play: false, session);
        }

        /// <summary>
        /// Example: after sentence 2 it looks for order number 3, and if there is none, the request
        /// has ended.
        /// </summary>
        private void ProcessNextSentence(bool play, int session)
        {
            if (IsStaleSession(session))
            {
                return;
            }

            // A local copy, so a concurrent StopPlay setting the field to null cannot affect this
            // pass.
            var sentences = _sentences;

            if (sentences == null)
            {
                return;
            }

            try
            {
                var nextId = _currentPlayingSentence == null ? 0 : _currentPlayingSentence.OrderNumber + 1;
                var sentence = sentences.Where(it => it.OrderNumber == nextId).FirstOrDefault();

                if (sentence == null)
                {
                    if (play)
                        OnPlayStopped();
                    else
                    {
                        // At the end of MP3 mode the WAV parts are combined, converted to MP3 at
                        // 22050 Hz through ffmpeg and raised with Mp3Created.
                        var mp3 = AudioCombiner.Combine(_mp3Parts, LogManager.Instance, true);
                        mp3 = new MemoryStream(FfmpegWrapper.ConvertByFfmpeg(mp3.ToArray(), EncodingType.Wav, EncodingType.Mp3, 22050));

                        foreach (var part in _mp3Parts)
                        {
                            part.Dispose();
                        }

                        _mp3Parts.Clear();
                        OnMp3Completed(mp3);
                    }
                }
                else
                {
                    // Recorded before the wait, so the next call moves on to the following order
                    // number.
                    _currentPlayingSentence = sentence;

                    // Waits up to one minute for _synth_SpeakCompleted to set the sentence ready;
                    // on timeout the current session ends with a stop or a null MP3.
                    if (sentence.ReadyWaiter.WaitOne(TimeSpan.FromMinutes(1)))
                    {
                        // Checked again because a stop may have come during the wait.
                        if (IsStaleSession(session))
                        {
                            return;
                        }

                        MemoryStream audio;

                        // With rate and pitch at zero the synthesized WAV is used as is; otherwise
                        // SoxWrapper returns a changed stream.
                        if (sentence.Request.Rate == 0 && sentence.Request.Pitch == 0)
                        {
                            audio = sentence.Audio!;
                        }
                        else
                        {
                            audio = SoxWrapper.ChangeAudio(sentence.Audio!, sentence.Request.Rate, sentence.Request.Pitch); 
                        }

                        // Rewinds so the reader or the combiner starts at the beginning of the WAV
                        // data.
                        audio.Position = 0;

                        // In play mode the next sentence is triggered by the player's
                        // PlaybackStopped. In MP3 mode it recurses at once, one stack frame per
                        // sentence.
                        if (play)
                            Play(new WaveFileReader(audio), session);
                        else
                        {
                            _mp3Parts.Add(audio);
                            Mp3NextSentence(session);
                        }
                    }
                    else
                    {
                        if (!IsStaleSession(session))
                        {
                            Log!.LogError("Timeout of sentene playing", $"[{sentence.OrderNumber}] Text: [{sentence.Text}]");
                            
                            if (play)
                                OnPlayStopped();
                            else
                                OnMp3Completed(null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log!.LogError("PlayNextSentence error", e);

                if (!IsStaleSession(session))
                {
                    if (play)
                        OnPlayStopped();
                    else
                        OnMp3Completed(null);
                }
            }
        }
        
        /// <summary>
        /// The handler captures the session, so a finished playback only advances the session that
        /// started it.
        /// </summary>
        private void Play(IWaveProvider audio, int session)
        {
            DisposePlayer();

            lock (_playerSync)
            {
                _player = new WaveOutEvent();
                _playbackStoppedHandler = (s, e) =>
                {
                    if (!IsStaleSession(session))
                    {
                        PlayNextSentence(session);
                    }
                };
                _player.PlaybackStopped += _playbackStoppedHandler;
                _player.Init(audio);
                _player.Volume = 1;
                _player.Play();
            }
        }

        /// <summary>
        /// The handler is removed before Stop, so stopping a player does not advance to the next
        /// sentence.
        /// </summary>
        private void DisposePlayer()
        {
            lock (_playerSync)
            {
                if (_player != null)
                {
                    if (_playbackStoppedHandler != null)
                    {
                        _player.PlaybackStopped -= _playbackStoppedHandler;
                        _playbackStoppedHandler = null;
                    }
                    _player.Stop();
                    _player.Dispose();
                    _player = null;
                }
            }
        }

        private void LoadNextSentence(int session)
        {
            if (IsStaleSession(session))
            {
                return;
            }

            var sentences = _sentences;

            if (sentences == null)
            {
                return;
            }

            // Takes the first sentence in order that has no audio yet. Once every sentence has
            // audio, the synthesis chain ends.
            var sentence = sentences.Where(it => it.Audio == null).FirstOrDefault();
            
            if (sentence != null)
            {
                Log!.LogInfo("Synth text", $"Voice: {sentence.Request.Voice.NameForSapi}, text: {sentence.Text}");
                _loadingSentence = sentence;
                _loadingSessionId = session;
                // Assigning Audio before speaking keeps this sentence from being picked again by
                // the next LoadNextSentence.
                sentence.Audio = new MemoryStream();
                _synth.SelectVoice(sentence.Request.Voice.NameForSapi);
                _synth.SetOutputToWaveStream(sentence.Audio);
                _synth.SpeakAsync(sentence.Text.Trim());
            }
        }

        private void _synth_SpeakCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            // Cancellations come from StopPlay or RecreateSynth and must not advance anything.
            if (e.Cancelled)
            {
                return;
            }

            var loadingSentence = _loadingSentence;
            var loadingSessionId = _loadingSessionId;
            if (loadingSentence == null || IsStaleSession(loadingSessionId))
            {
                return;
            }

            // a failed sentence is handed on all the same, so that its session doesn't wait for it
            if (e.Error != null)
            {
                Log!.LogError("Synth error", e.Error);
            }
            
            // PlayStarted fires when sentence 0 has been synthesized, just before its playback can
            // begin.
            if (loadingSentence.OrderNumber == 0 && !_mp3ModeStarted)
            {
                OnPlayStarted();
            }

            // Rewind, release the ProcessNextSentence waiting on this sentence, then start
            // synthesizing the next one in the same session.
            loadingSentence.Audio.Position = 0;
            loadingSentence.ReadyWaiter.Set();
            LoadNextSentence(loadingSessionId);
        }

        /// <summary>
        /// Example: "Hi. Bye. " splits into "Hi" and "Bye" with order numbers 0 and 1; the ". "
        /// separators are dropped, and text without ". " stays one sentence.
        /// </summary>
        private PlaySentence[] SplitSentences(PlayRequest request)
        {
            var lst = new List<PlaySentence>();
            var sentences = request.Text.Split(new string[] { ". " }, StringSplitOptions.RemoveEmptyEntries);

            for (var i = 0; i < sentences.Length; i++)
            {
                var e = new PlaySentence(request, sentences[i]);
                e.OrderNumber = i;
                lst.Add(e);
            }

            return lst.ToArray();
        }

        private void OnPlayStarted()
        {
            PlayStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clearing the current sentence lets the next request start again at order number 0.
        /// </summary>
        private void OnPlayStopped()
        {
            DisposePlayer();
            _currentPlayingSentence = null;
            PlayStopped?.Invoke(this, EventArgs.Empty);
        }

        private void OnMp3Completed(MemoryStream? mp3)
        {
            _currentPlayingSentence = null;
            Mp3Created?.Invoke(this, new Mp3CreatedArgs(mp3));
        }

        public void SaveText(string text)
        {
            File.WriteAllText(TextStateFile!, text);
        }

        /// <summary>
        /// Reads the saved text once and deletes the file, so a second call returns null, as does a
        /// call with no file.
        /// </summary>
        public string? GetSavedText()
        {
            string? text = null;
            if (File.Exists(TextStateFile))
            {
                text = File.ReadAllText(TextStateFile!, Encoding.UTF8);
                File.Delete(TextStateFile);
            }

            return text;
        }
    }
}
