/*
 * Scans a decoded audio track for likely defects. DiagnoseAsync looks up the channel names,
 * streams interleaved float samples into a Detector, and turns its findings into an InspectorScan.
 * The Detector cuts the stream into blocks of about 20 ms and keeps one Channel accumulator per
 * channel. At each block end, FinishBlock turns those sums into RMS level, peak, jump and
 * sign-crossing checks and raises findings. AddFinding merges nearby findings of one kind per
 * channel and caps their count. Finish flushes the last partial block and then joins findings that
 * happen at the same time on several channels.
 */
using System.Diagnostics;
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class AudioInspector
{
    /// <summary>
    /// The Detector is built with as many channels as ChannelsAsync returns, so the streamed
    /// samples must be interleaved with that same channel count. Progress is reported as decoded
    /// media seconds, Frames divided by the sample rate.
    /// </summary>
    internal static async Task<InspectorScan> DiagnoseAsync(
        string ffmpeg,
        AudioSource source,
        IProgress<double> progress,
        CancellationToken token,
        AudioAnalysisScope? scope = null)
    {
        var rate = source.Track.SampleRate;
        var channels = await SpectrogramService.ChannelsAsync(ffmpeg, source.Track, token)
            .ConfigureAwait(false);
        var detector = new Detector(rate, channels);
        var last = Stopwatch.GetTimestamp();
        var labels = await InspectorMedia.StreamAsync(
            ffmpeg,
            source,
            rate,
            detector.Add,
            () => InspectorMedia.Report(progress, detector.Frames / (double)rate, ref last),
            token,
            scope: scope).ConfigureAwait(false);
        var scan = detector.Finish(labels);
        // Without a scope, findings are already in track time. With a scope, they are relative to
        // the start of the scanned range, so each Start and End is shifted by that range's first
        // frame divided by the rate. For example, a scope starting at frame 96000 at 48 kHz adds 2
        // s.
        if (scope is not AudioAnalysisScope selected) return scan;
        var offset = selected.Bounds(rate).Start / (double)rate;
        return scan with
        {
            Findings = scan.Findings.Select(finding =>
                finding with { Start = finding.Start + offset, End = finding.End + offset }).ToArray()
        };
    }

    private sealed class Detector
    {
        /// <summary>
        /// Channel is a class, so the state that FinishBlock changes through a local variable stays
        /// in this array from block to block.
        /// </summary>
        private readonly Channel[] _channels;
        private readonly List<InspectorFinding> _findings = [];
        /// <summary>
        /// Maps each (channel, kind) to the index in _findings of its latest finding, so AddFinding
        /// can extend that finding instead of adding a new one.
        /// </summary>
        private readonly Dictionary<(int Channel, string Kind), int> _lastByKind = [];
        /// <summary>
        /// Counts new findings per kind and severity across all channels. This count is what
        /// enforces the per-kind cap in AddFinding.
        /// </summary>
        private readonly Dictionary<(string Kind, FindingSeverity Severity), int> _countByKind = [];
        private int rate;
        private string[] expected;
        private readonly int _block;
        private int _buffered;
        private bool _limited;

        public Detector(int rate, string[] expected)
        {
            this.rate = rate;
            this.expected = expected;
            _channels = expected.Select(_ => new Channel()).ToArray();
            // The block is one fiftieth of a second, with at least 1 frame. At 48000 Hz that is
            // 960 frames, or 20 ms.
            _block = Math.Max(1, rate / 50);
        }

        internal long Frames { get; private set; }

        /// <summary>
        /// The span is read as whole interleaved frames, one sample per channel. A block is closed
        /// as soon as _block frames have been collected, so a block can span several Add calls.
        /// </summary>
        internal void Add(ReadOnlySpan<float> samples)
        {
            for (int offset = 0; offset < samples.Length; offset += _channels.Length)
            {
                for (int i = 0; i < _channels.Length; i++) _channels[i].Add(samples[offset + i]);
                Frames++;
                if (++_buffered == _block) FinishBlock();
            }
        }

        internal InspectorScan Finish(string[] labels)
        {
            // A partial last block is still measured, using its own frame count in _buffered.
            if (_buffered > 0) FinishBlock();
            if (Frames == 0) throw new InvalidDataException("Izbrana sled nima dekodiranega zvoka.");
            var grouped = new List<InspectorFinding>();
            foreach (var kind in _findings.GroupBy(finding => (finding.Kind, finding.Severity)))
            {
                InspectorFinding? current = null;
                var channels = new SortedSet<int>();
                // Findings of one kind and severity are sorted by start across all channels. Each
                // one that starts within 25 ms of the running end is merged. For example, channel
                // 0 at 1.00–1.02 s and channel 1 at 1.03–1.05 s become one finding from 1.00 to
                // 1.05 s with related channels {0, 1}. The merged finding keeps the first
                // finding's channel and text.
                foreach (var finding in kind.OrderBy(finding => finding.Start))
                {
                    if (current is not null && finding.Start > current.End + 0.025)
                    {
                        grouped.Add(Related(current, channels));
                        channels.Clear();
                        current = null;
                    }
                    current = current is null ? finding : current with { End = Math.Max(current.End, finding.End) };
                    channels.Add(finding.Channel);
                }
                if (current is not null) grouped.Add(Related(current, channels));
            }
            return new InspectorScan(labels, Frames / (double)rate,
                grouped.OrderBy(item => item.Start).ThenBy(item => item.Channel).ToArray(), _limited);
            // Labels are indexed by channel number. With a single label, no channel note is added.
            // With one channel in the group, the note names that channel alone; otherwise it lists
            // every related channel.
            InspectorFinding Related(InspectorFinding finding, SortedSet<int> channels)
            {
                var related = labels.Length == 1 ? ""
                    : channels.Count == 1
                        ? " V tem času samo v " + labels[finding.Channel] + "."
                        : " Povezane zaznave v " + string.Join(", ", channels.Select(channel => labels[channel])) + ".";
                return finding with { Related = channels.ToArray(), Evidence = finding.Evidence + related };
            }
        }

        private void FinishBlock()
        {
            // The block covers the last _buffered frames. Its start and end times are in seconds
            // from the start of the stream.
            var end = Frames / (double)rate;
            var start = (Frames - _buffered) / (double)rate;
            for (int ch = 0; ch < _channels.Length; ch++)
            {
                var state = _channels[ch];
                var rms = Math.Sqrt(state.Energy / _buffered);
                // A block of all zero samples has no logarithm, so it is given -160 dB, the same
                // floor as PrevDb's starting value.
                var db = rms > 0 ? 20 * Math.Log10(rms) : -160d;

                // Samples above full scale take priority. The near-clipping check runs only when
                // there are no overs, and it needs at least two samples close to full scale.
                if (state.Overs > 0)
                    AddFinding(ch, start, end, "Preseganje polne skale", "Vzorci nad 0 dBFS v dekodiranem signalu.", "Izmerjeno",
                        FindingSeverity.Review, $"Prvi zaznani blok: {state.Overs} vzorcev nad 0 dBFS, vrh {20d * Math.Log10(state.Peak):F2} dBFS.");
                else if (state.Near >= 2)
                    AddFinding(ch, start, end, "Možen clipping", "Več vzorcev blizu polne skale.", "Močan znak",
                        FindingSeverity.Review, $"Prvi zaznani blok: {state.Near} vzorcev. Prag je vsaj 2 vzorca z |x| ≥ {WaveformAccumulator.NearFullScale:F6}.");

                // A pop needs a sample-to-sample step above 0.28, or above 9 × RMS when that is
                // larger. It also needs a peak above 0.2 and no near-full-scale samples. For
                // example, at an RMS of 0.05 the threshold is 0.45.
                if (state.Delta > Math.Max(0.28, 9d * rms) && state.Peak > 0.2 && state.Near == 0)
                    AddFinding(ch, start, end, "Sum poka", "Kratek impulz glede na raven okolice.", "Za poslušanje",
                        FindingSeverity.Review, $"Prvi zaznani blok: skok amplitude {state.Delta:F3}, prag {Math.Max(0.28, 9d * rms):F3} polne skale.");

                // A level jump is confirmed in two stages. A candidate is set when the level moves
                // by more than 13 dB. It is confirmed only if later blocks stay at least 10 dB
                // from the base level in the same direction, and no lower than -52 dB, until 0.079
                // s have passed since the candidate started. With 20 ms blocks, that is the fourth
                // block.
                if (state.JumpStart is { } jumpStart)
                {
                    if ((db - state.JumpBase) * state.JumpDirection < 10 || db < -52)
                        state.JumpStart = null;
                    else if (end - jumpStart >= 0.079)
                    {
                        // On LFE channels a level jump gets Low severity. Its confidence label
                        // does not force High, and it falls under the lower cap of 300.
                        var low = expected[ch] is "LFE" or "LFE2";
                        AddFinding(ch, jumpStart, end, "Skok ravni",
                            low ? "Vztrajna sprememba RMS. V LFE je lahko običajen nizkofrekvenčni učinek." : "Začetnemu skoku RMS je sledila vztrajna sprememba.",
                            "Za poslušanje", low ? FindingSeverity.Low : FindingSeverity.Review,
                            $"Ob potrditvi: sprememba RMS {Math.Abs(db - state.JumpBase):F1} dB, začetni prag > 13 dB, vztrajni prag ≥ 10 dB, trajanje {(end - jumpStart) * 1000d:F0} ms.");
                        state.JumpStart = null;
                    }
                }
                else if (state.History >= 4 && db > -48 && state.PrevDb > -52 && Math.Abs(db - state.PrevDb) > 13)
                {
                    state.JumpStart = start; state.JumpBase = state.PrevDb; state.JumpDirection = Math.Sign(db - state.PrevDb);
                }

                if (db < -75)
                {
                    // The silence start is kept only when the previous block was louder than -42
                    // dB. When that is not so, the expression stores null, so silence that fades
                    // in gradually is never timed. Once set, the start stays fixed while later
                    // blocks are still quiet.
                    state.QuietStart ??= state.PrevDb > -42 ? start : null;
                    // This check runs on every quiet block after 0.75 s. Each call has the same
                    // start, so AddFinding keeps extending one finding.
                    if (state.QuietStart is { } quietStart && end - quietStart >= 0.75)
                        AddFinding(ch, quietStart, end, "Nenadna tišina", "Prehod iz slišne ravni v tišino. Možen je nameren rez.", "Za poslušanje",
                            FindingSeverity.Review, $"Ob potrditvi: RMS {db:F1} dBFS, prag < −75 dBFS najmanj 0,75 s.");
                }
                else
                {
                    // When sound returns above -42 dB after a timed silence, the silence is
                    // reported as a short dropout only if it lasted between 19 and 500 ms. Any
                    // non-quiet block clears the silence start, including one between -75 and -42
                    // dB.
                    if (state.QuietStart is { } quietStart && db > -42)
                    {
                        var silence = start - quietStart;
                        if (silence is >= 0.019 and <= 0.5)
                            AddFinding(ch, quietStart, start, "Kratka prekinitev", "Zelo tih odsek med dvema slišnima deloma.", "Močan znak",
                                FindingSeverity.Review, $"Trajanje {(start - quietStart) * 1000d:F0} ms. Algoritem preverja odseke 19–500 ms pod −75 dBFS.");
                    }

                    state.QuietStart = null;
                }

                const double noiseDbMin = -65;
                const double noiseDbMax = -28;
                const double crossingMin = 0.24;
                const double crossingPeakMax = 4.5;
                const double noiseMinSeconds = 0.36;
                const double noiseRmsStabilityDb = 3;

                // Noise needs a moderate level, sign changes in more than 24 % of the block's
                // frames, and a peak below 4.5 × RMS. The level must also stay within 3 dB of the
                // previous block.
                bool noiseEvidence = db is >= noiseDbMin and <= noiseDbMax
                                     && state.Crossings > crossingMin * _buffered
                                     && state.Peak < crossingPeakMax * rms
                                     && Math.Abs(db - state.PrevDb) < noiseRmsStabilityDb;
                if (noiseEvidence)
                {
                    state.NoiseStart ??= start;
                    // Every qualifying block after the first 0.36 s reports the same start again.
                    // The 120 ms merge gap in AddFinding folds these into one finding that keeps
                    // growing.
                    if (end - state.NoiseStart.Value >= noiseMinSeconds)
                    {
                        AddFinding(ch, state.NoiseStart.Value, end, "Sum šuma", "Vztrajna nizka raven s hitrimi spremembami predznaka.", "Za poslušanje",
                            FindingSeverity.Review, $"Ob potrditvi: RMS {db:F1} dBFS, območje −65 do −28 dBFS in več kot 24 % prehodov predznaka.");
                    }
                }
                else
                {
                    state.NoiseStart = null;
                }

                // PrevDb and History carry over to the next block, while ResetBlock clears only
                // the per-block sums.
                state.PrevDb = db; state.History++; state.ResetBlock();
            }
            _buffered = 0;
        }

        private void AddFinding(int ch, double start, double end, string kind, string evidence, string confidence,
            FindingSeverity severity = FindingSeverity.Review, string? measurement = null)
        {
            // The labels "Izmerjeno" and "Močan znak" always raise severity to High, whatever the
            // caller passed.
            if (confidence is "Izmerjeno" or "Močan znak") severity = FindingSeverity.High;
            var key = (ch, kind);
            var mergeGap = kind is "Skok ravni" or "Sum šuma" ? 0.120 : 0.025;
            // A finding that starts within the merge gap of the last finding of the same kind on
            // the same channel only extends that finding's End. Its evidence and measurement from
            // the first block are kept.
            if (_lastByKind.TryGetValue(key, out int index) && start <= _findings[index].End + mergeGap)
            {
                _findings[index] = _findings[index] with { End = Math.Max(_findings[index].End, end) };
                return;
            }
            var countKey = (kind, severity);
            int count = _countByKind.GetValueOrDefault(countKey);
            // The cap applies only to new findings. There are at most 300 per kind for Low
            // severity and 4000 for the others. When a finding is dropped, _limited is set so the
            // scan result can report that it is incomplete.
            if (count >= (severity == FindingSeverity.Low ? 300 : 4_000)) { _limited = true; return; }
            _countByKind[countKey] = count + 1;
            _lastByKind[key] = _findings.Count;
            _findings.Add(new InspectorFinding(ch, start, end, kind, evidence, confidence, severity, Measurement: measurement));
        }
    }

    private sealed class Channel
    {
        internal double Energy, Peak, Delta;
        internal int Overs, Near, Crossings;
        internal int History;
        internal double? QuietStart, NoiseStart, JumpStart;
        internal double JumpBase;
        internal int JumpDirection;
        internal double PrevDb = -160;
        /// <summary>
        /// _previous is not cleared by ResetBlock, so the step size and sign-crossing checks also
        /// compare across block edges.
        /// </summary>
        private float _previous;

        internal void Add(float value)
        {
            // NaN or infinite samples stop the whole scan instead of spoiling the energy sums.
            if (!float.IsFinite(value)) throw new InvalidDataException("Neveljaven vzorec v dekodirani sledi.");
            var magnitude = Math.Abs(value);
            Energy += value * (double)value;
            Peak = Math.Max(Peak, magnitude);
            Delta = Math.Max(Delta, Math.Abs(value - (double)_previous));
            // Zero counts as non-negative here, so a change between zero and a negative value
            // counts as a crossing.
            if (value < 0 != _previous < 0) Crossings++;
            if (magnitude > 1) Overs++;
            else if (magnitude >= WaveformAccumulator.NearFullScale) Near++;
            _previous = value;
        }

        internal void ResetBlock()
        {
            Energy = Peak = Delta = 0;
            Overs = Near = Crossings = 0;
        }
    }
}
