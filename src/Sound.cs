/*
 * Turns notes, chords and whole scores into stereo 16-bit sample arrays and plays them, or drives
 * a MIDI output port or the MCI sequencer instead, depending on the source mode setting.
 * Initialization finds a MIDI out port, creates the wave player and loads instruments from every
 * .dls file in a directory into the shared Instruments list. A single note is rendered either from
 * a synthesized sum of overtones or from an instrument's sampled key data. It then passes through
 * optional low- and high-pass filters and a brightness smoother and is cached by its parameters.
 * The public entry points take one shared semaphore and stop whatever is sounding before they
 * play, so only one request runs its setup at a time; the private Impl methods don't take it, so
 * they can be called while it is held.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Windows.Devices.Enumeration;
using Windows.Devices.Midi;
using Solrivik.Data;

#pragma warning disable CA1416

namespace Solrivik
{
    /// <summary>
    /// All members are static, so the instrument list, note cache, settings snapshot, player, MIDI
    /// port and temp file are shared by every caller in the process.
    /// </summary>
    public class Sound
    {
        /// <summary>
        /// Filled by InitDlsAsync, which makes the names unique; PrepareNoteSoundSourceExternal
        /// looks instruments up by that name and takes the first match.
        /// </summary>
        public static List<Instrument> Instruments { get; private set; } = new();

        /// <summary>
        /// Gain per volume step, indexed by volume 0 through 15 in both wave renderers; it
        /// multiplies the normalized waveform before the waveform is scaled to 16-bit.
        /// </summary>
        private static readonly double[] VolumeTable = new[] { 0.000, 0.007, 0.025, 0.077, 0.142, 0.270, 0.347, 0.425, 0.565, 0.685, 0.808, 0.958, 1.165, 1.285, 1.375, 1.575 };
        /// <summary>
        /// MIDI note-on velocity per volume step 0 through 15, within the 0 to 127 range MIDI
        /// allows; used for single notes and chords in MIDI mode.
        /// </summary>
        public static readonly byte[] VelocityTable = new byte[] { 0, 8, 16, 24, 35, 46, 57, 67, 72, 82, 91, 100, 108, 115, 122, 127 };

        /// <summary>
        /// Cache of rendered mono waveforms keyed by every parameter of a note. It is cleared
        /// whenever a sound setting changes and capped near 10240 entries by
        /// PrepareNoteSoundSource. It is concurrent because chord and score rendering fill it from
        /// parallel loops.
        /// </summary>
        private static readonly ConcurrentDictionary<KnownNote, short[]> knownNotes = new();
        /// <summary>
        /// Cache key with value equality over all five fields, so two notes that differ only in
        /// their pan side strength get separate entries.
        /// </summary>
        private class KnownNote
        {
            public string Instrument;
            public double Seconds;
            public int Key;
            public int Volume;
            public double Strength;

            public override bool Equals([NotNullWhen(true)] object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj is not KnownNote another)
                {
                    return false;
                }
                // Doubles are compared exactly, so durations that come out of different arithmetic
                // and round differently make different entries.
                return Instrument == another.Instrument && Seconds == another.Seconds && Key == another.Key && Volume == another.Volume && Strength == another.Strength;
            }

            public override int GetHashCode()
            {
                // XOR of the field hashes; equal keys always give equal hashes, which is all the
                // dictionary needs.
                return Instrument.GetHashCode() ^ Seconds.GetHashCode() ^ Key.GetHashCode() ^ Volume.GetHashCode() ^ Strength.GetHashCode();
            }
        }
        /// <summary>
        /// Snapshot of the settings used for the last rendered note, compared on every render to
        /// decide whether the cache is stale. The doubles start as NaN, and NaN never equals
        /// anything, so the first render always takes the clearing branch.
        /// </summary>
        private static double previousSustain = double.NaN;
        private static double previousBrightness = double.NaN;
        /// <summary>
        /// The lists are copied on each render, so later edits to the settings lists are caught by
        /// SequenceEqual instead of being hidden by sharing one instance.
        /// </summary>
        private static volatile List<double> previousOvertones = new();
        private static volatile List<double> previousDecays = new();
        private static volatile bool previousLowpassEnabled = false;
        private static volatile bool previousHipassEnabled = false;
        private static double previousCutoffLowpass = double.NaN;
        private static double previousCutoffHipass = double.NaN;

        /// <summary>
        /// Created by InitWave; PlayWaveImpl hands it a fresh in-memory WAV stream each time, and
        /// StopAsyncImpl stops it.
        /// </summary>
        private static volatile SoundPlayer player;

        /// <summary>
        /// MCI string interface from winmm, used to open, play, stop and close the temporary MIDI
        /// file by alias; the return code and the reply buffer are not used.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Auto, EntryPoint = "mciSendString")]
        private static extern int mciSendString(
            [MarshalAs(UnmanagedType.LPTStr)] string command,
            StringBuilder buffer,
            int bufferSize,
            IntPtr hwndCallback);

        /// <summary>
        /// Notes sent to the MIDI port and not yet turned off, each with the time its note-off is
        /// due. Every access locks this list, so a delayed note-off task and StopAsyncImpl never
        /// both send a note-off for the same entry.
        /// </summary>
        private static volatile List<(MidiNoteOnMessage message, DateTime end)> livingMessages = new();
        /// <summary>
        /// Null until InitMidiAsync finds a port; MIDI mode is only used while it is set.
        /// </summary>
        private static volatile IMidiOutPort? midioutPort;

        /// <summary>
        /// Path of the MIDI file the MCI sequencer last opened; its name without extension is also
        /// the MCI alias. Before the first PlayMidiAsync it is empty, so StopAsyncImpl's stop and
        /// close target an empty alias and File.Exists finds nothing to delete.
        /// </summary>
        private static volatile string tempFilePath = "";
        /// <summary>
        /// Kept in a field so the one-shot close timer isn't collected before it fires, and so a
        /// new playback can dispose the previous timer.
        /// </summary>
        private static Timer? closeTimer;

        /// <summary>
        /// One permit: serializes init, stop and every public play call. SemaphoreSlim isn't
        /// reentrant, which is why the public methods call the Impl versions instead of each other.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new(1, 1);

        public static async Task<bool> InitAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                // The three initializers run one after another on a worker thread. All of them run
                // even if an earlier one fails, and the result is true only when all three
                // succeed.
                return await Task.Run(async () =>
                {
                    var midi = await InitMidiAsync();
                    var wave = InitWave();
                    var dls = await InitDlsAsync(@"C:\Nexon\Mabinogi\mp3");
                    return midi && wave && dls;
                });
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Enumerates the MIDI output devices and opens them in order, stopping at the first one
        /// that opens; returns false when there is none or none opens.
        /// </summary>
        private static async Task<bool> InitMidiAsync()
        {
            // MIDI OUTページオブジェクトを取得し、引数としてIDデバイスを指定する
            var result = await DeviceInformation.FindAllAsync(MidiOutPort.GetDeviceSelector());
            foreach (var item in result)
            {
                midioutPort = await MidiOutPort.FromIdAsync(item.Id);
                if (midioutPort != null)
                {
                    break;
                }
            }
            return midioutPort != null;
        }

        private static bool InitWave()
        {
            // Only the player object is created here; it gets a stream later, so this step can't
            // fail.
            player = new();

            return true;
        }

        private static async Task<bool> InitDlsAsync(string directory = @"C:\Nexon\Mabinogi\mp3")
        {
            return await Task.Run(async () =>
            {
                // Clearing first makes a repeated call replace the list instead of appending to
                // it.
                Instruments.Clear();

                var dlsCount = 0;
                var successCount = 0;
                try
                {
                    // One task per .dls file, so the files parse in parallel; a parse that throws
                    // yields null instead of failing the whole load.
                    var tasks = new List<Task<Dls?>>();
                    var files = Directory.GetFiles(directory);
                    foreach (var file in files)
                    {
                        // The extension check ignores case because the path is lowered first.
                        if (file.ToLower().EndsWith(".dls"))
                        {
                            dlsCount++;

                            tasks.Add(Task.Run(() =>
                            {
                                try
                                {
                                    return Dls.Parse(file);
                                }
                                catch { }
                                return null;
                            }));
                        }
                    }
                    await Task.WhenAll(tasks);

                    // Instruments are added in the order the files were listed, not in the order
                    // the parses finish.
                    foreach (var task in tasks)
                    {
                        if (task.Result != null)
                        {
                            foreach (var instrument in task.Result.Instruments)
                            {
                                Instruments.Add(instrument);
                            }
                            successCount++;
                        }
                    }
                }
                catch { }

                // Makes names unique: the first instrument keeps its name and later ones get a
                // counter suffix. Three instruments named Piano become Piano, Piano (1) and Piano
                // (2); the counter is read before the name changes, so it stays keyed by the
                // original name.
                var names = new Dictionary<string, int>();
                foreach (var instrument in Instruments)
                {
                    if (names.ContainsKey(instrument.Name))
                    {
                        names[instrument.Name]++;
                        instrument.Name += $" ({names[instrument.Name]})";
                    }
                    else
                    {
                        names.Add(instrument.Name, 0);
                    }
                }

                // True only when every listed .dls file parsed without an exception.
                return successCount == dlsCount;
            });
        }

        public static async Task StopAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                await StopAsyncImpl();
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Stops all three output paths in turn without taking the semaphore, so callers that
        /// already hold it can use it.
        /// </summary>
        private static async Task StopAsyncImpl()
        {
            await Task.Run(() =>
            {
                // Null-conditional because a stop can run before InitWave.
                player?.Stop();

                if (midioutPort != null)
                {
                    // Holding the lock while sending keeps a delayed note-off task from also
                    // sending one for the same entry.
                    lock (livingMessages)
                    {
                        var now = DateTime.Now;
                        foreach (var message in livingMessages)
                        {
                            // Notes whose due time has passed are skipped here and only dropped by
                            // Clear.
                            if (now <= message.end)
                            {
                                midioutPort.SendMessage(new MidiNoteOffMessage(message.message.Channel, message.message.Note, message.message.Velocity));
                            }
                        }
                        livingMessages.Clear();
                    }
                }

                // MCIコマンドは別スレッドからは送信できないので、UIスレッドから送信する。
                // The MCI sequencer plays without the MIDI out port, so this runs without one too.
                try
                {
                    // The alias is rebuilt from tempFilePath. Stop and close on an alias that
                    // isn't open only return an MCI error code, and any exception from the
                    // dispatcher or the delete is swallowed, so stopping never throws.
                    MainWindow.Instance.Dispatcher.Invoke(() =>
                    {
                        mciSendString("stop " + Path.GetFileNameWithoutExtension(tempFilePath), null, 0, IntPtr.Zero);
                        mciSendString("close " + Path.GetFileNameWithoutExtension(tempFilePath), null, 0, IntPtr.Zero);
                    });
                    // The file is deleted only after the close above.
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Stops everything, then plays one note for the given seconds. In wave mode the note is
        /// rendered twice, once per channel with its pan strength, and playback starts before the
        /// method returns. In MIDI mode the note runs in a fire-and-forget task that outlives the
        /// semaphore. Any other case, including MIDI mode without a port, throws
        /// InvalidOperationException.
        /// </summary>
        public static async Task PlayNoteAsync(int key, int volume, string instrument, double seconds = 2.0, int panpot = 64)
        {
            await semaphore.WaitAsync();
            try
            {
                await StopAsyncImpl();

                var mode = MainWindow.Model.OtherSetting.SourceMode;

                if (mode == SourceMode.Wave)
                {
                    await Task.Run(async () =>
                    {
                        // Example: panpot 96 gives left 0.5 and right 1.0, so the left waveform is
                        // rendered at half amplitude.
                        var strengths = PanpotToStrength(panpot);
                        var l = PrepareNoteSoundSource(key, volume, instrument, seconds, strengths.leftStrength);
                        var r = PrepareNoteSoundSource(key, volume, instrument, seconds, strengths.rightStrength);
                        await PlayWaveImpl(l, r);
                    });
                }
                else if (mode == SourceMode.Midi && midioutPort != null)
                {
                    // Not awaited, so the semaphore is released at once and a later call can stop
                    // this note through livingMessages before its delay ends.
                    _ = Task.Run(async () =>
                    {
                        // Channel 0 is set to the instrument's program, and controller 10, the
                        // General MIDI pan controller, is set to the panpot; MIDI pan values run
                        // from 0 to 127.
                        midioutPort.SendMessage(new MidiProgramChangeMessage(0, (byte)MidiProgramTable.NameToProgram(instrument)));
                        midioutPort.SendMessage(new MidiControlChangeMessage(0, 10, (byte)panpot));

                        // The key goes through Pitch.ToUpperOctave twice before it is used as the
                        // MIDI note number; the velocity comes from the volume step.
                        var message = new MidiNoteOnMessage(0, (byte)Pitch.ToUpperOctave(Pitch.ToUpperOctave(key)), VelocityTable[volume]);
                        var end = DateTime.Now.AddSeconds(seconds);
                        // Sending and registering under one lock means a stop either sees the note
                        // in the list or runs before the note is sent.
                        lock (livingMessages)
                        {
                            midioutPort.SendMessage(message);
                            livingMessages.Add((message, end));
                        }
                        await Task.Delay((int)(seconds * 1000));
                        lock (livingMessages)
                        {
                            // A stop has already sent this note-off; a second one would cut a newer note on the same key.
                            if (livingMessages.Remove((message, end)))
                            {
                                midioutPort.SendMessage(new MidiNoteOffMessage(message.Channel, message.Note, message.Velocity));
                            }
                        }
                    });
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Maps a MIDI panpot (0 to 127, centre 64) to per-channel gains: the side the note is
        /// panned towards keeps 1.0 and the other side falls linearly. Panpot 64 gives (1, 1), 32
        /// gives (1, 0.5) and 0 gives (1, 0); 127 gives left (64 - 63) / 64 = 0.015625 and right 1.
        /// </summary>
        private static (double leftStrength, double rightStrength) PanpotToStrength(int panpot)
        {
            // パンポットは64で真ん中になる。
            var leftStrength = 1.0;
            if (panpot > 64)
            {
                leftStrength = (-(panpot - 64.0) + 64.0) / 64.0;
            }
            var rightStrength = 1.0;
            if (panpot < 64)
            {
                rightStrength = panpot / 64.0;
            }

            return (leftStrength, rightStrength);
        }

        /// <summary>
        /// Returns the mono waveform for one note at one channel strength, taken from the cache
        /// when an identical note was already rendered under the same settings. Otherwise it
        /// renders the note internally or from DLS data, applies the enabled filters (low-pass,
        /// then high-pass), then the brightness smoother, and stores the result.
        /// </summary>
        private static short[] PrepareNoteSoundSource(int key, int volume, string instrument, double seconds, double strength)
        {
            // キャッシュ無効
            if (MainWindow.Model.OtherSetting.Sustain != previousSustain ||
                MainWindow.Model.OtherSetting.Brightness != previousBrightness ||
                !MainWindow.Model.InternalSoundSetting.OvertoneRatios.SequenceEqual(previousOvertones) ||
                !MainWindow.Model.InternalSoundSetting.DecayRatios.SequenceEqual(previousDecays) ||
                MainWindow.Model.OtherSetting.LowpassFilterEnabled != previousLowpassEnabled ||
                MainWindow.Model.OtherSetting.HipassFilterEnabled != previousHipassEnabled ||
                MainWindow.Model.OtherSetting.CutoffLowpass != previousCutoffLowpass ||
                MainWindow.Model.OtherSetting.CutoffHipass != previousCutoffHipass)
            {
                // Any setting change invalidates every cached waveform, since all of them were
                // rendered with the old values.
                knownNotes.Clear();
            }
            // The snapshot is updated on every call, so the next call compares against these
            // values.
            previousSustain = MainWindow.Model.OtherSetting.Sustain;
            previousBrightness = MainWindow.Model.OtherSetting.Brightness;
            previousOvertones = new(MainWindow.Model.InternalSoundSetting.OvertoneRatios);
            previousDecays = new(MainWindow.Model.InternalSoundSetting.DecayRatios);
            previousLowpassEnabled = MainWindow.Model.OtherSetting.LowpassFilterEnabled;
            previousHipassEnabled = MainWindow.Model.OtherSetting.HipassFilterEnabled;
            previousCutoffLowpass = MainWindow.Model.OtherSetting.CutoffLowpass;
            previousCutoffHipass = MainWindow.Model.OtherSetting.CutoffHipass;

            var knownNote = new KnownNote()
            {
                Key = key,
                Volume = volume,
                Instrument = instrument,
                Seconds = seconds,
                Strength = strength,
            };
            if (knownNotes.TryGetValue(knownNote, out var waveform))
            {
                return waveform;
            }

            short[] src;
            // An instrument name equal to this resource string selects the synthesizer; every
            // other name is looked up among the DLS instruments.
            if (instrument == Resources.Get("SolrivikInternalSoundSource"))
            {
                src = PrepareNoteSoundSourceInternal(key, volume, seconds, strength);
            }
            else
            {
                src = PrepareNoteSoundSourceExternal(key, volume, instrument, seconds, strength);
            }

            if (MainWindow.Model.OtherSetting.LowpassFilterEnabled)
            {
                // Each filter is created fresh per note, so its delay state starts at zero. A Q of
                // 1/√2 gives a maximally flat (Butterworth) response. The new token is never
                // cancelled, so Execute always runs to the end.
                var filter = new LowPassFilter(SoundDriver.Frequency, MainWindow.Model.OtherSetting.CutoffLowpass, 1 / Math.Sqrt(2));
                src = filter.Execute(src, new());
            }
            if (MainWindow.Model.OtherSetting.HipassFilterEnabled)
            {
                var filter = new HiPassFilter(SoundDriver.Frequency, MainWindow.Model.OtherSetting.CutoffHipass, 1 / Math.Sqrt(2));
                src = filter.Execute(src, new());
            }

            var soundSource = ExecuteEqualizer(src);

            // Once the cache holds more than 10240 waveforms, one entry is removed before the new
            // one is added: whichever one the enumeration yields first.
            if (knownNotes.Count > 10240)
            {
                knownNotes.TryRemove(knownNotes.First());
            }
            // TryAdd keeps an entry that a parallel render stored first; this call still returns
            // its own waveform.
            knownNotes.TryAdd(knownNote, soundSource);
            return soundSource;
        }

        /// <summary>
        /// Synthesizes a note from the overtone and decay settings. Its length covers the note plus
        /// the sustain tail, both counted in samples at SoundDriver.Frequency.
        /// </summary>
        private static short[] PrepareNoteSoundSourceInternal(int key, int volume, double seconds, double strength)
        {
            var length = SoundDriver.Frequency * seconds;
            var sustain = (int)(SoundDriver.Frequency * MainWindow.Model.OtherSetting.Sustain);

            // Equal temperament with key 45 at 440 Hz: key 57 gives 880 Hz and key 33 gives 220
            // Hz. The volume step is used as the amplitude here and is divided out again by the
            // normalization below, so loudness depends only on VolumeTable.
            var wave = GenerateSingleWave(440 * Math.Pow(2, (key - 45) / 12.0), (short)volume, (length + sustain) / SoundDriver.Frequency * 1000, MainWindow.Model.InternalSoundSetting.OvertoneRatios, MainWindow.Model.InternalSoundSetting.DecayRatios);

            // 音響なので原則0Aを含む。
            var max = Math.Max(Math.Abs(wave.Max()), Math.Abs(wave.Min())) / 2;

            // 音量0の場合はそれでも計算してしまうので無音になる。

            // まず正規化。
            for (var i = 0; i < wave.Length; i++)
            {
                // Dividing by half the peak leaves the peak at magnitude 2 before the volume table
                // is applied.
                wave[i] = wave[i] / max;
            }
            // サスティン。
            var k = -1.0 / (sustain - 1);
            // Linear fade over the last sustain samples: the factor is 1 at the first of them and
            // 0 at the last. With sustain 4 the factors are 1, 2/3, 1/3 and 0.
            for (var i = wave.Length - sustain; i < wave.Length; i++)
            {
                wave[i] *= k * (i - wave.Length + sustain) + 1;
            }

            // 音量調整。
            for (var i = 0; i < wave.Length; i++)
            {
                wave[i] *= VolumeTable[volume];
            }

            var soundSource = new short[wave.Length];
            for (var i = 0; i < soundSource.Length; i++)
            {
                // Scales to 16-bit with the channel's pan strength; the cast truncates the
                // fractional part.
                soundSource[i] = (short)(wave[i] * 6553.4 * strength);
            }

            return soundSource;
        }

        /// <summary>
        /// Adds one sine per overtone ratio, the n-th at n times the base frequency, with that
        /// ratio as its amplitude. It divides the sum by the sum of the ratios (ratios 1 and 0.5
        /// divide by 1.5), scales by the amplitude and shapes the result with the decay curve.
        /// </summary>
        private static double[] GenerateSingleWave(double frequency, short amplitude, double lengthInMiliSeconds, List<double> overtoneRatios, List<double> decayRatios)
        {
            var waves = new List<double[]>();
            for (var overtone = 0; overtone < overtoneRatios.Count; overtone++)
            {
                var overtoneFrequency = frequency * (overtone + 1);
                var ratio = overtoneRatios[overtone];
                var wave = GenerateSinWave(overtoneFrequency, ratio, lengthInMiliSeconds);
                if (wave == null)
                {
                    return null;
                }
                waves.Add(wave);
            }

            // Every partial has the same sample count, since the length depends only on the
            // duration, so the first one sizes the mix.
            var result = new double[waves.First().Length];

            var sum = overtoneRatios.Sum();

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = 0;
                foreach (var wave in waves)
                {
                    result[i] += wave[i];
                }
                result[i] /= sum;
            }

            for (var i = 0; i < result.Length; i++)
            {
                result[i] *= amplitude;
            }

            // With two or more decay ratios the curve has at least result.Length points, so
            // indexing it by the mix position stays in range.
            var decayCurve = CreateDecayCurve(decayRatios, result.Length);
            for (var i = 0; i < result.Length; i++)
            {
                result[i] *= decayCurve[i];
            }

            return result;
        }

        /// <summary>
        /// Samples a sine at SoundDriver.Frequency for the given duration, with one extra sample so
        /// both ends are included; the phase advances by 2π·frequency/rate per sample.
        /// </summary>
        private static double[] GenerateSinWave(double frequency, double amplitude, double lengthInMiliSeconds)
        {
            var second = lengthInMiliSeconds / 1000;
            var result = new double[(int)(SoundDriver.Frequency * second + 1)];

            var ratio = (Math.PI * 2) * frequency / SoundDriver.Frequency;
            var theta = 0.0;

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = amplitude * Math.Sin(theta);
                theta += ratio;

                // Wrapping the phase keeps the argument to Math.Sin small, so precision doesn't
                // drift over long notes.
                if (theta > Math.PI * 2)
                {
                    theta -= Math.PI * 2;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a piecewise-linear envelope through the decay ratios, spaced evenly across the
        /// note, then forces a fade-in and a fade-out over 1% of its length each. With ratios 1,
        /// 0.5, 0 and size 1000, each of the two segments has ceil(1000 / 2) = 500 points, running
        /// from 1 to 0.5 and then from 0.5 to 0.
        /// </summary>
        private static List<double> CreateDecayCurve(List<double> decayRatios, int size)
        {
            var list = new List<double>();

            for (var i = 0; i < decayRatios.Count - 1; i++)
            {
                var x1 = (double)i;
                var x2 = i + 1;
                var y1 = decayRatios[i];
                var y2 = decayRatios[i + 1];
                var a = (y2 - y1) / (x2 - x1);
                var length = (int)Math.Ceiling(size / (double)(decayRatios.Count - 1));
                for (var j = 0; j < length; j++)
                {
                    // Point j of a segment is y1 + (y2 - y1)·j/(length - 1), so the segment's
                    // first point is y1 and its last is y2; the next segment starts again at that
                    // same y2.
                    list.Add(a * (x2 - x1) / (length - 1) * j + y1);
                }
            }

            // The first 1% ramps linearly from 0 to the value at its own last point; with 1000
            // points that is 10 points, and point i becomes list[9]·i/9.
            var fadeInLength = (int)(0.01 * list.Count);
            var fadeInSlope = list[fadeInLength - 1] / (fadeInLength - 1);
            for (var i = 0; i < fadeInLength; i++)
            {
                list[i] = fadeInSlope * i;
            }

            // The last 1% ramps from the value just before it down to 0; with 1000 points, point
            // 999 gets −list[989] + list[989] = 0.
            var fadeOutLength = (int)(0.01 * list.Count);
            var fadeOutSlope = -list[list.Count - fadeOutLength - 1] / (fadeOutLength - 1);
            for (var i = list.Count - fadeOutLength; i < list.Count; i++)
            {
                list[i] = fadeOutSlope * (i - (list.Count - fadeOutLength)) + list[list.Count - fadeOutLength - 1];
            }

            return list;
        }

        /// <summary>
        /// Renders a note from the instrument's DLS key data. The sample is copied once and, for
        /// looping waves, the loop region repeats until the buffer of note length plus sustain is
        /// full.
        /// </summary>
        private static short[] PrepareNoteSoundSourceExternal(int key, int volume, string instrument, double seconds, double strength)
        {
            var length = (int)Math.Ceiling(SoundDriver.Frequency * seconds);
            var sustain = (int)(SoundDriver.Frequency * MainWindow.Model.OtherSetting.Sustain);

            // 音がない場合は必要な長さ分無音を返す。
            if (volume == 0)
            {
                return new short[length + sustain];
            }

            // DLSのフォーマットでサウンドソースを抽出。
            var src = new short[length + sustain];
            // Only the first instrument with this name is used; when no name matches, the buffer
            // stays silent.
            foreach (var inst in Instruments)
            {
                if (inst.Name == instrument)
                {
                    // The key indexes the instrument's per-key waves directly.
                    var wave = inst.Keys[key];
                    Array.Copy(wave.Data, src, Math.Min(wave.Data.Length, src.Length));
                    // Filling resumes right after the whole sample; for a non-looping wave the
                    // rest of the buffer stays zero.
                    var i = wave.Data.Length;
                    for (; wave.LoopType == LoopType.Continue; )
                    {
                        if (i >= src.Length) { break; }

                        // A positive LoopLength repeats exactly that many samples from
                        // LoopStartIndex; otherwise everything from LoopStartIndex to the end of
                        // the data repeats. Example: 1000 samples with loop start 800 and length 0
                        // append samples 800 to 999 over and over until the buffer is full.
                        if (wave.LoopLength > 0)
                        {
                            for (var j = 0; j < wave.LoopLength; j++)
                            {
                                if (i >= src.Length) { break; }
                                src[i++] = wave.Data[wave.LoopStartIndex + j];
                            }
                        }
                        else
                        {
                            for (var j = wave.LoopStartIndex; j < wave.Data.Length; j++)
                            {
                                if (i >= src.Length) { break; }
                                src[i++] = wave.Data[j];
                            }
                        }
                    }
                    break;
                }
            }

            var waveform = new double[src.Length];

            // ソースは音響データであり、0Aを含むことは確実。
            var max = Math.Max(Math.Abs(src.Max()), Math.Abs(src.Min()));
            // Normalizes to a peak magnitude of 1, while the synthesizer normalizes to a peak of
            // 2.
            for (var i = 0; i < src.Length; i++)
            {
                waveform[i] = src[i] / (double)max;
            }

            // サスティン。
            var k = -1.0 / (sustain - 1);
            // The same linear fade to zero over the sustain tail that the synthesizer uses.
            for (var i = waveform.Length - sustain; i < waveform.Length; i++)
            {
                waveform[i] *= k * (i - waveform.Length + sustain) + 1;
            }

            // 音量調整。
            if (volume > 15) { volume = 15; }
            // Clamping keeps the index inside the 16-entry VolumeTable.
            if (volume < 0) { volume = 0; }
            var volumeRatio = VolumeTable[volume];
            for (var i = 0; i < waveform.Length; i++)
            {
                waveform[i] *= volumeRatio;
            }

            // ソースを16bitに戻す。
            var soundSource = new short[waveform.Length];
            for (var i = 0; i < soundSource.Length; i++)
            {
                // A normalized peak of 1 at the top volume step becomes 1.575 × 6553.4 ≈ 10321
                // before the pan strength is applied.
                soundSource[i] = (short)(waveform[i] * 6553.4 * strength);
            }

            return soundSource;
        }

        /// <summary>
        /// One-pole smoother: each output is Brightness times the input plus (1 − Brightness) times
        /// the previous output. Brightness 1 passes the signal unchanged; with 0.5, inputs 1000,
        /// 1000, 1000 give 500, 750, 875.
        /// </summary>
        private static short[] ExecuteEqualizer(short[] waveform)
        {
            var ret = new short[waveform.Length];

            var prev = 0.0;
            for (var i = 0; i < ret.Length; i++)
            {
                var now = waveform[i] * MainWindow.Model.OtherSetting.Brightness + prev * (1 - MainWindow.Model.OtherSetting.Brightness);
                ret[i] = (short)now;
                prev = now;
            }

            return ret;
        }

        /// <summary>
        /// Plays ready-made stereo samples, such as the output of ScoreToWaveformAsync, under the
        /// semaphore; unlike the note and chord methods, it doesn't call StopAsyncImpl first.
        /// </summary>
        public static async Task PlayWaveformAsync(short[] l, short[] r)
        {
            await semaphore.WaitAsync();
            try
            {
                await PlayWaveImpl(l, r);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Builds a WAV file in memory from the two channels at SoundDriver.Frequency and starts it
        /// on the shared player; the method returns as soon as playback has started.
        /// </summary>
        private static async Task PlayWaveImpl(short[] l, short[] r)
        {
            var buf = new MemoryStream();
            var wave = new Wave();
            wave.BodyLeft = l;
            wave.BodyRight = r;
            wave.InitHeaderByBody(SoundDriver.Frequency);
            await wave.WriteToAsync(buf);

            // Rewinds after writing, so the player reads the WAV from its header.
            buf.Position = 0;

            // 再生。
            try
            {
                player.Stream = buf;
                player.Load();
                // Load and play failures are swallowed, so a bad stream plays nothing.
                player.Play();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 和音として2秒間再生します。
        /// </summary>
        public static async Task PlayChordAsync(List<int> keys, List<int> volumes, List<string> instruments, List<int> panpots)
        {
            // Every note of the chord sounds for a fixed 2 seconds. In MIDI mode each note gets
            // its own channel with its own instrument and pan; when neither wave mode nor a MIDI
            // port applies, the call does nothing.
            await semaphore.WaitAsync();
            try
            {
                await StopAsyncImpl();

                var mode = MainWindow.Model.OtherSetting.SourceMode;

                if (mode == SourceMode.Wave)
                {
                    await Task.Run(async () =>
                    {
                        var waveforms = PrepareChordSoundSource(keys, volumes, instruments, 2, panpots);
                        await PlayWaveImpl(waveforms.leftWaveform, waveforms.rightWaveform);
                    });
                }
                else if (mode == SourceMode.Midi && midioutPort != null)
                {
                    _ = Task.Run(async () =>
                    {
                        var messages = new List<(MidiNoteOnMessage message, DateTime end)>();
                        for (var i = 0; i < keys.Count; i++)
                        {
                            // Channel 9 (the tenth) is the General MIDI percussion channel, so it is skipped.
                            var channel = (byte)(i < 9 ? i : i + 1);
                            // Notes 0 to 8 use channels 0 to 8 and notes 9 to 14 use channels 10
                            // to 15; a sixteenth note would need channel 16, so the loop stops
                            // there and at most 15 notes sound.
                            if (channel > 15)
                            {
                                break;
                            }

                            midioutPort.SendMessage(new MidiProgramChangeMessage(channel, (byte)MidiProgramTable.NameToProgram(instruments[i])));
                            midioutPort.SendMessage(new MidiControlChangeMessage(channel, 10, (byte)panpots[i]));

                            var message = new MidiNoteOnMessage(channel, (byte)Pitch.ToUpperOctave(Pitch.ToUpperOctave(keys[i])), VelocityTable[volumes[i]]);
                            var end = DateTime.Now.AddSeconds(2);
                            lock (livingMessages)
                            {
                                midioutPort.SendMessage(message);
                                livingMessages.Add((message, end));
                                messages.Add((message, end));
                            }
                        }
                        // After 2 seconds, note-offs go only to this chord's notes that a stop
                        // hasn't already ended, so notes from a newer call are left alone.
                        await Task.Delay(2000);
                        lock (livingMessages)
                        {
                            foreach (var message in messages)
                            {
                                if (livingMessages.Contains(message))
                                {
                                    midioutPort.SendMessage(new MidiNoteOffMessage(message.message.Channel, message.message.Note, message.message.Velocity));
                                    livingMessages.Remove(message);
                                }
                            }
                        }
                    });
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Renders every chord note for both channels in parallel, then sums the notes sample by
        /// sample into buffers as long as the longest note; an empty key list gives two empty
        /// arrays.
        /// </summary>
        private static (short[] leftWaveform, short[] rightWaveform) PrepareChordSoundSource(List<int> keys, List<int> volumes, List<string> instruments, double seconds, List<int> panpots)
        {
            var waveformsL = new short[keys.Count][];
            var waveformsR = new short[keys.Count][];
            Parallel.For(0, keys.Count, i =>
            {
                var strengths = PanpotToStrength(panpots[i]);
                waveformsL[i] = PrepareNoteSoundSource(keys[i], volumes[i], instruments[i], seconds, strengths.leftStrength);
                waveformsR[i] = PrepareNoteSoundSource(keys[i], volumes[i], instruments[i], seconds, strengths.rightStrength);
            });

            var resultL = new short[waveformsL.Any() ? waveformsL.Max(s => s.Length) : 0];
            foreach (var waveform in waveformsL)
            {
                // Each index is written by one iteration only, so the parallel loop never writes
                // the same element twice; the notes themselves are added one after another.
                Parallel.For(0, waveform.Length, i => resultL[i] += waveform[i]);
            }

            var resultR = new short[waveformsR.Any() ? waveformsR.Max(s => s.Length) : 0];
            foreach (var waveform in waveformsR)
            {
                Parallel.For(0, waveform.Length, i => resultR[i] += waveform[i]);
            }

            return (resultL, resultR);
        }

        /// <summary>
        /// Renders a whole score to stereo samples: each part is mixed into its own buffers, sized
        /// to the score's final time, and then all parts are summed. Returns (null, null) whenever
        /// the token is found cancelled at one of its checkpoints.
        /// </summary>
        public static async Task<(short[] leftWaveform, short[] rightWaveform)> ScoreToWaveformAsync(Score score, CancellationTokenSource token)
        {
            return await Task.Run(async () =>
            {
                var timeTable = await TimingTable.FromAsync(score, token);

                if (token.IsCancellationRequested) return (null, null);

                var partsL = new short[score.Parts.Count][];
                var partsR = new short[score.Parts.Count][];
                // Parts render in parallel; each writes only its own buffers.
                Parallel.For(0, partsL.Length, i =>
                {
                    // Every part, muted or not, gets a buffer of the full song length, so the mix
                    // below can index all parts up to the same count.
                    partsL[i] = new short[(int)Math.Ceiling(timeTable.Seconds.Last() * SoundDriver.Frequency)];
                    partsR[i] = new short[(int)Math.Ceiling(timeTable.Seconds.Last() * SoundDriver.Frequency)];
                    if (!score.Parts[i].Mute)
                    {
                        // position counts the score's time units consumed so far, and
                        // timeTable.Seconds maps a position to seconds. A note starts at
                        // Seconds[position] and lasts until Seconds[position + note.Length]; at a
                        // rate of 44100, a note starting at 1.5 s begins at sample 66150.
                        int position = 0;
                        foreach (var note in score.Parts[i].Notes)
                        {
                            // Cancellation leaves this part's buffers partly filled; the checks
                            // after the loop discard the result.
                            if (token.IsCancellationRequested) return;

                            if (!note.IsRest)
                            {
                                var strengths = PanpotToStrength(score.Parts[i].Panpot);
                                var sampleL = PrepareNoteSoundSource(note.Key, note.Volume, score.Parts[i].Instrument, timeTable.Seconds[position + note.Length] - timeTable.Seconds[position], strengths.leftStrength);
                                // The note, including its sustain tail, is added from its start
                                // sample and cut off at the end of the part buffer, so a tail can
                                // overlap later notes but never runs past the song.
                                for (int j = 0, p = (int)(timeTable.Seconds[position] * SoundDriver.Frequency); j < sampleL.Length && p < partsL[i].Length; j++, p++)
                                {
                                    partsL[i][p] += sampleL[j];
                                }

                                var sampleR = PrepareNoteSoundSource(note.Key, note.Volume, score.Parts[i].Instrument, timeTable.Seconds[position + note.Length] - timeTable.Seconds[position], strengths.rightStrength);
                                for (int j = 0, p = (int)(timeTable.Seconds[position] * SoundDriver.Frequency); j < sampleR.Length && p < partsR[i].Length; j++, p++)
                                {
                                    partsR[i][p] += sampleR[j];
                                }
                            }

                            // Rests render nothing but still advance the position.
                            position += note.Length;
                        }
                    }
                });

                if (token.IsCancellationRequested) return (null, null);

                // All part buffers have the same length, so the maximum equals that length and
                // every part can be indexed by i.
                var maxLeft = partsL.Max(part => part.Length);
                var waveformL = new short[maxLeft];
                // Samples are summed per index in parallel; each index belongs to one iteration.
                Parallel.For(0, maxLeft, i =>
                {
                    if (token.IsCancellationRequested) return;

                    foreach (var sample in partsL)
                    {
                        waveformL[i] += sample[i];
                    }
                });

                if (token.IsCancellationRequested) return (null, null);

                var maxRight = partsR.Max(part => part.Length);
                var waveformR = new short[maxRight];
                Parallel.For(0, maxRight, i =>
                {
                    if (token.IsCancellationRequested) return;

                    foreach (var sample in partsR)
                    {
                        waveformR[i] += sample[i];
                    }
                });

                if (token.IsCancellationRequested) return (null, null);

                return (waveformL, waveformR);
            });
        }

        /// <summary>
        /// Writes the score from the cursor on as a temporary standard MIDI file, has the MCI
        /// sequencer play it, and schedules its close and deletion after the remaining song length.
        /// </summary>
        public static async Task PlayMidiAsync(Score score, int cursor)
        {
            await semaphore.WaitAsync();
            try
            {
                await StopAsyncImpl();

                // The dot in the random name is replaced, so the whole random part, without the
                // .mid extension, becomes the alias that StopAsyncImpl rebuilds from this field.
                tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", "_") + ".mid");
                var alias = Path.GetFileNameWithoutExtension(tempFilePath);
                // The timer's callback deletes this file, not the one of a later playback.
                var filePath = tempFilePath;

                var midi = MidiFile.Create(score, cursor);
                File.WriteAllBytes(tempFilePath, midi.ToBytes());

                // Open and play go through the main window's dispatcher, the same thread that
                // later sends stop and close.
                MainWindow.Instance.Dispatcher.Invoke(() =>
                {
                    mciSendString("open \"" + tempFilePath + "\" alias " + alias, null, 0, IntPtr.Zero);
                    mciSendString("play " + alias, null, 0, IntPtr.Zero);
                });

                TimerCallback callback = (args) =>
                {
                    try
                    {
                        MainWindow.Instance.Dispatcher.Invoke(() =>
                        {
                            mciSendString("close " + alias, null, 0, IntPtr.Zero);
                        });
                        File.Delete(filePath);
                    }
                    catch { }
                };
                // A fresh token that is never cancelled; the timing table is only used for the
                // delay below.
                var timingTable = await TimingTable.FromAsync(score, new());
                // Closes a second after the rest of the song, from the cursor to its end, has played;
                // the field keeps the timer alive until it fires.
                closeTimer?.Dispose();
                // StopAsyncImpl above has already closed and deleted the previous file, so the old
                // timer is disposed. The due time is the seconds from the cursor to the end plus
                // one second, in milliseconds: EndTime 30 with the cursor at 10 s gives 21000 ms,
                // and a cursor past the end gives 1000. Timeout.Infinite makes it fire once.
                closeTimer = new Timer(callback, null, (uint)(Math.Max(0, timingTable.EndTime - timingTable.Seconds[cursor]) * 1000 + 1000), Timeout.Infinite);
            }
            finally
            {
                semaphore.Release();
            }
        }

        private class LowPassFilter
        {
            private readonly double a0, a1, a2, b0, b1, b2;
            /// <summary>
            /// Delay elements holding the previous two inputs and outputs. They persist across
            /// Execute calls on the same instance, which is why each note gets a new filter.
            /// </summary>
            private double in1, in2, out1, out2;
            public LowPassFilter(double samplingRate = SoundDriver.Frequency, double cutoffFrequency = 37.5, double q = 0.86)
            {
                var frequency_radian = 2 * Math.PI * cutoffFrequency / samplingRate;
                var alpha = Math.Sin(frequency_radian) / (2 * q);
                a0 = 1 + alpha;
                a1 = -2 * Math.Cos(frequency_radian);
                a2 = 1 - alpha;
                b0 = (1 - Math.Cos(frequency_radian)) / 2;
                b1 = 1 - Math.Cos(frequency_radian);
                b2 = (1 - Math.Cos(frequency_radian)) / 2;
            }
            public short[] Execute(short[] input, CancellationTokenSource token)
            {
                var ret = new short[input.Length];
                for (var i = 0; i < ret.Length; i++)
                {
                    // Returns null instead of a partial buffer when cancelled; the callers here
                    // pass a token that is never cancelled.
                    if (token.IsCancellationRequested) return null;

                    // 　フィルタをかける処理
                    var result = b0 / a0 * input[i] + b1 / a0 * in1 + b2 / a0 * in2 - a1 / a0 * out1 - a2 / a0 * out2;
                    // resultをWaveFormに
                    ret[i] = (short)result;

                    //　遅延素子を１サンプルずらす
                    in2 = in1;
                    // The unrounded result is kept as the feedback value, so the short cast's
                    // truncation doesn't accumulate through the recursion.
                    in1 = input[i];
                    out2 = out1;
                    out1 = result;
                }
                return ret;
            }
        }

        /// <summary>
        /// The same biquad and difference equation as LowPassFilter; only the feed-forward
        /// coefficients differ, giving a high-pass response.
        /// </summary>
        private class HiPassFilter
        {
            private readonly double a0, a1, a2, b0, b1, b2;
            private double in1, in2, out1, out2;
            public HiPassFilter(double samplingRate = SoundDriver.Frequency, double cutoffFrequency = 37.5, double q = 0.86)
            {
                var frequency_radian = 2 * Math.PI * cutoffFrequency / samplingRate;
                var alpha = Math.Sin(frequency_radian) / (2 * q);
                a0 = 1 + alpha;
                a1 = -2 * Math.Cos(frequency_radian);
                a2 = 1 - alpha;
                // b0 + b1 + b2 is 0, so a constant input settles to an output of 0.
                b0 = (1 + Math.Cos(frequency_radian)) / 2;
                b1 = -(1 + Math.Cos(frequency_radian));
                b2 = (1 + Math.Cos(frequency_radian)) / 2;
            }
            public short[] Execute(short[] input, CancellationTokenSource token)
            {
                var ret = new short[input.Length];
                for (var i = 0; i < ret.Length; i++)
                {
                    // As in the low-pass filter, a cancelled token returns null.
                    if (token.IsCancellationRequested) return null;

                    // 　フィルタをかける処理
                    var result = b0 / a0 * input[i] + b1 / a0 * in1 + b2 / a0 * in2 - a1 / a0 * out1 - a2 / a0 * out2;
                    // resultをWaveFormに
                    ret[i] = (short)result;

                    //　遅延素子を１サンプルずらす
                    in2 = in1;
                    in1 = input[i];
                    out2 = out1;
                    // As in the low-pass filter, the unrounded result feeds back, not the
                    // truncated sample.
                    out1 = result;
                }
                return ret;
            }
        }
    }
}
