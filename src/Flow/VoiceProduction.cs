/*
 * Turns a mono float voice recording into a clip ready for playback. PrepareCapture measures pitch
 * with Analyze and DetectF0, high-passes the take at a corner derived from that pitch, then
 * normalises loudness in place. Produce works on a copy and runs spectral denoising, an optional
 * two-filter tone change and the same loudness step. That loudness step repeats measure
 * (MeasureLufs, K-weighted through the nested Biquad), gain and peak limiter. ApplyCuts splices
 * out sample ranges with crossfades, and WriteWav stores 16-bit mono PCM; the only shared state is
 * the cached FFT tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiroRo.Flow
{
    /// <summary>
    /// 發聲重建 — 把乾淨口播做成可播出的聲音:降噪、音色(EQ)、響度標準化。
    /// 純函式 + 自含實數 FFT,不依賴 Unity。
    /// </summary>
    public static class VoiceProduction
    {
        /// <summary>
        /// Choice for ApplyTone: Crisper boosts the presence peak and air shelf by TRIM_DB, Richer
        /// cuts them by the same amount, and Neutral leaves the signal untouched.
        /// </summary>
        public enum Tone { Richer, Neutral, Crisper }

        /// <summary>預設降噪量。</summary>
        public const float AUTO_NOISE = 0.5f;
        // 限幅器峰值上限(dB)
        private const float PEAK_CEILING_DB = -2f;
        /// <summary>
        /// Integrated-loudness goal that NormalizeLoudness steers toward, using MeasureLufs
        /// readings.
        /// </summary>
        public const float LOUDNESS_TARGET_LUFS = -16f;

        // 拼接點兩側做等功率 crossfade 的 sample 數(~5.8 ms @44.1k),避免硬接的卡塔聲。
        private const int CROSSFADE = 256;

        // F0 驅動的高通角:0.8·F0 夾在 [60, 140] Hz,量不到 F0 時用 80 Hz。
        private const float HP_BELOW_F0 = 0.8f;
        private const float HP_MIN_HZ = 60f;
        private const float HP_MAX_HZ = 140f;
        private const float HP_FALLBACK_HZ = 80f;

        // 音色層:presence 峰值與 air high-shelf 頻率。
        private const float TRIM_DB = 2f;
        private const float PRESENCE_HZ = 3000f;
        private const float AIR_HZ = 6000f;

        // Wiener 式頻譜降噪:衰減 6..18 dB、~21 ms frame、靜幀百分位噪底、
        // 功率譜時間平滑、over-subtraction 1.5..2.5,3-10 kHz 之間衰減逐步放緩。
        // FFT 為自含實數 Cooley-Tukey。
        private const float DENOISE_MIN_DB = 6f;
        private const float DENOISE_MAX_DB = 18f;
        private const float DENOISE_FRAME_S = 0.021f;
        private const float DENOISE_ROOM_PERCENTILE = 0.4f;
        /// <summary>
        /// Weight of the previous smoothed power in the per-bin recursive average, so each new
        /// frame contributes 30% and the history 70%.
        /// </summary>
        private const float DENOISE_LEVEL_MEMORY = 0.7f;
        private const float DENOISE_OVER_MIN = 1.5f;
        private const float DENOISE_OVER_MAX = 2.5f;
        private const float DENOISE_EASE_FROM_HZ = 3000f;
        private const float DENOISE_EASE_TO_HZ = 10000f;
        /// <summary>
        /// Fraction of the attenuation in dB kept at and above DENOISE_EASE_TO_HZ; with 12 dB
        /// requested, bins from 10 kHz up are floored at 7.2 dB.
        /// </summary>
        private const float DENOISE_EASE_TO = 0.6f;
        /// <summary>
        /// Twiddle and bit-reversal tables shared by every Fft call; they are rebuilt only when the
        /// length differs from s_twiddleN, which starts at 0, so the first call always builds them.
        /// </summary>
        private static int s_twiddleN;
        private static float[] s_twCos, s_twSin;
        private static int[] s_bitRev;

        /// <summary>
        /// 去掉切除段(半開區間 [from, to))後把剩下的片段接起來;
        /// 每個接點用等功率 crossfade。無切除段就整段送回。
        /// </summary>
        public static float[] ApplyCuts(float[] src, List<(int from, int to)> cuts)
        {
            if (src == null || src.Length == 0) return new float[0];
            // With nothing to remove the caller still gets a copy, never the input array itself.
            if (cuts == null || cuts.Count == 0) return (float[])src.Clone();
            var s = new List<(int from, int to)>(cuts);
            // Sorting a copy by start lets one pass merge overlapping or nested cuts without
            // touching the caller's list.
            s.Sort((a, b) => a.from.CompareTo(b.from));
            var segs = new List<(int from, int to)>();
            int cur = 0;
            foreach (var (from, to) in s)
            {
                // Each cut is clamped into [0, src.Length], and an inverted range (to < from)
                // becomes empty.
                int f = Math.Max(0, Math.Min(from, src.Length));
                int t = Math.Max(f, Math.Min(to, src.Length));
                // cur marks the end of the furthest cut so far; only a gap beyond it is kept.
                // Example: length 1000 with cuts (100,200) and (150,300) keeps (0,100) and
                // (300,1000).
                if (f > cur) segs.Add((cur, f));
                cur = Math.Max(cur, t);
            }
            if (cur < src.Length) segs.Add((cur, src.Length));
            // Cuts covering the whole clip leave nothing to splice.
            if (segs.Count == 0) return new float[0];
            var outp = new List<float>(src.Length);
            for (int n = 0; n < segs.Count; n++)
            {
                int a = segs[n].from, b = segs[n].to;
                if (n == 0) { for (int i = a; i < b; i++) outp.Add(src[i]); continue; }
                // 等功率 crossfade:下一段的頭重疊前段的尾
                int m = Math.Min(CROSSFADE, Math.Min(outp.Count, b - a));
                int basePos = outp.Count - m;
                for (int i = 0; i < m; i++)
                {
                    // w runs from 1/(m+1) to m/(m+1), never reaching 0 or 1, and cos² + sin² = 1
                    // keeps summed power steady for uncorrelated material.
                    double w = (i + 1.0) / (m + 1.0);
                    double g1 = Math.Cos(w * Math.PI * 0.5), g2 = Math.Sin(w * Math.PI * 0.5);
                    outp[basePos + i] = (float)(outp[basePos + i] * g1 + src[a + i] * g2);
                }
                // The first m samples of this segment were already mixed into the tail, so
                // appending resumes at a + m.
                for (int i = a + m; i < b; i++) outp.Add(src[i]);
            }
            return outp.ToArray();
        }

        /// <summary>
        /// 捕獲端音訊分析 —— 目前量一個 f0(噪門 + 帶限自相關的中位數);量不到時為 0。
        /// </summary>
        public static Profile Analyze(float[] x, int fs)
        {
            // Under fs/10 samples (100 ms) there is too little to measure; F0 = 0 means unknown.
            if (x == null || x.Length < fs / 10) return new Profile(0f);
            // At 44.1 kHz this gives 1323-sample frames every 441 samples; the 64 and 32 floors
            // only matter at very low rates.
            int flen = Math.Max(64, (int)(0.03 * fs));   // 30 ms 分析 frame
            int hop = Math.Max(32, (int)(0.01 * fs));
            var rms = new List<float>();
            for (int i = 0; i + flen <= x.Length; i += hop) rms.Add(Rms(x, i, flen));
            if (rms.Count < 8) return new Profile(0f);
            var sorted = new List<float>(rms);
            sorted.Sort();
            // The quietest 5% of frames stand in for the room level, and a frame must be six times
            // louder to count; the 1e-6 floor keeps the gate above zero on digital silence.
            float gate = Math.Max(Percentile(sorted, 0.05f), 1e-6f) * 6f;
            return new Profile(DetectF0(x, fs, gate));
        }

        /// <summary>
        /// F0 估計:降采樣到約 8 kHz、55 Hz 高通,逐幀做 55-400 Hz 的正規化自相關,
        /// 取可信幀的中位數。
        /// </summary>
        private static float DetectF0(float[] x, int fs, float gate)
        {
            // Integer decimation: at 44.1 kHz dec = 5 and fsD = 8820, and each output sample is
            // the mean of dec inputs.
            int dec = Math.Max(1, fs / 8000);               // 降采樣倍數
            int fsD = fs / dec;
            var f = new float[x.Length / dec];
            for (int i = 0; i < f.Length; i++)
            {
                double s = 0;
                for (int j = 0; j < dec; j++) s += x[i * dec + j];
                f[i] = (float)(s / dec);
            }
            // Removes content below the lowest searched pitch so it cannot dominate the
            // correlation.
            VoiceProduction.Biquad.HighPass(55f, fsD, 0.707f).Run(f);
            int maxFrame = (int)(0.045 * fsD);               // 45 ms 分析幀
            int hop = (int)(0.010 * fsD);                    // 10 ms 步進
            // Lag range in decimated samples: at fsD = 8820, lo = 22 (about 400 Hz) and hi = 160
            // (about 55 Hz).
            int lo = fsD / 400, hi = fsD / 55;
            if (maxFrame <= 0 || hi >= f.Length) return 0f;
            float gateD = (gate / dec) > 0 ? gate * 0.5f : gate;
            var mins = new List<float>();
            // Each frame needs maxFrame + hi samples so the longest lag still reads inside the
            // buffer.
            for (int i = 0; i + maxFrame + hi <= f.Length; i += hop)
            {
                float r = Rms(f, i, maxFrame);
                if (r < gateD) continue;
                double e = 0;
                for (int j = 0; j < maxFrame; j++) e += f[i + j] * (double)f[i + j];
                if (e <= 0) continue;
                double best = 0; int bestK = 0;
                for (int k = lo; k <= hi; k++)
                {
                    double num = 0, den = 0;
                    for (int j = 0; j < maxFrame; j++)
                    {
                        float a = f[i + j], b = f[i + j + k];
                        num += a * (double)b;
                        den += b * (double)b;
                    }
                    // Normalised correlation between the frame and its lagged copy; the tiny
                    // constant avoids dividing by zero, and the best score must exceed 0.55 for
                    // the frame to count.
                    double rr = num / Math.Sqrt(e * den + 1e-12);
                    if (rr > best) { best = rr; bestK = k; }
                }
                // Lag converts to Hz as fsD / bestK, e.g. lag 80 at 8820 Hz gives 110.25 Hz.
                if (best > 0.55 && bestK > 0) mins.Add((float)fsD / bestK);
            }
            // Fewer than four voiced frames is reported as no pitch.
            if (mins.Count < 4) return 0f;
            mins.Sort();
            // The median of the sorted estimates keeps a few stray frames from moving the result.
            return Percentile(mins, 0.5f);                 // 中位數防抖
        }

        /// <summary>
        /// 捕獲端前置處理:以 F0 決定角頻率做 4 階高通(兩級 biquad),再做響度標準化。
        /// </summary>
        public static void PrepareCapture(float[] x, int sampleRate)
        {
            if (x == null || x.Length == 0) return;
            // Pitch is measured before filtering. HighPassCorner maps F0 120 Hz to 96 Hz, F0 200
            // Hz to 160 clamped to 140, and F0 0 to 80 Hz.
            float fc = HighPassCorner(Analyze(x, sampleRate).F0);
            // Two sections at one corner with Q 0.5412 and 1.3066 cascade into a 4th-order
            // Butterworth high-pass, 24 dB per octave below fc.
            VoiceProduction.Biquad.HighPass(fc, sampleRate, 0.5412f).Run(x);
            VoiceProduction.Biquad.HighPass(fc, sampleRate, 1.3066f).Run(x);
            // Loudness is set after filtering because removing low-frequency energy changes the
            // measured level.
            NormalizeLoudness(x, sampleRate);
        }

        /// <summary>
        /// F0 驅動的高通角(0.80 · F0 夾 [60, 140] Hz;F0 未知時 80 Hz)。
        /// </summary>
        public static float HighPassCorner(float f0)
            => f0 <= 0 ? HP_FALLBACK_HZ : Math.Min(Math.Max(f0 * HP_BELOW_F0, HP_MIN_HZ), HP_MAX_HZ);

        /// <summary>
        /// 發聲重建:降噪 → 音色(tone)→ 響度標準化。
        /// </summary>
        public static float[] Produce(float[] src, int sampleRate, float noise, Tone tone)
        {
            if (src == null || src.Length == 0) return new float[0];
            // Cloning leaves the caller's buffer untouched.
            var x = (float[])src.Clone();
            // Denoising first estimates the noise floor on the unprocessed spectrum; loudness is
            // normalised last so the level change from the tone filters is absorbed.
            Denoise(x, sampleRate, noise);
            ApplyTone(x, sampleRate, tone);
            NormalizeLoudness(x, sampleRate);
            return x;
        }

        /// <summary>
        /// Wiener 式頻譜降噪:sqrt(hann) STFT(75% 重疊),以靜幀百分位估每個 bin 的噪底,
        /// 時間平滑後算增益,下限依降噪量與頻率決定,再沿頻率平滑並 overlap-add 合成。
        /// </summary>
        private static void Denoise(float[] x, int fs, float amount)
        {
            // Amounts at or below 0.001 skip denoising, and values above 1 are capped.
            if (amount <= 0.001f || x == null || x.Length == 0) return;
            amount = Math.Min(amount, 1f);
            // Attenuation limit and over-subtraction scale linearly: amount 0.5 gives 12 dB and
            // 2.0.
            float attenDb = DENOISE_MIN_DB + (DENOISE_MAX_DB - DENOISE_MIN_DB) * amount;
            float over = DENOISE_OVER_MIN + (DENOISE_OVER_MAX - DENOISE_OVER_MIN) * amount;
            // Frame length is the next power of two over 21 ms, as Fft needs: at 44.1 kHz 926.1
            // samples round up to 1024, with hop 256 and 513 bins.
            int frameLen = 1;
            while (frameLen < fs * DENOISE_FRAME_S) frameLen <<= 1;
            int hop = frameLen / 4;          // 75% overlap
            int fftLen = frameLen / 2 + 1;
            int nFrames = (x.Length + hop - 1) / hop;
            // Clips under about 12 hops (3072 samples at 44.1 kHz) stay unchanged, since the
            // percentile floor needs enough frames.
            if (nFrames < 12) return;

            // Square root of a periodic Hann window, applied at analysis and again at synthesis,
            // so each sample is weighted by a full Hann overall.
            var win = new float[frameLen];
            for (int i = 0; i < frameLen; i++)
                win[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / frameLen));

            // 1) forward STFT(分析與合成各用 sqrt(hann))→ 逐幀功率譜
            var re = new float[frameLen]; var im = new float[frameLen];
            var power = new float[nFrames][];
            for (int t = 0; t < nFrames; t++)
            {
                // Frames start frameLen − hop samples before zero and the last ends at nFrames·hop
                // ≥ x.Length, so every sample, edges included, lies in four frames; positions
                // outside x read as zero.
                int start = t * hop - (frameLen - hop);
                for (int i = 0; i < frameLen; i++)
                {
                    int p = start + i;
                    re[i] = (p >= 0 && p < x.Length) ? x[p] * win[i] : 0f;
                    im[i] = 0f;
                }
                Fft(re, im);
                var pw = new float[fftLen];
                // Only bins 0 to Nyquist are kept, because the input is real and the upper half is
                // redundant.
                for (int f = 0; f < fftLen; f++) pw[f] = re[f] * re[f] + im[f] * im[f];
                power[t] = pw;
            }

            // 2) 噪底:每個 bin 取(抽樣後)各幀功率的低百分位,再乘上比例係數
            int aggStep = Math.Max(1, nFrames / 2000);
            int nAgg = (nFrames + aggStep - 1) / aggStep;
            var noiseFloor = new float[fftLen];
            var colVals = new float[nAgg];
            int percIdx = Math.Min(nAgg - 1, (int)(nAgg * DENOISE_ROOM_PERCENTILE));
            // For exponentially distributed bin power the p-quantile is −mean·ln(1−p), so scaling
            // the 40th percentile by −1/ln(0.6) ≈ 1.96 turns it into a mean estimate.
            float memScale = (float)(-1.0 / Math.Log(1.0 - DENOISE_ROOM_PERCENTILE));
            for (int f = 0; f < fftLen; f++)
            {
                int q = 0;
                for (int t = 0; t < nFrames; t += aggStep)
                {
                    colVals[q] = power[t][f];
                    q++;
                }
                Array.Sort(colVals, 0, nAgg);
                float b = colVals[percIdx] * memScale;
                // The 1e-12 floor keeps sm / noiseFloor finite in silent bins.
                noiseFloor[f] = Math.Max(b, 1e-12f);
            }

            // 3) Wiener 增益 × 時間平滑,合成後 overlap-add
            var syn = new float[x.Length];
            var Yre = new float[fftLen]; var Yim = new float[fftLen];
            var prevY = (float[])noiseFloor.Clone();
            var gains = new float[fftLen];
            var minGains = new float[fftLen];
            for (int f = 0; f < fftLen; f++)
            {
                // sig ramps from 0 to 1 as the bin frequency f·fs/frameLen goes from 3 kHz to 10
                // kHz, shrinking attenuation toward DENOISE_EASE_TO of attenDb.
                float sig = Math.Min(Math.Max(((float)(f * fs) / frameLen - DENOISE_EASE_FROM_HZ)
                                              / (DENOISE_EASE_TO_HZ - DENOISE_EASE_FROM_HZ), 0f), 1f);
                float attenF = attenDb * (1f - (1f - DENOISE_EASE_TO) * sig);
                // Linear floor per bin: 12 dB gives about 0.251.
                minGains[f] = (float)Math.Pow(10.0, -attenF / 20.0);
                gains[f] = 1f;
            }
            for (int t = 0; t < nFrames; t++)
            {
                var pw = power[t];
                for (int f = 0; f < fftLen; f++)
                {
                    // Smoothing power over time before comparing with the floor keeps gains from
                    // flickering frame to frame.
                    float sm = DENOISE_LEVEL_MEMORY * prevY[f] + (1f - DENOISE_LEVEL_MEMORY) * pw[f];
                    prevY[f] = sm;
                    float ratio = sm / noiseFloor[f];
                    // Over-subtracted Wiener gain: with over 2.0, a bin at four times the floor
                    // gets 0.5, and anything at or below twice the floor drops to its minGain.
                    float gain = ratio > 0 ? 1f - over / ratio : 0f;
                    if (gain < minGains[f]) gain = minGains[f];
                    else if (gain > 1f) gain = 1f;
                    gains[f] = gain;
                }
                // 沿頻率的三點平滑
                var prevGain = gains[0];
                for (int f = 1; f < fftLen - 1; f++)
                {
                    var cur = gains[f];
                    gains[f] = 0.25f * prevGain + 0.5f * cur + 0.25f * gains[f + 1];
                    prevGain = cur;
                }
                // Rebuilds the same windowed frame as step 1, since only power spectra were
                // stored.
                int start = t * hop - (frameLen - hop);
                for (int i = 0; i < frameLen; i++)
                {
                    int p = start + i;
                    re[i] = (p >= 0 && p < x.Length) ? x[p] * win[i] : 0f;
                    im[i] = 0f;
                }
                Fft(re, im);
                for (int f = 0; f < fftLen; f++)
                {
                    re[f] *= gains[f]; im[f] *= gains[f];
                    // Mirrors the gained bins into the upper half as complex conjugates so the
                    // inverse transform gives a real signal in re.
                    if (f > 0 && f < frameLen / 2)
                    { re[frameLen - f] = re[f]; im[frameLen - f] = -im[f]; }
                }
                Ifft(re, im);
                for (int i = 0; i < frameLen; i++)
                {
                    int p = start + i;
                    // Synthesis weighting by sqrt(hann) again; overlap-add sums the four frames
                    // covering each sample.
                    if (p >= 0 && p < x.Length) syn[p] += re[i] * win[i];
                }
            }
            const float synScale = 2f / 3f;  // 75% 重疊下 sqrt(hann)² 的 overlap-add 和為 1.5
            for (int i = 0; i < x.Length; i++) x[i] = syn[i] * synScale;
        }

        /// <summary>自含實數 Cooley-Tukey FFT(in-place,長度須 2 的次方);twiddle 表依長度快取。</summary>
        private static void Fft(float[] re, float[] im)
        {
            // n must be a power of two, since the stages below double len from 2 up to n.
            int n = re.Length;
            if (s_twiddleN != n)
            {
                s_twCos = new float[n / 2]; s_twSin = new float[n / 2]; s_bitRev = new int[n];
                for (int i = 0; i < n / 2; i++)
                {
                    double ang = -2 * Math.PI * i / n;
                    s_twCos[i] = (float)Math.Cos(ang); s_twSin[i] = (float)Math.Sin(ang);
                }
                // Builds the bit-reversed index by incrementing a reversed counter: clear set bits
                // from the top, then set the first clear one.
                for (int i = 1, j = 0; i < n; i++)
                {
                    int bit = n >> 1;
                    while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
                    j ^= bit;
                    s_bitRev[i] = j;
                }
                s_twiddleN = n;
            }
            for (int i = 1; i < n; i++)
            {
                int j = s_bitRev[i];
                // Swapping only when i < j exchanges each pair once.
                if (i < j) { var t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
            }
            // Iterative radix-2 butterflies; step = n / len picks this stage's twiddles from the
            // full-length table.
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1, step = n / len;
                for (int s = 0; s < n; s += len)
                    for (int k = 0; k < half; k++)
                    {
                        float ca = s_twCos[k * step], sa = s_twSin[k * step];
                        int a = s + k, b = a + half;
                        float tr = re[b] * ca - im[b] * sa, ti = re[b] * sa + im[b] * ca;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                    }
            }
        }

        /// <summary>反變換:共軛 → FFT → 共軛並除以長度。</summary>
        private static void Ifft(float[] re, float[] im)
        {
            int n = re.Length;
            // Conjugate, forward transform, conjugate back and divide by n gives the inverse
            // transform.
            for (int i = 0; i < n; i++) im[i] = -im[i];
            Fft(re, im);
            float inv = 1f / n;
            for (int i = 0; i < n; i++) { re[i] *= inv; im[i] = -im[i] * inv; }
        }

        /// <summary>
        /// 音色:Crisper 提升、Richer 壓低 3 kHz presence 與 6 kHz high shelf(各 2 dB);Neutral 不動。
        /// </summary>
        private static void ApplyTone(float[] x, int fs, Tone tone)
        {
            if (tone == Tone.Neutral) return;
            // One sign drives both filters: Crisper is +2 dB at both, Richer −2 dB.
            float presenceDb = tone == Tone.Crisper ? TRIM_DB : -TRIM_DB;
            VoiceProduction.Biquad.Peaking(PRESENCE_HZ, fs, presenceDb, 0.7f).Run(x);
            VoiceProduction.Biquad.HighShelf(AIR_HZ, fs, presenceDb).Run(x);
        }

        /// <summary>
        /// 響度標準化到 LOUDNESS_TARGET_LUFS:最多三輪「量測 → 增益 → 限幅」,
        /// 總增益上限約 +30 dB,誤差小於 0.2 LU 即停。
        /// </summary>
        private static void NormalizeLoudness(float[] x, int fs)
        {
            // total tracks the gain applied across passes so the cumulative boost stays at 31.6,
            // about +30 dB.
            float total = 1f;
            for (int pass = 0; pass < 3; pass++)
            {
                double lufs = MeasureLufs(x, fs);
                // Silent or fully gated audio has no measurable loudness and is left alone.
                if (double.IsNegativeInfinity(lufs)) return;
                double diff = LOUDNESS_TARGET_LUFS - lufs;
                // The first pass always applies its gain; later passes re-measure what the limiter
                // removed and stop within 0.2 LU. Example: −22 LUFS gives diff 6 and g ≈ 1.995.
                if (pass > 0 && Math.Abs(diff) < 0.2) return;
                float g = (float)Math.Pow(10.0, diff / 20.0);
                if (total * g > 31.6f) g = 31.6f / total;
                // A gain within 0.0001 of unity is not worth a pass.
                if (g <= 1.0001f && g >= 0.9999f) return;
                total *= g;
                for (int i = 0; i < x.Length; i++) x[i] *= g;
                Limit(x, fs);
            }
        }

        /// <summary>
        /// 峰值限幅:以 64 sample 區塊(含下一區塊預看)的峰值決定增益,瞬間壓下、50 ms 釋放。
        /// </summary>
        private static void Limit(float[] x, int fs)
        {
            // −2 dB is about 0.794 linear.
            float ceiling = (float)Math.Pow(10.0, PEAK_CEILING_DB / 20.0);
            const int block = 64;
            int nBlocks = (x.Length + block - 1) / block;
            // The extra entry stays zero, so the last block looks ahead without a bounds check.
            var peaks = new float[nBlocks + 1];
            for (int i = 0; i < x.Length; i++)
            {
                float v = Math.Abs(x[i]);
                int k = i / block;
                if (v > peaks[k]) peaks[k] = v;
            }
            // One-pole release with a 50 ms time constant, 2205 samples at 44.1 kHz.
            float release = (float)Math.Exp(-1.0 / (0.05 * fs));
            float g = 1f;
            for (int i = 0; i < x.Length; i++)
            {
                int k = i / block;
                // Taking the larger of this block's and the next block's peak lets gain drop
                // before a loud block arrives.
                float peak = Math.Max(peaks[k], peaks[Math.Min(k + 1, nBlocks)]);
                float target = peak > ceiling ? ceiling / peak : 1f;
                // Gain falls instantly to the target but recovers exponentially.
                if (target < g) g = target;
                else g += (1f - release) * (target - g);
                x[i] *= g;
            }
        }

        /// <summary>
        /// BS.1770 積分響度(K-weighting、400 ms 區塊 / 100 ms 步進、-70 LUFS 絕對門檻與 -10 LU 相對門檻);
        /// 不足一個區塊時直接以整段均方值計算。
        /// </summary>
        public static double MeasureLufs(float[] x, int fs)
        {
            if (x == null || x.Length == 0) return double.NegativeInfinity;
            // Filters a copy so the caller's samples are unchanged.
            var y = (float[])x.Clone();
            KShelf(fs).Run(y);
            KHighPass(fs).Run(y);
            // At 48 kHz blocks are 19200 samples with 4800-sample hops, a 75% overlap.
            int blockLen = (int)(0.4 * fs), hop = Math.Max(1, (int)(0.1 * fs));
            if (y.Length < blockLen)
            {
                double s0 = 0d;
                for (int i = 0; i < y.Length; i++) s0 += y[i] * (double)y[i];
                double ms0 = s0 / y.Length;
                // −0.691 is the BS.1770 offset applied to the mean square of the K-weighted
                // signal.
                return ms0 <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(ms0);
            }
            var ms = new List<double>();
            for (int i = 0; i + blockLen <= y.Length; i += hop)
            {
                double s = 0;
                for (int j = 0; j < blockLen; j++) s += y[i + j] * (double)y[i + j];
                ms.Add(s / blockLen);
            }
            // -70 LUFS 絕對門檻
            double sum = 0; int n = 0;
            foreach (var m in ms)
                if (-0.691 + 10 * Math.Log10(Math.Max(m, 1e-20)) > -70d)
                { sum += m; n++; }
            if (n == 0) return double.NegativeInfinity;
            // -10 LU 相對門檻
            double gate = -0.691 + 10 * Math.Log10(sum / n) - 10d;
            sum = 0; n = 0;
            foreach (var m in ms)
            {
                double lk = -0.691 + 10 * Math.Log10(Math.Max(m, 1e-20));
                // Second pass keeps only blocks that clear both gates.
                if (lk > -70d && lk > gate) { sum += m; n++; }
            }
            if (n == 0) return double.NegativeInfinity;
            return -0.691 + 10 * Math.Log10(sum / n);
        }

        /// <summary>BS.1770 K-weighting 第一級:high shelf。</summary>
        private static VoiceProduction.Biquad KShelf(int fs)
        {
            // Coefficients come from prewarped tan(w0) on every call, so the curve holds at any
            // sample rate.
            double w0 = Math.PI * 1681.974450955533 / fs;
            double a = Math.Tan(w0), kg = Math.Pow(10, 3.999843853973347 / 20);
            double vb = Math.Pow(kg, 0.4996667741545416), q = 0.7071752369554196;
            double a0 = 1 + a / q + a * a;
            return VoiceProduction.Biquad.Raw((kg + vb * a / q + a * a) / a0, 2 * (a * a - kg) / a0,
                (kg - vb * a / q + a * a) / a0, 2 * (a * a - 1) / a0, (1 - a / q + a * a) / a0);
        }

        /// <summary>BS.1770 K-weighting 第二級:約 38 Hz high-pass。</summary>
        private static VoiceProduction.Biquad KHighPass(int fs)
        {
            double a = Math.Tan(Math.PI * 38.13547087602444 / fs), q = 0.5003270373238773;
            double a0 = 1 + a / q + a * a;
            return VoiceProduction.Biquad.Raw(1, -2, 1, 2 * (a * a - 1) / a0, (1 - a / q + a * a) / a0);
        }

        /// <summary>
        /// Divides by n even when the window is cut short at the buffer end, and returns 0 for n ≤
        /// 0.
        /// </summary>
        private static float Rms(float[] x, int from, int n)
        {
            double s = 0; int e = Math.Min(x.Length, from + n);
            for (int i = from; i < e; i++) s += x[i] * (double)x[i];
            return n <= 0 ? 0f : (float)Math.Sqrt(s / n);
        }

        private static float Db(float a) => 20f * (float)Math.Log10(Math.Max(a, 1e-9f));

        /// <summary>
        /// Lower nearest-rank pick at index floor(p·(Count−1)); nine items at p = 0.5 give index 4,
        /// and an empty list gives 0.
        /// </summary>
        private static float Percentile(List<float> sorted, float p)
        {
            if (sorted.Count == 0) return 0f;
            int i = (int)(p * (sorted.Count - 1));
            return sorted[Math.Min(Math.Max(i, 0), sorted.Count - 1)];
        }

        /// <summary>
        /// Writes a 44-byte header then 16-bit mono PCM; File.Create replaces any existing file.
        /// </summary>
        public static void WriteWav(string path, float[] samples, int sampleRate)
        {
            using (var fs = File.Create(path))
            using (var bw = new BinaryWriter(fs))
            {
                int dataBytes = samples.Length * 2;
                // The RIFF size counts everything after the first 8 bytes: 36 header bytes plus
                // data.
                bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dataBytes);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(Encoding.ASCII.GetBytes("fmt ")); bw.Write(16);
                bw.Write((short)1); bw.Write((short)1);        // PCM mono
                // Byte rate is sampleRate × 2 for mono 16-bit, followed by block align 2 and 16
                // bits per sample.
                bw.Write(sampleRate); bw.Write(sampleRate * 2);
                bw.Write((short)2); bw.Write((short)16);
                bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(dataBytes);
                foreach (var s in samples)
                {
                    // Clamping to [−1, 1] before scaling makes out-of-range samples clip rather
                    // than wrap in the short cast.
                    float v = s < -1f ? -1f : s > 1f ? 1f : s;
                    bw.Write((short)Math.Round(v * 32767f));
                }
            }
        }

        /// <summary>
        /// F0 in Hz from DetectF0; 0 means no pitch was found, which HighPassCorner maps to 80 Hz.
        /// </summary>
        public readonly struct Profile
        {
            public readonly float F0;
            public Profile(float f0) { F0 = f0; }
        }

        /// <summary>
        /// 雙二階濾波器(Direct Form II Transposed),cookbook 係數。
        /// </summary>
        private struct Biquad
        {
            /// <summary>
            /// Coefficients normalised so a0 = 1; Run subtracts the a1 and a2 feedback terms.
            /// </summary>
            private float b0, b1, b2, a1, a2;

            public void Run(float[] x)
            {
                // State starts at zero on each Run, so calls are independent and one Biquad can
                // filter several buffers.
                float z1 = 0f, z2 = 0f;
                for (int i = 0; i < x.Length; i++)
                {
                    float v = x[i];
                    float y = b0 * v + z1;
                    z1 = b1 * v - a1 * y + z2;
                    z2 = b2 * v - a2 * y;
                    x[i] = y;
                }
            }

            public static Biquad HighPass(float f, float fs, float q)
            {
                double w0 = 2 * Math.PI * f / fs, c = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
                double a0 = 1 + al;
                // Norm divides every coefficient by a0.
                return Norm((1 + c) / 2, -(1 + c), (1 + c) / 2, a0, -2 * c, 1 - al);
            }

            public static Biquad LowPass(float f, float fs, float q)
            {
                double w0 = 2 * Math.PI * f / fs, c = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
                double a0 = 1 + al;
                return Norm((1 - c) / 2, 1 - c, (1 - c) / 2, a0, -2 * c, 1 - al);
            }

            public static Biquad BandPass(float f, float fs, float q)
            {
                double w0 = 2 * Math.PI * f / fs, c = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
                return Norm(al, 0, -al, 1 + al, -2 * c, 1 - al);
            }

            public static Biquad HighShelf(float f, float fs, float dB)
            {
                double a = Math.Pow(10, dB / 40), w0 = 2 * Math.PI * f / fs;
                // The √2 term is the cookbook shelf formula with slope 1.
                double c = Math.Cos(w0), al = Math.Sin(w0) / 2 * Math.Sqrt(2), be = 2 * Math.Sqrt(a) * al;
                return Norm(a * ((a + 1) + (a - 1) * c + be), -2 * a * ((a - 1) + (a + 1) * c),
                    a * ((a + 1) + (a - 1) * c - be), (a + 1) - (a - 1) * c + be, 2 * ((a - 1) - (a + 1) * c),
                    (a + 1) - (a - 1) * c - be);
            }

            public static Biquad Peaking(float f, float fs, float dB, float q)
            {
                double a = Math.Pow(10, dB / 40), w0 = 2 * Math.PI * f / fs, c = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
                // Gain at f equals dB, returning to unity far from f; q sets the width.
                return Norm(1 + al * a, -2 * c, 1 - al * a, 1 + al / a, -2 * c, 1 - al / a);
            }

            /// <summary>
            /// Raw takes coefficients already divided by a0, as the K-weighting builders supply.
            /// </summary>
            public static Biquad Raw(double b0, double b1, double b2, double a1, double a2)
                => new Biquad { b0 = (float)b0, b1 = (float)b1, b2 = (float)b2, a1 = (float)a1, a2 = (float)a2 };

            private static Biquad Norm(double b0, double b1, double b2, double a0, double a1, double a2)
                => new Biquad { b0 = (float)(b0 / a0), b1 = (float)(b1 / a0), b2 = (float)(b2 / a0),
                    a1 = (float)(a1 / a0), a2 = (float)(a2 / a0) };
        }
    }
}
