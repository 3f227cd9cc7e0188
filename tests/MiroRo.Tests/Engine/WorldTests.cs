// Tests for the engine stand-in's world part: Input edges between frames, the WAV-fed microphone, camera mapping.
using System;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Engine
{
    /// <summary>
    /// Same shared "Engine" collection as the other engine tests.
    /// </summary>
    [Collection("Engine")]
    public class WorldTests
    {
        [Fact]
        public void Input_KeySetBetweenFrames_IsDownForOneFrameOnly()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            try
            {
                // The key state set here is taken up by the next RunFrame, not at once.
                UnityEngine.Input.SetKey(KeyCode.Space, true);
                EngineLoop.RunFrame();
                // GetKeyDown holds only in the frame the key changed; GetKey holds for as long as
                // the key stays down.
                Assert.True(UnityEngine.Input.GetKeyDown(KeyCode.Space));
                Assert.True(UnityEngine.Input.GetKey(KeyCode.Space));

                EngineLoop.RunFrame();
                Assert.False(UnityEngine.Input.GetKeyDown(KeyCode.Space));
                Assert.True(UnityEngine.Input.GetKey(KeyCode.Space));

                UnityEngine.Input.SetKey(KeyCode.Space, false);
                EngineLoop.RunFrame();
                // The frame in which the key is released reports GetKeyUp.
                Assert.True(UnityEngine.Input.GetKeyUp(KeyCode.Space));
                Assert.False(UnityEngine.Input.GetKey(KeyCode.Space));
            }
            finally
            {
                // Releases Space and runs a frame even if an assert failed, so the next test does
                // not start with Space held.
                UnityEngine.Input.SetKey(KeyCode.Space, false);
                EngineLoop.RunFrame();
            }
        }

        [Fact]
        public void Microphone_FromWav_RecordsTheFileSamples()
        {
            const int rate = 16000;
            // One second of a sine wave, amplitude 12000, at 16 kHz.
            var pcm = new short[rate];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(Math.Sin(i * 0.05) * 12000);
            string wav = Path.Combine(Path.GetTempPath(), $"world-mic-{Guid.NewGuid():N}.wav");
            WriteWav(wav, pcm, rate);
            // With this variable set, the microphone list has one device named after the file.
            // Once it is unset the list is empty again, as checked at the end.
            Environment.SetEnvironmentVariable("PT_MIC_WAV", wav);
            try
            {
                string device = Assert.Single(Microphone.devices);
                Assert.Contains(Path.GetFileName(wav), device);

                // A two-second, non-looping clip at the file's rate.
                AudioClip clip = Microphone.Start(device, false, 2, rate);
                Thread.Sleep(250);
                int pos = Microphone.GetPosition(device);
                Assert.True(Microphone.IsRecording(device));
                Microphone.End(device);

                // Allows for timing: after 250 ms there must be at least a tenth of a second of
                // samples and at most the whole file.
                Assert.InRange(pos, rate / 10, rate);
                var data = new float[clip.samples];
                Assert.True(clip.GetData(data, 0));
                // Each recorded sample must equal the 16-bit value divided by 32768, to four
                // decimals.
                for (int i = 0; i < pos; i++) Assert.Equal(pcm[i] / 32768f, data[i], 4);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PT_MIC_WAV", null);
                File.Delete(wav);
            }
            Assert.Empty(Microphone.devices);
        }

        [Fact]
        public void AudioPreview_WavFromFileUrl_PlaysForTheClipLength()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            // Each frame advances audio time by 0.25 s.
            EngineLoop.StepSeconds = 0.25;
            string wav = Path.Combine(Path.GetTempPath(), $"world-clip-{Guid.NewGuid():N}.wav");
            // 8000 silent samples at 8000 Hz make a one-second clip.
            WriteWav(wav, new short[8000], 8000);    // one second
            try
            {
                AudioClip Load(string uri)
                {
                    var www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV);
                    var op = www.SendWebRequest();
                    // Polls up to 200 times, sleeping 5 ms and running one frame each time, until
                    // the request finishes.
                    for (int i = 0; i < 200 && !op.isDone; i++) { Thread.Sleep(5); EngineLoop.RunFrame(); }
                    Assert.True(op.isDone);
                    return UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
                }
                AudioClip clip = Load(new Uri(wav).AbsoluteUri);
                Assert.Equal(1f, clip.length, 3);
                // A file that does not exist gives no clip.
                Assert.Null(Load(new Uri(wav + ".missing").AbsoluteUri));

                var source = new GameObject("preview").AddComponent<AudioSource>();
                source.clip = clip;
                Assert.False(source.isPlaying);
                source.Play();
                EngineLoop.RunFrame();
                EngineLoop.RunFrame();
                Assert.True(source.isPlaying);
                // Two frames of 0.25 s each.
                Assert.Equal(0.5f, source.time, 3);
                EngineLoop.RunFrame();
                // Four frames reach the one-second end, so playback stops.
                EngineLoop.RunFrame();
                Assert.False(source.isPlaying);    // reached the end
                source.loop = true;
                source.Play();
                // Five frames are 1.25 s, past the end, but looping keeps it playing.
                for (int i = 0; i < 5; i++) EngineLoop.RunFrame();
                Assert.True(source.isPlaying);
                // Turned off so that reactivating the object does not restart playback.
                source.playOnAwake = false;
                source.gameObject.SetActive(false);
                source.gameObject.SetActive(true);
                Assert.False(source.isPlaying);    // going inactive stops it, as in Unity
            }
            finally
            {
                File.Delete(wav);
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void Camera_Orthographic_ScreenToWorldRoundTripsAndFollowsRoll()
        {
            EngineLoop.Reset();
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            // Half the screen height is 10 world units, so with a 1920 x 1080 screen half the
            // width is 10 x 1920 / 1080.
            cam.orthographicSize = 10f;
            go.transform.position = new Vector3(3f, 4f, -10f);
            // The 90-degree roll about z turns the camera's right into world up.
            go.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            Assert.Same(cam, Camera.main);

            // The right edge of the screen, rolled 90 degrees, lies straight above the camera.
            Vector3 world = cam.ScreenToWorldPoint(new Vector3(1920f, 540f, 10f));
            // Screen x 1920 is half a width right of centre, which the roll turns into straight up
            // from (3, 4). A depth of 10 from z = -10 lands on z = 0.
            Assert.Equal(3f, world.x, 3);
            Assert.Equal(4f + 10f * 1920f / 1080f, world.y, 3);
            Assert.Equal(0f, world.z, 3);

            // Mapping to world and back must return the screen point, depth included.
            Vector3 screen = cam.WorldToScreenPoint(cam.ScreenToWorldPoint(new Vector3(250f, 900f, 10f)));
            Assert.Equal(250f, screen.x, 2);
            Assert.Equal(900f, screen.y, 2);
            Assert.Equal(10f, screen.z, 3);
            EngineLoop.Reset();
        }

        /// <summary>
        /// Writes a 44-byte mono 16-bit PCM WAV header and then the samples, little-endian as
        /// BinaryWriter writes them.
        /// </summary>
        private static void WriteWav(string path, short[] pcm, int rate)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 header bytes after this field plus 2 bytes per sample.
            writer.Write(36 + pcm.Length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // A 16-byte fmt chunk: format 1 (PCM), 1 channel, the rate, rate x 2 bytes per second,
            // block align 2, 16 bits.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // Data chunk size in bytes.
            writer.Write(pcm.Length * 2);
            foreach (short sample in pcm) writer.Write(sample);
        }
    }
}
