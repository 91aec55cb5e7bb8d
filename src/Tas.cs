/*
 * Writes captured audio to a WAV file and runs a callback after each rendered frame. WavWriter
 * writes a 44-byte header with both size fields zeroed, appends 32-bit float samples as they
 * arrive, and patches the two sizes in Dispose, so the file is only valid once Dispose has run.
 * VideoCaptureHook, once started as a component, invokes Callback at every end of frame.
 */
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Random = System.Random;

namespace UltrakillTAS
{
    internal sealed class WavWriter : IDisposable
    {
        readonly FileStream _stream;
        readonly BinaryWriter _writer;
        long _dataBytes;

        public long DataBytes { get { return _dataBytes; } }

        public WavWriter(string path, int channels, int sampleRate)
        {
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            _writer = new BinaryWriter(_stream);
            _writer.Write(new[] { 'R', 'I', 'F', 'F' });
            _writer.Write(0);
            _writer.Write(new[] { 'W', 'A', 'V', 'E' });
            _writer.Write(new[] { 'f', 'm', 't', ' ' });
            _writer.Write(16);
            _writer.Write((short)3); // IEEE float PCM
            _writer.Write((short)channels);
            _writer.Write(sampleRate);
            // Byte rate is sampleRate × channels × 4 bytes per float sample; for 48000 Hz stereo
            // that is 384000.
            _writer.Write(sampleRate * channels * 4);
            _writer.Write((short)(channels * 4));
            _writer.Write((short)32);
            _writer.Write(new[] { 'd', 'a', 't', 'a' });
            _writer.Write(0);
        }

        public void Write(NativeArray<float> samples)
        {
            for (int i = 0; i < samples.Length; i++) _writer.Write(samples[i]);
            _dataBytes += (long)samples.Length * 4L;
        }

        public void Dispose()
        {
            _writer.Flush();
            _stream.Seek(4, SeekOrigin.Begin);
            // The RIFF size counts everything after its first 8 bytes, so 36 header bytes plus the
            // data, for example 36 + 8000 = 8036.
            _writer.Write((int)(36 + _dataBytes));
            // Offset 40 is the data chunk's size field, right after the "data" tag at offset 36.
            _stream.Seek(40, SeekOrigin.Begin);
            _writer.Write((int)_dataBytes);
            _writer.Flush();
            _writer.Close();
        }
    }

    public sealed class VideoCaptureHook : MonoBehaviour
    {
        public Action Callback;
        void Start() { StartCoroutine(CaptureLoop()); }

        IEnumerator CaptureLoop()
        {
            while (true)
            {
                yield return new WaitForEndOfFrame();
                if (Callback != null) Callback();
            }
        }
    }
}
